/*
 * Wraps a sensor, with its own kind when the native sensors setting is on, for the device-driver platform, forwarding linking, UI refresh and the controller's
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
    public class CPLLCSDKPairedSensor : CPLLCSDKPlatformExtension
    {
        private SOLNOTECSensorDevice _device;
        private CPLLCSDKDeviceSensor _paired;

        public CPLLCSDKPairedSensor(CPLLCSDKPlatform owner, SOLNOTECSensorDevice device, CPLLCSDKOverride settings, SOLNOTECSensorKind kind)
            : base(owner, device.ID)
        {
            Device = device;
            _device = device;
            Base = this;
            Entity = this;
            _module = typeof(CPLLCSDKPairedSensor).Name;
            UxCategory = settings.nativeSensors ? native(kind) : DeviceUxCategory.Sensor;
            Settings.uiTitle = device.Name;
            _paired = new CPLLCSDKDeviceSensor(Base, device, settings.nativeSensors ? kind : SOLNOTECSensorKind.none);
        }

        private static DeviceUxCategory native(SOLNOTECSensorKind kind)
        {
            switch (kind)
            {
                case SOLNOTECSensorKind.contactClosure: return DeviceUxCategory.ContactSensor;
                case SOLNOTECSensorKind.occupancy: return DeviceUxCategory.MotionSensor;
                case SOLNOTECSensorKind.water: return DeviceUxCategory.WaterSensor;
            }
            return DeviceUxCategory.Sensor;
        }

        public override string ToString()
        {
            return @"Paired Sensor: " + _device.Name;
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($@"{_module}::{nameof(updateDevice)} {_device.Name}");
            _device = (SOLNOTECSensorDevice)device;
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
