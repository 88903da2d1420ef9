// Stand-in for WMI (System.Management): only the members the project calls. It answers
// "SELECT * | <props> FROM <class> [WHERE <prop> = '<literal>' | <number>]" from the JSON repository
// $STANDIN_DIR/wmi.json (namespace -> class -> list of instances); STANDIN_DIR defaults to $HOME/.standin.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    /// <summary>
    /// A WMI failure.
    /// </summary>
    public class ManagementException : Exception
    {
        /// <summary>Creates the exception with a message.</summary>
        public ManagementException(string message) : base(message) { }

        /// <summary>Creates the exception with a message and its cause.</summary>
        public ManagementException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// A WMI namespace of the repository.
    /// </summary>
    public class ManagementScope
    {
        private JObject? _classes;

        /// <summary>Creates a scope for a namespace path such as root\cimv2.</summary>
        public ManagementScope(string path)
        {
            Path = path;
        }

        /// <summary>The namespace path.</summary>
        public string Path { get; }

        /// <summary>Opens the namespace; throws <see cref="ManagementException"/> when the repository lacks it.</summary>
        public void Connect()
        {
            var name = Regex.Replace(Path, @"^\\\\[^\\]+\\", string.Empty);
            var file = System.IO.Path.Combine(StandInDirectory(), "wmi.json");
            var repository = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
            var ns = repository.Properties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            _classes = ns?.Value as JObject ?? throw new ManagementException("Invalid namespace " + Path);
        }

        internal JArray Instances(string className)
        {
            if (_classes == null)
            {
                Connect();
            }

            var cls = _classes!.Properties().FirstOrDefault(p => string.Equals(p.Name, className, StringComparison.OrdinalIgnoreCase));
            return cls?.Value as JArray ?? throw new ManagementException("Invalid class " + className);
        }

        private static string StandInDirectory()
        {
            var dir = Environment.GetEnvironmentVariable("STANDIN_DIR");
            return string.IsNullOrEmpty(dir)
                ? System.IO.Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? ".", ".standin")
                : dir!;
        }
    }

    /// <summary>
    /// A WQL query text.
    /// </summary>
    public class ObjectQuery
    {
        /// <summary>Creates the query.</summary>
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        /// <summary>The WQL text.</summary>
        public string QueryString { get; }
    }

    /// <summary>
    /// Runs a query in a scope.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Wql = new Regex(
            @"^\s*SELECT\s+(?<props>\*|[\w\s,]+?)\s+FROM\s+(?<cls>\w+)(\s+WHERE\s+(?<prop>\w+)\s*=\s*(?:'(?<str>(?:[^'\\]|\\.)*)'|(?<num>-?\d+)))?\s*$",
            RegexOptions.IgnoreCase);

        private readonly ManagementScope _scope;
        private readonly ObjectQuery _query;

        /// <summary>Creates a searcher in root\cimv2.</summary>
        public ManagementObjectSearcher(string queryString)
            : this(new ManagementScope(@"root\cimv2"), new ObjectQuery(queryString))
        {
        }

        /// <summary>Creates a searcher in the given scope.</summary>
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _scope = scope;
            _query = query;
        }

        /// <summary>Runs the query.</summary>
        public ManagementObjectCollection Get()
        {
            var match = Wql.Match(_query.QueryString);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query " + _query.QueryString);
            }

            IEnumerable<JObject> instances = _scope.Instances(match.Groups["cls"].Value).OfType<JObject>();
            if (match.Groups["prop"].Success)
            {
                var prop = match.Groups["prop"].Value;
                var wanted = match.Groups["str"].Success
                    ? Regex.Replace(match.Groups["str"].Value, @"\\(.)", "$1")
                    : match.Groups["num"].Value;
                instances = instances.Where(i => string.Equals(
                    i.GetValue(prop, StringComparison.OrdinalIgnoreCase)?.ToString(), wanted, StringComparison.OrdinalIgnoreCase));
            }

            return new ManagementObjectCollection(instances.Select(i => new ManagementObject(i)).ToList());
        }

        /// <inheritdoc/>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The objects a query found.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        /// <inheritdoc/>
        public IEnumerator GetEnumerator() => _objects.GetEnumerator();

        /// <inheritdoc/>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// One WMI instance.
    /// </summary>
    public class ManagementObject : IDisposable
    {
        private readonly JObject _properties;

        internal ManagementObject(JObject properties)
        {
            _properties = properties;
        }

        /// <summary>Gets a property value; null when the instance lacks it.</summary>
        public object? this[string propertyName]
            => (_properties.GetValue(propertyName, StringComparison.OrdinalIgnoreCase) as JValue)?.Value;

        /// <inheritdoc/>
        public void Dispose()
        {
        }
    }
}
