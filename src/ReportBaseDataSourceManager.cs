/*
 * Replaces SQL data sources in a Telerik report with object data sources filled by methods of a
 * ReportBase object. The constructor first copies client parameter values onto the ReportBase
 * properties marked with ReportParameterAttribute, converting JSON arrays and lists to each
 * property's list type. UpdateReportSource then loads or reuses the report document, and
 * GetDataSources runs every method marked with ReportDataSourceAttribute into a name-to-data map.
 * SetObjectDataSource walks the item tree and swaps each SqlDataSource whose Name matches a key. A
 * static cache keyed by ClientReportSource lets a Both pass store its map and a later
 * CreateDocument pass take and remove it.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Telerik.Reporting;
using Telerik.Reporting.Services;
using Telerik.Reporting.Services.AspNetCore;
using Telerik.Reporting.XmlSerialization;
using Talrenia.Common.Helpers;
using Talrenia.TelerikReporting.Data;
using Talrenia.TelerikReporting.Reports;

namespace Talrenia.TelerikReporting
{
    public class ReportBaseDataSourceManager<TKey> where TKey : struct, IEquatable<TKey>
    {
        IReportingDbContext<TKey> db;
        Talrenia.TelerikReporting.Reports.ReportBase report;
        private ClientReportSource reportSource;
        /// <summary>
        /// When true, only data sources flagged ParameterDataSource are actually run; every other
        /// one gets an empty instance of its return type.
        /// </summary>
        private bool ParametersOnly;
        /// <summary>
        /// Decides cache use in GetDataSources: CreateDocument reads and removes an entry, Both
        /// reads or stores one, and any other value ignores the cache.
        /// </summary>
        private Source source;
        public ReportBaseDataSourceManager(ReportBase reportBase, IReportingDbContext<TKey> context, ClientReportSource reportSource, bool ParametersOnly, Source source)
        {
            db = context;
            report = reportBase;
            this.reportSource = reportSource;
            this.ParametersOnly = ParametersOnly;
            this.source = source;

            // With a null client source the ReportBase properties keep their current values.
            if (reportSource != null)
            {
                // Each selected property needs a public setter, because it is assigned through
                // GetSetMethod at the end of the loop.
                var props = report.GetType().GetProperties().Where(a =>
                {
                    var rpAttr = a.GetCustomAttribute(typeof(ReportParameterAttribute)) as ReportParameterAttribute;
                    return rpAttr != null;
                });

                foreach (var prop in props)
                {
                    var rpAttr = prop.GetCustomAttribute<ReportParameterAttribute>();
                    // Parameters that are absent from ParameterValues leave the property
                    // unchanged.
                    if (reportSource.ParameterValues.ContainsKey(rpAttr.ParameterName))
                    {
                        var value = reportSource.ParameterValues[rpAttr.ParameterName];
                        object castValue;
                        if (value is JArray)
                        {
                            // For array values the property type must be an IList with a
                            // parameterless constructor, since a fresh list is built and filled
                            // item by item.
                            var list = Activator.CreateInstance(prop.PropertyType) as IList;
                            // The item type comes from the list's first generic argument, e.g. int
                            // for List<int>; a non-generic list gives null.
                            var listItemType = list.GetType().GenericTypeArguments.FirstOrDefault();
                            MethodInfo jarrayValueMethod = null;
                            if (listItemType != null)
                            {
                                // The one-parameter, one-type-argument Value extension is found by
                                // shape and closed over the item type at run time, because that
                                // type is unknown at compile time; each token is then converted,
                                // e.g. to int for List<int>.
                                jarrayValueMethod = typeof(Newtonsoft.Json.Linq.Extensions).GetMethods().Where(a => a.Name == "Value" && a.GetParameters().Length == 1 && a.GetGenericArguments().Length == 1).FirstOrDefault()?.MakeGenericMethod(listItemType);
                            }
                            foreach (JToken item in value as JArray)
                            {
                                object listItem;
                                if (jarrayValueMethod != null)
                                {
                                    listItem = jarrayValueMethod.Invoke(null, new[] { item });
                                }
                                else
                                {
                                    // Without a generic item type every token is added as a
                                    // string.
                                    listItem = item.Value<string>();
                                }
                                list.Add(listItem);
                            }


                            castValue = list;
                        }
                        else if (value is IList)
                        {
                            // Plain lists are rebuilt the same way, each element passed through
                            // the ChangeType helper with the list's item type.
                            var list = Activator.CreateInstance(prop.PropertyType) as IList;
                            var newType = list.GetType().GenericTypeArguments.FirstOrDefault();
                            foreach (object item in value as IEnumerable)
                            {
                                object newItem = item.ChangeType(newType);
                                list.Add(newItem);
                            }
                            castValue = list;
                        }
                        else
                        {
                            // Single values go through ChangeType with the property's own type.
                            castValue = value.ChangeType(prop.PropertyType);
                        }
                        prop.GetSetMethod().Invoke(report, new[] { castValue });
                    }
                }
            }

        }
        /// <summary>
        /// Static, so shared by every manager with the same TKey; entries are removed only by a
        /// CreateDocument pass.
        /// </summary>
        static ConcurrentDictionary<ClientReportSource, Dictionary<string, object>> cache = new ConcurrentDictionary<ClientReportSource, Dictionary<string, object>>();

        protected virtual async Task<Dictionary<string, object>> GetDataSources(CancellationToken cancellationToken)
        {
            // A cached map is reused only for CreateDocument or Both with a non-null client
            // source.
            if ((source == Source.CreateDocument || source == Source.Both) && reportSource != null && cache.TryGetValue(reportSource, out var ret))
            {
                if (source == Source.CreateDocument)
                {
                    // CreateDocument consumes the entry so it is served once; Both leaves it in
                    // place.
                    cache.TryRemove(reportSource, out _);
                }
                return ret;
            }
            var result = new Dictionary<string, object>();
            // GetMethods returns public instance and static methods, inherited ones included.
            var methods = report.GetType().GetMethods();
            foreach (var method in methods)
            {

                var parameterAttr = method.GetCustomAttribute(typeof(ReportDataSourceAttribute)) as ReportDataSourceAttribute;
                if (parameterAttr != null)
                {
                    if (parameterAttr.DataSourceName != null)
                    {
                        // Methods must take no parameters and have unique names, since each is
                        // looked up again by name and invoked with no arguments.
                        if (!ParametersOnly || parameterAttr.ParameterDataSource)
                        {
                            var data = report.GetType().GetMethod(method.Name).Invoke(report, null);
                            var task = data as Task;
                            if (task != null)
                            {
                                // Awaiting first, then reading Result by reflection, handles any
                                // Task<T> without knowing T at compile time.
                                await task;
                                data = task.GetType().GetProperty("Result").GetValue(task);
                            }
                            // Null results are left out, so SQL data sources with that name stay
                            // as they are.
                            if (data != null)
                            {
                                // Two methods sharing one DataSourceName make Add throw.
                                result.Add(parameterAttr.DataSourceName, data);
                            }
                        }
                        else
                        {
                            // Placeholder path: Task<List<Foo>> unwraps to List<Foo>, and an empty
                            // List<Foo> is created, so the type needs a parameterless constructor.
                            Type dataType = report.GetType().GetMethod(method.Name).ReturnType;
                            if (dataType.IsAssignableTo(typeof(Task)))
                            {
                                dataType = dataType.GetGenericArguments()[0];
                            }
                            var data = Activator.CreateInstance(dataType);
                            result.Add(parameterAttr.DataSourceName, data);
                        }
                    }
                }
            }
            if (source == Source.Both && reportSource != null)
            {
                // Only a Both pass fills the cache.
                cache[reportSource] = result;
            }
            return result;
        }

        /// <summary>
        /// A URI source is validated, unpacked from file, filled and wrapped in a new instance
        /// source; an instance source is filled in place and returned as is; any other type throws.
        /// </summary>
        public virtual async Task<ReportSource> UpdateReportSource(ReportSource sourceReportSource, CancellationToken cancellationToken)
        {
            if (sourceReportSource is UriReportSource)
            {
                var uriReportSource = (UriReportSource)sourceReportSource;

                // Runs before any file access, so an expression URI fails without opening
                // anything.
                ValidateReportSource(uriReportSource.Uri);
                Telerik.Reporting.Report reportInstance = UnpackageReport(uriReportSource);

                var dataSource = await GetDataSources(cancellationToken);
                SetObjectDataSource(reportInstance, dataSource);

                ReportSource instanceReportSource = this.CreateInstanceReportSource(reportInstance, uriReportSource);

                return instanceReportSource;
            }

            if (sourceReportSource is InstanceReportSource)
            {
                var instanceReportSource = (InstanceReportSource)sourceReportSource;
                var dataSource = await GetDataSources(cancellationToken);
                // The document must be a ReportItemBase for this cast to succeed.
                SetObjectDataSource((Telerik.Reporting.ReportItemBase)instanceReportSource.ReportDocument, dataSource);
                return instanceReportSource;
            }

            throw new NotImplementedException("Handler for the used ReportSource type is not implemented.");
        }

        private ReportSource CreateInstanceReportSource(IReportDocument report, ReportSource originalReportSource)
        {
            var instanceReportSource = new InstanceReportSource
            {
                ReportDocument = report
            };

            // Copying the parameters keeps the values sent with the URI source on the new instance
            // source.
            instanceReportSource.Parameters.AddRange(originalReportSource.Parameters);

            return instanceReportSource;
        }

        private void ValidateReportSource(string value)
        {
            // Leading whitespace is trimmed first, so " =Expr" is rejected as well.
            if (value.Trim().StartsWith("="))
            {
                throw new InvalidOperationException("Expressions for ReportSource are not supported when changing the connection string dynamically");
            }
        }

        protected virtual Telerik.Reporting.Report UnpackageReport(UriReportSource uriReportSource)
        {
            ReportPackager reportPackager = new ReportPackager();

            // The URI is opened as a local file path and read as a packaged report.
            using (FileStream fs = File.OpenRead(uriReportSource.Uri))
            {
                var report = (Report)reportPackager.UnpackageDocument(fs);
                return report;
            }
        }

        /// <summary>
        /// Reads an XML report definition from the URI, skipping whitespace nodes.
        /// </summary>
        public static Report DeserializeReport(UriReportSource uriReportSource)
        {
            var settings = new XmlReaderSettings();
            settings.IgnoreWhitespace = true;
            using (XmlReader xmlReader = XmlReader.Create(uriReportSource.Uri, settings))
            {
                var reportXmlSerializer = new ReportXmlSerializer();
                var report = (Telerik.Reporting.Report)reportXmlSerializer.Deserialize(xmlReader);
                return report;
            }
        }
        public static Report DeserializeReport(XmlReportSource xmlReportSource)
        {
            var settings = new XmlReaderSettings();
            settings.IgnoreWhitespace = true;
            // The XML text itself is parsed from memory instead of from a file.
            var stringReader = new StringReader(xmlReportSource.Xml);
            using (XmlReader xmlReader = XmlReader.Create(stringReader, settings))
            {
                var reportXmlSerializer = new ReportXmlSerializer();
                var report = (Telerik.Reporting.Report)reportXmlSerializer.Deserialize(xmlReader);
                return report;
            }
        }

        protected virtual void SetObjectDataSource(Telerik.Reporting.ReportItemBase reportItemBase, Dictionary<string, object> dataSources)
        {

            // Items without children return here, so a DataItem leaf has its source replaced by
            // its parent's loop below; a Report with no items is skipped entirely, its own source
            // and parameters included.
            if (reportItemBase.Items.Count < 1) return;
            if (reportItemBase is Telerik.Reporting.Report)
            {
                Telerik.Reporting.Report report = (Telerik.Reporting.Report)reportItemBase;
                foreach (var name in dataSources.Keys)
                {
                    // A data source key matches a SqlDataSource only by its Name, e.g. key
                    // "Orders" replaces a SqlDataSource named "Orders".
                    if (report.DataSource is Telerik.Reporting.SqlDataSource && ((Telerik.Reporting.SqlDataSource)report.DataSource)
                        .Name == name)
                    {
                        var newDataSource = new Telerik.Reporting.ObjectDataSource();
                        newDataSource.DataSource = dataSources[name];
                        report.DataSource = newDataSource;
                    }
                    foreach (var rp in report.ReportParameters)
                    {

                        // Parameters whose available values come from a matching SqlDataSource get
                        // an object data source too, carrying over the SQL parameters.
                        if (rp.AvailableValues != null && rp.AvailableValues.DataSource is Telerik.Reporting.SqlDataSource && ((Telerik.Reporting.SqlDataSource)rp.AvailableValues.DataSource).Name == name)
                        {
                            Telerik.Reporting.SqlDataSource sqlDataSource = rp.AvailableValues.DataSource as Telerik.Reporting.SqlDataSource;
                            var newDataSource = new Telerik.Reporting.ObjectDataSource();
                            newDataSource.DataSource = dataSources[name];
                            foreach (Telerik.Reporting.SqlDataSourceParameter param in sqlDataSource.Parameters)
                            {
                                // "@CustomerId" becomes "CustomerId" so it can match a
                                // ReportParameterAttribute name.
                                var paramName = param.Name.Replace("@", "");
                                // this.report is the ReportBase field, not the local Telerik
                                // report; the property types give the parameter data types.
                                var matchingProp = this.report.GetType().GetProperties().Where(a =>
                                {
                                    var rpAttr = a.GetCustomAttribute(typeof(ReportParameterAttribute)) as ReportParameterAttribute;
                                    if (rpAttr != null)
                                    {
                                        if (rpAttr.ParameterName == paramName)
                                        {
                                            return true;
                                        }
                                    }
                                    return false;
                                }).FirstOrDefault();
                                if (matchingProp != null)
                                {
                                    var type = matchingProp.PropertyType;
                                    // The first generic argument is used, so List<int> and
                                    // Nullable<int> both give int.
                                    if (type.IsGenericType)
                                    {
                                        type = type.GetGenericArguments()[0];
                                    }
                                    // SQL parameters with no matching ReportBase property are not
                                    // carried over to the new source.
                                    newDataSource.Parameters.Add(new Telerik.Reporting.ObjectDataSourceParameter()
                                    {
                                        Name = param.Name,
                                        Value = param.Value,
                                        DataType = type
                                    });
                                }
                            }

                            rp.AvailableValues.DataSource = newDataSource;
                        }
                    }
                }
            }

            // Children are handled first by recursion, then the child's own data source is swapped
            // if it is a DataItem.
            foreach (var item in reportItemBase.Items)
            {
                SetObjectDataSource(item, dataSources);

                if (item is Telerik.Reporting.DataItem)
                {
                    Telerik.Reporting.DataItem dataRef = (Telerik.Reporting.DataItem)item;
                    foreach (var name in dataSources.Keys)
                    {
                        if (dataRef.DataSource is Telerik.Reporting.SqlDataSource && ((Telerik.Reporting.SqlDataSource)dataRef.DataSource)
                            .Name == name)
                        {
                            var newDataSource = new Telerik.Reporting.ObjectDataSource();
                            newDataSource.DataSource = dataSources[name];
                            dataRef.DataSource = newDataSource;
                        }
                    }
                }
            }


        }
    }
}
