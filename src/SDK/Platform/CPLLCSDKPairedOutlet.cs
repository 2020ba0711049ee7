/*
 * Wraps an outlet for the device-driver platform, forwarding linking, UI refresh and the controller's
 * commands to its paired object.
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
    public class CPLLCSDKPairedOutlet : CPLLCSDKPlatformExtension
    {
        private SOLNOTECRelayDevice _device;
        private CPLLCSDKDeviceRelay _paired;

        public CPLLCSDKPairedOutlet(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, CPLLCSDKOverride settings)
            : base(owner, device.ID)
        {
            Device = device;
            _device = device;
            Base = this;
            Entity = this;
            _module = typeof(CPLLCSDKPairedOutlet).Name;
            UxCategory = DeviceUxCategory.Outlet;
            Settings.uiTitle = device.Name;
            _paired = new CPLLCSDKDeviceRelay(Base, device);
        }

        public override string ToString()
        {
            return @"Paired Outlet: " + _device.Name;
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($@"{_module}::{nameof(updateDevice)} {_device.Name}");
            _device = (SOLNOTECRelayDevice)device;
        }

        public override void Link()
        {
            onConsole?.Invoke($@"{_module}::Link({_device.Name} {nameof(isTesting)}={isTesting})");
            _name = _device.Name;
            _paired.onConsole = toConsole;
            _paired.onException = onException;
            _paired.Link();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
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
