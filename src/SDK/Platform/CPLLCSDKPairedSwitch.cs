/*
 * Wraps a switch for the device-driver platform: a plain relay, or, with the lights-as setting on,
 * a light through SOLNOTECRelayAsLight, which is synced from the relay on every update.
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
    public class CPLLCSDKPairedSwitch : CPLLCSDKPlatformExtension
    {
        private SOLNOTECRelayDevice _relay;
        private SOLNOTECRelayAsLight _light;
        private CPLLCSDKDevice _paired;

        public CPLLCSDKPairedSwitch(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, CPLLCSDKOverride settings)
            : base(owner, device.ID)
        {
            Device = device;
            _relay = device;
            Base = this;
            Entity = this;
            _module = typeof(CPLLCSDKPairedSwitch).Name;
            Settings.uiTitle = device.Name;
            if (settings.asLights)
            {
                _light = new SOLNOTECRelayAsLight(device);
                UxCategory = DeviceUxCategory.Light;
                _paired = new CPLLCSDKDeviceLight(Base, _light);
            }
            else
            {
                UxCategory = DeviceUxCategory.Switch;
                _paired = new CPLLCSDKDeviceRelay(Base, device);
            }
        }

        public override string ToString()
        {
            return @"Paired Switch: " + _relay.Name;
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($@"{_module}::{nameof(updateDevice)} {_relay.Name}");
            _relay = (SOLNOTECRelayDevice)device;
        }

        public override void Link()
        {
            onConsole?.Invoke($@"{_module}::Link({_relay.Name} {nameof(isTesting)}={isTesting})");
            _name = _relay.Name;
            _paired.onConsole = toConsole;
            _paired.onException = onException;
            _paired.Link();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return applyPaired(_relay, action, stepId, values, () => applyPage(_paired));
        }

        public override void Update()
        {
            _light?.sync();
            _paired.update();
        }

        public override void onInitialize()
        {
            _paired.updateUIInitialize();
        }

        public override void onUpdate()
        {
            _light?.sync();
            _paired.updateUI();
        }
    }
}
