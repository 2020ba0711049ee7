/*
 * What the wrappers of one device model share: the model and its paired object, with linking, the
 * configuration page and UI refresh forwarded to that object. Each kind names itself, its category
 * and its paired object.
 */
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// A subclass must assign _paired in its constructor, because Link, Update and the UI calls
    /// below use it without a null check.
    /// </summary>
    public abstract class CPLLCSDKPairedDevice<TDevice, TPaired> : CPLLCSDKPlatformExtension
        where TDevice : SOLNOTECBaseDevice
        where TPaired : CPLLCSDKDevice
    {
        /// <summary>
        /// The typed model. updateDevice replaces it, while the platform repoints Device and the
        /// paired objects through rebind.
        /// </summary>
        protected TDevice _device;
        protected TPaired _paired;
        private readonly string _kind;

        protected CPLLCSDKPairedDevice(CPLLCSDKPlatform owner, TDevice device, string kind, DeviceUxCategory category)
            : base(owner, device.ID)
        {
            Device = device;
            _device = device;
            // Base and Entity are the wrapper itself, so a paired object that a subclass builds
            // over Base attaches to this wrapper and reports its changes through it.
            Base = this;
            Entity = this;
            _module = GetType().Name;
            _kind = kind;
            UxCategory = category;
            Settings.uiTitle = device.Name;
        }

        public override string ToString()
        {
            return @"Paired " + _kind + ": " + _device.Name;
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($@"{_module}::{nameof(updateDevice)} {_device.Name}");
            // The cast throws for a model of another type. The platform calls this only when the
            // old and new models have the same runtime type.
            _device = (TDevice)device;
        }

        public override void Link()
        {
            onConsole?.Invoke($@"{_module}::Link({_device.Name} {nameof(isTesting)}={isTesting})");
            _name = _device.Name;
            // The console and exception routes are handed to the paired object before its Link, so
            // whatever it logs while linking reaches the platform.
            _paired.onConsole = toConsole;
            _paired.onException = onException;
            _paired.Link();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            // Every step except a connection test refreshes the paired object's initial UI. The
            // step always returns with no errors.
            return applyPaired(_device, action, stepId, values, () => applyPage(_paired));
        }

        public override void Update()
        {
            _paired.update();
        }

        public override void onInitialize()
        {
            _paired.updateUIInitialize();
        }

        public override void onUpdate()
        {
            _paired.updateUI();
        }
    }
}
