// Stand-in for the reporting engine's report service (Telerik.Reporting.Services.*) and its cache
// interfaces, which no registry serves: only the members that the library and the example call.
// ReportsControllerBase does the work plainly, keeping instances and finished documents in
// ReportServiceConfiguration.Storage.
using System.Collections;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Telerik.Reporting.Cache.Interfaces;
using Telerik.Reporting.Processing;
using Telerik.Reporting.Services.Engine;

namespace Telerik.Reporting.Cache.Interfaces
{
    public interface IStorage
    {
        IDisposable AcquireLock(string key);
        void AddInSet(string key, string value);
        void Delete(string key);
        bool DeleteInSet(string key, string value);
        void DeleteSet(string key);
        bool Exists(string key);
        bool ExistsInSet(string key, string value);
        IEnumerable<string> GetAllMembersInSet(string key);
        byte[] GetBytes(string key);
        long GetCountInSet(string key);
        string GetString(string key);
        void SetBytes(string key, byte[] value);
        void SetString(string key, string value);
    }

    public interface IStorage2 : IStorage
    {
        void DeleteMasterKey(string key);
    }
}

namespace Telerik.Reporting.Services
{
    public enum OperationOrigin
    {
        ResolveReport,
        ResolveReportParameters,
        CreateReportInstance,
        GenerateReportDocument
    }

    public interface IReportSourceResolver
    {
        ReportSource Resolve(string report, OperationOrigin operationOrigin, IDictionary<string, object> currentParameterValues);
    }

    public class UriReportSourceResolver : IReportSourceResolver
    {
        private readonly string repositoryDirectory;

        public UriReportSourceResolver(string repositoryDirectory)
        {
            this.repositoryDirectory = repositoryDirectory;
        }

        public ReportSource Resolve(string report, OperationOrigin operationOrigin, IDictionary<string, object> currentParameterValues) => ResolveReport(report);

        protected virtual ReportSource ResolveReport(string report) => new UriReportSource { Uri = Path.Combine(repositoryDirectory, report) };
    }

    public class ReportServiceConfiguration
    {
        public IConfiguration ReportingEngineConfiguration { get; set; }
        public string HostAppId { get; set; }
        public IStorage Storage { get; set; }
        public IReportSourceResolver ReportSourceResolver { get; set; }
        public ICompressor CacheCompressor { get; set; }
    }

    public class ClientReportSource
    {
        public string Report { get; set; }
        public Dictionary<string, object> ParameterValues { get; set; } = new Dictionary<string, object>();
    }
}

namespace Telerik.Reporting.Services.Engine
{
    public interface ICompressor { }

    public class NoOpCacheCompressor : ICompressor { }

    public class CreateDocumentArgs
    {
        public string Format { get; set; }
    }

    public class DocumentInfo
    {
        public bool DocumentReady { get; set; }
    }

    public interface IReportEngine
    {
        void DeleteDocument(string clientID, string instanceID, string documentID);
        DocumentInfo GetDocumentInfo(string clientID, string instanceID, string documentID);
    }

    /// <summary>
    /// Documents are stored under "client/instance/document", and each instance's document ids in the
    /// set "client/instance/documents". Running renders outlive the request, so they are static.
    /// </summary>
    internal class ReportEngine : IReportEngine
    {
        internal static readonly ConcurrentDictionary<string, CancellationTokenSource> Renders = new ConcurrentDictionary<string, CancellationTokenSource>();
        private readonly IStorage storage;

        public ReportEngine(IStorage storage)
        {
            this.storage = storage;
        }

        internal static string Key(params string[] parts) => string.Join("/", parts);

        public void DeleteDocument(string clientID, string instanceID, string documentID)
        {
            var key = Key(clientID, instanceID, documentID);
            if (Renders.TryRemove(key, out var render))
                render.Cancel();
            storage.Delete(key);
            storage.DeleteInSet(Key(clientID, instanceID, "documents"), documentID);
        }

        public DocumentInfo GetDocumentInfo(string clientID, string instanceID, string documentID) =>
            new DocumentInfo { DocumentReady = storage.Exists(Key(clientID, instanceID, documentID)) };
    }
}

namespace Telerik.Reporting.Services.AspNetCore
{
    public abstract class ReportsControllerBase : ControllerBase
    {
        private readonly ReportServiceConfiguration configuration;

        protected ReportsControllerBase(ReportServiceConfiguration configuration)
        {
            this.configuration = configuration;
            Engine = new ReportEngine(configuration.Storage);
        }

        private IReportEngine Engine { get; }

        [HttpPost("clients/{clientID}/parameters")]
        public virtual IActionResult GetParameters(string clientID, [FromBody] ClientReportSource reportSource)
        {
            var report = (Report)((InstanceReportSource)Resolve(reportSource, OperationOrigin.ResolveReportParameters)).ReportDocument;
            // Each parameter gives only its name and the raw objects behind an object data source
            // of its available values, unlike the library's parameters response, which also
            // carries type, label and value fields.
            return new JsonResult(report.ReportParameters.Select(p => new { p.Name, AvailableValues = (p.AvailableValues?.DataSource as ObjectDataSource)?.DataSource }));
        }

        [HttpPost("clients/{clientID}/instances")]
        public virtual IActionResult CreateInstance(string clientID, [FromBody] ClientReportSource reportSource)
        {
            Resolve(reportSource, OperationOrigin.CreateReportInstance);
            var instanceID = Guid.NewGuid().ToString("N");
            configuration.Storage.SetString(ReportEngine.Key(clientID, instanceID), JsonConvert.SerializeObject(reportSource));
            return new JsonResult(new { InstanceId = instanceID });
        }

        [HttpDelete("clients/{clientID}/instances/{instanceID}")]
        public virtual void DeleteInstance(string clientID, string instanceID)
        {
            foreach (var documentID in configuration.Storage.GetAllMembersInSet(ReportEngine.Key(clientID, instanceID, "documents")).ToList())
                Engine.DeleteDocument(clientID, instanceID, documentID);
            configuration.Storage.Delete(ReportEngine.Key(clientID, instanceID));
        }

        [HttpPost("clients/{clientID}/instances/{instanceID}/documents")]
        public virtual IActionResult CreateDocument(string clientID, string instanceID, [FromBody] CreateDocumentArgs args)
        {
            var instance = configuration.Storage.GetString(ReportEngine.Key(clientID, instanceID));
            if (instance == null)
                return NotFound();
            var reportSource = Resolve(JsonConvert.DeserializeObject<ClientReportSource>(instance), OperationOrigin.GenerateReportDocument);
            var documentID = Guid.NewGuid().ToString("N");
            var key = ReportEngine.Key(clientID, instanceID, documentID);
            var storage = configuration.Storage;
            var render = ReportEngine.Renders[key] = new CancellationTokenSource();
            storage.AddInSet(ReportEngine.Key(clientID, instanceID, "documents"), documentID);
            Task.Run(() =>
            {
                try
                {
                    storage.SetBytes(key, new ReportProcessor().RenderReport(args.Format, reportSource, new Hashtable(), render.Token).DocumentBytes);
                }
                catch (OperationCanceledException) { }
                finally
                {
                    ReportEngine.Renders.TryRemove(key, out _);
                }
            });
            return new JsonResult(new { DocumentId = documentID });
        }

        [HttpGet("clients/{clientID}/instances/{instanceID}/documents/{documentID}/info")]
        public virtual IActionResult GetDocumentInfo(string clientID, string instanceID, string documentID) =>
            new JsonResult(Engine.GetDocumentInfo(clientID, instanceID, documentID));

        [HttpGet("clients/{clientID}/instances/{instanceID}/documents/{documentID}")]
        public virtual IActionResult GetDocument(string clientID, string instanceID, string documentID)
        {
            var bytes = configuration.Storage.GetBytes(ReportEngine.Key(clientID, instanceID, documentID));
            // Every document is sent as text/plain whatever format rendered it, unlike the
            // library's service, which sends the exported document with the MIME type of its
            // rendering format.
            return bytes == null ? NotFound() : File(bytes, "text/plain");
        }

        /// <summary>
        /// Resolves the report through the configured resolver and hands it the client's parameter values.
        /// </summary>
        private ReportSource Resolve(ClientReportSource reportSource, OperationOrigin origin)
        {
            var resolved = configuration.ReportSourceResolver.Resolve(reportSource.Report, origin, reportSource.ParameterValues);
            foreach (var value in reportSource.ParameterValues)
                resolved.Parameters.Add(value.Key, value.Value);
            return resolved;
        }
    }
}
