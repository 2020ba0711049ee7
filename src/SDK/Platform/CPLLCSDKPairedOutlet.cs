/*
 * Wraps an outlet for the device-driver platform.
 */
using Crestron.DeviceDrivers.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// Pairs a relay model with a relay object built over this wrapper's Base, and shows it to the
    /// host in the Outlet category.
    /// </summary>
    public class CPLLCSDKPairedOutlet : CPLLCSDKPairedDevice<SOLNOTECRelayDevice, CPLLCSDKDeviceRelay>
    {
        public CPLLCSDKPairedOutlet(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, CPLLCSDKOverride settings)
            : base(owner, device, @"Outlet", DeviceUxCategory.Outlet)
        {
            _paired = new CPLLCSDKDeviceRelay(Base, device);
        }
    }
}
