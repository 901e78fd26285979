/*
 * Registers the reporting engine's services in dependency injection for one key type. Definition
 * storage, the resolver, cache storage and the final ReportServiceConfiguration are scoped, so
 * each scope builds its own. Settings and resource storage are singletons rooted in the
 * ApplicationData folder. The service configuration is assembled last from the scoped storage,
 * resolver and compressor, so those registrations must stay in place for it to resolve.
 */
using Talrenia.Common.Helpers;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Telerik.Reporting.Cache.Interfaces;
using Telerik.Reporting.Services.Engine;
using Telerik.Reporting.Services;
using Telerik.WebReportDesigner.Services;

using Telerik.Reporting.Services.AspNetCore;

namespace Talrenia.TelerikReporting.DependencyInjection
{
    public static class TelerikReportingExtensions
    {

        public static void AddTelerikReporting<TKey>(this IServiceCollection services)
            where TKey : struct, IEquatable<TKey>
        {

            // Storage services for definitions, resources, and settings
            services.AddScoped<IDefinitionStorage, DbDefinitionStorage<TKey>>();


            // store in application data
            services.AddSingleton<ISettingsStorage>(_ => new FileSettingsStorage(
                            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                "Telerik Reporting",
                                "Settings"))); 
            services.AddSingleton<IResourceStorage>(_ => new ResourceStorage(
                         System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                             "Telerik Reporting",
                             "Resources"))); 
            // TryAddScoped leaves any designer configuration registered earlier untouched; this
            // one combines the definition storage from the same scope with the two singleton
            // storages.
            services.TryAddScoped<IReportDesignerServiceConfiguration>(sp => new ReportDesignerServiceConfiguration
            {
                DefinitionStorage = sp.GetRequiredService<IDefinitionStorage>(),
                ResourceStorage = sp.GetRequiredService<IResourceStorage>(),
                SettingsStorage = sp.GetRequiredService<ISettingsStorage>()
            });

            services.AddScoped<ICustomResolverController, CustomResolverController>();

            // Report files are looked up under the content root's wwwroot/Reports folder, e.g. a
            // content root of /app gives /app/wwwroot/Reports.
            services.AddScoped<ICustomResolver>(sp => new CustomResolver<TKey>(
                        System.IO.Path.Combine(sp.GetService<Microsoft.AspNetCore.Hosting.IWebHostEnvironment>().ContentRootPath, "wwwroot", "Reports"),
                        sp,
                        sp.GetRequiredService<ICustomResolverController>(),
                        sp.GetRequiredService<Talrenia.Common.Helpers.ILogger>()
                ));


            //Move resolver to separate class, so it can be used as a dependency of other class
            services.AddScoped<Telerik.Reporting.Services.IReportSourceResolver>(sp =>
            {
                // Hands back the scoped ICustomResolver, so the engine and any class injecting
                // ICustomResolver, such as TelerikHelper, share one instance, with its controller
                // and reportInstance, within a scope.
                return sp.GetRequiredService<ICustomResolver>();
            });

            services.AddScoped<ITelerikHelper, TelerikHelper>();

            // Both are scoped and reach the engine only through the configuration built below.
            services.AddScoped<IStorage, CustomCacheStorage>();
            services.AddScoped<ICompressor, NoOpCacheCompressor>();
            // Register the report service configuration
            services.AddScoped<Telerik.Reporting.Services.ReportServiceConfiguration>(sp =>
            {
                var configuration = sp.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>();
                var env = sp.GetRequiredService<Microsoft.AspNetCore.Hosting.IWebHostEnvironment>();
                // GetService plus the ?. chain let the id fall back when no options are registered
                // or HostAppId is null.
                var reportConfigOption = sp.GetService<Microsoft.Extensions.Options.IOptions<Telerik.Reporting.Services.ReportServiceConfiguration>>();
                // With no configured HostAppId, the id is entry assembly name plus environment. For
                // example, "Shop.Web" in Development gives "Shop.Web.Development".
                var appId = reportConfigOption?.Value?.HostAppId
                    ?? System.Reflection.Assembly.GetEntryAssembly().GetName().Name + "." + env.EnvironmentName;


                // Built fresh per scope, so the engine sees that scope's storage, resolver and
                // compressor instances.
                return new Telerik.Reporting.Services.ReportServiceConfiguration
                {
                    //ReportingEngineConfiguration
                    ReportingEngineConfiguration = configuration,

                    //HostAppId
                    HostAppId = appId,

                    //Storage
                    Storage = sp.GetRequiredService<IStorage>(),

                    //ReportSourceResolver
                    ReportSourceResolver = sp.GetRequiredService<Telerik.Reporting.Services.IReportSourceResolver>(),

                    //CacheCompressor
                    CacheCompressor = sp.GetRequiredService<Telerik.Reporting.Services.Engine.ICompressor>()
                };

            });

        }
    }
}
