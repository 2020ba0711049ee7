/*
 * The base of a platform driver: it declares the settings, applies the host's configuration steps
 * through the handler given to useApply, reports a step's errors, runs the link in the background,
 * pairs each reported device through its wrapper once per device ID and hands the wrappers to the
 * host, and switches console logging with the debug switch of the driver's assembly.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
    public abstract class CPLLCSDKPlatform : DataDrivenConfigurationController, IDisposable
    {
        /// <summary>
        /// The step id that isLinkStep accepts, and only under the Apply action.
        /// </summary>
        public const string cFirstStep = "Step1";

        /// <summary>
        /// The settings declared between beginPlatform and endPlatform, and filled by each applied
        /// step before the handler runs.
        /// </summary>
        protected readonly CPLLCSDKOverride _override = new CPLLCSDKOverride();
        /// <summary>
        /// The keys given to linkInBackground. refusedLink empties the whole list.
        /// </summary>
        protected readonly List<string> _links = new List<string>();
        protected string linkedKey;
        public SOLNOTECBaseDevice Descriptor { get; }

        /// <summary>Logs while debug is on; null while it is off.</summary>
        public Action<string> onConsole { get; private set; }

        // The host's side: paired wrappers, their changes, reported errors and the end of a listing.
        public Action<IPlatformExtension> onPaired;
        public Action<IPlatformExtension> onChanged;
        public Action<string> onReported;
        public Action onListed;

        /// <summary>
        /// The wrappers by device ID. pairDevice keeps at most one for each ID, and Dispose
        /// disposes every one.
        /// </summary>
        private readonly Dictionary<string, IPlatformExtension> paired = new Dictionary<string, IPlatformExtension>();
        private readonly SOLNOTECDebugSwitch debug;
        private Action<ApplyConfigurationAction, string> applyHandler;
        /// <summary>
        /// This field is set only on the thread that runs ApplyConfigurationItems. Errors raised on
        /// that thread during the handler go into the step's result, while errors from the
        /// background link thread see null and go to onReported.
        /// </summary>
        [ThreadStatic] private static ConfigurationItemErrors stepErrors;
        /// <summary>
        /// This flag is written by the link thread and read by the host, so it is volatile.
        /// </summary>
        private volatile bool linking;

        public bool isLinking => linking;
        public CPLLCSDKOverride Configuration => _override;
        public List<IPlatformExtension> Paired { get { lock (paired) return new List<IPlatformExtension>(paired.Values); } }

        protected CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice descriptor)
        {
            Descriptor = descriptor;
            debug = new SOLNOTECDebugSwitch(GetType().Assembly, descriptor?.Name ?? GetType().Name, false);
            debug.onChanged = _ => handleDebug();
            debug.onException = onException;
            debug.Start();
            // This first call sets onConsole from the switch's state at construction, before the
            // switch raises any change.
            handleDebug();
        }

        protected virtual void handleDebug()
        {
            // Every logging call uses onConsole?.Invoke, so a null delegate turns logging off
            // without further checks.
            onConsole = debug.isOn ? debug.Log : (Action<string>)null;
        }

        public void reportException(string where, Exception exception) { onException(where, exception); }

        protected void onException(string where, Exception exception)
        {
            onError(where + ": " + exception.Message);
        }

        /// <summary>During a step the error goes to that step's errors, else it is reported.</summary>
        protected void onError(string message)
        {
            onConsole?.Invoke("CPLLCSDKPlatform::onError " + message);
            // An error without an item id is stored under the empty key. A later error in the same
            // step replaces it.
            if (stepErrors != null) { stepErrors[string.Empty] = message; return; }
            onReported?.Invoke(message);
        }

        private void error(string id, string message)
        {
            if (stepErrors != null) { stepErrors[id] = message; return; }
            // Outside a step, the item id becomes a prefix of the message, as in "IP: Invalid IP
            // address: no unit answers".
            onReported?.Invoke(id + ": " + message);
        }

        protected void beginPlatform() { _override.clear(); }
        protected void endPlatform() { onConsole?.Invoke($"CPLLCSDKPlatform::endPlatform {_override.Items.Count} settings"); }

        protected void establishSOLNOTEC()
        {
            _override.addString("TestUsername", "Username:", "The unit's username", string.Empty);
            _override.addString("TestPassword", "Password:", "The unit's password", string.Empty);
        }

        protected void useApply(Action<ApplyConfigurationAction, string> handler) { applyHandler = handler; }

        protected bool isLinkStep(ApplyConfigurationAction action, string id) { return action == ApplyConfigurationAction.Apply && id == cFirstStep; }
        protected bool isTcpStep(ApplyConfigurationAction action, string id) { return action == ApplyConfigurationAction.TestConnection; }

        protected override ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            ConfigurationItemErrors errors = new ConfigurationItemErrors();
            // The values are applied before the handler runs, so the handler reads the new step
            // through the getters.
            _override.apply(values);
            stepErrors = errors;
            // The catch runs before finally, while stepErrors is still set, so an exception from
            // the handler becomes the step's empty-key error rather than a report.
            try { applyHandler?.Invoke(action, stepId); }
            catch (Exception exception) { onException("ApplyConfigurationItems", exception); }
            finally { stepErrors = null; }
            return errors;
        }

        protected void invalidUsernamePassword() { error("TestPassword", "Invalid username or password"); }
        protected void invalidIPAddress() { error("IP", "Invalid IP address: no unit answers"); }

        protected void invalidOption(string a, string b)
        {
            // Both fields get the same message, so each shows it in the step's errors.
            error(a, "The unit answers only with TLS: check the TLS options");
            error(b, "The unit answers only with TLS: check the TLS options");
        }

        /// <summary>A link the unit refused: it is dropped so that the next step links again.</summary>
        protected void refusedLink(Action report, string id)
        {
            onConsole?.Invoke("CPLLCSDKPlatform::refusedLink " + id);
            // All link keys are dropped, not only id, so the next link step starts from an empty
            // list.
            lock (_links) _links.Clear();
            report();
        }

        protected void linkInBackground(string key, Action action)
        {
            linkedKey = key;
            lock (_links) _links.Add(key);
            // linking is set before the thread starts, so isLinking is already true when this
            // method returns. The thread is a background thread, so it does not keep the process
            // alive.
            linking = true;
            new Thread(() => action()) { IsBackground = true, Name = "link " + Descriptor?.Name }.Start();
        }

        protected void linkBegun() { linking = true; }
        protected void linkEnded() { }
        protected void linkDone() { linking = false; }

        protected void runLink(bool rethrow, Action action)
        {
            try { action(); }
            catch (Exception exception) { if (rethrow) throw; onException("runLink", exception); }
        }

        /// <summary>Pairs a device once per ID; a later report of the ID goes to its wrapper.</summary>
        protected void pairDevice(SOLNOTECBaseDevice device, Func<IPlatformExtension> factory)
        {
            IPlatformExtension wrapper, old;
            lock (paired) paired.TryGetValue(device.ID, out old);
            // For the same ID and the same model type, the existing wrapper keeps its pairing. Its
            // model and paired objects are repointed and it is updated, and onPaired is not raised
            // again.
            if (old != null && old.Device?.GetType() == device.GetType())
            {
                SOLNOTECBaseDevice previous = old.Device;
                old.updateDevice(device);
                (old as CPLLCSDKPlatformExtension)?.rebind(previous, device);
                onUpdate(device);
                return;
            }
            wrapper = old != null ? pairAgain(old, device) : factory();
            // When pairAgain or the factory returns null, the map and any old wrapper stay as they
            // were.
            if (wrapper == null) return;
            old?.Dispose();
            lock (paired) paired[device.ID] = wrapper;
            // The wrapper is stored before Link, so pairedDevice and onUpdate find it while it
            // links. Then Link, onInitialize and onPaired run in that order, so the host receives
            // a wrapper that is linked and initialized.
            wrapper.Link();
            wrapper.onInitialize();
            onPaired?.Invoke(wrapper);
        }

        protected virtual IPlatformExtension pairAgain(IPlatformExtension old, SOLNOTECBaseDevice device) { return old; }

        public IPlatformExtension pairedDevice(SOLNOTECBaseDevice device)
        {
            lock (paired) return paired.TryGetValue(device.ID, out IPlatformExtension wrapper) ? wrapper : null;
        }

        protected void onUpdate(SOLNOTECBaseDevice device)
        {
            IPlatformExtension wrapper = pairedDevice(device);
            // A device that was never paired is ignored.
            if (wrapper == null) return;
            wrapper.Update();
            wrapper.onUpdate();
        }

        internal void changed(IPlatformExtension wrapper) { onChanged?.Invoke(wrapper); }

        protected void onEnd() { onListed?.Invoke(); }

        public virtual void Dispose()
        {
            debug.Dispose();
            // Iterating the copy returned by Paired runs each Dispose outside the lock on paired.
            foreach (IPlatformExtension wrapper in Paired) wrapper.Dispose();
            lock (paired) paired.Clear();
        }
    }
}
