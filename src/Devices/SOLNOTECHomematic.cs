/*
 * Connects to a Homematic-style central unit over two channels: a JSON-RPC web API under
 * /homematic/ for the login session, names, programs and script runs, and one XML-RPC endpoint per
 * radio or wired Interface for device lists, values, writes and callback registration. Link tears
 * down any earlier link, builds the HTTP helpers, write and event queues and the callback
 * listener, then attemptLink logs in, reads names and programs, logs out, lists each Interface's
 * devices, loads the channel and state maps, assembles the exposed devices, registers the callback
 * and starts the keep-alive. Writes and program runs go through setQueue to set, and events
 * dequeued from eventQueue go to notify. keepAlive pings the Interfaces and schedules relink or
 * retry, and linkGate keeps Link, retry, relink and teardown from overlapping.
 */
using SOLNOTEC.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Devices
{
    public partial class SOLNOTECHomematic : SOLNOTEC.BaseClass.SOLNOTECBaseActions
    {
        // Link retry cadence and the idle window that triggers the keep-alive probe.
        public const int retrySeconds = 60;
        /// <summary>
        /// Cap for the doubling retry delay in armRetry: starting from retrySeconds the delays run
        /// 60, 120, 240, 300, 300 and so on.
        /// </summary>
        public const int retryMaximum = 300;
        /// <summary>
        /// Timeout handed to the throw-away HTTP helper that checkLogin builds for its probe.
        /// </summary>
        public const int checkSeconds = 5;
        /// <summary>
        /// Interval of the repeating keep-alive timer that runs keepAlive.
        /// </summary>
        public const int keepSeconds = 60;
        /// <summary>
        /// Base silence limit for an Interface that sends no callbacks; keepAlive multiplies it by
        /// 2 to the power of min(4, Silences), so 180, 360, 720, 1440 and at most 2880.
        /// </summary>
        public const int silentSeconds = 180;

        /// <summary>
        /// Listener port used when Link is given a port outside 1..65535.
        /// </summary>
        public const int cCallbackPort = 9293;
        /// <summary>
        /// Path the listener binds under; it is also part of the URL that init registers with, and
        /// that unlink deregisters from, each Interface.
        /// </summary>
        public const string cPath = "/homematic/";

        // Device id of the Programs device.
        public const string cProgramsId = "programs";
        /// <summary>
        /// keepCount is only incremented when a keepAlive tick reaches its end, so ticks that
        /// return early (offline, going online, new Interface) do not count toward a refresh.
        /// </summary>
        public const int programTicks = 10;           // keep-alive ticks between program refreshes

        // Owned transports shared by every Link.
        private SOLNOTECHttp callApi;
        /// <summary>
        /// Listener receiving the Interfaces' XML-RPC calls; set by ensureCallback, cleared by
        /// unlink or by Dispose when the gate is busy.
        /// </summary>
        private SOLNOTECHttpCws callback;
        /// <summary>
        /// Serializes writes and program runs onto one worker that calls set; null while unlinked,
        /// and setValue, putParamset and runProgram then drop the request.
        /// </summary>
        private PCQueue<SetRequest> setQueue;
        /// <summary>
        /// Worker whose dequeued events go to notify; created and cleared together with setQueue.
        /// </summary>
        private PCQueue<DatapointEvent> eventQueue;
        /// <summary>
        /// One-shot timer armed by armRetry while no Interface answers.
        /// </summary>
        private SOLNOTECTimer retryTimer;
        /// <summary>
        /// Repeating timer driving keepAlive, replaced by startKeepAlive after each successful
        /// attempt.
        /// </summary>
        private SOLNOTECTimer keepTimer;
        /// <summary>
        /// One-shot timer for relink, replaced under timerLock by scheduleRelink.
        /// </summary>
        private SOLNOTECTimer relinkTimer;

        /// <summary>
        /// Counter for the JSON-RPC envelope id; incremented with Interlocked so concurrent callers
        /// get distinct ids.
        /// </summary>
        private int batchId;
        /// <summary>
        /// Set once by Dispose and checked between the long steps of Link, retry, relink and
        /// attemptLink so they stop early and release resources.
        /// </summary>
        private bool disposing;
        /// <summary>
        /// True after a successful attemptLink; relink clears it while relinking and unlink clears
        /// it, and retry, relink and keepAlive return early depending on it.
        /// </summary>
        private bool isReady;
        /// <summary>
        /// Backs isOnline; attemptLink sets it on success, unlink clears it, and keepAlive sets it
        /// from whether any present Interface answered the ping.
        /// </summary>
        private bool loggedIn;
        /// <summary>
        /// True once register ran with a live listener and a callback host; gates deregistration in
        /// unlink and silence detection in keepAlive.
        /// </summary>
        private bool registered;
        /// <summary>
        /// Cleared by Link and set only by keepAlive on a 401 or 403 ping reply.
        /// </summary>
        private bool invalidLogin;  // one-shot so a wrong password is reported once
        /// <summary>
        /// Counts completed keepAlive ticks for the program refresh.
        /// </summary>
        private int keepCount;

        /// <summary>
        /// Held by Link, retry, relink and Dispose's teardown, and tried without waiting by
        /// keepAlive before restarting the listener, so only one of them rebuilds or releases the
        /// link at a time.
        /// </summary>
        private readonly object linkGate = new object();
        /// <summary>
        /// Serializes every JSON-RPC post on the shared API helper; XML-RPC calls lock on their own
        /// Interface helper instead.
        /// </summary>
        private readonly object httpLock = new object();
        /// <summary>
        /// Guards only the replacement of relinkTimer, which keepAlive may trigger from several
        /// paths.
        /// </summary>
        private readonly object timerLock = new object();

        // Device states by address and per-channel datapoint values.
        private readonly Dictionary<string, HomematicChannel> channelMap = new Dictionary<string, HomematicChannel>();
        /// <summary>
        /// Device states keyed by device address; channelMap holds channels keyed by their channel
        /// address, which contains a ':'. load locks channelMap before stateMap when replacing
        /// both.
        /// </summary>
        private readonly Dictionary<string, HomematicState> stateMap = new Dictionary<string, HomematicState>();
        /// <summary>
        /// Device address to the exposed devices built from that device; rebuilt whole by assemble
        /// and read through devicesAt as a copy.
        /// </summary>
        private readonly Dictionary<string, List<IHomematicDevice>> byAddress = new Dictionary<string, List<IHomematicDevice>>();

        /// <summary>
        /// Reset to retrySeconds by each Link and doubled by armRetry after every arm.
        /// </summary>
        private int retryDelay = retrySeconds;  // grows to retryMaximum

        // Optional login. Leave the username empty for an open Interface.
        public string Username { get; private set; } = string.Empty;
        /// <summary>
        /// Used both for the JSON-RPC Session.login and, when a username is set, as basic
        /// authentication on every Interface helper.
        /// </summary>
        public string Password { get; private set; } = string.Empty;
        public bool UseTls { get; private set; } = false;   // enables the Interface's *-Sec TLS ports

        // Port and address the Interface calls back on; chosen at Link time.
        public int CallbackPort { get; private set; } = cCallbackPort;
        /// <summary>
        /// When left empty, Link fills it with the local address that reaches the Interface;
        /// register does nothing while it is empty.
        /// </summary>
        public string CallbackHost { get; private set; } = string.Empty;
        /// <summary>
        /// Set to the Interface address by identify.
        /// </summary>
        public string Name { get; private set; } = string.Empty;

        /// <summary>
        /// Follows loggedIn, so it turns false on a failed ping round in keepAlive even while the
        /// listener and queues stay up.
        /// </summary>
        public override bool isOnline { get { return loggedIn; } }
        /// <summary>
        /// False when no listener exists, so keepAlive restarts it and register skips registration.
        /// </summary>
        public bool isListening { get { return callback?.IsListening ?? false; } }

        /// <summary>
        /// Replaced with a fresh list of three Interfaces on each Link; unlink works on the list it
        /// read at its start.
        /// </summary>
        public List<HomematicInterface> Interfaces { get; private set; } = new List<HomematicInterface>(); // RPC interfaces (BidCos-RF, …)

        // Exposed devices by device id.
        public Dictionary<string, IHomematicDevice> Devices { get; private set; } = new Dictionary<string, IHomematicDevice>();
        /// <summary>
        /// Locked on the list object itself by attemptLink, refreshPrograms and programCount.
        /// </summary>
        public List<HomematicProgram> Programs { get; private set; } = new List<HomematicProgram>();

        public SOLNOTECHomematic() : base()
        {
            isCentigrade = true;
        }

        /// <summary>
        /// Summary for console output, built from the current address, firmware, counts and flags.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Address={0}, Name={1}, Firmware={2}, Devices={3}, Programs={4}, Online={5}, Listening={6}",
                                 Address, Name, FirmwareVersion, Devices.Count, Programs.Count, isOnline, isListening);
        }

        public override void Dispose()
        {
            onConsole?.Invoke("Dispose()");
            try
            {
                // Set before waiting for the gate so that a Link, retry or relink currently
                // holding it sees the flag and runs unlink(false) in its finally block.
                disposing = true;

                // A Link already holding the gate tears down here; otherwise only the listener is closed
                // so Dispose never blocks on an in-flight Link.
                if (Monitor.TryEnter(linkGate, 2000))
                {
                    try { unlink(true); }
                    finally { Monitor.Exit(linkGate); }
                }
                else
                {
                    // The active holder of linkGate will run unlink(false) on its way out, so only
                    // the listener is closed here to free the callback port at once.
                    onConsole?.Invoke("Dispose() - deferring teardown to active Link");
                    SOLNOTECHttpCws cleanup = callback; callback = null; cleanup?.Dispose();
                }

                // Runs after the local teardown or hand-off whether or not the gate was taken.
                base.Dispose();
            }
            catch (Exception ex)
            {
                onException?.Invoke("Dispose()", ex);
            }
        }

        /// <summary>
        /// Releases everything the link owns; full also deregisters from the Interfaces first,
        /// which Link uses and Dispose uses when it gets the gate, while the disposing paths of
        /// Link, retry and relink pass false.
        /// </summary>
        private void unlink(bool full)
        {
            onConsole?.Invoke($"unlink(full = {full})");

            // Snapshot of the Interface list so its helpers are the ones disposed at the end, even
            // if a later Link assigns a new list.
            List<HomematicInterface> owned = Interfaces;

            // A full teardown deregisters the callback from every answering Interface.
            if (full && registered && loggedIn)
            {
                foreach (HomematicInterface iface in owned.Where(i => i.Present))
                {
                    // An init carrying only the URL, without a callback id, is sent to drop the
                    // registration; it must run before the Interface helpers are disposed below
                    // because request needs them.
                    request(iface, "init", new object[] { string.Format("http://{0}:{1}{2}", CallbackHost, CallbackPort, cPath) });
                }
            }

            // Snapshot and clear owned handles first so no timer callback or dispatch fires into freed resources.
            SOLNOTECTimer retry = retryTimer, keep = keepTimer, relink = relinkTimer;
            SOLNOTECHttpCws cws = callback;
            PCQueue<SetRequest> setWorker = setQueue;
            PCQueue<DatapointEvent> eventWorker = eventQueue;
            SOLNOTECHttp api = callApi;
            retryTimer = null;
            keepTimer = null;
            relinkTimer = null;
            callback = null;
            setQueue = null;
            eventQueue = null;
            callApi = null;
            // Clearing these makes keepAlive, retry and relink return early and isOnline report
            // false before the handles are disposed.
            isReady = false;
            loggedIn = false;
            registered = false;

            retry?.Dispose();
            keep?.Dispose();
            relink?.Dispose();
            cws?.Dispose();
            setWorker?.Stop(false);
            eventWorker?.Stop(false);
            api?.Dispose();
            // Close the connections the Interfaces are holding.
            foreach (HomematicInterface iface in owned) { iface.http()?.Dispose(); }
        }

        /// <summary>
        /// Replaces the console callback and pushes it into each live HTTP helper, the listener and
        /// every exposed device, so logging follows the new sink without a relink.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            onConsole?.Invoke($"setConsole(console = {console != null})");
            if (callApi != null) { callApi.onConsole = console; }
            if (callback != null) { callback.onConsole = console; }
            foreach (HomematicInterface iface in Interfaces) { if (iface.http() != null) { iface.http().onConsole = console; } }
            foreach (IHomematicDevice device in deviceList()) { device.Device.onConsole = console; }
        }

        // Builds an HTTP helper for one host using the shared console and exception callbacks.
        private SOLNOTECHttp http(string host, int timeout, string contentType)
        {
            onConsole?.Invoke($"http(host = {host}, timeout = {timeout})");
            // Each helper carries the driver's own console and exception callbacks; the caller
            // owns and disposes it.
            SOLNOTECHttp api = new SOLNOTECHttp(false, true) { onConsole = onConsole, onException = onException };
            api.Link(host, timeout, contentType);
            return api;
        }

        // ====================================================================
        // JSON-RPC calls against the Interface's web API.
        // ====================================================================

        // The web API is served under /homematic/.
        private string url(string host, bool tls)
        {
            if (!tls) { return "http://" + host + cPath; }
            else { return "https://" + host + cPath; }
        }

        // Blocking XML-RPC call against one Interface.
        private object request(HomematicInterface iface, string method, object[] args)
        {
            // Returns null when the Interface has no helper, gives no answer or the call throws; a
            // 401 or 403 becomes a HomematicFault with that code; anything else is the parsed
            // XML-RPC reply.
            onConsole?.Invoke($"request(iface.Name = {iface?.Name}, method = {method})");
            SOLNOTECHttp api = iface?.http();
            if (api == null) { return null; }

            try
            {
                byte[] response;
                // Locking the per-Interface helper keeps the link, keep-alive and write worker
                // threads from posting on it at the same time while still letting different
                // Interfaces run in parallel.
                lock (api)
                {
                    response = api.postBytes(string.Empty, Encoding.UTF8.GetBytes(HomematicXmlRpc.call(method, args)), null, "text/xml");
                    if (!api.Answered) { return null; }
                    if (api.Status == 401 || api.Status == 403) { return new HomematicFault { Code = api.Status, Text = "Homematic Interface rejected the login" }; }
                }
                return HomematicXmlRpc.parseResponse(response);
            }
            catch (Exception ex) { onException?.Invoke($"request(iface.Name = {iface.Name}, method = {method})", ex); return null; }
        }

        // Blocking JSON-RPC call against the web API.
        private JToken request(SOLNOTECHttp api, string method, JObject parameters, out bool answered, out string error)
        {
            // Returns the result member, or null with error set to the server's message; answered
            // tells callers whether any HTTP reply arrived, which login uses to tell unreachable
            // from refused.
            onConsole?.Invoke($"request(method = {method})");
            answered = false; string text = null; error = null;

            try
            {
                // Missing parameters are sent as an empty object; the JSON-RPC version field is
                // "1.1".
                JObject envelope = new JObject { { "jsonrpc", "1.1" }, { "method", method }, { "params", parameters ?? new JObject() }, { "id", Interlocked.Increment(ref batchId) } };
                lock (httpLock) { text = api.postString("", envelope.ToString(Formatting.None), null, "application/json"); answered = api.Answered; }
                // A reply that is empty or does not start with '{' (for example an HTML page)
                // gives null while answered stays true.
                if (!answered || string.IsNullOrEmpty(text) || !text.TrimStart().StartsWith("{")) { return null; }

                JObject reply = JObject.Parse(text);
                JToken faulted = reply["error"];
                // A non-null error member wins over any result; its message is used when present,
                // otherwise the whole error object as compact JSON.
                if (faulted != null && faulted.Type != JTokenType.Null) { error = faulted["message"]?.ToString() ?? faulted.ToString(Formatting.None); return null; }
                return reply["result"];
            }
            catch (Exception ex) { onException?.Invoke($"request(method = {method})", ex); return null; }
        }

        // Session.login; returns the fresh session id, empty when the credentials are refused, null when unreachable.
        private string login(SOLNOTECHttp api, string username, string password)
        {
            // Three outcomes: a non-empty session id; string.Empty when the server answered with
            // an error that rejected reads as refused credentials; null for no reply or any other
            // failure. For example an error message containing "password" yields string.Empty,
            // while an answered non-JSON page leaves reason null and so yields null.
            onConsole?.Invoke("login() - username = " + username);
            JObject parameters = new JObject(); parameters.Add("username", username); parameters.Add("password", password);
            JToken answer = request(api, "Session.login", parameters, out bool heard, out string reason);
            if (!heard) { return null; }
            if (answer == null || answer.Type != JTokenType.String || string.IsNullOrEmpty(answer.ToString()))
            {
                onConsole?.Invoke("login() - no session: " + reason);
                if (!rejected(reason)) { return null; }
                return string.Empty;
            }
            return answer.ToString();
        }

        // True when a failed login reply reads as refused credentials.
        private bool rejected(string reason)
        {
            onConsole?.Invoke($"rejected(reason = {reason})");
            // Case-insensitive substring test; a null reason is treated as empty and so never
            // counts as refused.
            string text = (reason ?? string.Empty).ToLowerInvariant();
            return text.Contains("em_no_auth") || text.Contains("i_don_t_accept_requests") || text.Contains("password") || text.Contains("authenticat") || text.Contains("session");
        }

        // Session.logout, best-effort, so the Interface's session pool is not exhausted by repeated links.
        private void logout(SOLNOTECHttp api, string id)
        {
            onConsole?.Invoke("logout()");
            // Nothing is sent for a null or empty id, so callers can call it after a failed login.
            if (string.IsNullOrEmpty(id)) { return; }
            JObject parameters = new JObject(); parameters.Add("sessionId", id);
            request(api, "Session.logout", parameters, out bool _, out string _);
        }

        // ====================================================================
        // Link detection
        // ====================================================================

        // Reachability and credential probe: leaves the session logged out.
        public bool? checkLogin(string host, string username, string password, bool useTls)
        {
            // Tri-state result: null for an empty host, no reply or an exception, false when the
            // credentials are refused, true when a session was opened and closed again. It uses
            // its own short-lived helper and changes none of the driver's state.
            onConsole?.Invoke($"checkLogin(host = {host}, username = {username}, useTls = {useTls})");
            try
            {
                host = (host ?? string.Empty).Trim();
                if (host == string.Empty) { return null; }

                using (SOLNOTECHttp api = http(url(host, useTls), checkSeconds, "application/json"))
                {
                    string id = login(api, username ?? string.Empty, password ?? string.Empty);
                    // login returns null both for no reply and for errors that do not look like
                    // refused credentials.
                    if (id == null) { return null; }    // no reply - unreachable
                    if (id == string.Empty) { return false; }              // reachable, credentials rejected
                    logout(api, id); return true;
                }
            }
            catch (Exception ex) { onException?.Invoke("checkLogin", ex); }
            return null;
        }

        // Full Link: login, fetch devices and datapoint values, start
        // the event callback and the keep-alive.
        public bool Link(string host, string username, string password, bool useTls, int callbackPort, bool waitForServer = false, string callbackHost = "")
        {
            // Returns true when ready or when waitForServer keeps it retrying, false for an empty
            // address, refused login, missing server without waitForServer, disposal or an
            // exception.
            onConsole?.Invoke($"Link(host = {host}, username = {username}, useTls = {useTls}, callbackHost = {callbackHost}, callbackPort = {callbackPort}, waitForServer = {waitForServer})");
            try
            {
                lock (linkGate)
                {
                    try
                    {
                        // Checked on both sides of unlink because Dispose may set the flag while
                        // unlink is deregistering.
                        if (disposing) { return false; }
                        // unlink(true) drops the previous callback registration and releases the
                        // old helpers before new ones are built.
                        unlink(true);
                        if (disposing) { return false; }

                        Address = (host ?? string.Empty).Trim();
                        Username = (username ?? string.Empty).Trim();
                        Password = password ?? string.Empty;
                        UseTls = useTls;
                        // Out-of-range ports, including 0 and negatives, fall back to
                        // cCallbackPort.
                        CallbackPort = callbackPort > 0 && callbackPort <= 65535 ? callbackPort : cCallbackPort;
                        CallbackHost = (callbackHost ?? string.Empty).Trim();
                        retryDelay = retrySeconds;
                        invalidLogin = false;

                        // An empty address is reported through onInvalidIP and never reaches the
                        // retry path.
                        if (Address == string.Empty) { onInvalidIP?.Invoke(); return false; }

                        // Without a configured callback address, use the local address that reaches the Interface.
                        if (CallbackHost == string.Empty) { CallbackHost = SOLNOTECUdp.localAddressFor(Address, onConsole, onException); }

                        int colon = Address.IndexOf(':');
                        string hostOnly = colon > 0 && colon == Address.LastIndexOf(':') ? Address.Substring(0, colon) : Address;
                        string owner = handle(Address);

                        // The standard RPC interfaces are on fixed ports (or their *-Sec TLS variants).
                        Interfaces = new List<HomematicInterface>
                        {
                            new HomematicInterface { Name = "BidCos-RF",  Port = 2001, TlsPort = 42001 },
                            new HomematicInterface { Name = "HmIP-RF",    Port = 2010, TlsPort = 42010 },
                            new HomematicInterface { Name = "BidCos-Wired", Port = 2000, TlsPort = 42000 },
                        };
                        foreach (HomematicInterface iface in Interfaces)
                        {
                            iface.CallbackId = "SOLNOTEC" + handle(CallbackHost) + "_" + owner + "_" + iface.Name;   // owner-unique, so a peer driver never deregisters this one
                            // The XML-RPC helper goes to the host without its web port, on the
                            // Interface's plain or TLS port.
                            iface.http(http(useTls ? $"https://{hostOnly}:{iface.TlsPort}" : $"http://{hostOnly}:{iface.Port}", 15, "text/xml"));
                            // The XML-RPC ports use basic authentication only when a username is
                            // set, while the JSON API always goes through Session.login.
                            if (Username != string.Empty) { iface.http().AddBasicAuthentication(Username, Password); }
                        }
                        // Keeps the full address including any port, unlike the Interface helpers
                        // above.
                        callApi = http(url(Address, useTls), 15, "application/json");   // JSON-RPC API
                        // Named write and event workers.
                        PCQueue<SetRequest> worker = new PCQueue<SetRequest>(">>>SOLNOTECHomematic_setWorker<<<", ThreadPriority.Normal, 100);
                        PCQueue<DatapointEvent> eventWorker = new PCQueue<DatapointEvent>(">>>SOLNOTECHomematic_eventWorker<<<", ThreadPriority.Normal, 1000);
                        // Writes are executed by set and events by notify, each on its own worker
                        // so a slow write does not hold back incoming events.
                        worker.onDequeued = set; eventWorker.onDequeued = notify;
                        setQueue = worker; eventQueue = eventWorker;
                        // A failed bind is reported but does not stop the link; keepAlive tries to
                        // bind again once the link is ready.
                        ensureCallback(true);   // binds the listener that receives Interface events

                        foreach (IHomematicDevice device in deviceList()) { HomematicDevice.available(device); }

                        // A null result means no Interface answered - fatal unless waitForServer is set.
                        switch (attemptLink())
                        {
                            case true: return true;     // ready
                            case false: return false;   // login refused
                            case null:
                                if (!waitForServer) { onInvalidIP?.Invoke(); return false; }
                                onError?.Invoke("No Homematic Interface at " + Address + ", retrying");
                                armRetry();
                                return true;
                        }
                    }
                    finally
                    {
                        // When Dispose came in while the gate was held, the release is done here,
                        // without deregistration.
                        if (disposing) { unlink(false); }
                    }
                }
            }
            catch (Exception ex) { onException?.Invoke("Link", ex); }
            // Reached after an exception caught below.
            return false;
        }

        // An identifier made of letters, digits and underscores.
        private static string handle(string input)
        {
            // Builds an id fragment of the same length as the input; null gives an empty string.
            StringBuilder sb = new StringBuilder();
            string text = input ?? string.Empty;
            for (int n = 0; n < text.Length; n++) { char c = text[n]; sb.Append(char.IsLetterOrDigit(c) ? c : '_'); }
            return sb.ToString();
        }

        // Starts the listener on the configured port. Failure is reported only when asked to.
        private void ensureCallback(bool report)
        {
            // Leaves callback unchanged on failure; report is true from Link and false from
            // keepAlive so a lost listener is not reported again on every tick.
            onConsole?.Invoke($"ensureCallback(port = {CallbackPort}, report = {report})");
            if (disposing) { return; }
            bool duplicate = false;
            // onDuplicate is raised during cws.Link when the port is already taken, which selects
            // the "in use" message below.
            SOLNOTECHttpCws cws = new SOLNOTECHttpCws { onConsole = onConsole, onException = onException, onDuplicate = () => duplicate = true };
            cws.onRespondBody = respond;

            if (!cws.IsSupported || !cws.Link("http://*:" + CallbackPort + cPath))
            {
                cws.Dispose();
                if (report) { onError?.Invoke(duplicate ? "Driver Homematic, port " + CallbackPort + " in use. Stop other drivers." : "Driver Homematic, port " + CallbackPort + " refused. Admin required or port in use."); }
                return;
            }

            // The disposing check after the assignment catches a Dispose that ran while the
            // listener was binding, so a new listener is not left open after teardown.
            callback = cws;
            if (disposing && object.ReferenceEquals(callback, cws)) // if disposing and still assigned, then clear it
            {
                callback = null;
                cws.Dispose();
            }
        }

        // ====================================================================
        // Link attempt
        // ====================================================================

        // Logs in, reads firmware, device names and programs, lists the devices of every answering Interface and
        // reads their values. Returns true when ready, false when the login is refused, null when no Interface answers.
        private bool? attemptLink()
        {
            // Callers read the result differently: Link ends on true or false and arms a retry on
            // null, retry rearms only on null, and relink rearms on false or null.
            onConsole?.Invoke("attemptLink() - " + Address);
            SOLNOTECHttp api = callApi;
            // Returns false, not null, when already unlinked or disposing, so retry does not
            // rearm.
            if (api == null || disposing) { return false; }

            string id = login(api, Username, Password);

            // Null is no reply, empty means the password was wrong.
            if (id == null) { return null; }
            if (id == string.Empty)
            {
                onInvalidLogin?.Invoke();
                onError?.Invoke("Homematic " + Address + " rejected the login for " + (Username == string.Empty ? "(no username sent)" : Username));
                return false;
            }

            Dictionary<string, string> names;
            List<HomematicProgram> programs;

            // The session must close on every path.
            try
            {
                // Firmware, names and programs are read within one session; the finally logs it
                // out even when one of the reads throws.
                identify(api, id);
                names = deviceNames(api, id);
                programs = programList(api, id) ?? new List<HomematicProgram>();
            }
            finally { logout(api, id); }

            if (disposing) { return false; }

            List<Tuple<HomematicInterface, List<object>>> listed = new List<Tuple<HomematicInterface, List<object>>>();
            foreach (HomematicInterface iface in Interfaces)
            {
                // The Interface's reply is taken as that Interface's device descriptions when it
                // is a list; null, a fault or any other type means the Interface did not answer.
                object answer = request(iface, "listDevices", Array.Empty<object>());
                HomematicFault fault = answer as HomematicFault;
                if (fault != null && (fault.Code == 401 || fault.Code == 403))
                {
                    onInvalidLogin?.Invoke();
                    onError?.Invoke("Homematic interface " + iface.Name + " rejected the login for " + (Username == string.Empty ? "(no username sent)" : Username) + ".");
                    return false;
                }
                bool answered = answer is List<object>;
                onConsole?.Invoke($"list {iface.Name} answered = {answered} count = {(answer as List<object>)?.Count}");
                // An Interface that answered on an earlier attempt but not now ends the attempt
                // with null, so a retry follows instead of loading a device set without it.
                if (!answered && iface.Listed) { onError?.Invoke("Homematic interface " + iface.Name + " no longer answers on " + Address + ", retrying"); return null; }
                // Present is rechecked on every attempt, while Listed stays true once an Interface
                // has answered.
                iface.Present = answered;
                iface.Listed |= answered;
                if (answered) { listed.Add(Tuple.Create(iface, (List<object>)answer)); }
            }
            // No answering Interface at all is treated as unreachable, giving the caller the retry
            // path.
            if (listed.Count == 0) { onError?.Invoke("Homematic " + Address + " has no answering interface."); return null; }

            List<HomematicState> states = new List<HomematicState>();
            foreach (Tuple<HomematicInterface, List<object>> each in listed) { states.AddRange(deviceState(each.Item1, each.Item2, names)); }
            // The maps are replaced before the values are read so incoming events after this point
            // find the new channel objects.
            load(states);
            foreach (HomematicState state in states) { valuesFor(state); }

            if (disposing) { return false; }
            // The program list read during the session replaces the old one only after the
            // disposal check.
            lock (Programs) { Programs.Clear(); Programs.AddRange(programs); }
            // Flags are set before assemble, register and the keep-alive start so that events and
            // ticks arriving meanwhile are not dropped as not ready.
            loggedIn = true;
            isReady = true;
            isLinked = true;
            assemble(states);
            register();
            startKeepAlive();
            return true;
        }

        // Firmware version, name and model of the Interface.
        private void identify(SOLNOTECHttp api, string sessionId)
        {
            // The firmware version is kept from the previous read when the reply is missing or not
            // a string; Name and Model are set on every call.
            onConsole?.Invoke("identify()");
            JObject parameters = new JObject(); parameters.Add("sessionId", sessionId);
            JToken version = request(api, "Interface.getVersion", parameters, out bool _, out string _);
            if (version != null && version.Type == JTokenType.String) { FirmwareVersion = version.ToString(); }
            Name = Address;
            Model = "Homematic";
        }

        // Names of all devices and channels by address.
        private Dictionary<string, string> deviceNames(SOLNOTECHttp api, string sessionId)
        {
            // Returns an empty map on failure after reporting it, so the link continues with empty
            // device and channel names.
            onConsole?.Invoke("deviceNames()");
            Dictionary<string, string> names = new Dictionary<string, string>();
            JObject parameters = new JObject(); parameters.Add("sessionId", sessionId);
            JArray devices = request(api, "Device.listAll", parameters, out bool _, out string error) as JArray;
            if (devices == null) { onError?.Invoke("Cannot read the device names (" + (error ?? "no reply") + ")"); return names; }

            foreach (JObject device in devices.OfType<JObject>())
            {
                string address = device["address"]?.ToString() ?? string.Empty;
                // Device and channel addresses share one map; a repeated address keeps the name of
                // its last entry.
                if (address != string.Empty) { names[address] = device["name"]?.ToString() ?? string.Empty; }
                JArray channels = device["channels"] as JArray;
                if (channels != null)
                {
                    foreach (JObject channel in channels.OfType<JObject>())
                    {
                        string channelAddress = channel["address"]?.ToString() ?? string.Empty;
                        if (channelAddress != string.Empty) { names[channelAddress] = channel["name"]?.ToString() ?? string.Empty; }
                    }
                }
            }
            return names;
        }

        // The visible programs, sorted by name; null when the list cannot be read.
        private List<HomematicProgram> programList(SOLNOTECHttp api, string sessionId)
        {
            // An entry is kept only when it has a non-empty id and name and its isInternal member
            // is not "true" in any letter case; the result is sorted by name ignoring case.
            onConsole?.Invoke("programList()");
            List<HomematicProgram> programs = new List<HomematicProgram>();
            JObject parameters = new JObject(); parameters.Add("sessionId", sessionId);
            JArray all = request(api, "Program.getAll", parameters, out bool _, out string _) as JArray;
            // null, unlike an empty list, lets callers keep their current programs.
            if (all == null) { return null; }

            foreach (JObject entry in all.OfType<JObject>())
            {
                string id = entry["id"]?.ToString() ?? string.Empty;
                string name = entry["name"]?.ToString() ?? string.Empty;
                string hidden = entry["isInternal"]?.ToString() ?? "false";
                if (id != string.Empty && name != string.Empty && !hidden.Equals("true", StringComparison.OrdinalIgnoreCase)) { programs.Add(new HomematicProgram { Id = id, Name = name }); }
            }
            return programs.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // Builds the device states of one Interface from its device descriptions: entries without a parent are
        // devices, entries with a parent are their channels.
        private List<HomematicState> deviceState(HomematicInterface iface, List<object> descriptions, Dictionary<string, string> names)
        {
            // Two passes so a channel listed before its parent still finds it; channels whose
            // parent is not a device of this Interface are dropped.
            onConsole?.Invoke($"deviceState(iface.Name = {iface.Name}, count = {descriptions.Count})");
            Dictionary<string, HomematicState> grouped = new Dictionary<string, HomematicState>();
            List<Dictionary<string, object>> each = descriptions.OfType<Dictionary<string, object>>().ToList();
            foreach (Dictionary<string, object> entry in each)
            {
                string address = memberText(entry, "ADDRESS");
                if (address == string.Empty || memberText(entry, "PARENT") != string.Empty) { continue; }

                string name;
                names.TryGetValue(address, out name);
                HomematicState state = new HomematicState { Address = address, Interface = iface.Name, Type = memberText(entry, "TYPE"), Firmware = memberText(entry, "FIRMWARE") };
                state.Version = (int)HomematicXmlRpc.toDouble(entry.ContainsKey("VERSION") ? entry["VERSION"] : null).GetValueOrDefault();
                state.Name = name ?? string.Empty;
                grouped[address] = state;
            }

            foreach (Dictionary<string, object> entry in each)
            {
                string owner = memberText(entry, "PARENT");
                HomematicState device;
                if (owner == string.Empty || !grouped.TryGetValue(owner, out device)) { continue; }

                string address = memberText(entry, "ADDRESS");
                double? index = HomematicXmlRpc.toDouble(entry.ContainsKey("INDEX") ? entry["INDEX"] : null);
                string name;
                names.TryGetValue(address, out name);
                // A missing INDEX gives -1, and such channels are not stored.
                HomematicChannel channel = new HomematicChannel { Address = address, Index = (int)index.GetValueOrDefault(-1d), Type = memberText(entry, "TYPE") };
                channel.Name = name ?? string.Empty;
                channel.Version = (int)HomematicXmlRpc.toDouble(entry.ContainsKey("VERSION") ? entry["VERSION"] : null).GetValueOrDefault();

                // Channels are keyed by index, so a second channel with the same index replaces
                // the first.
                if (channel.Index >= 0) { lock (device.Channels) { device.Channels[channel.Index] = channel; } }
            }

            return grouped.Values.ToList();
        }

        // String form of one description member, an absent or null member being empty.
        private static string memberText(Dictionary<string, object> entry, string member)
        {
            // Keeps callers free of null checks: a missing key and a null value both read as
            // string.Empty.
            object value;
            if (!entry.TryGetValue(member, out value) || value == null) { return string.Empty; }
            return value.ToString();
        }

        // Reads the current values of the channels that carry readable datapoints.
        private void valuesFor(HomematicState device)
        {
            // Reads the VALUES paramset of channel 0 and of every channel whose type isRead
            // accepts, one blocking call each, stopping when disposal starts.
            onConsole?.Invoke("valuesFor() - " + device.Address);
            HomematicInterface iface = Interfaces.FirstOrDefault(i => i.Name == device.Interface);
            // A device whose Interface name is not in the current list gets no values.
            if (iface == null) { return; }

            foreach (HomematicChannel channel in device.channels())
            {
                if (disposing) { return; }
                if (channel.Index == 0 || HomematicDevice.isRead(channel.Type))
                {
                    Dictionary<string, object> values = request(iface, "getParamset", new object[] { channel.Address, "VALUES" }) as Dictionary<string, object>;
                    if (values != null) { channel.take(values); }
                }
            }
        }

        // Replaces the channel and device maps with the states just read.
        private void load(List<HomematicState> states)
        {
            // Builds the new maps outside the locks and swaps their contents in, so readers
            // holding a lock never see a half-filled map.
            onConsole?.Invoke($"load(count = {states.Count})");
            Dictionary<string, HomematicState> devices = states.ToDictionary(s => s.Address);
            Dictionary<string, HomematicChannel> channels = new Dictionary<string, HomematicChannel>();
            foreach (HomematicState state in states)
            {
                // A channel address that appears under two devices keeps the later one.
                foreach (HomematicChannel channel in state.channels()) { channels[channel.Address] = channel; }
            }

            lock (channelMap)
            {
                lock (stateMap)
                {
                    channelMap.Clear();
                    foreach (KeyValuePair<string, HomematicChannel> pair in channels) { channelMap[pair.Key] = pair.Value; }
                    stateMap.Clear();
                    foreach (KeyValuePair<string, HomematicState> pair in devices) { stateMap[pair.Key] = pair.Value; }
                }
            }
        }

        // ====================================================================
        // Retry, relink and keep-alive
        // ====================================================================

        // Arms a one-shot retry, doubling the delay up to retryMaximum.
        private void armRetry()
        {
            // Replaces any pending retry timer, then doubles the delay for the next arm, capped at
            // retryMaximum.
            onConsole?.Invoke($"armRetry(delay = {retryDelay})");
            retryTimer?.Dispose();
            retryTimer = new SOLNOTECTimer(retry, retryDelay, false, false);
            retryDelay = Math.Min(retryMaximum, retryDelay * 2);
        }

        private void retry()
        {
            // Does nothing once the link is ready or unlinked; a refused login ends the retries,
            // only a null result rearms.
            onConsole?.Invoke("retry()");
            try
            {
                lock (linkGate)
                {
                    try
                    {
                        // callApi is null after unlink, so a timer firing after teardown does
                        // nothing.
                        if (disposing || isReady || callApi == null) { return; }
                        if (!attemptLink().HasValue) { armRetry(); }
                    }
                    finally
                    {
                        if (disposing) { unlink(false); }
                    }
                }
            }
            catch (Exception ex) { onException?.Invoke("retry()", ex); }
        }

        // Schedules a relink shortly after, replacing any pending one.
        private void scheduleRelink()
        {
            // The 10-second delay lets several triggers from one tick collapse into one relink,
            // because each call replaces the pending timer.
            onConsole?.Invoke("scheduleRelink()");
            lock (timerLock)
            {
                relinkTimer?.Dispose();
                relinkTimer = new SOLNOTECTimer(relink, 10d, false, false);
            }
        }

        private void relink()
        {
            // Only runs from the ready state; clearing isReady first makes keepAlive ticks return
            // early and blocks a second relink until the attempt finishes.
            onConsole?.Invoke("relink()");
            try
            {
                lock (linkGate)
                {
                    try
                    {
                        if (disposing || !isReady) { return; }
                        isReady = false;
                        // Both a refused login and no answer hand over to armRetry, which keeps
                        // trying until a later attempt succeeds.
                        if (!attemptLink().GetValueOrDefault()) { armRetry(); }
                    }
                    finally
                    {
                        if (disposing) { unlink(false); }
                    }
                }
            }
            catch (Exception ex) { onException?.Invoke("relink()", ex); }
        }

        // Registers the callback with every present Interface.
        private void register()
        {
            // Registers with every Interface that answered on the last attempt; without a listener
            // or a callback host registered stays false and silence detection stays off.
            onConsole?.Invoke($"register(host = {CallbackHost}, port = {CallbackPort})");
            if (!isListening || CallbackHost == string.Empty) { return; }
            registered = true;
            foreach (HomematicInterface iface in Interfaces.Where(i => i.Present)) { register(iface); }
        }

        private void register(HomematicInterface iface)
        {
            onConsole?.Invoke("register() - " + iface.Name);
            // Resetting LastHeard before the call starts the silence window from the registration.
            iface.LastHeard = DateTime.UtcNow;
            // The init carries the callback URL and this Interface's owner-unique id, which owner
            // later matches against incoming calls.
            object reply = request(iface, "init", new object[] { string.Format("http://{0}:{1}{2}", CallbackHost, CallbackPort, cPath), iface.CallbackId });
            // A fault is reported but the Interface stays present; keepAlive re-registers it if it
            // remains silent.
            if (reply is HomematicFault) { onError?.Invoke(string.Format("Homematic interface {0} refused the callback registration: {1}", iface.Name, reply)); }
        }

        private void startKeepAlive()
        {
            onConsole?.Invoke("startKeepAlive()");
            keepTimer?.Dispose();
            // Replaces any earlier keep-alive timer so relinks do not stack ticks.
            keepTimer = new SOLNOTECTimer(keepAlive, keepSeconds, true, false);
        }

        // Periodic check: restarts a lost listener, pings every Interface, re-registers Interfaces that stayed silent,
        // reports going offline or online, and refreshes the programs every programTicks ticks.
        private void keepAlive()
        {
            // Whole tick is wrapped so one failing Interface call does not stop the repeating
            // timer.
            onConsole?.Invoke("keepAlive()");
            try
            {
                if (disposing || !isReady) { return; }

                // TryEnter with zero timeout: when a Link, retry or relink holds the gate the
                // listener restart waits for a later tick instead of blocking this one.
                if (!isListening && Monitor.TryEnter(linkGate, 0))
                {
                    try
                    {
                        if (!disposing && isReady)
                        {
                            ensureCallback(false);
                            if (isListening) { register(); }
                        }
                    }
                    finally { Monitor.Exit(linkGate); }
                }

                bool alive = false;
                bool appeared = false;
                List<HomematicInterface> silent = new List<HomematicInterface>();
                foreach (HomematicInterface iface in Interfaces)
                {
                    // Interfaces absent at the last attempt are only probed; if one now answers
                    // while a present one is alive, a relink lists its devices.
                    if (!iface.Present)
                    {
                        appeared |= request(iface, "listDevices", Array.Empty<object>()) is List<object>;
                        continue;
                    }

                    // A null reply means no HTTP answer and leaves alive unchanged for this
                    // Interface.
                    object reply = request(iface, "ping", new object[] { iface.CallbackId });
                    if (reply == null) { continue; }

                    alive = true;
                    HomematicFault fault = reply as HomematicFault;
                    // A rejected login still counts as alive; invalidLogin makes the report happen
                    // once until the next Link.
                    if (fault != null && (fault.Code == 401 || fault.Code == 403))
                    {
                        if (invalidLogin) { continue; }
                        invalidLogin = true;
                        onInvalidLogin?.Invoke();
                        onError?.Invoke("Homematic interface " + iface.Name + " rejected the login for " + (Username == string.Empty ? "(no username sent)" : Username) + ".");
                        continue;
                    }
                    // Any other fault is taken as ping not being supported, and such an Interface
                    // is left out of the silence check from then on.
                    if (fault != null && !iface.NoPing)
                    {
                        onConsole?.Invoke(string.Format("keepAlive() - {0} does not support ping ({1})", iface.Name, reply));
                        iface.NoPing = true;
                    }

                    // Example: with Silences at 2 the limit is 180 × 4 = 720 seconds; from 4 on it
                    // stays at 180 × 16 = 2880.
                    int limit = silentSeconds * (1 << Math.Min(4, iface.Silences));
                    if (registered && !iface.NoPing && (DateTime.UtcNow - iface.LastHeard).TotalSeconds > limit) { silent.Add(iface); }
                }

                // Both operands are evaluated; an Interface appearing while nothing present
                // answers waits for the online transition below.
                if (appeared & alive) { scheduleRelink(); return; }

                // Only a change of state acts: going offline refreshes each exposed device's
                // availability and updates it, coming back online schedules a relink; either way
                // the tick ends without a program refresh.
                if (alive != loggedIn)
                {
                    loggedIn = alive;
                    onError?.Invoke(alive ? "Homematic " + Address + " is back online." : "Homematic " + Address + " went offline.");
                    if (alive) { scheduleRelink(); return; }
                    foreach (IHomematicDevice device in deviceList())
                    {
                        HomematicDevice.available(device);
                        onUpdate?.Invoke(device.Device);
                    }
                    return;
                }

                // Each silent Interface is re-registered and its window restarted; the second
                // consecutive silence is reported, and a first silence also schedules a relink.
                bool first = false;
                foreach (HomematicInterface iface in silent)
                {
                    onConsole?.Invoke(string.Format("keepAlive() - {0} silent, silences = {1}", iface.Name, iface.Silences));
                    iface.Silences++;
                    if (iface.Silences == 2) { onError?.Invoke(string.Format("Homematic interface {0} sends no events to {1}:{2}.", iface.Name, CallbackHost, CallbackPort)); }
                    first |= iface.Silences == 1;
                    register(iface);
                    iface.LastHeard = DateTime.UtcNow;
                }
                if (first) { scheduleRelink(); }

                // Refreshes programs on every programTicks-th completed tick.
                if (++keepCount % programTicks == 0) { refreshPrograms(); }
            }
            catch (Exception ex) { onException?.Invoke("keepAlive()", ex); }
        }

        // Re-reads the program list and updates the Programs device when it changed.
        private void refreshPrograms()
        {
            // Opens its own session; an unreachable server or refused login skips the refresh
            // without a report.
            onConsole?.Invoke("refreshPrograms()");
            SOLNOTECHttp api = callApi;
            if (api == null || disposing) { return; }

            string id = login(api, Username, Password);
            if (string.IsNullOrEmpty(id)) { return; }

            List<HomematicProgram> programs;
            try { programs = programList(api, id); }
            finally { logout(api, id); }
            if (programs == null) { return; }

            bool changed;
            lock (Programs)
            {
                // Only the ordered id lists are compared, so a rename that keeps the ids does not
                // replace the list.
                changed = !Programs.Select(p => p.Id).SequenceEqual(programs.Select(p => p.Id));
                if (changed)
                {
                    Programs.Clear();
                    Programs.AddRange(programs);
                }
            }
            // onEnd is raised only when programsDevice created the Programs device just now.
            if (changed && programsDevice()) { onEnd?.Invoke(); }
        }

        // ====================================================================
        // Callback (XML-RPC calls from the Interfaces)
        // ====================================================================

        private Tuple<byte[], string> respond(string path, string body)
        {
            // Every call gets an XML-RPC body back: an unparsable request gives fault -1, and an
            // exception gives fault -1 with its message.
            onConsole?.Invoke($"respond(path = {path}, length = {body?.Length})");
            string text;
            try
            {
                Tuple<string, List<object>> call = HomematicXmlRpc.parseCall(body);
                text = call == null ? HomematicXmlRpc.fault(-1, "Invalid XML-RPC call") : HomematicXmlRpc.response(handleCall(call.Item1, call.Item2));
            }
            catch (Exception ex)
            {
                onException?.Invoke("respond()", ex);
                text = HomematicXmlRpc.fault(-1, ex.Message);
            }
            return Tuple.Create(Encoding.UTF8.GetBytes(text), "text/xml");
        }

        // Addresses and versions of the devices and channels known for one Interface.
        private List<object> listDevices(string interfaceId)
        {
            // Looking up the Interface through owner also counts the call as a sign of life; an
            // unknown callback id gives an empty list.
            onConsole?.Invoke("listDevices() - " + interfaceId);
            HomematicInterface host = owner(interfaceId);
            List<object> result = new List<object>();
            if (host == null) { return result; }

            List<HomematicState> states;
            // Snapshot taken under the lock so channels can be read without holding it.
            lock (stateMap) { states = stateMap.Values.Where(s => s.Interface == host.Name).ToList(); }
            foreach (HomematicState state in states)
            {
                result.Add(new Dictionary<string, object> { { "ADDRESS", state.Address }, { "VERSION", state.Version } });
                foreach (HomematicChannel channel in state.channels())
                {
                    result.Add(new Dictionary<string, object> { { "ADDRESS", channel.Address }, { "VERSION", channel.Version } });
                }
            }
            return result;
        }

        // True when the reported address is not known, prompting a re-assemble.
        private bool unknown(string address)
        {
            // An address containing ':' is looked up as a channel, any other as a device.
            onConsole?.Invoke($"unknown(address = {address})");
            bool missing;

            if (address.Contains(":")) { lock (channelMap) { missing = !channelMap.ContainsKey(address); } }  // a channel
            else { lock (stateMap) { missing = !stateMap.ContainsKey(address); } }  // a device
            return missing;
        }

        // Finds the Interface a callback id belongs to and resets its quiet streak.
        private HomematicInterface owner(string interfaceId)
        {
            // Any call carrying a known callback id resets the Interface's silence window and
            // count, so keepAlive stops re-registering it.
            onConsole?.Invoke("owner() - " + interfaceId);
            HomematicInterface host = Interfaces.FirstOrDefault(i => i.CallbackId == interfaceId);

            if (host == null) { return null; }
            host.LastHeard = DateTime.UtcNow;
            if (host.Silences > 0) { onConsole?.Invoke("owner() - " + host.Name + " heard again"); }
            host.Silences = 0;
            return host;
        }

        // Flags a device the Interface has deleted and every device built on it as gone.
        private void deleted(string address)
        {
            // Unknown addresses are ignored; the state stays in the maps with Deleted set, and
            // each device built on it is refreshed and reported.
            onConsole?.Invoke($"deleted(address = {address})");
            HomematicState state;
            lock (stateMap) { stateMap.TryGetValue(address, out state); }
            if (state == null) { return; }

            state.Deleted = true;
            foreach (IHomematicDevice device in devicesAt(address)) { HomematicDevice.available(device); onUpdate?.Invoke(device.Device); }
        }

        // Stores one datapoint on its channel and updates the devices built on it; a button press goes to the button device.
        private void notify(DatapointEvent datapoint)
        {
            // owner runs first so even ignored events reset the Interface's silence tracking.
            onConsole?.Invoke($"notify(interfaceId = {datapoint.interfaceId()}, address = {datapoint.address()}, key = {datapoint.key()}, value = {datapoint.value()})");
            try
            {
                owner(datapoint.interfaceId());

                if (datapoint.address() == "UNREACH") { return; }

                HomematicChannel channel;
                lock (channelMap) { channelMap.TryGetValue(datapoint.address(), out channel); }
                // Events for channels not in channelMap are dropped.
                if (channel == null) { return; }

                channel.set(datapoint.key(), datapoint.value());

                HomematicButtons buttons;
                // The device address is the part before the first ':', for example "ABC123:1"
                // gives "ABC123".
                string deviceAddress = datapoint.address().Split(':')[0];
                foreach (IHomematicDevice device in devicesAt(deviceAddress))
                {
                    buttons = device as HomematicButtons;
                    // A PRESS_ key on a button device fires pressed unless the value reads as
                    // false, so a null from toBool also counts as a press; every other device is
                    // updated and reported.
                    if (buttons != null && datapoint.key().StartsWith("PRESS_")) { if (HomematicXmlRpc.toBool(datapoint.value()) != false) { buttons.pressed(channel, datapoint.key()); } }
                    else { device.update(); onUpdate?.Invoke(device.Device); }
                }
            }
            catch (Exception ex) { onException?.Invoke("notify()", ex); }
        }

        // Copy of the exposed device list, safely handed to foreign threads.
        private List<IHomematicDevice> deviceList()
        {
            // Copy taken under the Devices lock so callers can iterate while assemble or
            // programsDevice changes the dictionary.
            lock (Devices) { return Devices.Values.ToList(); }
        }

        // Exposed devices built on one device address.
        private List<IHomematicDevice> devicesAt(string address)
        {
            // Returns a copy, or an empty list for an unknown address, so callers never hold the
            // shared list.
            lock (byAddress) { List<IHomematicDevice> each; return byAddress.TryGetValue(address, out each) ? each.ToList() : new List<IHomematicDevice>(); }
        }

        // Creates or updates the exposed devices for the states, marks vanished devices unavailable.
        private void assemble(List<HomematicState> states)
        {
            // An existing device of the same type and id is reused and refreshed so listeners keep
            // their object; otherwise the new one replaces it and is announced with onAdd. Ids not
            // produced this time are marked unavailable, and onEnd follows when anything was
            // added.
            onConsole?.Invoke($"assemble(count = {states.Count})");
            bool added = false;
            HashSet<string> live = new HashSet<string>();
            Dictionary<string, List<IHomematicDevice>> grouped = new Dictionary<string, List<IHomematicDevice>>();
            foreach (HomematicState state in states)
            {
                List<IHomematicDevice> each = new List<IHomematicDevice>();
                foreach (IHomematicDevice slot in HomematicDevice.create(this, state))
                {
                    IHomematicDevice existing;
                    lock (Devices) { Devices.TryGetValue(slot.DeviceId, out existing); }

                    live.Add(slot.DeviceId);
                    if (existing != null && existing.GetType() == slot.GetType()) { existing.take(state); existing.update(); each.Add(existing); onUpdate?.Invoke(existing.Device); }
                    else { lock (Devices) { Devices[slot.DeviceId] = slot; } each.Add(slot); slot.Device.onConsole = onConsole; slot.Device.onException = onException; onAdd?.Invoke(slot.Device); added = true; }
                }
                grouped[state.Address] = each;
            }
            // The Programs device is added to the live set so it is never marked unavailable here.
            live.Add(cProgramsId); // Don't remove programs - they are managed by their own refresh
            added |= programsDevice();

            // byAddress is rebuilt whole from this pass, so addresses not listed now have no
            // devices for notify or deleted.
            lock (byAddress) { byAddress.Clear(); foreach (KeyValuePair<string, List<IHomematicDevice>> slot in grouped) { byAddress[slot.Key] = slot.Value; } }
            List<IHomematicDevice> now = deviceList();
            foreach (IHomematicDevice device in now.Where(d => !live.Contains(d.DeviceId))) { onConsole?.Invoke("assemble() - device " + device.DeviceId + " no longer present"); device.Device.isAvailable = false; onUpdate?.Invoke(device.Device); }
            if (added) { onEnd?.Invoke(); }
        }

        private int programCount()
        {
            // Called while Devices is locked in programsDevice, so the lock order there is
            // Devices, then Programs.
            lock (Programs) { return Programs.Count; }
        }

        // Updates the Programs device, or creates it once programs exist. Returns true when it was added.
        private bool programsDevice()
        {
            // An existing Programs device is only updated; it is created the first time programs
            // exist, and its callbacks are set outside the lock before onAdd.
            onConsole?.Invoke("programsDevice()");
            IHomematicDevice device; HomematicPrograms created = null;
            lock (Devices) { Devices.TryGetValue(cProgramsId, out device); if (device == null && programCount() > 0) { created = new HomematicPrograms(this); Devices[created.DeviceId] = created; } }

            if (device != null) { device.update(); onUpdate?.Invoke(device.Device); return false; }
            if (created == null) { return false; }
            created.onConsole = onConsole; created.onException = onException;
            onAdd?.Invoke(created);
            return true;
        }

        // ====================================================================
        // Outbound communication
        // ====================================================================

        // Sets one channel datapoint through the write queue.
        public void setValue(IHomematicDevice device, string address, string key, object value)
        {
            // The Interface is chosen by the device's Interface name at enqueue time; unknown
            // Interfaces and an unlinked driver drop the request without a report.
            onConsole?.Invoke($"setValue(device.DeviceId = {device?.DeviceId}, address = {address}, key = {key}, value = {value})");
            HomematicInterface iface = Interfaces.FirstOrDefault(i => i.Name == device?.Interface);
            if (iface == null) { return; }
            PCQueue<SetRequest> worker = setQueue;
            if (worker == null) { return; }

            SetRequest item = new SetRequest();
            item.target(iface);
            item.address(address);
            item.key(key);
            item.data(value);
            worker.Enqueue(item);
        }

        // Sets the values paramset of one channel, every listed value at once.
        public void putParamset(IHomematicDevice device, string address, Dictionary<string, object> values)
        {
            // A null values map is dropped like an unknown Interface; the whole map is written in
            // one putParamset call on the VALUES set.
            onConsole?.Invoke($"putParamset(device.DeviceId = {device?.DeviceId}, address = {address}, values = {values?.Count})");
            HomematicInterface iface = Interfaces.FirstOrDefault(i => i.Name == device?.Interface);
            if (iface == null || values == null) { return; }
            PCQueue<SetRequest> worker = setQueue;
            if (worker == null) { return; }

            SetRequest item = new SetRequest();
            item.target(iface);
            item.address(address);
            item.values(values);
            worker.Enqueue(item);
        }

        // Runs a Program by its id.
        public void runProgram(string id)
        {
            // A null or empty id is ignored; the run itself happens later on the write worker.
            onConsole?.Invoke("runProgram() - " + id);
            if (!string.IsNullOrEmpty(id))
            {
                PCQueue<SetRequest> worker = setQueue;
                if (worker == null) { return; }
                SetRequest item = new SetRequest();
                item.program(id);
                worker.Enqueue(item);
            }
        }

        // Executes one queued write on the setWorker. A program run logs in first and logs out last.
        private void set(SetRequest set)
        {
            // Runs on the write worker one request at a time; errors are reported through onError
            // or onException and the worker continues.
            onConsole?.Invoke(string.Format("set({0})", set));
            try
            {
                if (set.program() != null)
                {
                    SOLNOTECHttp api = callApi;
                    if (api == null) { return; }

                    string id = login(api, Username, Password);
                    // The message tells a null id (no reply) apart from an empty one (refused).
                    if (string.IsNullOrEmpty(id)) { onError?.Invoke("Cannot run program " + set.program() + ": " + (id == null ? "unreachable" : "login refused")); return; }

                    try
                    {
                        JObject parameters = new JObject(); parameters.Add("sessionId", id); parameters.Add("id", set.program());
                        // The program id is passed as the id parameter of runScript in a fresh
                        // session.
                        JToken answer = request(api, "runScript", parameters, out bool _, out string reason);
                        if (reason != null) { onError?.Invoke("Cannot run program " + set.program() + ": " + reason); }
                        onConsole?.Invoke(string.Format("set() - program {0} answered {1}", set.program(), answer));
                    }
                    finally { logout(api, id); } // always log out

                    return;
                }

                // A request with a values map becomes putParamset, otherwise setValue with
                // address, key and value.
                object reply = set.values() != null ? request(set.target(), "putParamset", new object[] { set.address(), "VALUES", set.values() }) : request(set.target(), "setValue", new object[] { set.address(), set.key(), set.data() });
                // A null reply covers no answer, a missing helper or an exception inside request.
                if (reply == null) { onError?.Invoke(string.Format("Cannot set {0}", set)); }
                else if (reply is HomematicFault) { onError?.Invoke(string.Format("Cannot set {0} - {1}", set, reply)); }
            }
            catch (Exception ex) { onException?.Invoke(string.Format("set({0})", set), ex); }
        }

        // True when the device entry's address is not known.
        private bool unknownEntry(Dictionary<string, object> entry)
        {
            // Reads the entry's ADDRESS member, so an entry without one is looked up under the
            // empty string.
            return unknown(memberText(entry, "ADDRESS"));
        }
    }
}
