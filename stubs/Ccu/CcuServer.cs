// Stands in for the Homematic CCU (a device) on loopback only: the JSON-RPC web API, one XML-RPC
// listener per Interface, the registered callbacks, and the typed commands tests and stdin use.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml;

namespace Ccu
{
    public sealed class CcuServer : IDisposable
    {
        /// <summary>Interface name, plain XML-RPC port and TLS port, as a CCU has them.</summary>
        public static readonly IReadOnlyList<(string Name, int Port, int TlsPort)> Interfaces = new[]
        {
            ("BidCos-RF", 2001, 42001), ("HmIP-RF", 2010, 42010), ("BidCos-Wired", 2000, 42000)
        };

        private sealed class CcuFault : Exception
        {
            public int Code { get; }

            public CcuFault(int code, string message) : base(message)
            {
                Code = code;
            }
        }

        private readonly object gate = new object();
        private readonly CcuOptions options;
        private readonly Action<string> log;
        private readonly DeviceData data;
        private readonly HashSet<string> sessions = new HashSet<string>();
        private readonly List<Callback> callbacks = new List<Callback>();
        private readonly Dictionary<int, string> xmlPorts = new Dictionary<int, string>();
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly HttpClient http;
        private X509Certificate2 certificate;
        private WebApplication app;
        private bool disposed;

        private CcuServer(CcuOptions options)
        {
            this.options = options ?? new CcuOptions();
            log = this.options.Log ?? Console.WriteLine;
            string file = string.IsNullOrEmpty(this.options.DataFile) ? Path.Combine(AppContext.BaseDirectory, "devices.json") : this.options.DataFile;
            data = DeviceData.Load(file);
            foreach ((string name, int port, int tlsPort) in Interfaces)
            {
                xmlPorts[this.options.Tls ? tlsPort : port] = name;
            }
            SocketsHttpHandler handler = new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(3) };
            handler.SslOptions.RemoteCertificateValidationCallback = (sender, cert, chain, errors) => true;
            http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
        }

        /// <summary>Loads the devices, binds every port on 127.0.0.1 and returns once listening.</summary>
        public static CcuServer Start(CcuOptions options)
        {
            CcuServer server = new CcuServer(options);
            try
            {
                server.Listen();
            }
            catch
            {
                server.Dispose();
                throw;
            }
            return server;
        }

        /// <summary>Signalled when the host shuts down (Ctrl+C, SIGTERM or Dispose).</summary>
        public CancellationToken Stopping => app?.Lifetime.ApplicationStopping ?? CancellationToken.None;

        public CcuOptions Options => options;

        private void Listen()
        {
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = Array.Empty<string>(), ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders();
            builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(1));
            if (options.Tls)
            {
                certificate = SelfSigned();
            }
            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                foreach (int port in xmlPorts.Keys.Prepend(options.Port))
                {
                    kestrel.Listen(IPAddress.Loopback, port, listen =>
                    {
                        if (certificate != null)
                        {
                            listen.UseHttps(certificate);
                        }
                    });
                }
            });
            app = builder.Build();
            app.Run(Handle);
            app.StartAsync().GetAwaiter().GetResult();
            string scheme = options.Tls ? "https" : "http";
            log($"CCU stand-in: JSON-RPC {scheme}://127.0.0.1:{options.Port}/homematic/, XML-RPC " + string.Join(", ", xmlPorts.Select(p => $"{p.Value} {scheme}://127.0.0.1:{p.Key}/")) + $", {data.Devices.Count} devices, {data.Programs.Count} programs");
        }

        private static X509Certificate2 SelfSigned()
        {
            using (RSA rsa = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("localhost");
                names.AddIpAddress(IPAddress.Loopback);
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                using (X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)))
                {
                    return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
                }
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
                foreach (Callback callback in callbacks)
                {
                    callback.Close();
                }
                callbacks.Clear();
            }
            stop.Cancel();
            if (app != null)
            {
                try
                {
                    app.StopAsync(TimeSpan.FromSeconds(1)).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    log("stop: " + ex.Message);
                }
                ((IDisposable)app).Dispose();
            }
            http.Dispose();
            certificate?.Dispose();
        }

        // ====================================================================
        // Typed commands
        // ====================================================================

        /// <summary>A value changed at the device: stored (with its effects) and posted as events.</summary>
        public void Set(string address, string key, object value)
        {
            lock (gate)
            {
                (CcuDevice device, CcuChannel channel) = Find(address, null) ?? throw new ArgumentException("unknown channel " + address);
                Store(device, channel, key, value);
            }
        }

        /// <summary>Same as Set with the value given as text (true/false, a number, else text).</summary>
        public void Set(string address, string key, string value)
        {
            Set(address, key, DeviceData.Parse(value));
        }

        /// <summary>A key press on a remote: event PRESS_SHORT or PRESS_LONG with value true.</summary>
        public void Press(string channelAddress, bool longPress)
        {
            Set(channelAddress, longPress ? "PRESS_LONG" : "PRESS_SHORT", (object)true);
        }

        /// <summary>Adds a program without actions and returns its id.</summary>
        public string AddProgram(string name)
        {
            lock (gate)
            {
                int last = data.Programs.Select(p => int.TryParse(p.Id, out int n) ? n : 0).DefaultIfEmpty(1000).Max();
                CcuProgram program = new CcuProgram { Id = (Math.Max(last, 1000) + 1).ToString(), Name = name };
                data.Programs.Add(program);
                return program.Id;
            }
        }

        /// <summary>Removes a device and sends deleteDevices to every callback of its Interface.</summary>
        public void Delete(string address)
        {
            lock (gate)
            {
                string deviceAddress = address.Split(':')[0];
                CcuDevice device = data.Devices.FirstOrDefault(d => d.Address == deviceAddress) ?? throw new ArgumentException("unknown device " + address);
                data.Devices.Remove(device);
                List<object> addresses = new List<object> { device.Address };
                addresses.AddRange(device.Channels.Select(c => c.Address));
                foreach (Callback callback in callbacks.Where(c => c.Interface == device.Interface))
                {
                    callback.Post("deleteDevices", new List<object> { callback.Id, addresses });
                }
            }
        }

        /// <summary>Current value of a channel datapoint, or null when there is none.</summary>
        public object GetValue(string address, string key)
        {
            lock (gate)
            {
                (CcuDevice, CcuChannel Channel)? found = Find(address, null);
                return found != null && found.Value.Channel.Values.TryGetValue(key, out object value) ? value : null;
            }
        }

        /// <summary>The registered callback urls.</summary>
        public IReadOnlyCollection<string> Callbacks
        {
            get
            {
                lock (gate)
                {
                    return callbacks.Select(c => c.Url).Distinct().ToList();
                }
            }
        }

        // ====================================================================
        // State (callers hold gate)
        // ====================================================================

        private (CcuDevice Device, CcuChannel Channel)? Find(string address, string iface)
        {
            foreach (CcuDevice device in data.Devices.Where(d => iface == null || d.Interface == iface))
            {
                CcuChannel channel = device.Channels.FirstOrDefault(c => c.Address == address);
                if (channel != null)
                {
                    return (device, channel);
                }
            }
            return null;
        }

        // Stores one value and its effects.
        private void Store(CcuDevice device, CcuChannel channel, string key, object value)
        {
            Store(device, channel, new[] { new KeyValuePair<string, object>(key, value) });
        }

        // Stores the values of one write, applies the channel's effects, and queues the events
        // (one system.multicall when several values were stored) for the Interface's callbacks.
        private void Store(CcuDevice device, CcuChannel channel, IEnumerable<KeyValuePair<string, object>> writes)
        {
            List<(string, string, object)> stored = new List<(string, string, object)>();
            foreach (KeyValuePair<string, object> write in writes)
            {
                object value = Put(channel, write.Key, write.Value, stored);
                // A boolean trigger written false (AUTO_MODE false, say) sets nothing else.
                if (channel.Effects.TryGetValue(write.Key, out Dictionary<string, object> effect) && !(value is bool b && !b))
                {
                    foreach (KeyValuePair<string, object> also in effect)
                    {
                        Put(channel, also.Key, also.Value, stored);
                    }
                }
            }
            if (stored.Count == 0)
            {
                return;
            }
            log($"stored {string.Join(", ", stored.Select(s => $"{s.Item1} {s.Item2}={XmlRpc.Show(s.Item3)}"))}");
            foreach (Callback callback in callbacks.Where(c => c.Interface == device.Interface))
            {
                callback.PostEvents(stored);
            }
        }

        private static object Put(CcuChannel channel, string key, object value, List<(string, string, object)> stored)
        {
            channel.Values.TryGetValue(key, out object old);
            value = DeviceData.Coerce(old, value);
            channel.Values[key] = value;
            stored.Add((channel.Address, key, value));
            return value;
        }

        private List<object> Descriptions(string iface)
        {
            List<object> list = new List<object>();
            foreach (CcuDevice device in data.Devices.Where(d => d.Interface == iface))
            {
                list.Add(device.Description());
                list.AddRange(device.Channels.Select(c => c.Description(device.Address)));
            }
            return list;
        }

        // ====================================================================
        // HTTP
        // ====================================================================

        private async Task Handle(HttpContext context)
        {
            int port = context.Connection.LocalPort;
            if (context.Request.Method != "POST")
            {
                context.Response.StatusCode = 405;
                return;
            }
            string body;
            using (StreamReader reader = new StreamReader(context.Request.Body, Encoding.UTF8))
            {
                body = await reader.ReadToEndAsync();
            }
            if (port == options.Port)
            {
                // Any path under /homematic is served. A real CCU serves its JSON-RPC API at
                // /api/homematic.cgi, which this stub answers with 404.
                if (!context.Request.Path.StartsWithSegments("/homematic", StringComparison.OrdinalIgnoreCase))
                {
                    context.Response.StatusCode = 404;
                    return;
                }
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonRpc(body));
            }
            else if (xmlPorts.TryGetValue(port, out string iface))
            {
                if (!Authorized(context.Request.Headers.Authorization.ToString()))
                {
                    log($"xml {iface}: 401 (missing or wrong basic authentication)");
                    context.Response.StatusCode = 401;
                    context.Response.Headers.WWWAuthenticate = "Basic realm=\"CCU\"";
                    return;
                }
                context.Response.ContentType = "text/xml";
                await context.Response.WriteAsync(XmlRpcCall(iface, body));
            }
            else
            {
                context.Response.StatusCode = 404;
            }
        }

        private bool Authorized(string header)
        {
            if (string.IsNullOrEmpty(options.Username))
            {
                return true;
            }
            if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            try
            {
                string pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
                return pair == options.Username + ":" + (options.Password ?? "");
            }
            catch (FormatException)
            {
                return false;
            }
        }

        // ====================================================================
        // JSON-RPC web API
        // ====================================================================

        private string JsonRpc(string body)
        {
            JsonNode id = null;
            JsonNode result = null;
            string error = null;
            try
            {
                JsonObject call = JsonNode.Parse(body) as JsonObject ?? throw new CcuFault(501, "request is not a JSON object");
                id = call["id"]?.DeepClone();
                string method = call["method"]?.ToString() ?? "";
                JsonObject parameters = call["params"] as JsonObject ?? new JsonObject();
                log($"json {method}" + (method == "Session.login" ? $" user={parameters["username"]}" : ""));
                lock (gate)
                {
                    result = JsonMethod(method, parameters);
                }
            }
            catch (CcuFault fault)
            {
                error = fault.Message;
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException || ex is InvalidOperationException)
            {
                error = "parse error: " + ex.Message;
            }
            if (error != null)
            {
                log("json error: " + error);
            }
            JsonObject reply = new JsonObject
            {
                ["version"] = "1.1",
                ["result"] = error == null ? result : null,
                ["error"] = error == null ? null : new JsonObject { ["name"] = "JSONRPCError", ["code"] = 501, ["message"] = error },
                ["id"] = id
            };
            return reply.ToJsonString();
        }

        private JsonNode JsonMethod(string method, JsonObject parameters)
        {
            if (method == "Session.login")
            {
                string user = parameters["username"]?.ToString() ?? "";
                string password = parameters["password"]?.ToString() ?? "";
                if (!string.IsNullOrEmpty(options.Username) && (user != options.Username || password != (options.Password ?? "")))
                {
                    throw new CcuFault(501, "invalid username or password");
                }
                string session = Convert.ToHexString(RandomNumberGenerator.GetBytes(10));
                sessions.Add(session);
                return session;
            }
            string sessionId = parameters["sessionId"]?.ToString() ?? "";
            if (!sessions.Contains(sessionId))
            {
                throw new CcuFault(501, "access denied: unknown session");
            }
            switch (method)
            {
                case "Session.logout":
                    sessions.Remove(sessionId);
                    return true;
                case "Interface.getVersion":
                    return data.Version;
                case "Device.listAll":
                    JsonArray devices = new JsonArray();
                    foreach (CcuDevice device in data.Devices)
                    {
                        JsonArray channels = new JsonArray();
                        foreach (CcuChannel channel in device.Channels)
                        {
                            channels.Add(new JsonObject { ["address"] = channel.Address, ["name"] = channel.Name });
                        }
                        devices.Add(new JsonObject { ["address"] = device.Address, ["name"] = device.Name, ["channels"] = channels });
                    }
                    return devices;
                case "Program.getAll":
                    JsonArray programs = new JsonArray();
                    foreach (CcuProgram program in data.Programs)
                    {
                        programs.Add(new JsonObject { ["id"] = program.Id, ["name"] = program.Name, ["isInternal"] = false });
                    }
                    return programs;
                case "runScript":
                    string programId = parameters["id"]?.ToString() ?? "";
                    CcuProgram run = data.Programs.FirstOrDefault(p => p.Id == programId) ?? throw new CcuFault(501, "unknown program " + programId);
                    log($"run program {run.Id} \"{run.Name}\" ({run.Actions.Count} actions)");
                    foreach (CcuAction action in run.Actions)
                    {
                        (CcuDevice, CcuChannel)? target = Find(action.Address, null);
                        if (target == null)
                        {
                            log($"program {run.Id}: unknown channel {action.Address}");
                            continue;
                        }
                        Store(target.Value.Item1, target.Value.Item2, action.Key, action.Value);
                    }
                    return true;
                default:
                    throw new CcuFault(501, "unknown method " + method);
            }
        }

        // ====================================================================
        // XML-RPC Interfaces
        // ====================================================================

        private string XmlRpcCall(string iface, string body)
        {
            try
            {
                (string method, List<object> args) = XmlRpc.ParseCall(body);
                log($"xml {iface} {method}({string.Join(", ", args.Select(XmlRpc.Show))})");
                lock (gate)
                {
                    return XmlRpc.Response(XmlMethod(iface, method, args));
                }
            }
            catch (CcuFault fault)
            {
                log($"xml {iface} fault {fault.Code}: {fault.Message}");
                return XmlRpc.Fault(fault.Code, fault.Message);
            }
            catch (Exception ex) when (ex is XmlException || ex is FormatException)
            {
                log($"xml {iface} invalid call: {ex.Message}");
                return XmlRpc.Fault(-1, "invalid XML-RPC call");
            }
        }

        private object XmlMethod(string iface, string method, List<object> args)
        {
            switch (method)
            {
                case "listDevices":
                    return Descriptions(iface);
                case "getParamset":
                    // The stand-in keeps no device configuration: MASTER reads empty and drops writes.
                    CcuChannel read = Channel(iface, args, 2);
                    return Paramset(args) == "VALUES" ? new Dictionary<string, object>(read.Values) : new Dictionary<string, object>();
                case "setValue":
                    (CcuDevice device, CcuChannel channel) = Target(iface, args, 3);
                    // Any key is stored, with no check that the channel has such a datapoint; a
                    // real CCU rejects an unknown parameter with a fault.
                    Store(device, channel, Text(args[1]), args[2]);
                    return "";
                case "putParamset":
                    (CcuDevice owner, CcuChannel target) = Target(iface, args, 3);
                    Dictionary<string, object> values = args[2] as Dictionary<string, object> ?? throw new CcuFault(-1, "putParamset needs a struct");
                    if (Paramset(args) == "VALUES")
                    {
                        Store(owner, target, values);
                    }
                    return "";
                case "init":
                    Init(iface, args.Count > 0 ? Text(args[0]) : "", args.Count > 1 ? Text(args[1]) : "");
                    return "";
                case "ping":
                    string id = args.Count > 0 ? Text(args[0]) : "";
                    foreach (Callback callback in callbacks.Where(c => c.Interface == iface && c.Id == id))
                    {
                        callback.Post("event", new List<object> { id, "CENTRAL", "PONG", id });
                    }
                    return true;
                case "system.listMethods":
                    // Only these seven methods are listed and answered. A real CCU interface also
                    // offers methods such as getValue, getDeviceDescription and
                    // getParamsetDescription, which here get the unknown-method fault.
                    return new List<object> { "listDevices", "getParamset", "setValue", "putParamset", "init", "ping", "system.listMethods" };
                default:
                    throw new CcuFault(-1, "unknown method " + method);
            }
        }

        // The paramset key of getParamset and putParamset: VALUES or MASTER.
        private static string Paramset(List<object> args)
        {
            string key = Text(args[1]);
            return key == "VALUES" || key == "MASTER" ? key : throw new CcuFault(-1, "unknown paramset " + key);
        }

        private static string Text(object value)
        {
            return value as string ?? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
        }

        private (CcuDevice, CcuChannel) Target(string iface, List<object> args, int count)
        {
            if (args.Count < count)
            {
                throw new CcuFault(-1, "expected " + count + " arguments");
            }
            return Find(Text(args[0]), iface) ?? throw new CcuFault(-2, "unknown channel " + Text(args[0]) + " on " + iface);
        }

        private CcuChannel Channel(string iface, List<object> args, int count)
        {
            return Target(iface, args, count).Item2;
        }

        // init(url, id) registers; init(url) or an empty id drops the url. Callers hold gate.
        private void Init(string iface, string url, string id)
        {
            if (url == "")
            {
                throw new CcuFault(-1, "init needs a url");
            }
            foreach (Callback old in callbacks.Where(c => c.Interface == iface && c.Url == url).ToList())
            {
                old.Close();
                callbacks.Remove(old);
                log($"callback {url} removed from {iface}");
            }
            if (id == "")
            {
                return;
            }
            Callback callback = new Callback(url, id, iface, http, log, stop.Token);
            callbacks.Add(callback);
            log($"callback {url} registered on {iface} as {id}");
            // As a CCU does after init: ask what the client knows, then announce what it lacks.
            Task.Run(async () =>
            {
                await Task.Delay(200, stop.Token);
                callback.Post("listDevices", new List<object> { id }, reply => Announce(callback, reply));
            });
        }

        private void Announce(Callback callback, object known)
        {
            HashSet<string> have = new HashSet<string>((known as List<object> ?? new List<object>()).OfType<Dictionary<string, object>>()
                .Select(d => d.TryGetValue("ADDRESS", out object a) ? Text(a) : ""));
            List<object> fresh;
            lock (gate)
            {
                fresh = Descriptions(callback.Interface).Cast<Dictionary<string, object>>().Where(d => !have.Contains(Text(d["ADDRESS"]))).Cast<object>().ToList();
            }
            callback.Post("newDevices", new List<object> { callback.Id, fresh });
        }
    }
}
