// Stands in for the Homematic CCU (a device) on loopback only: the in-memory devices, channels and
// programs, loaded from devices.json.
using System.Globalization;
using System.Text.Json;

namespace Ccu
{
    public sealed class CcuDevice
    {
        public string Address;
        public string Type;
        public string Interface;
        public string Name;
        public string Firmware;
        public int Version;
        public List<CcuChannel> Channels = new List<CcuChannel>();

        // Device description as listDevices and newDevices deliver it.
        public Dictionary<string, object> Description()
        {
            // The device description the real CCU returns also carries keys such as CHILDREN and
            // PARAMSETS, but this stub gives only these five, with PARENT always empty.
            return new Dictionary<string, object>
            {
                { "ADDRESS", Address }, { "TYPE", Type }, { "PARENT", "" }, { "VERSION", Version }, { "FIRMWARE", Firmware }
            };
        }
    }

    public sealed class CcuChannel
    {
        public string Address;
        public int Index;
        public string Type;
        public string Name;
        public int Version;
        public Dictionary<string, object> Values = new Dictionary<string, object>();
        // Written key -> further values the device sets by itself.
        public Dictionary<string, Dictionary<string, object>> Effects = new Dictionary<string, Dictionary<string, object>>();

        public Dictionary<string, object> Description(string parent)
        {
            // As with devices, the real CCU's channel description has more keys, such as
            // PARAMSETS, than the five this stub returns.
            return new Dictionary<string, object>
            {
                { "ADDRESS", Address }, { "TYPE", Type }, { "PARENT", parent }, { "INDEX", Index }, { "VERSION", Version }
            };
        }
    }

    public sealed class CcuAction
    {
        public string Address;
        public string Key;
        public object Value;
    }

    public sealed class CcuProgram
    {
        public string Id;
        public string Name;
        public List<CcuAction> Actions = new List<CcuAction>();
    }

    public sealed class DeviceData
    {
        public string Version = "3.75.6";
        public List<CcuDevice> Devices = new List<CcuDevice>();
        public List<CcuProgram> Programs = new List<CcuProgram>();

        public static DeviceData Load(string path)
        {
            DeviceData data = new DeviceData();
            using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }))
            {
                JsonElement root = document.RootElement;
                data.Version = Text(root, "version") ?? data.Version;
                foreach (JsonElement d in Items(root, "devices"))
                {
                    CcuDevice device = new CcuDevice
                    {
                        Address = Text(d, "address") ?? throw new InvalidDataException("device without address"),
                        Type = Text(d, "type") ?? "",
                        Interface = Text(d, "interface") ?? "BidCos-RF",
                        Name = Text(d, "name") ?? "",
                        Firmware = Text(d, "firmware") ?? "1.0",
                        Version = d.TryGetProperty("version", out JsonElement v) && v.TryGetInt32(out int n) ? n : 1
                    };
                    foreach (JsonElement c in Items(d, "channels"))
                    {
                        int index = c.GetProperty("index").GetInt32();
                        CcuChannel channel = new CcuChannel
                        {
                            Address = device.Address + ":" + index,
                            Index = index,
                            Type = Text(c, "type") ?? "",
                            Name = Text(c, "name") ?? "",
                            Version = device.Version,
                            Values = Map(c, "values")
                        };
                        if (c.TryGetProperty("effects", out JsonElement effects) && effects.ValueKind == JsonValueKind.Object)
                        {
                            foreach (JsonProperty effect in effects.EnumerateObject())
                            {
                                channel.Effects[effect.Name] = Map(effects, effect.Name);
                            }
                        }
                        device.Channels.Add(channel);
                    }
                    data.Devices.Add(device);
                }
                foreach (JsonElement p in Items(root, "programs"))
                {
                    CcuProgram program = new CcuProgram { Id = Text(p, "id") ?? "", Name = Text(p, "name") ?? "" };
                    foreach (JsonElement a in Items(p, "actions"))
                    {
                        program.Actions.Add(new CcuAction { Address = Text(a, "address"), Key = Text(a, "key"), Value = a.TryGetProperty("value", out JsonElement value) ? Plain(value) : null });
                    }
                    data.Programs.Add(program);
                }
            }
            return data;
        }

        private static IEnumerable<JsonElement> Items(JsonElement owner, string name)
        {
            return owner.TryGetProperty(name, out JsonElement list) && list.ValueKind == JsonValueKind.Array ? list.EnumerateArray().ToList() : new List<JsonElement>();
        }

        private static string Text(JsonElement owner, string name)
        {
            if (!owner.TryGetProperty(name, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
            {
                return null;
            }
            return value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText();
        }

        private static Dictionary<string, object> Map(JsonElement owner, string name)
        {
            Dictionary<string, object> map = new Dictionary<string, object>();
            if (owner.TryGetProperty(name, out JsonElement values) && values.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty value in values.EnumerateObject())
                {
                    map[value.Name] = Plain(value.Value);
                }
            }
            return map;
        }

        // JSON value as bool, int (a number written without a fraction or exponent), double or string.
        public static object Plain(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.Null:
                    return null;
                case JsonValueKind.String:
                    return value.GetString();
                case JsonValueKind.Number:
                    string raw = value.GetRawText();
                    if (raw.IndexOfAny(new[] { '.', 'e', 'E' }) < 0 && value.TryGetInt32(out int n))
                    {
                        return n;
                    }
                    return value.GetDouble();
                default:
                    return value.GetRawText();
            }
        }

        // A typed value from command text: true/false, a number, else the text itself.
        public static object Parse(string text)
        {
            if (bool.TryParse(text, out bool b))
            {
                return b;
            }
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
            {
                return n;
            }
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
            {
                return d;
            }
            return text;
        }

        // Keeps a datapoint's type stable when a write arrives in another type (1 for a double LEVEL, 1 for a bool STATE).
        public static object Coerce(object old, object value)
        {
            switch (old)
            {
                case double when value is int or long:
                    return Convert.ToDouble(value);
                case double when value is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d):
                    return d;
                case int when value is double d && d == Math.Floor(d) && Math.Abs(d) < int.MaxValue:
                    return (int)d;
                case int when value is string s && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n):
                    return n;
                case bool when value is int or long or double:
                    return Convert.ToDouble(value) != 0;
                case bool when value is string s && (s == "1" || s == "0" || bool.TryParse(s, out _)):
                    return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
                default:
                    return value;
            }
        }
    }
}
