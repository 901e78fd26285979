/*
 * Stores the web report designer's resources in the reporting context's folder and file rows,
 * looked up by Uri. Each write loads the rows it needs, changes the tracked entities and calls
 * SaveChangesAsync once at the end, so one call's changes are saved together. A missing folder
 * throws DirectoryNotFoundException and a missing file throws FileNotFoundException. A new folder
 * or file at a Uri that a folder or file already has throws IOException. A folder's direct
 * children match on ParentUri, and its whole subtree matches on its Uri followed by "/".
 */
using Microsoft.EntityFrameworkCore;
using Telerik.WebReportDesigner.Services;
using Telerik.WebReportDesigner.Services.Models;
using Talrenia.TelerikReporting.Data;
using Talrenia.TelerikReporting.Models;

namespace Talrenia.TelerikReporting
{
    /// <summary>
    /// Keeps the web report designer's definitions and folders in IReportingDbContext's Reports and
    /// ReportFolders. A Uri is the ParentUri and the Name joined with "/"; the root's ParentUri is "".
    /// </summary>
    public class DbDefinitionStorage<TKey> : IDefinitionStorage
        where TKey : struct, IEquatable<TKey>
    {
        private readonly IReportingDbContext<TKey> db;

        public DbDefinitionStorage(IReportingDbContext<TKey> db)
        {
            this.db = db;
        }

        public async Task<ResourceFolderModel> GetFolderAsync(string uri)
        {
            return ToModel(await FindFolderAsync(uri));
        }

        public async Task<ResourceFolderModel> CreateFolderAsync(CreateFolderModel model)
        {
            var parentUri = model.ParentUri ?? "";
            var uri = JoinUri(parentUri, model.Name);
            // Checked before the parent, so a taken Uri throws IOException even when the parent is
            // also missing.
            await EnsureFreeAsync(uri);
            // A folder under a missing parent throws DirectoryNotFoundException before anything is
            // added.
            var parent = parentUri == "" ? null : await FindFolderAsync(parentUri);

            var folder = db.ReportFolders.Create();
            folder.Name = model.Name;
            folder.ParentUri = parentUri;
            folder.Uri = uri;
            folder.HasSubFolders = false;
            folder.CreatedOn = folder.ModifiedOn = DateTime.UtcNow;
            db.ReportFolders.Add(folder);
            if (parent != null)
            {
                // The parent was loaded through the context, so this change is saved together with
                // the new folder.
                parent.HasSubFolders = true;
            }
            await db.SaveChangesAsync();
            return ToModel(folder);
        }

        /// <summary>
        /// Removes the folder with every folder and file under it, and stores its parent's
        /// HasSubFolders anew.
        /// </summary>
        public async Task DeleteFolderAsync(string uri)
        {
            var folder = await FindFolderAsync(uri);
            // The "/" keeps out siblings whose names only start the same way: deleting "a/b"
            // removes "a/b/c" but not "a/bc".
            var prefix = uri + "/";
            foreach (var child in await db.ReportFolders.Where(f => f.Uri == uri || f.Uri.StartsWith(prefix)).ToListAsync())
            {
                db.ReportFolders.Remove(child);
            }
            foreach (var file in await db.Reports.Where(f => f.ParentUri == uri || f.ParentUri.StartsWith(prefix)).ToListAsync())
            {
                db.Reports.Remove(file);
            }
            if (folder.ParentUri != "")
            {
                var parent = await FindFolderAsync(folder.ParentUri);
                // This runs before SaveChanges, so the removed rows are still stored, and leaving
                // out uri keeps the deleted folder from counting. For "a/b" with a sibling "a/c",
                // parent "a" keeps true; with no sibling it becomes false.
                parent.HasSubFolders = await db.ReportFolders.Where(f => f.ParentUri == folder.ParentUri && f.Uri != uri).AnyAsync();
            }
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// The folders, then the files, directly under the Uri.
        /// </summary>
        public async Task<IEnumerable<ResourceModelBase>> GetFolderContentsAsync(string uri)
        {
            // Null means the root; only a non-root Uri must name an existing folder.
            uri ??= "";
            if (uri != "")
            {
                await FindFolderAsync(uri);
            }
            var folders = await db.ReportFolders.Where(f => f.ParentUri == uri).OrderBy(f => f.Name).ToListAsync();
            var files = await db.Reports.Where(f => f.ParentUri == uri).OrderBy(f => f.Name).ToListAsync();
            return folders.Select(ToModel).Cast<ResourceModelBase>().Concat(files.Select(ToModel)).ToList();
        }

        public async Task<ResourceFileModel> GetModelAsync(string uri)
        {
            return ToModel(await FindFileAsync(uri));
        }

        public async Task<byte[]> GetAsync(string uri)
        {
            return (await FindFileAsync(uri)).Bytes;
        }

        /// <summary>
        /// Creates the file, or overwrites the one at that Uri: Bytes, Size and ModifiedOn change,
        /// CreatedOn stays.
        /// </summary>
        public async Task<ResourceFileModel> SaveAsync(SaveResourceModel model, byte[] resource)
        {
            var parentUri = model.ParentUri ?? "";
            var uri = JoinUri(parentUri, model.Name);
            // An existing file at the Uri is overwritten without the taken-Uri check.
            var file = await db.Reports.Where(f => f.Uri == uri).FirstOrDefaultAsync();
            if (file == null)
            {
                // For a new file, a folder already at the Uri throws IOException, and a missing
                // parent folder throws DirectoryNotFoundException.
                await EnsureFreeAsync(uri);
                if (parentUri != "")
                {
                    await FindFolderAsync(parentUri);
                }
                file = db.Reports.Create();
                file.Name = model.Name;
                file.ParentUri = parentUri;
                file.Uri = uri;
                file.CreatedOn = DateTime.UtcNow;
                db.Reports.Add(file);
            }
            file.Bytes = resource;
            file.Size = resource.Length;
            file.ModifiedOn = DateTime.UtcNow;
            await db.SaveChangesAsync();
            return ToModel(file);
        }

        public async Task DeleteAsync(string uri)
        {
            // FindFileAsync throws for a missing file, so nothing is removed.
            db.Reports.Remove(await FindFileAsync(uri));
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// For ParentUri "reports" and Name "a.trdp" this gives "reports/a.trdp"; at the root it
        /// gives "a.trdp".
        /// </summary>
        private static string JoinUri(string parentUri, string name) => parentUri == "" ? name : parentUri + "/" + name;

        private async Task EnsureFreeAsync(string uri)
        {
            if (await db.ReportFolders.Where(f => f.Uri == uri).AnyAsync() || await db.Reports.Where(f => f.Uri == uri).AnyAsync())
            {
                throw new IOException("The Uri is already taken: " + uri);
            }
        }

        private async Task<IReportFolder<TKey>> FindFolderAsync(string uri)
        {
            return await db.ReportFolders.Where(f => f.Uri == uri).FirstOrDefaultAsync()
                ?? throw new DirectoryNotFoundException("No folder at " + uri);
        }

        private async Task<IReportFile<TKey>> FindFileAsync(string uri)
        {
            return await db.Reports.Where(f => f.Uri == uri).FirstOrDefaultAsync()
                ?? throw new FileNotFoundException("No file at " + uri);
        }

        private static ResourceFolderModel ToModel(IReportFolder<TKey> folder) => new ResourceFolderModel
        {
            Name = folder.Name,
            Uri = folder.Uri,
            ParentUri = folder.ParentUri,
            HasSubFolders = folder.HasSubFolders,
            CreatedOn = folder.CreatedOn,
            ModifiedOn = folder.ModifiedOn
        };

        /// <summary>
        /// The model carries no bytes; GetAsync reads them separately.
        /// </summary>
        private static ResourceFileModel ToModel(IReportFile<TKey> file) => new ResourceFileModel
        {
            Name = file.Name,
            Uri = file.Uri,
            ParentUri = file.ParentUri,
            Size = file.Size,
            CreatedOn = file.CreatedOn,
            ModifiedOn = file.ModifiedOn
        };
    }
}
