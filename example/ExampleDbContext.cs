/*
 * Declares the example's EF Core context and entities, and hands the library its report tables
 * through the explicit IReportingDbContext<int> members. Each of those members wraps a DbSet in
 * GenericDbSet, so the library's queries and its Add and Remove calls reach the same tables and
 * change tracker that this context saves. Folders and files are keyed by int, while headers and
 * versions keep Guid keys.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Talrenia.Common.EFCore;
using Talrenia.TelerikReporting.Data;
using Talrenia.TelerikReporting.Models;

namespace Talrenia.Example
{
    /// <summary>
    /// The example's database: the library's report tables and the tables that its report class reads.
    /// </summary>
    public class ExampleDbContext : DbContext, IReportingDbContext<int>
    {
        public ExampleDbContext(DbContextOptions<ExampleDbContext> options) : base(options) { }

        public DbSet<ReportHeader> ReportHeaders { get; set; }
        public DbSet<ReportVersion> ReportVersions { get; set; }
        public DbSet<ReportFolder> ReportFolders { get; set; }
        public DbSet<ReportFile> Reports { get; set; }
        public DbSet<Category> Categories { get; set; }
        public DbSet<Product> Products { get; set; }

        /// <summary>
        /// Read from the options that Program.cs builds with UseNpgsql, so this is the "Reports"
        /// connection string.
        /// </summary>
        public string ConnectionString => Database.GetConnectionString();

        GenericDbSet<IReportHeader<Guid>> IReportingDbContext<int>.ReportHeader => GenericDbSet<IReportHeader<Guid>>.From(ReportHeaders);
        GenericDbSet<IReportVersion<Guid>> IReportingDbContext<int>.ReportVersion => GenericDbSet<IReportVersion<Guid>>.From(ReportVersions);
        GenericDbSet<IReportFolder<int>> IReportingDbContext<int>.ReportFolders => GenericDbSet<IReportFolder<int>>.From(ReportFolders);
        GenericDbSet<IReportFile<int>> IReportingDbContext<int>.Reports => GenericDbSet<IReportFile<int>>.From(Reports);
        /// <summary>
        /// There are no subscription tables here, so code that reads any of these three members
        /// gets null rather than an empty set.
        /// </summary>
        GenericDbSet<IReportSubscriptionTelerik<int>> IReportingDbContext<int>.ReportSubscriptionTelerik => null;
        GenericDbSet<IReportSubscriptionParameter<int>> IReportingDbContext<int>.ReportSubscriptionParameter => null;
        GenericDbSet<IReportSubscriptionTelerikRun<int>> IReportingDbContext<int>.ReportSubscriptionTelerikRun => null;
    }

    public class ReportHeader : IReportHeader<Guid>
    {
        /// <summary>
        /// Needed because IDReportHeader matches neither EF Core's Id nor its ReportHeaderId naming
        /// convention; without a key attribute the entity has no key and the model fails to build.
        /// </summary>
        [Key]
        public Guid IDReportHeader { get; set; }
        public bool Deleted { get; set; }
        public string Description { get; set; }
        public string FileName { get; set; }
        public bool IncludeInReportIndex { get; set; }
    }

    public class ReportVersion : IReportVersion<Guid>
    {
        [Key]
        public Guid IDReportVersion { get; set; }
        /// <summary>
        /// No navigation property is declared, so EF Core maps this as a plain column with no
        /// relationship to ReportHeader.
        /// </summary>
        public Guid ReportHeaderID { get; set; }
        public int Version { get; set; }
        public byte[] BinaryData { get; set; }
    }

    public class ReportFolder : IReportFolder<int>
    {
        [Key]
        public int IDReportFolder { get; set; }
        public string Name { get; set; }
        public string Uri { get; set; }
        /// <summary>
        /// DbDefinitionStorage stores "" here for a folder at the root.
        /// </summary>
        public string ParentUri { get; set; }
        public bool HasSubFolders { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
    }

    public class ReportFile : IReportFile<int>
    {
        [Key]
        public int IDReportFile { get; set; }
        public string Name { get; set; }
        public string Uri { get; set; }
        public string ParentUri { get; set; }
        public byte[] Bytes { get; set; }
        /// <summary>
        /// DbDefinitionStorage sets this to Bytes.Length on each save.
        /// </summary>
        public int Size { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
    }

    public class Category
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class Product
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int CategoryId { get; set; }
    }
}
