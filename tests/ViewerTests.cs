/*
 * Drives the example app's report viewer service over HTTP as a client named c1 would: fetching
 * parameters, creating an instance and a document, polling until it is ready, reading it and
 * deleting it. SlowReport gathers its data over several seconds, so tests can watch progress
 * reported mid-render and see an unfinished document removed once polling stops. Two tests instead
 * reach the data source manager and the service configuration through a scope.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Talrenia.Example;
using Talrenia.TelerikReporting.Reports;
using Telerik.Reporting;
using Telerik.Reporting.Services;
using Xunit;

namespace Talrenia.TelerikReporting.Tests
{
    /// <summary>
    /// A report class whose data takes a while: it sets its progress, waits, then yields rows slowly
    /// while the document renders.
    /// </summary>
    [Report(ReportFile = "Slow.trdp")]
    public class SlowReport : ReportBase
    {
        public SlowReport(ExampleDbContext db) { }

        [ReportDataSource(DataSourceName = "Rows")]
        public async Task<IEnumerable<SlowRow>> Rows()
        {
            // This value, set before the one-second wait, is what the progress test expects to
            // read as 40.
            ProgressPercentage = 40;
            await Task.Delay(1000);
            return SlowRows();
        }

        private static IEnumerable<SlowRow> SlowRows()
        {
            // Twenty rows at 150 ms each add three seconds while the rows are enumerated, so
            // rendering outlasts the one-second page timeout.
            for (var i = 0; i < 20; i++)
            {
                Thread.Sleep(150);
                yield return new SlowRow { Number = i };
            }
        }
    }

    public class SlowRow
    {
        public int Number { get; set; }
    }

    [Collection("Example")]
    public class ViewerTests
    {
        private const string Reports = "/api/reports/clients/c1";
        private readonly ExampleFixture example;
        private readonly HttpClient client;

        public ViewerTests(ExampleFixture example)
        {
            this.example = example;
            client = example.CreateClient();
        }

        /// <summary>
        /// Posts the body as JSON under the client's base path and fails the test on any
        /// non-success status before parsing the reply.
        /// </summary>
        private async Task<JToken> Post(string path, object body)
        {
            var response = await client.PostAsync(Reports + path, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
            response.EnsureSuccessStatusCode();
            return JToken.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// The reply's property names arrive camel-cased, hence the instanceId and documentId
        /// lookups, since JToken indexing is case-sensitive.
        /// </summary>
        private async Task<string> CreateInstance(string report, object parameterValues) =>
            (string)(await Post("/instances", new { report, parameterValues }))["instanceId"];

        private async Task<string> CreateDocument(string instanceId) =>
            (string)(await Post($"/instances/{instanceId}/documents", new { format = "TXT" }))["documentId"];

        private async Task<bool> DocumentReady(string instanceId, string documentId) =>
            (bool)JToken.Parse(await client.GetStringAsync($"{Reports}/instances/{instanceId}/documents/{documentId}/info"))["documentReady"];

        [Fact]
        public async Task ParametersInstanceAndDocumentFlow()
        {
            var parameters = await Post("/parameters", new { report = "Products.trdp", parameterValues = new { } });
            // The available values of CategoryIds are the seeded categories in their seeding
            // order, each read by its name.
            Assert.Equal(new[] { "Tools", "Garden", "Kitchen" }, parameters.Single(p => (string)p["name"] == "CategoryIds")["availableValues"].Select(v => (string)v["name"]));

            var instanceId = await CreateInstance("Products.trdp", new { CategoryIds = new[] { 2, 3 } });
            var documentId = await CreateDocument(instanceId);
            // Polls at most 50 times, 100 ms apart, so roughly five seconds, before the readiness
            // assertion.
            for (var i = 0; i < 50 && !await DocumentReady(instanceId, documentId); i++)
                await Task.Delay(100);
            Assert.True(await DocumentReady(instanceId, documentId));

            var text = await client.GetStringAsync($"{Reports}/instances/{instanceId}/documents/{documentId}");
            // CategoryIds 2 and 3 keep Rake and Pan and drop Hammer, which is in category 1.
            Assert.Contains("Name=Rake", text);
            Assert.Contains("Name=Pan", text);
            Assert.DoesNotContain("Hammer", text);

            (await client.DeleteAsync($"{Reports}/instances/{instanceId}")).EnsureSuccessStatusCode();
            // Once the instance is deleted, its document is gone and the instance can no longer
            // create documents; both requests answer 404.
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Reports}/instances/{instanceId}/documents/{documentId}")).StatusCode);
            var again = await client.PostAsync($"{Reports}/instances/{instanceId}/documents", new StringContent("{\"format\":\"TXT\"}", Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.NotFound, again.StatusCode);
        }

        [Fact]
        public async Task ParametersOnlyRunsOnlyParameterDataSourcesAndGivesOthersEmptyPlaceholders()
        {
            using var scope = example.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ExampleDbContext>();
            // The JArray imitates how a JSON body delivers the list parameter's value.
            var reportSource = new ClientReportSource { Report = "Products.trdp", ParameterValues = { ["CategoryIds"] = new JArray(1) } };
            var report = ReportBaseDataSourceManager<int>.DeserializeReport(new XmlReportSource
            {
                Xml = "<Report><Items><DataItem><DataSource><SqlDataSource Name=\"Products\" /></DataSource></DataItem></Items>"
                    + "<ReportParameters><ReportParameter><AvailableValues><DataSource><SqlDataSource Name=\"Categories\" /></DataSource></AvailableValues></ReportParameter></ReportParameters></Report>"
            });

            // The true flag with Source.GetParameters runs a parameters-only pass: Products
            // receives an empty list, while the parameter's Categories source is filled with all
            // three seeded rows.
            await new ReportBaseDataSourceManager<int>(new ProductsReport(db), db, reportSource, true, Source.GetParameters)
                .UpdateReportSource(new InstanceReportSource { ReportDocument = report }, default);

            var products = Assert.IsType<ObjectDataSource>(((DataItem)report.Items[0]).DataSource);
            Assert.Empty(Assert.IsType<List<Product>>(products.DataSource));
            var categories = Assert.IsType<ObjectDataSource>(report.ReportParameters[0].AvailableValues.DataSource);
            Assert.Equal(3, Assert.IsType<List<Category>>(categories.DataSource).Count);
        }

        [Fact]
        public void HostAppIdNamesTheApplicationAndEnvironment()
        {
            using var scope = example.Services.CreateScope();

            var hostAppId = scope.ServiceProvider.GetRequiredService<ReportServiceConfiguration>().HostAppId;

            // The id is the entry assembly's name followed by ".Development", the environment this
            // test host runs in.
            Assert.Equal(System.Reflection.Assembly.GetEntryAssembly().GetName().Name + ".Development", hostAppId);
        }

        [Fact]
        public async Task UnfinishedDocumentIsDeletedWhenPollsStop()
        {
            var instanceId = await CreateInstance("Slow.trdp", new { });
            var documentId = await CreateDocument(instanceId);
            // Checked straight away, the slow document is not yet ready.
            Assert.False(await DocumentReady(instanceId, documentId));

            // Rendering takes three seconds; the page timeout (one second) deletes it first.
            await Task.Delay(4500);

            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Reports}/instances/{instanceId}/documents/{documentId}")).StatusCode);
        }

        [Fact]
        public async Task ProgressShowsWhatTheReportClassSetsWhileItsDataIsGathered()
        {
            var instanceId = await CreateInstance("Slow.trdp", new { });
            string Progress() => $"{Reports}/instances/{instanceId}/progress";

            // The document request is left unawaited so the loop can poll progress while
            // SlowReport gathers its rows.
            var creating = CreateDocument(instanceId);
            var seen = 0m;
            // Polls at most 30 times, about 50 ms apart, stopping at the first nonzero value or
            // once the document request has returned.
            for (var i = 0; i < 30 && seen == 0m && !creating.IsCompleted; i++)
            {
                seen = (decimal)JToken.Parse(await client.GetStringAsync(Progress()))["progressPercentage"];
                await Task.Delay(50);
            }
            await creating;

            // The poll must have caught the 40 that SlowReport sets, and after creation returns,
            // progress reads 0 again.
            Assert.Equal(40m, seen);
            Assert.Equal(0m, (decimal)JToken.Parse(await client.GetStringAsync(Progress()))["progressPercentage"]);
            await client.DeleteAsync($"{Reports}/instances/{instanceId}");
        }
    }
}
