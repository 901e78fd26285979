/*
 * Hosts the example app in-process for every test class in the "Example" collection and points it
 * at a dedicated Postgres database. The constructor drops and recreates that database, seeds three
 * categories and four products, and stores the Slow.trdp definition that SlowReport in ViewerTests
 * is bound to. Because the tests share one instance, definitions they add through StoreDefinition
 * stay for the rest of the run. ConfigureWebHost also shortens the render page timeout so that
 * abandoned documents are removed quickly.
 */
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Talrenia.Example;
using Xunit;

namespace Talrenia.TelerikReporting.Tests
{
    /// <summary>
    /// The example app in-process on a test database of its own, emptied and seeded once.
    /// </summary>
    public class ExampleFixture : WebApplicationFactory<Program>
    {
        /// <summary>
        /// Tests also use this directly: for the Postgres lock provider and to check the connection
        /// string handed to SQL data sources.
        /// </summary>
        public const string ConnectionString = "Host=localhost;Port=5432;Database=talrenia_tests;Username=postgres;Password=postgres";

        public ExampleFixture()
        {
            using var scope = Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ExampleDbContext>();
            db.Database.EnsureDeleted();
            db.Database.EnsureCreated();
            db.Categories.AddRange(new Category { Name = "Tools" }, new Category { Name = "Garden" }, new Category { Name = "Kitchen" });
            db.SaveChanges();
            // Products refer to category ids 1 to 3, taken as Tools, Garden and Kitchen in
            // insertion order; the render and viewer tests filter on those ids.
            db.Products.AddRange(new Product { Name = "Hammer", CategoryId = 1 }, new Product { Name = "Rake", CategoryId = 2 },
                new Product { Name = "Pan", CategoryId = 3 }, new Product { Name = "Saw", CategoryId = 1 });
            db.SaveChanges();
            // The data item binds to a data source named Rows, which matches the Rows method of
            // SlowReport.
            StoreDefinition("Slow.trdp", "<Report Name=\"Slow\"><Items><DataItem Name=\"RowTable\"><DataSource><SqlDataSource Name=\"Rows\" /></DataSource></DataItem></Items></Report>");
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseSetting("ConnectionStrings:Reports", ConnectionString);
            // A one-second page timeout lets the viewer tests watch an unfinished document get
            // deleted well within their wait.
            builder.UseSetting("TelerikReporting:RenderPageTimeoutSeconds", "1");
        }

        /// <summary>
        /// Stores a report header with the given definitions as its versions 1, 2, ...
        /// </summary>
        public void StoreDefinition(string fileName, params string[] versions)
        {
            using var scope = Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ExampleDbContext>();
            var header = new ReportHeader { IDReportHeader = Guid.NewGuid(), FileName = fileName };
            db.ReportHeaders.Add(header);
            // For two definitions the loop adds Version 2 before Version 1, so a reader that picks
            // the newest must go by Version, not by insertion order.
            for (var i = versions.Length - 1; i >= 0; i--)
            {
                db.ReportVersions.Add(new ReportVersion { IDReportVersion = Guid.NewGuid(), ReportHeaderID = header.IDReportHeader, Version = i + 1, BinaryData = Encoding.UTF8.GetBytes(versions[i]) });
            }
            db.SaveChanges();
        }
    }

    [CollectionDefinition("Example")]
    public class ExampleCollection : ICollectionFixture<ExampleFixture> { }
}
