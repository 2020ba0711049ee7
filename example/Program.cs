// The example host: it plays the controller's part and no more. It creates the platform, applies
// the first step with the option values, prints the paired devices and hands typed commands on.
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.SimplSharp;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Homematic.Platform;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Wrappers in the order they were paired; a wrapper's position plus one is the number
        /// typed at the prompt. The pairing callback and the command loop both use it, so every
        /// access takes a lock on it.
        /// </summary>
        private static readonly List<IPlatformExtension> numbered = new List<IPlatformExtension>();

        public static int Main(string[] args)
        {
            // Only the options given on the command line get an entry, keyed by setting id;
            // settings left out are not in the dictionary at all.
            var values = new Dictionary<string, DriverEntityValue?>();
            var action = DataDrivenConfigurationController.ApplyConfigurationAction.Apply;
            for (int i = 0; i < args.Length; i++)
            {
                string next() => i + 1 < args.Length ? args[++i] : string.Empty;
                switch (args[i])
                {
                    case "--ip": values["IP"] = new DriverEntityValue(next()); break;
                    case "--port": values["TCPPort"] = new DriverEntityValue(next()); break;
                    case "--username": values["TestUsername"] = new DriverEntityValue(next()); break;
                    case "--password": values["TestPassword"] = new DriverEntityValue(next()); break;
                    // Flag options take no value and store true.
                    case "--tls": values["TLSEnable"] = new DriverEntityValue(true); break;
                    case "--tls-port": values["TLSPort"] = new DriverEntityValue(next()); break;
                    case "--as-lights": values["AsLights"] = new DriverEntityValue(true); break;
                    case "--native-sensors": values["NativeSensors"] = new DriverEntityValue(true); break;
                    case "--scale": values["TempScale"] = new DriverEntityValue(next()); break;
                    case "--firmware": CrestronConsole.Firmware = next(); break;
                    case "--test": action = DataDrivenConfigurationController.ApplyConfigurationAction.TestConnection; break;
                    // Any unknown option ends the run with exit code 2 before a platform is
                    // created.
                    default: Console.WriteLine("unknown option " + args[i]); return 2;
                }
            }

            Console.WriteLine($"firmware \"{SOLNOTECHomeVersion.version()}\", at least 2.8: {SOLNOTECHomeVersion.atLeast(2, 8)}");
            var platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
            Console.WriteLine("settings:");
            foreach (var item in platform.Configuration.Items)
                Console.WriteLine($"  {item.Id} ({item.Kind}) {item.Label} default {item.Default}");

            // The callbacks are set before ApplyConfiguration, so wrappers reported while it runs
            // are caught too. onPaired adds the wrapper before showing it because show prints
            // nothing for a wrapper that is not in the list.
            platform.onPaired = wrapper => { lock (numbered) numbered.Add(wrapper); show("paired", wrapper); };
            platform.onChanged = wrapper => show("update", wrapper);
            platform.onReported = message => Console.WriteLine("error: " + message);
            platform.onListed = () => Console.WriteLine("listing complete");

            // Step "Step1" with the collected values; the result maps item ids to error text.
            var errors = platform.ApplyConfiguration(action, "Step1", values);
            foreach (var error in errors) Console.WriteLine($"error {error.Key}: {error.Value}");
            // The connection test passes only when ApplyConfiguration returned no errors.
            if (action == DataDrivenConfigurationController.ApplyConfigurationAction.TestConnection)
                Console.WriteLine(errors.Count == 0 ? "connection test: ok" : "connection test: failed");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // At most three parts, so the value keeps its spaces: "1 mode Heat now" gives "1",
                // "mode", "Heat now".
                var words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (words[0] == "quit") break;
                // The list is copied under the lock and each copied wrapper is printed.
                if (words[0] == "list") { lock (numbered) numbered.ToList().ForEach(x => show("device", x)); continue; }
                IPlatformExtension target = null;
                // Numbers count from 1, so "2" picks numbered[1]; a non-number, 0 or a number past
                // the end leaves target null.
                lock (numbered) if (int.TryParse(words[0], out int n) && n >= 1 && n <= numbered.Count) target = numbered[n - 1];
                if (target == null || words.Length < 2) { Console.WriteLine("commands: list, <n> <command> [value], quit"); continue; }
                // A command with no value passes an empty string; the wrapper answers false when
                // it does not take the command.
                bool done = target.Command(words[1], words.Length > 2 ? words[2] : string.Empty);
                Console.WriteLine(done ? "sent" : "not taken: " + words[1]);
            }
            // Reached on "quit" or at the end of input.
            platform.Dispose();
            return 0;
        }

        private static void show(string what, IPlatformExtension wrapper)
        {
            int n;
            // IndexOf gives -1 for an unknown wrapper, so n is 0 and nothing is printed.
            lock (numbered) n = numbered.IndexOf(wrapper) + 1;
            if (n == 0) return;
            // The kind is the type name with the prefix removed, so a type named
            // CPLLCSDKPairedLight shows as "Light".
            string kind = wrapper.GetType().Name.Replace("CPLLCSDKPaired", string.Empty);
            string state = string.Join(", ", wrapper.State.Select(x => $"{x.Key}={x.Value}"));
            Console.WriteLine($"{what} {n} {kind} ({wrapper.UxCategory}) \"{wrapper.Name}\" {state}");
        }
    }
}
