/*
 * Configures and starts the example web app. The "Reports" PostgreSQL connection string serves
 * both the EF Core context and the distributed lock provider. The reporting library is registered
 * for int keys, with options from the "TelerikReporting" section, and the tables are created
 * before any endpoint is mapped.
 */
using Medallion.Threading;
using Medallion.Threading.Postgres;
using Microsoft.EntityFrameworkCore;
using Talrenia.Example;
using Talrenia.TelerikReporting;
using Talrenia.TelerikReporting.Data;
using Talrenia.TelerikReporting.DependencyInjection;
using Telerik.Reporting;

var builder = WebApplication.CreateBuilder(args);
var connectionString = builder.Configuration.GetConnectionString("Reports");

builder.Services.AddDbContext<ExampleDbContext>(options => options.UseNpgsql(connectionString));
// Resolves to the same scoped ExampleDbContext, so library and example code in one request share
// one context and its tracked changes.
builder.Services.AddScoped<IReportingDbContext<int>>(sp => sp.GetRequiredService<ExampleDbContext>());
builder.Services.AddDistributedMemoryCache();
builder.Services.AddSingleton<IDistributedLockProvider>(new PostgresDistributedSynchronizationProvider(connectionString));
builder.Services.AddSingleton<Talrenia.Common.Helpers.ILogger, ConsoleLogger>();
builder.Services.AddTelerikReporting<int>();
builder.Services.Configure<TelerikReportingOptions>(builder.Configuration.GetSection("TelerikReporting"));
builder.Services.AddControllers().AddNewtonsoftJson();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    // A scope is needed because the context is scoped. EnsureCreated builds the tables only when
    // the database has none and changes no existing tables.
    scope.ServiceProvider.GetRequiredService<ExampleDbContext>().Database.EnsureCreated();
}

app.MapControllers();

// Renders a report with the other query values as its parameters; a repeated name gives a list.
app.MapGet("/render/{report}", async (string report, HttpRequest request, ITelerikHelper telerikHelper) =>
{
    var parameters = new ParameterCollection();
    foreach (var query in request.Query.Where(q => !string.Equals(q.Key, "format", StringComparison.OrdinalIgnoreCase)))
    {
        // For ?CategoryIds=1&CategoryIds=2 the value is the list "1","2"; for ?CategoryIds=1 it is
        // the string "1".
        parameters.Add(query.Key, query.Value.Count > 1 ? query.Value.ToList() : query.Value.ToString());
    }
    var bytes = await telerikHelper.RenderReport(report, parameters, request.Query["format"].FirstOrDefault() ?? "PDF", request.HttpContext.RequestAborted);
    return bytes.Length == 0 ? Results.NotFound() : Results.Bytes(bytes, "text/plain; charset=utf-8");
});

app.Run();

namespace Talrenia.Example
{
    public class ConsoleLogger : Talrenia.Common.Helpers.ILogger
    {
        public void LogError(Exception exception) => Console.Error.WriteLine(exception);

        public void LogErrorBatch(Exception exception) => Console.Error.WriteLine(exception);
    }
}
