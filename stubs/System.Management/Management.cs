// A stand-in for WMI on this machine: only the members the service calls, serving the
// instances listed in wmi.json in the application's base directory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace System.Management {
    public class ManagementException : SystemException {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementScope {
        public ManagementScope(string path) { Path = path; }
        internal string Path { get; }
    }

    public abstract class ManagementQuery {
        public virtual string QueryString { get; set; }
    }

    public class ObjectQuery : ManagementQuery {
        public ObjectQuery(string query) { QueryString = query; }
    }

    public class ManagementObjectSearcher {
        public ManagementObjectSearcher(string queryString) {
            Scope = new ManagementScope("root\\cimv2");
            Query = new ObjectQuery(queryString);
        }
        public ManagementScope Scope { get; set; }
        public ObjectQuery Query { get; set; }

        /// <summary>
        /// The namespace comes from the scope and the class from the query's FROM. A namespace or
        /// class that wmi.json lacks throws, as WMI does.
        /// </summary>
        public ManagementObjectCollection Get() {
            JObject repository = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wmi.json")));
            string nameSpace = Scope.Path.TrimStart('\\');
            // Only the class after FROM is read, so a WHERE clause or select list is ignored and
            // every instance comes back with all its properties, unlike WMI, which filters and
            // narrows them.
            string className = Regex.Match(Query.QueryString, @"\bfrom\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            JObject classes = repository.GetValue(nameSpace, StringComparison.OrdinalIgnoreCase) as JObject;
            if (classes == null)
                throw new ManagementException("Invalid namespace " + nameSpace);
            JArray instances = classes.GetValue(className, StringComparison.OrdinalIgnoreCase) as JArray;
            if (instances == null)
                throw new ManagementException("Invalid class " + className);
            return new ManagementObjectCollection(instances.Select(instance => new ManagementObject((JObject)instance)));
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable {
        private readonly List<ManagementBaseObject> objects;
        internal ManagementObjectCollection(IEnumerable<ManagementBaseObject> objects) { this.objects = objects.ToList(); }
        public ManagementObjectEnumerator GetEnumerator() { return new ManagementObjectEnumerator(objects.GetEnumerator()); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        /// <summary>
        /// Releases nothing in this stub, unlike System.Management, where Dispose frees the
        /// underlying COM enumerator.
        /// </summary>
        public void Dispose() { }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable {
            private List<ManagementBaseObject>.Enumerator objects;
            internal ManagementObjectEnumerator(List<ManagementBaseObject>.Enumerator objects) { this.objects = objects; }
            public ManagementBaseObject Current { get { return objects.Current; } }
            object IEnumerator.Current { get { return Current; } }
            public bool MoveNext() { return objects.MoveNext(); }
            public void Reset() { throw new NotSupportedException(); }
            public void Dispose() { }
        }
    }

    public class ManagementBaseObject {
        internal ManagementBaseObject(JObject properties) { Properties = new PropertyDataCollection(properties); }
        public PropertyDataCollection Properties { get; }
        public object this[string propertyName] { get { return Properties[propertyName].Value; } }
    }

    public class ManagementObject : ManagementBaseObject {
        internal ManagementObject(JObject properties) : base(properties) { }
    }

    public class PropertyDataCollection {
        private readonly JObject properties;
        internal PropertyDataCollection(JObject properties) { this.properties = properties; }
        public virtual PropertyData this[string propertyName] {
            get {
                JToken value = properties.GetValue(propertyName, StringComparison.OrdinalIgnoreCase);
                if (value == null)
                    throw new ManagementException("Not found " + propertyName);
                return new PropertyData(value);
            }
        }
    }

    public class PropertyData {
        internal PropertyData(JToken value) {
            // Numbers in an array are bytes, as in VendorSpecific; other values keep their type.
            Value = value is JArray ? value.Select(b => (byte)b).ToArray() : ((JValue)value).Value;
        }
        public object Value { get; }
    }
}
