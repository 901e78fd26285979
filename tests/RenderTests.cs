/*
 * Checks the example app's render endpoint and the ITelerikHelper behind it. It covers rendering
 * the newest stored version with a list parameter narrowing the rows, and a definition without a
 * report class getting the context's connection string. It also checks that unknown reports and
 * report ids leaving the report directory yield nothing, and that DeserializeReport reads an XML
 * report source.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Telerik.Reporting;
using Xunit;

namespace Talrenia.TelerikReporting.Tests
{
    [Collection("Example")]
    public class RenderTests
    {
        private readonly ExampleFixture example;

        public RenderTests(ExampleFixture example)
        {
            this.example = example;
        }

        private static string Definition(string name) =>
            $"<Report Name=\"{name}\"><Items><DataItem Name=\"ProductTable\"><DataSource><SqlDataSource Name=\"Products\" /></DataSource></DataItem></Items></Report>";

        [Fact]
        public async Task RendersNewestStoredVersionWithRowsNarrowedByListParameter()
        {
            example.StoreDefinition("Products.trdp", Definition("Products v1"), Definition("Products v2"));

            // Repeating CategoryIds in the query gives a list parameter holding 1 and 3, and
            // format selects the TXT rendering.
            var text = await example.CreateClient().GetStringAsync("/render/Products.trdp?CategoryIds=1&CategoryIds=3&format=TXT");

            // The v2 definition must be the one rendered, and line endings are normalised so the
            // prefix check holds on any platform; Garden (category 2) holds only Rake, so Rake
            // must be absent.
            Assert.StartsWith("Report: Products v2\nFormat: TXT\nParameter CategoryIds: 1,3\n", text.ReplaceLineEndings("\n"));
            Assert.Contains("Name=Hammer", text);
            Assert.Contains("Name=Pan", text);
            Assert.Contains("Name=Saw", text);
            Assert.DoesNotContain("Rake", text);
        }

        [Fact]
        public async Task ClasslessDefinitionGetsTheContextsConnectionString()
        {
            // Each of Summary.trdp's two SQL data sources must report the test database connection
            // string.
            var text = await example.CreateClient().GetStringAsync("/render/Summary.trdp");

            Assert.Contains("SqlDataSource Totals: " + ExampleFixture.ConnectionString, text);
            Assert.Contains("SqlDataSource TotalRows: " + ExampleFixture.ConnectionString, text);
        }

        [Fact]
        public async Task UnknownReportGivesNoBytes()
        {
            // A report that cannot be found answers 404 rather than an empty success.
            var response = await example.CreateClient().GetAsync("/render/NoSuch.trdp");

            Assert.Equal(System.Net.HttpStatusCode.NotFound, response.StatusCode);
        }

        [Fact]
        public async Task ReportIdLeavingTheReportDirectoryIsNotRead()
        {
            var outside = Path.Combine(Path.GetTempPath(), "Outside.trdp");
            File.WriteAllText(outside, Definition("Outside"));
            using var scope = example.Services.CreateScope();
            var reports = Path.Combine(scope.ServiceProvider.GetRequiredService<IWebHostEnvironment>().ContentRootPath, "wwwroot", "Reports");

            // The report id is a relative path that climbs with .. segments out of the Reports
            // folder to the temp file, and the helper must return no bytes instead of reading it.
            var bytes = await scope.ServiceProvider.GetRequiredService<ITelerikHelper>().RenderReport(Path.GetRelativePath(reports, outside), new ParameterCollection(), "TXT");

            Assert.Empty(bytes);
        }

        [Fact]
        public void DeserializeReportReadsAnXmlReportSource()
        {
            // Parsing the XML keeps the report name and a single DataItem whose data source keeps
            // its SqlDataSource type and name.
            var report = ReportBaseDataSourceManager<int>.DeserializeReport(new XmlReportSource { Xml = Definition("FromXml") });

            Assert.Equal("FromXml", report.Name);
            var table = Assert.IsType<DataItem>(Assert.Single(report.Items));
            Assert.Equal("Products", Assert.IsType<SqlDataSource>(table.DataSource).Name);
        }
    }
}
