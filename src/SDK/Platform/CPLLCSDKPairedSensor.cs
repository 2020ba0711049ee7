/*
 * Wraps a sensor, with its own kind when the native sensors setting is on, for the device-driver platform.
 */
using Crestron.DeviceDrivers.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedSensor : CPLLCSDKPairedDevice<SOLNOTECSensorDevice, CPLLCSDKDeviceSensor>
    {
        public CPLLCSDKPairedSensor(CPLLCSDKPlatform owner, SOLNOTECSensorDevice device, CPLLCSDKOverride settings, SOLNOTECSensorKind kind)
            : base(owner, device, @"Sensor", settings.nativeSensors ? native(kind) : DeviceUxCategory.Sensor)
        {
            // With native sensors off, the paired object gets kind none and the category is the
            // generic Sensor.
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
            // Kinds other than contact closure, occupancy and water show as the generic Sensor
            // even with native sensors on.
            return DeviceUxCategory.Sensor;
        }
    }
}
