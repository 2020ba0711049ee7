/*
 * The base of every paired wrapper: it belongs to one platform, holds the device model and the
 * paired device objects that attach to it, and forwards the host's commands and the model's
 * changes between them. Configuration steps of a wrapper go through applyPaired.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
    public abstract class CPLLCSDKPlatformExtension : DataDrivenConfigurationController, IPlatformExtension, ICPLLCOwner
    {
        protected readonly CPLLCSDKPlatform _owner;
        private readonly List<CPLLCSDKDevice> attached = new List<CPLLCSDKDevice>();

        public string ID { get; }
        public string Name => _name;
        public SOLNOTECBaseDevice Device { get; set; }
        public ICPLLCOwner Base { get; set; }
        public object Entity { get; set; }
        public Action disposeWrapper;
        protected string _module = string.Empty;
        protected string _name = string.Empty;
        public bool isTesting { get; set; }
        public Settings Settings { get; } = new Settings();
        public DeviceUxCategory UxCategory { get; set; }
        protected IDictionary<string, DriverEntityValue?> _values = new Dictionary<string, DriverEntityValue?>();

        /// <summary>For a wrapper that no platform creates (the appliance): it has no owner.</summary>
        protected CPLLCSDKPlatformExtension() { }

        protected CPLLCSDKPlatformExtension(CPLLCSDKPlatform owner, string id)
        {
            _owner = owner;
            ID = id;
        }

        protected Action<string> onConsole => _owner?.onConsole;
        protected void toConsole(string message) { onConsole?.Invoke(message); }
        protected void onException(string where, Exception exception) { _owner?.reportException(where, exception); }

        public void attach(CPLLCSDKDevice paired) { lock (attached) attached.Add(paired); }
        public void changed() { _owner?.changed(this); }

        /// <summary>The controller-facing state of the first paired object.</summary>
        public IDictionary<string, object> State
        {
            get
            {
                CPLLCSDKDevice paired = first();
                if (paired == null) return new Dictionary<string, object>();
                lock (paired.State) return new Dictionary<string, object>(paired.State);
            }
        }

        private CPLLCSDKDevice first() { lock (attached) return attached.Count > 0 ? attached[0] : null; }

        /// <summary>A command from the host, carried out by the first paired object that takes it.</summary>
        public virtual bool Command(string command, string value)
        {
            toConsole($"{_module}::Command({_name}, {command}, {value})");
            try { return first()?.command(command, value) ?? false; }
            catch (Exception exception) { onException(_module + "::Command", exception); return false; }
        }

        public abstract void Link();
        public virtual void Update() { }
        public virtual void onInitialize() { }
        public virtual void onUpdate() { }
        public virtual void Trigger(string user) { }
        public abstract void updateDevice(SOLNOTECBaseDevice device);

        /// <summary>Points the paired objects of the old model at the new one.</summary>
        internal void rebind(SOLNOTECBaseDevice old, SOLNOTECBaseDevice device)
        {
            Device = device;
            lock (attached) foreach (CPLLCSDKDevice paired in attached) if (ReferenceEquals(paired.cd, old)) paired.cd = device;
        }

        protected ConfigurationItemErrors applyPaired(SOLNOTECBaseDevice device, ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values, Action completed)
        {
            toConsole($"{_module}::applyPaired({device?.Name}, {action}, {stepId})");
            _values = values ?? new Dictionary<string, DriverEntityValue?>();
            if (action != ApplyConfigurationAction.TestConnection) completed?.Invoke();
            return new ConfigurationItemErrors();
        }

        protected void applyPage(CPLLCSDKDevice paired, SOLNOTECBaseDevice device = null, bool display = false)
        {
            paired?.updateUIInitialize();
        }

        protected void showDisplay() { changed(); }

        public virtual void Dispose()
        {
            disposeWrapper?.Invoke();
            lock (attached) { foreach (CPLLCSDKDevice paired in attached) paired.Dispose(); attached.Clear(); }
        }
    }
}
