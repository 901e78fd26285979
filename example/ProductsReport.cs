using Microsoft.EntityFrameworkCore;
using Talrenia.TelerikReporting.Reports;

namespace Talrenia.Example
{
    /// <summary>
    /// Gathers the data of wwwroot/Reports/Products.trdp: the products of the chosen categories, and
    /// the categories as the parameter's available values.
    /// </summary>
    [Report(ReportFile = "Products.trdp")]
    public class ProductsReport : ReportBase
    {
        private readonly ExampleDbContext db;

        public ProductsReport(ExampleDbContext db)
        {
            this.db = db;
        }

        [ReportParameter(ParameterName = "CategoryIds")]
        public List<int> CategoryIds { get; set; } = new List<int>();

        [ReportDataSource(DataSourceName = "Categories", ParameterDataSource = true)]
        public Task<List<Category>> Categories() => db.Categories.OrderBy(c => c.Id).ToListAsync();

        [ReportDataSource(DataSourceName = "Products")]
        public Task<List<Product>> Products() => db.Products.Where(p => CategoryIds.Contains(p.CategoryId)).OrderBy(p => p.Id).ToListAsync();
    }
}
