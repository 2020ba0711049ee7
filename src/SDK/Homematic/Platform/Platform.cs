/*
 * Runs the driver's platform side: it declares the connection settings, and when a linking step is
 * applied it builds one shared client, checks the login and, on success, starts a background link
 * that runs under _linkLock. The client calls back into add, update, end and the invalid-login
 * handler. add turns each reported device into a paired wrapper through converter, and update
 * refreshes program lists before forwarding the change. Dispose sets linkCanceled so a link still
 * running disposes the client and end stops reporting completion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Platform.Interfaces;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.Devices;

namespace SOLNOTEC.SDK.Homematic.Platform
{
    public partial class Platform : CPLLCSDKPlatform
    {
        /// <summary>
        /// Created lazily by setupAPI and then shared by every later step, link and callback;
        /// Dispose releases it.
        /// </summary>
        private SOLNOTECHomematic _client;

        /// <summary>
        /// Guards both the one-time creation of _client and each run of the link, so a client
        /// cannot be built while a link is running.
        /// </summary>
        private readonly object _linkLock = new object();
        /// <summary>
        /// Set only by Dispose; runLink and end read it from other threads, which is why it is
        /// volatile.
        /// </summary>
        private volatile bool linkCanceled = false;
        /// <summary>
        /// Set whenever a login or address check fails, so that the next apply retries even when
        /// the settings key has not changed.
        /// </summary>
        private volatile bool isAsyncError = false;

        /// <summary>
        /// Static descriptor handed to the base constructor with the driver's name and
        /// documentation link.
        /// </summary>
        private static SOLNOTECBaseDevice base_class = new SOLNOTECBaseDevice
        {
            Name = @"SOLNOTEC.SDK.Homematic.Platform",
            URL = @"https://drivers.example/sdk/dd/homematic-documentation.html"
        };

        /// <summary>
        /// Guards _latestNames, which converter writes while pairing and update reads and writes on
        /// client callbacks.
        /// </summary>
        private readonly object _namesLock = new object();
        /// <summary>
        /// Program names joined with "|", kept so update can tell whether the list has changed;
        /// null until a program list has been paired.
        /// </summary>
        private string _latestNames;

        public Platform(DriverControllerCreationArgs args, DriverImplementationResources resources) :
            base(args, resources, base_class)
        {
            // Construction errors are reported through onException instead of being thrown to the
            // host.
            try
            {
                setup();
                // The parameterless setup declares the settings first; the overload with an action
                // and step id is then registered to handle each apply.
                useApply(setup);
            }
            catch (Exception exception)
            {
                onException(@"Platform Exception", exception);
            }
        }

        public override void Dispose()
        {
            onConsole?.Invoke(@"Platform::Dispose");
            // Set before the client is disposed, so a link in progress sees the cancel and end
            // stops forwarding.
            linkCanceled = true;
            _client?.Dispose();
            base.Dispose();
        }

        protected override void handleDebug()
        {
            onConsole?.Invoke(@"Platform::handleDebug");
            base.handleDebug();
            // Passes the current console to the client so its logging follows the debug setting.
            _client?.setConsole(onConsole);
        }

        private void setup()
        {
            onConsole?.Invoke(@"Platform::setup");
            beginPlatform();
            _override.establishIP(string.Empty, 80, "192.168.1.2");
            establishSOLNOTEC();
            _override.addBoolean("TLSEnable", @"TLS:", @"Use secured web socket (TLS)", false, true);
            // TLS port setting with a default of 9293, accepted from 1024 to 65535; it goes into
            // the settings key and the background link, not into the login check.
            _override.addNumber("TLSPort", @"Port:", @"Connect to a non-default TLS port", 9293, 1024, 65535, true, false);
            _override.addAsLights();
            _override.addNativeSensors();
            _override.addTempScale();
            endPlatform();
        }

        private void setup(DataDrivenConfigurationController.ApplyConfigurationAction action, string id)
        {
            onConsole?.Invoke($@"Platform::setup({nameof(DataDrivenConfigurationController.ApplyConfigurationAction)}.{action}, {id})");
            // Only linking and TCP steps proceed, and nothing is redone once links exist.
            if (!isLinkStep(action, id) && !isTcpStep(action, id)) return;
            if (_links.Count > 0) return;

            var isTesting = action == DataDrivenConfigurationController.ApplyConfigurationAction.TestConnection;
            var ip = (_override.getString(@"IP") ?? string.Empty).Trim();
            var port = (int)_override.getLong(@"TCPPort");

            var testPassword = (_override.getString(@"TestPassword") ?? string.Empty).Trim();
            var testUsername = _override.getString(@"TestUsername") ?? string.Empty;
            var tls = _override.getBool(@"TLSEnable");
            var tlsPort = (int)_override.getLong(@"TLSPort");

            // A plain default port of 80 becomes 443 when TLS is on.
            if (tls && port == 80) port = 443;

            // A port of zero or below, or the scheme's default port, leaves the bare host; any
            // other port is appended. With TLS off and port 8080 this gives "host:8080"; with TLS
            // on and port 80 the port was raised to 443 above, so only "host" is used.
            var tcpIpAddress = port <= 0 || port == (tls ? 443 : 80) ? ip : $@"{ip}:{port}";

            // Combines every setting that affects the link, so a change to any of them counts as a
            // new link.
            var key = $@"{tcpIpAddress}|{testPassword}|{testUsername}|{tls}|{tlsPort}";

            // Stops when there is no address, or when this exact key is already linked and no
            // error since then calls for a retry; && binds tighter than ||, so the error flag
            // matters only for an unchanged key.
            if (ip == string.Empty || key == linkedKey && !isAsyncError) return;

            setupAPI();

            // The result has three states: false is a rejected login, null is treated below as no
            // answer at this address, and true continues to the link.
            var checkLogin = _client.checkLogin(tcpIpAddress, testUsername, testPassword, tls);
            if (checkLogin == false)
            {
                linkDone();
                isAsyncError = true;
                invalidUsernamePassword();
                return;
            }

            // During a connection test a null result is not treated as an error and falls through
            // to start the link.
            if (checkLogin == null && !isTesting)
            {
                isAsyncError = true;
                var answersTls = false;
                if (!tls)
                {
                    // With TLS off, the unit is probed once more with TLS on; a plain port of 80
                    // is dropped so the probe goes to the host alone, and any non-null reply
                    // counts as a TLS answer.
                    var checkLoginVerifyTls = _client.checkLogin(port == 80 ? ip : tcpIpAddress, testUsername, testPassword, true);
                    answersTls = checkLoginVerifyTls != null;
                }

                if (!answersTls)
                {
                    invalidIPAddress();
                    return;
                }

                // A unit that answered only over TLS is reported against the TLS options, and only
                // on Step1, instead of against the address.
                if (id == cFirstStep)
                    invalidOption(@"TLSEnable", @"TLSPort");
                return;
            }

            // The error flag is cleared only once the login passed or a test allowed it; the key
            // is passed along with the background job.
            isAsyncError = false;
            linkInBackground(key, () => runLink(tcpIpAddress, testPassword, testUsername, tls, tlsPort));
        }

        private void setupAPI()
        {
            onConsole?.Invoke(@"Platform::setupAPI");
            // Double-checked creation: a quick check without the lock, a second check inside it,
            // and the client is published with Volatile.Write only after its callbacks and console
            // are set, so no thread sees a half-built client.
            if (Volatile.Read(ref _client) != null) return;
            lock (_linkLock)
            {
                if (_client != null) return;
                var client = new SOLNOTECHomematic
                {
                    onException = onException,
                    onError = onError,
                    onInvalidIP = invalidIP,
                    onInvalidLogin = invalidLogin,
                    onAdd = add,
                    onUpdate = update,
                    onEnd = end,
                };
                client.setConsole(onConsole);
                Volatile.Write(ref _client, client);
            }
        }

        /// <summary>
        /// Callback from the client when a login is refused during the link; setting isAsyncError
        /// makes the next apply retry with unchanged settings.
        /// </summary>
        void invalidLogin()
        {
            onConsole?.Invoke(@"Platform::invalidLogin");
            isAsyncError = true;
            refusedLink(invalidUsernamePassword, "{28DBEC1C-C5DC-43D6-954B-88E83C0C36DF}");
        }

        private void runLink(string ip, string password, string username, bool useTls, int portTls)
        {
            onConsole?.Invoke($@"{nameof(Platform)}::{nameof(runLink)}({ip}, {useTls}, {portTls})");
            try
            {
                // A cancel that arrives before the lock is taken skips the link entirely.
                if (linkCanceled) return;
                lock (_linkLock)
                {
                    linkBegun();
                    try
                    {
                        // linkEnded runs in the finally block, so the link is marked ended even
                        // when run throws.
                        runLink(false, () => run(ip, password, username, useTls, portTls));
                    }
                    finally
                    {
                        linkEnded();
                    }
                }

                // Dispose may have run while the link held the lock, so the client is disposed
                // again here once the link returns.
                if (linkCanceled)
                {
                    _client?.Dispose();
                }

                linkDone();
            }
            catch (Exception exception)
            {
                onException(@"Platform::runLink(string ip, string password, string username, bool useTls, int portTls);", exception);
            }
        }

        /// <summary>
        /// The background link: the client keeps retrying a unit that does not answer yet, and the
        /// TLS port setting is the port it takes for the callback listener.
        /// </summary>
        private void run(string ip, string password, string username, bool useTls, int portTls)
        {
            _client.Link(ip, username, password, useTls, portTls, true);
        }

        /// <summary>
        /// Client callback for a changed device; every device is forwarded to onUpdate, and program
        /// lists may first push new item names to their paired button list.
        /// </summary>
        private void update(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($@"Platform::{nameof(update)}({device.ID})");
            if (device is HomematicPrograms list)
            {
                var names = string.Join("|", list.Names());
                var update = false;
                lock (_namesLock)
                {
                    // A push happens only when a snapshot already exists and the joined names
                    // differ; the first time, the names are only recorded.
                    update = _latestNames != null && _latestNames != names;
                    _latestNames = names;
                }

                if (update)
                    (pairedDevice(list) as CPLLCSDKPairedButtonList)?.setItems(convertName(list.Names()));
            }

            onUpdate(device);
        }

        private void add(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($@"Platform::add({device.ID}, {device.Name}, {device.GetType().Name})");

            try
            {
                // The converter is passed as a factory; any error while pairing is reported rather
                // than thrown back into the client.
                pairDevice(device, () => converter(device));
            }
            catch (Exception exception)
            {
                onException(@"add", exception);
            }
        }

        /// <summary>
        /// Picks a paired wrapper by the device's runtime type; cases are tried in order, the first
        /// match wins, and an unmatched device gives null.
        /// </summary>
        IPlatformExtension converter(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($@"Platform::{nameof(converter)}({device.ID})");

            switch (device)
            {
                case HomematicLight light:
                    return new CPLLCSDKPairedLight(this, light, _override);

                case HomematicLock @lock:
                    return new CPLLCSDKPairedLock(this, @lock, _override);

                case HomematicCover cover:
                    return new CPLLCSDKPairedShade(this, cover, _override, true, cover.hasPosition);

                case HomematicThermostat thermostat:
                    return new CPLLCSDKPairedHVAC(this, thermostat, _override);

                case HomematicSensor sensor:
                    return new CPLLCSDKPairedSensor(this, sensor, _override, convert(sensor.Kind));

                case HomematicSmoke smoke:
                    return new CPLLCSDKPairedBinarySensor(this, smoke, _override, @"Sensor", @"Is this device tripped?");

                case HomematicSwitch @switch:
                    // A switch whose category is outlet is paired as an outlet; every other switch
                    // is paired as a plain switch.
                    if (@switch.Category == SOLNOTECSwitchCat.outlet)
                    {
                        return new CPLLCSDKPairedOutlet(this, @switch, _override);
                    }
                    return new CPLLCSDKPairedSwitch(this, @switch, _override);

                case HomematicButtons buttons:
                    var paired = new CPLLCSDKPairedButtonList(this, buttons, @"Button", null, null, 50, _override, convertName(buttons.Names()))
                    {
                        Settings = { useSaveState = false, uiTitle = buttons.Name }
                    };
                    // Presses reported by the unit are routed through pressed to this list's
                    // wrapper.
                    buttons.onPressed = pressed;
                    return paired;

                case HomematicPrograms programs:
                    // Records the current program names so that later updates compare against the
                    // list that was actually paired.
                    lock (_namesLock) { _latestNames = string.Join("|", programs.Names()); }
                    return new CPLLCSDKPairedButtonList(this, programs, @"Run", null, null, 50, _override, convertName(programs.Names()))
                    {
                        Settings = { useSaveState = false, uiTitle = programs.Name }
                    };
            }
            return null;
        }

        /// <summary>
        /// Turns each name into a two-entry item with the name first and null second; an empty list
        /// gives no items.
        /// </summary>
        private static List<string[]> convertName(List<string> names)
        {
            return names.Select(x => new[] { x, null }).ToList();
        }

        /// <summary>
        /// Only contact, motion and water sensors get a matching kind; any other kind maps to none.
        /// </summary>
        private static SOLNOTECSensorKind convert(HomematicSensorKind kind)
        {
            switch (kind)
            {
                case HomematicSensorKind.contact:
                    return SOLNOTECSensorKind.contactClosure;
                case HomematicSensorKind.motion:
                    return SOLNOTECSensorKind.occupancy;
                case HomematicSensorKind.water:
                    return SOLNOTECSensorKind.water;
            }
            return SOLNOTECSensorKind.none;
        }

        /// <summary>
        /// Re-pairing builds a fresh wrapper through converter; the old wrapper is not reused.
        /// </summary>
        protected override IPlatformExtension pairAgain(IPlatformExtension old, SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($" Platform::{nameof(pairAgain)}({device.ID})");
            return converter(device);
        }

        private void invalidIP()
        {
            onError(@"Invalid IP");
        }

        private void end()
        {
            // After Dispose the end of a device listing is no longer forwarded.
            if (linkCanceled) return;
            onEnd();
        }

        /// <summary>
        /// Forwards a press index from the unit to the paired button list; nothing happens if the
        /// device has no paired list of that type.
        /// </summary>
        private void pressed(HomematicButtons sender, int index)
        {
            (pairedDevice(sender) as CPLLCSDKPairedButtonList)?.pressedAtDevice(index);
        }
    }
}
