/*
 * Wraps a shade for the device-driver platform.
 */
using Crestron.DeviceDrivers.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// Pairs a cover model with a shade object built over this wrapper's Base, and shows it in the
    /// Shade category.
    /// </summary>
    public class CPLLCSDKPairedShade : CPLLCSDKPairedDevice<SOLNOTECCoverDevice, CPLLCSDKDeviceShade>
    {
        public CPLLCSDKPairedShade(CPLLCSDKPlatform owner, SOLNOTECCoverDevice device, CPLLCSDKOverride settings, bool hasStop, bool hasPosition)
            : base(owner, device, @"Shade", DeviceUxCategory.Shade)
        {
            _paired = new CPLLCSDKDeviceShade(Base, device);
        }
    }
}
