// Stand-in for the reporting engine's report model, packager, XML serializer and renderer
// (Telerik.Reporting), which no registry serves: only the members that the library, the example and
// the other stand-ins call. A package here is the definition's XML; the renderer writes plain text.
using System.Collections;
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Telerik.Reporting.XmlSerialization;

namespace Telerik.Reporting
{
    public interface IReportDocument { }

    public class ReportItemBase
    {
        public string Name { get; set; }
        public List<ReportItemBase> Items { get; } = new List<ReportItemBase>();
    }

    public class Report : ReportItemBase, IReportDocument
    {
        public object DataSource { get; set; }
        public List<ReportParameter> ReportParameters { get; } = new List<ReportParameter>();
    }

    public class DataItem : ReportItemBase
    {
        public object DataSource { get; set; }
    }

    public class ReportParameter
    {
        public string Name { get; set; }
        public ReportParameterAvailableValues AvailableValues { get; set; }
    }

    public class ReportParameterAvailableValues
    {
        public object DataSource { get; set; }
    }

    public class SqlDataSource
    {
        public string Name { get; set; }
        public string ConnectionString { get; set; }
        public List<SqlDataSourceParameter> Parameters { get; } = new List<SqlDataSourceParameter>();
    }

    public class SqlDataSourceParameter
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class ObjectDataSource
    {
        public object DataSource { get; set; }
        public List<ObjectDataSourceParameter> Parameters { get; } = new List<ObjectDataSourceParameter>();
    }

    public class ObjectDataSourceParameter
    {
        public string Name { get; set; }
        public object Value { get; set; }
        public Type DataType { get; set; }
    }

    public class Parameter
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class ParameterCollection : List<Parameter>
    {
        public void Add(string name, object value) => Add(new Parameter { Name = name, Value = value });
    }

    public abstract class ReportSource
    {
        public ParameterCollection Parameters { get; } = new ParameterCollection();
    }

    public class InstanceReportSource : ReportSource
    {
        public IReportDocument ReportDocument { get; set; }
    }

    public class UriReportSource : ReportSource
    {
        public string Uri { get; set; }
    }

    public class XmlReportSource : ReportSource
    {
        public string Xml { get; set; }
    }

    public class ReportPackager
    {
        public Report Unpackage(Stream stream) => (Report)UnpackageDocument(stream);

        public IReportDocument UnpackageDocument(Stream stream)
        {
            using (var reader = XmlReader.Create(stream, new XmlReaderSettings { IgnoreWhitespace = true }))
            {
                return (IReportDocument)new ReportXmlSerializer().Deserialize(reader);
            }
        }
    }
}

namespace Telerik.Reporting.XmlSerialization
{
    /// <summary>
    /// Reads elements named after the types above: attributes set simple properties, a child element
    /// named after a property fills a list, an object-typed property (DataSource) or a nested object.
    /// </summary>
    public class ReportXmlSerializer
    {
        public object Deserialize(XmlReader reader) => Read(XElement.Load(reader));

        private static object Read(XElement element)
        {
            var type = typeof(Report).Assembly.GetType("Telerik.Reporting." + element.Name.LocalName, true);
            var value = Activator.CreateInstance(type);
            Fill(value, element);
            return value;
        }

        private static void Fill(object target, XElement element)
        {
            foreach (var attribute in element.Attributes())
            {
                var property = target.GetType().GetProperty(attribute.Name.LocalName);
                property.SetValue(target, Convert.ChangeType(attribute.Value, property.PropertyType, CultureInfo.InvariantCulture));
            }
            foreach (var child in element.Elements())
            {
                var property = target.GetType().GetProperty(child.Name.LocalName);
                var current = property.GetValue(target);
                if (current is IList list)
                {
                    foreach (var item in child.Elements())
                        list.Add(Read(item));
                }
                else if (property.PropertyType == typeof(object))
                {
                    property.SetValue(target, Read(child.Elements().Single()));
                }
                else
                {
                    current ??= Activator.CreateInstance(property.PropertyType);
                    Fill(current, child);
                    property.SetValue(target, current);
                }
            }
        }
    }
}

namespace Telerik.Reporting.Processing
{
    public class RenderingResult
    {
        public byte[] DocumentBytes { get; set; }
    }

    /// <summary>
    /// The renderer's stand-in: UTF-8 text with the report's name, the format, the parameter values,
    /// then each bound data source: an SqlDataSource by name and connection string (no query runs),
    /// an ObjectDataSource one line per row.
    /// </summary>
    public class ReportProcessor
    {
        /// <summary>
        /// deviceInfo is ignored in this stub, unlike Telerik Reporting, whose processor passes it
        /// to the rendering extension as its settings.
        /// </summary>
        public RenderingResult RenderReport(string format, ReportSource reportSource, Hashtable deviceInfo, CancellationToken cancellationToken)
        {
            // Only an InstanceReportSource is accepted in this stub, and any other source throws
            // InvalidCastException, unlike Telerik Reporting, which also processes UriReportSource
            // and XmlReportSource.
            var report = (Report)((InstanceReportSource)reportSource).ReportDocument;
            var text = new StringBuilder();
            text.AppendLine("Report: " + report.Name).AppendLine("Format: " + format);
            foreach (var parameter in reportSource.Parameters)
                text.AppendLine($"Parameter {parameter.Name}: {Format(parameter.Value)}");
            WriteDataSources(report, text, cancellationToken);
            return new RenderingResult { DocumentBytes = Encoding.UTF8.GetBytes(text.ToString()) };
        }

        private static void WriteDataSources(ReportItemBase item, StringBuilder text, CancellationToken cancellationToken)
        {
            var dataSource = (item as Report)?.DataSource ?? (item as DataItem)?.DataSource;
            if (dataSource is SqlDataSource sql)
            {
                text.AppendLine($"SqlDataSource {sql.Name}: {sql.ConnectionString}");
            }
            else if (dataSource is ObjectDataSource objects)
            {
                text.AppendLine("ObjectDataSource " + item.Name + ":");
                foreach (var row in objects.DataSource as IEnumerable ?? new[] { objects.DataSource })
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    text.AppendLine(string.Join(", ", row.GetType().GetProperties().Select(p => $"{p.Name}={Format(p.GetValue(row))}")));
                }
            }
            foreach (var child in item.Items)
                WriteDataSources(child, text, cancellationToken);
        }

        private static string Format(object value) =>
            value is IEnumerable items && value is not string ? string.Join(",", items.Cast<object>()) : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
