// WMI stand-in for machines without Windows: only what ComListener calls of System.Management.
// It evaluates a WQL query of the form "SELECT props FROM Class [WHERE Prop LIKE 'pattern']" over
// the objects registered at that moment under /tmp/wmi/<scope>/<Class>/, one file an object, one
// "Property=Value" line a property. The device stand-in (stubs/solo_device.py) registers its
// Win32_PnPEntity there while it is plugged in.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private const string Root = "/tmp/wmi";
        private static readonly Regex Wql = new Regex(
            @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s+LIKE\s+'(.*)')?\s*$", RegexOptions.IgnoreCase);
        private string _scope;
        private string _query;

        public ManagementObjectSearcher(string scope, string query)
        {
            _scope = scope;
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            Match m = Wql.Match(_query);
            if (!m.Success)
                throw new ArgumentException("Unsupported query: " + _query);

            var folder = Path.Combine(Root, _scope.Replace('\\', '/'), m.Groups[2].Value);
            var selected = m.Groups[1].Value.Split(',').Select(x => x.Trim()).ToList();
            var like = m.Groups[3].Success ? LikeToRegex(m.Groups[4].Value) : null;
            var result = new ManagementObjectCollection();
            if (!Directory.Exists(folder))
                return result;

            foreach (var file in Directory.GetFiles(folder))
            {
                Dictionary<string, string> properties;
                string value;
                try
                {
                    properties = ReadProperties(file);
                }
                catch (IOException)
                {
                    // Unplugged while being read.
                    continue;
                }
                if (like != null && !(properties.TryGetValue(m.Groups[3].Value, out value) && like.IsMatch(value)))
                    continue;
                result.Add(new ManagementObject(properties
                    .Where(x => selected.Contains(x.Key, StringComparer.OrdinalIgnoreCase))
                    .ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase)));
            }
            return result;
        }

        private static Dictionary<string, string> ReadProperties(string file)
        {
            var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in File.ReadAllLines(file).Where(x => x.Contains("=")))
            {
                int separator = line.IndexOf('=');
                properties[line.Substring(0, separator)] = line.Substring(separator + 1);
            }
            return properties;
        }

        public void Dispose()
        {
        }

        // WQL LIKE: % stands for any run of characters; the match ignores case.
        private static Regex LikeToRegex(string pattern)
        {
            var body = string.Join(".*", pattern.Split('%').Select(Regex.Escape));
            return new Regex("^" + body + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }

    // The stand-in holds no native handles, so there is nothing to release.
    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        private Dictionary<string, string> _properties;

        public ManagementObject(Dictionary<string, string> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName]
        {
            get { return _properties[propertyName]; }
        }
    }
}
