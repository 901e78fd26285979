using System.Collections;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace Talrenia.Common.EFCore
{
    /// <summary>
    /// An application's DbSet&lt;TEntity&gt; seen through the interface T that TEntity implements.
    /// Queries on it are the DbSet's own, so EF Core translates them.
    /// </summary>
    public class GenericDbSet<T> : IQueryable<T> where T : class
    {
        private readonly IQueryable<T> query;
        private readonly Func<T> create;
        private readonly Action<T> add;
        private readonly Action<T> remove;

        private GenericDbSet(IQueryable<T> query, Func<T> create, Action<T> add, Action<T> remove)
        {
            this.query = query;
            this.create = create;
            this.add = add;
            this.remove = remove;
        }

        public static GenericDbSet<T> From<TEntity>(DbSet<TEntity> set) where TEntity : class, T, new()
        {
            return new GenericDbSet<T>(set, () => new TEntity(), e => set.Add((TEntity)e), e => set.Remove((TEntity)e));
        }

        /// <summary>
        /// A new, untracked entity of the set's type.
        /// </summary>
        public T Create() => create();

        public void Add(T entity) => add(entity);

        public void Remove(T entity) => remove(entity);

        public Type ElementType => typeof(T);

        public Expression Expression => query.Expression;

        public IQueryProvider Provider => query.Provider;

        public IEnumerator<T> GetEnumerator() => query.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
