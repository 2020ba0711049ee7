/*
 * Wraps a thermostat, its temperatures in the scale setting, for the device-driver platform.
 */
using Crestron.DeviceDrivers.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedHVAC : CPLLCSDKPairedDevice<CPLLCHVACDevice, CPLLCSDKDeviceHVAC>
    {
        public CPLLCSDKPairedHVAC(CPLLCSDKPlatform owner, CPLLCHVACDevice device, CPLLCSDKOverride settings)
            : base(owner, device, @"HVAC", DeviceUxCategory.Thermostat)
        {
            _paired = new CPLLCSDKDeviceHVAC(Base, device, () => settings.fahrenheit);
        }
    }
}
