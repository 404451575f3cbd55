// Stands in for WMI (the package Microsoft.Management.Infrastructure): answers the WQL that the agent sends
// from a JSON repository file named by the environment variable CIM_REPOSITORY.
using Microsoft.Management.Infrastructure.Generic;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Management.Infrastructure
{
    public class CimException : Exception
    {
        public CimException(string pMessage) : base(pMessage)
        {
        }
    }

    public class CimProperty
    {
        internal CimProperty(JToken pToken)
        {
            Value = ToValue(pToken);
        }

        public object Value { get; }

        /// <summary>
        /// Every all-integer array (an empty one too) becomes ushort[], any other array string[],
        /// and scalars keep their JSON types, such as long for integers; WMI types each value by
        /// its CIM property type.
        /// </summary>
        private static object ToValue(JToken pToken)
        {
            if (pToken is JArray array)
            {
                if (array.All(item => item.Type == JTokenType.Integer))
                {
                    return array.Select(item => (ushort)item).ToArray();
                }
                return array.Select(item => (string)item).ToArray();
            }
            return ((JValue)pToken).Value;
        }
    }

    public class CimInstance
    {
        private readonly string _className;

        internal CimInstance(string pClassName, JObject pProperties)
        {
            _className = pClassName;
            CimInstanceProperties = new CimKeyedCollection<CimProperty>(
                pProperties.Properties().ToDictionary(p => p.Name, p => new CimProperty(p.Value), StringComparer.OrdinalIgnoreCase));
        }

        public CimKeyedCollection<CimProperty> CimInstanceProperties { get; }

        public override string ToString()
        {
            return _className;
        }
    }

    public class CimSession
    {
        private static readonly Regex _query = new Regex(
            @"^\s*select\s+.+?\s+from\s+(?<class>\w+)(\s+where\s+(?<property>\w+)\s*(?<operator>=|like)\s*(""(?<string>(\\.|[^""\\])*)""|(?<literal>[\w.-]+)))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private JObject _repository;

        private CimSession(JObject pRepository)
        {
            _repository = pRepository;
        }

        public static CimSession Create(string pComputerName)
        {
            try
            {
                return new CimSession(JObject.Parse(File.ReadAllText(Environment.GetEnvironmentVariable("CIM_REPOSITORY"))));
            }
            catch (Exception e)
            {
                throw new CimException("Cannot read the CIM repository for " + pComputerName + ": " + e.Message);
            }
        }

        /// <summary>
        /// The dialect is ignored and the regex takes at most one condition, so a WQL query joining
        /// conditions with AND gives "Invalid query" here, while WMI accepts it.
        /// </summary>
        public IEnumerable<CimInstance> QueryInstances(string pNamespace, string pQueryDialect, string pQueryExpression)
        {
            Match query = _query.Match(pQueryExpression);
            if (!query.Success)
            {
                throw new CimException("Invalid query");
            }
            string className = query.Groups["class"].Value;
            JObject classes = Find(_repository, pNamespace) as JObject;
            List<string> children = _repository.Properties()
                .Where(p => p.Name.StartsWith(pNamespace + @"\", StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Name.Substring(pNamespace.Length + 1).Split('\\')[0])
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (classes == null && children.Count == 0)
            {
                throw new CimException("Invalid namespace");
            }

            IEnumerable<JObject> instances;
            if (className.Equals("__NAMESPACE", StringComparison.OrdinalIgnoreCase))
            {
                instances = children.Select(child => new JObject { ["Name"] = child });
            }
            else
            {
                JArray found = classes == null ? null : Find(classes, className) as JArray;
                if (found == null)
                {
                    throw new CimException("Invalid class");
                }
                instances = found.Cast<JObject>();
            }

            if (query.Groups["property"].Success)
            {
                string value = query.Groups["string"].Success
                    ? Regex.Replace(query.Groups["string"].Value, @"\\(.)", "$1")
                    : query.Groups["literal"].Value;
                // Only % is a wildcard here; WQL's _ and bracket ranges are escaped and match
                // literally.
                Regex like = new Regex("^" + string.Join(".*", value.Split('%').Select(Regex.Escape)) + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                bool isLike = query.Groups["operator"].Value.Equals("like", StringComparison.OrdinalIgnoreCase);
                instances = instances.Where(instance =>
                {
                    JValue property = Find(instance, query.Groups["property"].Value) as JValue;
                    string text = property == null || property.Value == null ? null : Convert.ToString(property.Value, System.Globalization.CultureInfo.InvariantCulture);
                    return text != null && (isLike ? like.IsMatch(text) : text.Equals(value, StringComparison.OrdinalIgnoreCase));
                });
            }
            return instances.Select(instance => new CimInstance(className, instance)).ToList();
        }

        public void Close()
        {
            _repository = null;
        }

        private static JToken Find(JObject pObject, string pName)
        {
            return pObject.Properties().FirstOrDefault(p => p.Name.Equals(pName, StringComparison.OrdinalIgnoreCase))?.Value;
        }
    }
}
