// Stand-in for WMI (System.Management) on builds off Windows. The class instances come from the
// JSON file named by CDX_WMI_FILE: class name to a list of objects of property values (strings,
// numbers, string arrays). No file, no instances.
using System.Collections;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// A query the stand-in can't answer, or a WMI file it can't read.
    /// </summary>
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// One class instance: its property values by name; a property it lacks reads as null.
    /// </summary>
    public class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, object?> _properties;

        internal ManagementObject(Dictionary<string, object?> properties)
        {
            _properties = properties;
        }

        /// <summary>
        /// A property the instance lacks gives null in this stub, unlike System.Management, whose
        /// indexer throws a ManagementException for a property that is not found.
        /// </summary>
        public object? this[string propertyName] => _properties.TryGetValue(propertyName, out object? value) ? value : null;

        /// <summary>
        /// Empty here; in System.Management, disposing releases the underlying WMI object.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator<ManagementObject> GetEnumerator() => _objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Answers SELECT … FROM Class [WHERE Prop = 'value'], the value with WQL's backslash escapes.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex _select = new(@"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'((?:[^'\\]|\\.)*)')?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match match = _select.Match(_query);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query: " + _query);
            }
            string value = Regex.Replace(match.Groups[3].Value, @"\\(.)", "$1");
            var found = WmiFile.Instances(match.Groups[1].Value)
                .Select(instance => new ManagementObject(WmiFile.Properties(instance)))
                .Where(mo => !match.Groups[2].Success || string.Equals(mo[match.Groups[2].Value]?.ToString(), value, StringComparison.OrdinalIgnoreCase))
                .ToList();
            return new ManagementObjectCollection(found);
        }

        public void Dispose()
        {
        }
    }

    public class WqlEventQuery
    {
        public WqlEventQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    /// <summary>
    /// Carries nothing in this stub, unlike System.Management, whose EventArrivedEventArgs gives
    /// the event object, and through it the TargetInstance, via NewEvent.
    /// </summary>
    public class EventArrivedEventArgs : EventArgs
    {
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// Raises an event for each instance of the class that appears in the WMI file
    /// (__InstanceCreationEvent) or vanishes from it (__InstanceDeletionEvent), looking every
    /// WITHIN seconds.
    /// </summary>
    public class ManagementEventWatcher : IDisposable
    {
        private static readonly Regex _event = new(@"FROM\s+__Instance(Creation|Deletion)Event\s+WITHIN\s+([\d.]+)\s+WHERE\s+TargetInstance\s+ISA\s+'(\w+)'",
            RegexOptions.IgnoreCase);

        private readonly bool _creation;
        private readonly TimeSpan _within;
        private readonly string _className;
        private readonly object _lock = new();
        private Timer? _timer;
        private List<string> _seen = new();

        public event EventArrivedEventHandler? EventArrived;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            Match match = _event.Match(query.QueryString);
            if (!match.Success)
            {
                throw new ManagementException("Invalid event query: " + query.QueryString);
            }
            _creation = match.Groups[1].Value.Equals("Creation", StringComparison.OrdinalIgnoreCase);
            _within = TimeSpan.FromSeconds(double.Parse(match.Groups[2].Value, Globalization.CultureInfo.InvariantCulture));
            _className = match.Groups[3].Value;
        }

        public void Start()
        {
            lock (_lock)
            {
                _seen = Snapshot();
                _timer ??= new Timer(_ => Look(), null, _within, _within);
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private List<string> Snapshot()
        {
            try
            {
                return WmiFile.Instances(_className).Select(i => JsonSerializer.Serialize(i)).ToList();
            }
            catch (Exception)
            {
                return _seen;
            }
        }

        private void Look()
        {
            List<string> now;
            List<string> changed;
            lock (_lock)
            {
                if (_timer == null)
                {
                    return;
                }
                now = Snapshot();
                changed = _creation ? Without(now, _seen) : Without(_seen, now);
                _seen = now;
            }
            foreach (string _ in changed)
            {
                EventArrived?.Invoke(this, new EventArrivedEventArgs());
            }
        }

        private static List<string> Without(List<string> from, List<string> remove)
        {
            var rest = new List<string>(from);
            foreach (string item in remove)
            {
                rest.Remove(item);
            }
            return rest;
        }
    }

    /// <summary>
    /// Reads the file named by CDX_WMI_FILE anew on each call, so changes to it are seen.
    /// </summary>
    internal static class WmiFile
    {
        public static List<JsonElement> Instances(string className)
        {
            string? path = Environment.GetEnvironmentVariable("CDX_WMI_FILE");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return new List<JsonElement>();
            }
            JsonElement root;
            try
            {
                root = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
            }
            catch (JsonException e)
            {
                throw new ManagementException($"The WMI file {path} can't be read: {e.Message}");
            }
            foreach (JsonProperty wmiClass in root.EnumerateObject())
            {
                if (wmiClass.Name.Equals(className, StringComparison.OrdinalIgnoreCase))
                {
                    return wmiClass.Value.EnumerateArray().ToList();
                }
            }
            return new List<JsonElement>();
        }

        public static Dictionary<string, object?> Properties(JsonElement instance)
        {
            var properties = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (JsonProperty property in instance.EnumerateObject())
            {
                properties[property.Name] = Value(property.Value);
            }
            return properties;
        }

        private static object? Value(JsonElement value)
        {
            return value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number => value.TryGetInt64(out long whole) ? whole : value.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Array => value.EnumerateArray().Select(v => v.ToString()).ToArray(),
                _ => null
            };
        }
    }
}
