using System.Reflection;

namespace Talrenia.Common.Helpers
{
    /// <summary>
    /// Finds types in the assemblies loaded into the application domain.
    /// </summary>
    public class TypeLoader
    {
        public static TypeLoader Instance { get; } = new TypeLoader();

        /// <summary>
        /// The loaded assemblies' types that carry TAttribute, each with its attributes of that kind.
        /// </summary>
        public IEnumerable<TypeWithAttributes> FindTypesWithAttribute<TAttribute>() where TAttribute : Attribute
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic)
                .SelectMany(GetTypes)
                .Select(t => new TypeWithAttributes(t, t.GetCustomAttributes<TAttribute>(false).ToList()))
                .Where(t => t.Attributes.Any())
                .ToList();
        }

        private static IEnumerable<Type> GetTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }
    }

    public record TypeWithAttributes(Type Type, IEnumerable<Attribute> Attributes);
}
