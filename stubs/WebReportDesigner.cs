// Stand-in for the web report designer's service types (Telerik.WebReportDesigner.Services), which no
// registry serves: the storage interfaces, the configuration and the models that the library calls.
// ResourceStorage and FileSettingsStorage are plain stand-ins that keep nothing.
using Telerik.WebReportDesigner.Services.Models;

namespace Telerik.WebReportDesigner.Services.Models
{
    public class ResourceModelBase
    {
        public string Name { get; set; }
        public string Uri { get; set; }
        public string ParentUri { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
    }

    public class ResourceFileModel : ResourceModelBase
    {
        public long Size { get; set; }
    }

    public class ResourceFolderModel : ResourceModelBase
    {
        public bool HasSubFolders { get; set; }
    }

    public class CreateFolderModel
    {
        public string Name { get; set; }
        public string ParentUri { get; set; }
    }

    public class SaveResourceModel
    {
        public string Name { get; set; }
        public string ParentUri { get; set; }
    }
}

namespace Telerik.WebReportDesigner.Services
{
    public interface IDefinitionStorage
    {
        Task<ResourceFolderModel> GetFolderAsync(string uri);
        Task<ResourceFolderModel> CreateFolderAsync(CreateFolderModel model);
        Task DeleteFolderAsync(string uri);
        Task<IEnumerable<ResourceModelBase>> GetFolderContentsAsync(string uri);
        Task<ResourceFileModel> GetModelAsync(string uri);
        Task<byte[]> GetAsync(string uri);
        Task<ResourceFileModel> SaveAsync(SaveResourceModel model, byte[] resource);
        Task DeleteAsync(string uri);
    }

    /// <summary>
    /// The interface has no members here, unlike the library's resource storage interface, which
    /// declares the operations for reading and writing resources.
    /// </summary>
    public interface IResourceStorage { }

    public interface ISettingsStorage { }

    public class ResourceStorage : IResourceStorage
    {
        public ResourceStorage(string path) { }
    }

    public class FileSettingsStorage : ISettingsStorage
    {
        public FileSettingsStorage(string path) { }
    }

    public interface IReportDesignerServiceConfiguration
    {
        IDefinitionStorage DefinitionStorage { get; }
        IResourceStorage ResourceStorage { get; }
        ISettingsStorage SettingsStorage { get; }
    }

    public class ReportDesignerServiceConfiguration : IReportDesignerServiceConfiguration
    {
        public IDefinitionStorage DefinitionStorage { get; set; }
        public IResourceStorage ResourceStorage { get; set; }
        public ISettingsStorage SettingsStorage { get; set; }
    }
}
