/*
 * The settings a platform declares, with their defaults, and the values of the last applied step.
 * getString, getLong and getBool read a value, else its default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// One declared setting: its id, label, description, kind ("string", "bool" or "number" as add
    /// is called below), default value, numeric range and whether it is required. Min and Max stay
    /// 0 for settings declared without a range.
    /// </summary>
    public class CPLLCSDKSetting
    {
        public string Id, Label, Description, Kind;
        public object Default;
        public double Min, Max;
        public bool Required;
    }

    public class CPLLCSDKOverride
    {
        public const string cAsLights = "AsLights";
        public const string cNativeSensors = "NativeSensors";
        public const string cTempScale = "TempScale";

        /// <summary>
        /// The declared settings in declaration order. Every access locks this list, so Items hands
        /// out a copy that a caller can iterate while other threads add or clear.
        /// </summary>
        private readonly List<CPLLCSDKSetting> items = new List<CPLLCSDKSetting>();
        /// <summary>
        /// The values of the last applied step by setting id. apply replaces the whole dictionary
        /// rather than merging, so a setting missing from the latest step reads as its default even
        /// if an earlier step gave it.
        /// </summary>
        private Dictionary<string, DriverEntityValue?> values = new Dictionary<string, DriverEntityValue?>();

        public List<CPLLCSDKSetting> Items { get { lock (items) return new List<CPLLCSDKSetting>(items); } }

        private void add(string id, string kind, string label, string description, object value, double min = 0, double max = 0, bool required = false)
        {
            // Declaring an id again removes the old entry first, so each id appears at most once,
            // the latest declaration wins and it moves to the end of the list.
            lock (items) { items.RemoveAll(x => x.Id == id); items.Add(new CPLLCSDKSetting { Id = id, Kind = kind, Label = label, Description = description, Default = value, Min = min, Max = max, Required = required }); }
        }

        public void clear() { lock (items) items.Clear(); }

        public void establishIP(string label, int port, string ip)
        {
            add("IP", "string", "IP Address:" + label, "The unit's IP address", ip, required: true);
            // The port default is stored boxed as a long, so getLong returns it through
            // Convert.ToInt64; for example, it gives 80 when no step supplies TCPPort and
            // establishIP was called with 80.
            add("TCPPort", "number", "Port:", "The unit's web port", (long)port, 0, 65535);
        }

        public void addString(string id, string label, string description, string value) { add(id, "string", label, description, value); }
        public void addBoolean(string id, string label, string description, bool value, bool required) { add(id, "bool", label, description, value, required: required); }
        public void addNumber(string id, string label, string description, long value, long min, long max, bool required, bool hidden) { add(id, "number", label, description, value, min, max, required); }
        public void addAsLights() { addBoolean(cAsLights, "Switches as lights:", "Show switches as lights", false, false); }
        public void addNativeSensors() { addBoolean(cNativeSensors, "Native sensors:", "Show sensors with their own kinds", false, false); }
        public void addTempScale() { addString(cTempScale, "Temperature scale:", "C or F", "C"); }

        public void apply(IDictionary<string, DriverEntityValue?> step)
        {
            // A null step clears every value, so all getters fall back to the defaults.
            values = new Dictionary<string, DriverEntityValue?>(step ?? new Dictionary<string, DriverEntityValue?>());
        }

        private object fallback(string id)
        {
            // An undeclared id gives null here, which the getters turn into null, 0 or false.
            lock (items) return items.Find(x => x.Id == id)?.Default;
        }

        private DriverEntityValue? value(string id)
        {
            return values.TryGetValue(id, out DriverEntityValue? v) ? v : null;
        }

        public string getString(string id)
        {
            DriverEntityValue? v = value(id);
            // A step value of any type wins. Otherwise the default is used only when it is a
            // string, so a bool or number default gives null here.
            return v.HasValue ? v.Value.ToString() : fallback(id) as string;
        }

        public long getLong(string id)
        {
            DriverEntityValue? v = value(id);
            // Lookup order: a number value, then a string parsed as an invariant-culture integer
            // ("8080" gives 8080, while "80.5" fails and falls through), then the default, then 0.
            if (v?.NumberValue != null) return (long)v.Value.NumberValue.Value;
            if (v?.StringValue != null && long.TryParse(v.Value.StringValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed)) return parsed;
            return Convert.ToInt64(fallback(id) ?? 0L);
        }

        public bool getBool(string id)
        {
            DriverEntityValue? v = value(id);
            if (v?.BoolValue != null) return v.Value.BoolValue.Value;
            // A string counts as true only when it is "true" in any letter case. Any other string,
            // such as "1" or "yes", gives false and does not fall back to the default.
            if (v?.StringValue != null) return v.Value.StringValue.Equals("true", StringComparison.OrdinalIgnoreCase);
            return fallback(id) is bool b && b;
        }

        public bool asLights => getBool(cAsLights);
        public bool nativeSensors => getBool(cNativeSensors);
        /// <summary>
        /// Any value other than F, after trimming and ignoring case, means Celsius. A missing value
        /// with no string default also reads as C.
        /// </summary>
        public bool fahrenheit => (getString(cTempScale) ?? "C").Trim().Equals("F", StringComparison.OrdinalIgnoreCase);
    }
}
