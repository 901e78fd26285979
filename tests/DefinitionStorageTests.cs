/*
 * Tests the report designer's definition storage as the example app registers it. One test checks
 * which implementation the dependency-injection extension adds for a given key type. The other
 * runs a full folder and file round trip through the database: creating, overwriting, listing and
 * deleting. Every step goes through Storage(), so later assertions only pass if earlier calls
 * persisted their changes.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Talrenia.TelerikReporting.DependencyInjection;
using Telerik.WebReportDesigner.Services;
using Telerik.WebReportDesigner.Services.Models;
using Xunit;

namespace Talrenia.TelerikReporting.Tests
{
    [Collection("Example")]
    public class DefinitionStorageTests
    {
        private readonly ExampleFixture example;

        public DefinitionStorageTests(ExampleFixture example)
        {
            this.example = example;
        }

        /// <summary>
        /// Each call works in a new scope, so what it reads was stored.
        /// </summary>
        private IDefinitionStorage Storage() =>
            example.Services.CreateScope().ServiceProvider.GetRequiredService<IReportDesignerServiceConfiguration>().DefinitionStorage;

        [Fact]
        public void StorageIsRegisteredForTheApplicationsKeyType()
        {
            // A bare collection is enough here, because the test only inspects the descriptor that
            // AddTelerikReporting<long> adds for IDefinitionStorage and builds no provider.
            var services = new ServiceCollection();

            services.AddTelerikReporting<long>();

            Assert.Equal(typeof(DbDefinitionStorage<long>), services.Single(s => s.ServiceType == typeof(IDefinitionStorage)).ImplementationType);
        }

        [Fact]
        public async Task FoldersAndDefinitionsAreStored()
        {
            // A folder uri joins parent and name with a slash, and an empty parent makes a root
            // folder; a new folder reports no subfolders until one is created under it.
            var sales = await Storage().CreateFolderAsync(new CreateFolderModel { Name = "Sales", ParentUri = "" });
            Assert.False(sales.HasSubFolders);
            Assert.Equal("Sales/Quarter", (await Storage().CreateFolderAsync(new CreateFolderModel { Name = "Quarter", ParentUri = "Sales" })).Uri);
            Assert.True((await Storage().GetFolderAsync("Sales")).HasSubFolders);
            // Creating a folder again at a uri that already exists throws IOException.
            await Assert.ThrowsAsync<IOException>(() => Storage().CreateFolderAsync(new CreateFolderModel { Name = "Sales", ParentUri = "" }));

            await Storage().SaveAsync(new SaveResourceModel { Name = "Q1.trdp", ParentUri = "Sales/Quarter" }, Encoding.UTF8.GetBytes("one"));
            var saved = await Storage().GetModelAsync("Sales/Quarter/Q1.trdp");
            // Saving the same name again overwrites the file: Size follows the new bytes ("three"
            // is 5 bytes in UTF-8), CreatedOn is kept and ModifiedOn advances.
            await Storage().SaveAsync(new SaveResourceModel { Name = "Q1.trdp", ParentUri = "Sales/Quarter" }, Encoding.UTF8.GetBytes("three"));
            var overwritten = await Storage().GetModelAsync("Sales/Quarter/Q1.trdp");
            Assert.Equal(5, overwritten.Size);
            Assert.Equal(saved.CreatedOn, overwritten.CreatedOn);
            Assert.True(overwritten.ModifiedOn > saved.ModifiedOn);
            Assert.Equal("three", Encoding.UTF8.GetString(await Storage().GetAsync("Sales/Quarter/Q1.trdp")));

            await Storage().SaveAsync(new SaveResourceModel { Name = "Annual.trdp", ParentUri = "Sales" }, Encoding.UTF8.GetBytes("year"));
            var contents = (await Storage().GetFolderContentsAsync("Sales")).ToList();
            // Contents hold only direct children, so Q1.trdp inside Quarter is absent; the folder
            // is listed first and is typed as ResourceFolderModel.
            Assert.Equal(new[] { "Sales/Quarter", "Sales/Annual.trdp" }, contents.Select(c => c.Uri));
            Assert.IsType<ResourceFolderModel>(contents[0]);

            await Storage().DeleteAsync("Sales/Annual.trdp");
            // Reading a deleted file throws FileNotFoundException.
            await Assert.ThrowsAsync<FileNotFoundException>(() => Storage().GetAsync("Sales/Annual.trdp"));

            // Deleting a folder takes its file with it: Sales loses its subfolder flag and its
            // contents, and the folder and Q1.trdp then fail with the directory and file not-found
            // exceptions.
            await Storage().DeleteFolderAsync("Sales/Quarter");
            Assert.False((await Storage().GetFolderAsync("Sales")).HasSubFolders);
            Assert.Empty(await Storage().GetFolderContentsAsync("Sales"));
            await Assert.ThrowsAsync<DirectoryNotFoundException>(() => Storage().GetFolderAsync("Sales/Quarter"));
            await Assert.ThrowsAsync<FileNotFoundException>(() => Storage().GetModelAsync("Sales/Quarter/Q1.trdp"));
        }
    }
}
