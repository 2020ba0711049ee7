/*
 * Wraps a light for the device-driver platform, forwarding linking, UI refresh and the controller's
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
    public class CPLLCSDKPairedLight : CPLLCSDKPlatformExtension
    {
        private SOLNOTECLightDevice _device;
        private CPLLCSDKDeviceLight _paired;

        public CPLLCSDKPairedLight(CPLLCSDKPlatform owner, SOLNOTECLightDevice device, CPLLCSDKOverride settings)
            : base(owner, device.ID)
        {
            Device = device;
            _device = device;
            Base = this;
            Entity = this;
            _module = typeof(CPLLCSDKPairedLight).Name;
            UxCategory = DeviceUxCategory.Light;
            Settings.uiTitle = device.Name;
            _paired = new CPLLCSDKDeviceLight(Base, device);
        }

        public override string ToString()
        {
            return @"Paired Light: " + _device.Name;
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($@"{_module}::{nameof(updateDevice)} {_device.Name}");
            _device = (SOLNOTECLightDevice)device;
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
