/*
 * Wraps a light for the device-driver platform.
 */
using Crestron.DeviceDrivers.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// Pairs a light model with a light object built over this wrapper's Base, so its changes are
    /// reported through this wrapper.
    /// </summary>
    public class CPLLCSDKPairedLight : CPLLCSDKPairedDevice<SOLNOTECLightDevice, CPLLCSDKDeviceLight>
    {
        public CPLLCSDKPairedLight(CPLLCSDKPlatform owner, SOLNOTECLightDevice device, CPLLCSDKOverride settings)
            : base(owner, device, @"Light", DeviceUxCategory.Light)
        {
            _paired = new CPLLCSDKDeviceLight(Base, device);
        }
    }
}
