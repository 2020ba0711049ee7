/*
 * Holds one hub channel's identity and its last reported values, keyed by parameter name. Every
 * access to that value map takes a lock on it, so updates and reads from different threads do not
 * interleave. get returns null for an unknown key, and getDouble and getBool pass that value
 * through the HomematicXmlRpc converters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.Devices
{
    public class HomematicChannel
    {
        private int index;
        public int Index { get => index; set => index = value; }

        private string address = string.Empty;
        public string Address { get => address; set => address = value; }

        private string type = string.Empty;
        public string Type { get => type; set => type = value; }

        private string name = string.Empty;
        public string Name { get => name; set => name = value; }

        private int version;
        public int Version { get => version; set => version = value; }

        // the last reported values, guarded by a lock
        private readonly Dictionary<string, object> readings = new Dictionary<string, object>();

        public HomematicChannel()
        {
        }

        public override string ToString()
        {
            return Address + " " + Type + " Name = " + Name + " ";
        }

        public object get(string key)
        {
            // A missing key and a stored null both give null here, so use has to tell the two
            // apart.
            lock (readings) return readings.TryGetValue(key, out object v) ? v : null;
        }

        public bool has(string key)
        {
            lock (readings) return readings.ContainsKey(key);
        }

        public double? getDouble(string key) { return HomematicXmlRpc.toDouble(get(key)); }
        public bool? getBool(string key) { return HomematicXmlRpc.toBool(get(key)); }

        public void set(string key, object value)
        {
            lock (readings) readings[key] = value;
        }

        public void take(Dictionary<string, object> values)
        {
            if (values == null) return;
            // This merges the new values over the stored ones: keys absent from values keep their
            // old readings, and nothing is cleared.
            lock (readings) { foreach (KeyValuePair<string, object> kv in values) readings[kv.Key] = kv.Value; }
        }

        public List<string> keys()
        {
            // The copy lets a caller walk the keys outside the lock while other updates go on.
            lock (readings) return readings.Keys.ToList();
        }
    }
}
