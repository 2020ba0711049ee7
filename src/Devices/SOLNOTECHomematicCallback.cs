/*
 * The XML-RPC methods an interface calls on the callback listener: events are queued for notify,
 * a multicall runs each call in turn, listDevices answers what is known, newDevices relinks when a
 * device is unknown, and deleteDevices marks the devices gone. Anything else gets an empty reply.
 */
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.Devices
{
    public partial class SOLNOTECHomematic
    {
        private object handleCall(string method, List<object> args)
        {
            onConsole?.Invoke($"handleCall(method = {method}, count = {args.Count})");
            string id = args.Count > 0 ? args[0] as string ?? string.Empty : string.Empty;
            switch (method)
            {
                case "event":
                    if (args.Count >= 4) { eventQueue?.Enqueue(new DatapointEvent(id, args[1] as string, args[2] as string, args[3])); }
                    return string.Empty;

                case "system.multicall":
                    // Each result is wrapped in a one-item array, as a multicall answers.
                    List<object> results = new List<object>();
                    foreach (Dictionary<string, object> call in (args.FirstOrDefault() as List<object> ?? new List<object>()).OfType<Dictionary<string, object>>())
                    {
                        object parameters;
                        call.TryGetValue("params", out parameters);
                        results.Add(new List<object> { handleCall(memberText(call, "methodName"), parameters as List<object> ?? new List<object>()) });
                    }
                    return results;

                case "listDevices":
                    return listDevices(id);

                case "newDevices":
                    owner(id);
                    if ((args.ElementAtOrDefault(1) as List<object> ?? new List<object>()).OfType<Dictionary<string, object>>().Any(unknownEntry)) { scheduleRelink(); }
                    return string.Empty;

                case "deleteDevices":
                    owner(id);
                    foreach (object address in args.ElementAtOrDefault(1) as List<object> ?? new List<object>()) { deleted(address as string ?? string.Empty); }
                    return string.Empty;
            }
            return string.Empty;
        }
    }
}
