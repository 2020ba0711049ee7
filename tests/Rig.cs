/*
 * Test rig: the CCU stand-in in this process and the platform as the controller creates it,
 * with the paired wrappers collected by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Ccu;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Homematic.Platform;
using SOLNOTEC.SDK.Platform.Interfaces;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Collections without this flag run in parallel with each other; this one is run alone, as the
    /// tests bind fixed ports.
    /// </summary>
    [CollectionDefinition("ports", DisableParallelization = true)]
    public class Ports { }

    public sealed class Rig : IDisposable
    {
        public const int CcuPort = 8181;
        public CcuServer Ccu;
        public readonly Platform Platform;
        public readonly List<string> CcuLog = new List<string>();
        public readonly List<string> Reports = new List<string>();
        /// <summary>
        /// Filled by onPaired; every access locks it, so the test reads while wrappers are added.
        /// </summary>
        private readonly List<IPlatformExtension> paired = new List<IPlatformExtension>();
        /// <summary>
        /// Set by onListed; Link polls it as the sign that every device is paired.
        /// </summary>
        private bool listed;

        public Rig(bool tls = false)
        {
            StartCcu(tls);
            Platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
            // The handlers are attached before any Apply, so no pairing or report is missed.
            Platform.onPaired = wrapper => { lock (paired) paired.Add(wrapper); };
            Platform.onReported = message => { lock (Reports) Reports.Add(message); };
            Platform.onListed = () => listed = true;
        }

        public void StartCcu(bool tls = false)
        {
            Ccu = CcuServer.Start(new CcuOptions { Port = CcuPort, Username = "Admin", Password = "secret", Tls = tls, Log = line => { lock (CcuLog) CcuLog.Add(line); } });
        }

        /// <summary>Applies Step1 with the stand-in's address and login, changed by the given settings.</summary>
        public ConfigurationItemErrors Apply(params (string Id, object Value)[] settings)
        {
            return Apply(DataDrivenConfigurationController.ApplyConfigurationAction.Apply, settings);
        }

        public ConfigurationItemErrors Apply(DataDrivenConfigurationController.ApplyConfigurationAction action, params (string Id, object Value)[] settings)
        {
            var values = new Dictionary<string, DriverEntityValue?>
            {
                ["IP"] = new DriverEntityValue("127.0.0.1"), ["TCPPort"] = new DriverEntityValue(CcuPort),
                ["TestUsername"] = new DriverEntityValue("Admin"), ["TestPassword"] = new DriverEntityValue("secret")
            };
            // Each setting replaces the default of its id: bool stays bool, int becomes a number,
            // and anything else must be a string or the cast throws.
            foreach (var (id, value) in settings)
                values[id] = value is bool b ? new DriverEntityValue(b) : value is int n ? new DriverEntityValue(n) : new DriverEntityValue((string)value);
            return Platform.ApplyConfiguration(action, "Step1", values);
        }

        /// <summary>Applies the settings and waits until every device is paired.</summary>
        public Rig Link(params (string Id, object Value)[] settings)
        {
            // Fails if the step returns any error, then waits up to 20 seconds for the device
            // list.
            Assert.Empty(Apply(settings));
            Until(() => listed, 20);
            return this;
        }

        public IPlatformExtension this[string name]
        {
            // Single throws when no wrapper or more than one has the name, so a duplicate pairing
            // also fails the test.
            get { lock (paired) return paired.Single(x => x.Name == name); }
        }

        public List<IPlatformExtension> Paired
        {
            // Returns a copy, so the caller can search it while more wrappers are added.
            get { lock (paired) return paired.ToList(); }
        }

        public static object State(IPlatformExtension wrapper, string key)
        {
            // Locks the state dictionary and gives null for a key not yet set.
            lock (wrapper.State) return wrapper.State.TryGetValue(key, out object value) ? value : null;
        }

        /// <summary>Waits until the wrapper shows the value (compared as text) or fails.</summary>
        public static void Shows(IPlatformExtension wrapper, string key, object expected)
        {
            // Both sides are invariant text, so 70, 70.0 and "70" all match; the message shows the
            // last value seen.
            Until(() => Equals(Convert.ToString(State(wrapper, key), System.Globalization.CultureInfo.InvariantCulture), Convert.ToString(expected, System.Globalization.CultureInfo.InvariantCulture)), 10, $"{wrapper.Name} {key} = {State(wrapper, key)}, expected {expected}");
        }

        /// <summary>Waits until the CCU holds the value (compared as text) or fails.</summary>
        public void Holds(string address, string key, object expected)
        {
            Until(() => Equals(Convert.ToString(Ccu.GetValue(address, key), System.Globalization.CultureInfo.InvariantCulture), Convert.ToString(expected, System.Globalization.CultureInfo.InvariantCulture)), 10, $"{address} {key} = {Ccu.GetValue(address, key)}, expected {expected}");
        }

        public static void Until(Func<bool> condition, int seconds = 10, string what = "condition")
        {
            // Polls every 50 ms; the condition is checked once more after the deadline, so it is
            // asserted even when time ran out.
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < end) Thread.Sleep(50);
            Assert.True(condition(), what);
        }

        /// <summary>Runs a private method of the platform's client, as its timers do.</summary>
        public void Tick(string method)
        {
            // Reaches the private _client field and calls a parameterless private method on it;
            // renaming either makes Tick throw.
            object client = typeof(Platform).GetField("_client", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Platform);
            client.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(client, null);
        }

        public void Dispose()
        {
            Platform.Dispose();
            Ccu?.Dispose();
        }
    }
}
