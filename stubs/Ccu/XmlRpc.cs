// Stands in for the Homematic CCU (a device) on loopback only: the small XML-RPC encoder and
// decoder it uses for the Interface ports and for the calls it makes to registered callbacks.
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Ccu
{
    /// <summary>A fault answer read back from a callback.</summary>
    public sealed class XmlRpcFault
    {
        public int Code { get; set; }
        public string Text { get; set; }

        public override string ToString()
        {
            return "fault " + Code + ": " + Text;
        }
    }

    public static class XmlRpc
    {
        private const string Declaration = "<?xml version=\"1.0\"?>";

        public static string Call(string method, IEnumerable<object> args)
        {
            XElement parameters = new XElement("params", args.Select(a => new XElement("param", Value(a))));
            return Declaration + new XElement("methodCall", new XElement("methodName", method), parameters).ToString(SaveOptions.DisableFormatting);
        }

        public static string Response(object result)
        {
            XElement body = new XElement("methodResponse", new XElement("params", new XElement("param", Value(result))));
            return Declaration + body.ToString(SaveOptions.DisableFormatting);
        }

        public static string Fault(int code, string text)
        {
            Dictionary<string, object> data = new Dictionary<string, object> { { "faultCode", code }, { "faultString", text ?? "" } };
            return Declaration + new XElement("methodResponse", new XElement("fault", Value(data))).ToString(SaveOptions.DisableFormatting);
        }

        // One <value> element for a value of the supported types.
        private static XElement Value(object value)
        {
            XElement inner;
            switch (value)
            {
                case null:
                    inner = new XElement("nil");
                    break;
                case bool b:
                    inner = new XElement("boolean", b ? "1" : "0");
                    break;
                case int or long or short or byte:
                    inner = new XElement("i4", Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture));
                    break;
                case double or float or decimal:
                    inner = new XElement("double", Convert.ToDouble(value).ToString("R", CultureInfo.InvariantCulture));
                    break;
                case string s:
                    inner = new XElement("string", s);
                    break;
                case IDictionary<string, object> map:
                    inner = new XElement("struct", map.Select(p => new XElement("member", new XElement("name", p.Key), Value(p.Value))));
                    break;
                case System.Collections.IEnumerable list:
                    // An empty string keeps an empty array as <data></data> rather than <data />.
                    inner = new XElement("array", new XElement("data", list.Cast<object>().Select(Value), ""));
                    break;
                default:
                    inner = new XElement("string", Convert.ToString(value, CultureInfo.InvariantCulture));
                    break;
            }
            return new XElement("value", inner);
        }

        // Reads a <methodCall>; throws FormatException when the text is not one.
        public static (string Method, List<object> Args) ParseCall(string xml)
        {
            XElement root = Load(xml);
            if (root.Name != "methodCall")
            {
                throw new FormatException("not a methodCall");
            }
            string method = (root.Element("methodName")?.Value ?? "").Trim();
            List<object> args = new List<object>();
            XElement list = root.Element("params");
            if (list != null)
            {
                foreach (XElement parameter in list.Elements("param"))
                {
                    args.Add(Parse(parameter.Element("value")));
                }
            }
            return (method, args);
        }

        // Reads a <methodResponse>: the first param's value, or an XmlRpcFault.
        public static object ParseResponse(string xml)
        {
            XElement root = Load(xml);
            if (root.Name != "methodResponse")
            {
                throw new FormatException("not a methodResponse");
            }
            XElement fault = root.Element("fault");
            if (fault != null)
            {
                Dictionary<string, object> data = Parse(fault.Element("value")) as Dictionary<string, object> ?? new Dictionary<string, object>();
                data.TryGetValue("faultCode", out object code);
                data.TryGetValue("faultString", out object text);
                return new XmlRpcFault { Code = code is int n ? n : 0, Text = text as string ?? "" };
            }
            XElement value = root.Element("params")?.Element("param")?.Element("value");
            return value == null ? null : Parse(value);
        }

        private static XElement Load(string xml)
        {
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(new StringReader((xml ?? "").Trim()), settings))
            {
                return XDocument.Load(reader).Root ?? throw new FormatException("empty document");
            }
        }

        private static object Parse(XElement value)
        {
            if (value == null)
            {
                return null;
            }
            XElement typed = value.Elements().FirstOrDefault();
            if (typed == null)
            {
                return value.Value;
            }
            string text = typed.Value.Trim();
            switch (typed.Name.LocalName)
            {
                case "i4":
                case "i8":
                case "int":
                    if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number))
                    {
                        return 0;
                    }
                    return number >= int.MinValue && number <= int.MaxValue ? (object)(int)number : (double)number;
                case "boolean":
                    return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
                case "double":
                    return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0.0;
                case "nil":
                    return null;
                case "struct":
                    Dictionary<string, object> map = new Dictionary<string, object>();
                    foreach (XElement member in typed.Elements("member"))
                    {
                        map[member.Element("name")?.Value ?? ""] = Parse(member.Element("value"));
                    }
                    return map;
                case "array":
                    XElement data = typed.Element("data");
                    return data == null ? new List<object>() : data.Elements("value").Select(Parse).ToList();
                // Under the XML-RPC standard, base64 and dateTime.iso8601 values decode to bytes
                // and a date, but here they fall through to this case and come back as their raw
                // text.
                default:
                    return typed.Value;
            }
        }

        // Short text form of a value for the log lines.
        public static string Show(object value)
        {
            switch (value)
            {
                case null:
                    return "nil";
                case string s:
                    return "\"" + s + "\"";
                case bool b:
                    return b ? "true" : "false";
                case IDictionary<string, object> map:
                    return "{" + string.Join(", ", map.Select(p => p.Key + ": " + Show(p.Value))) + "}";
                case System.Collections.IEnumerable list:
                    List<object> items = list.Cast<object>().ToList();
                    return items.Count > 4 ? "[" + items.Count + " items]" : "[" + string.Join(", ", items.Select(Show)) + "]";
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
