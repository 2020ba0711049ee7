/*
 * Wraps a lock for the device-driver platform.
 */
using Crestron.DeviceDrivers.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// Pairs a lock model with a lock object built over this wrapper's Base, so its changes are
    /// reported through this wrapper.
    /// </summary>
    public class CPLLCSDKPairedLock : CPLLCSDKPairedDevice<SOLNOTECLockDevice, CPLLCSDKDeviceLock>
    {
        public CPLLCSDKPairedLock(CPLLCSDKPlatform owner, SOLNOTECLockDevice device, CPLLCSDKOverride settings)
            : base(owner, device, @"Lock", DeviceUxCategory.Lock)
        {
            _paired = new CPLLCSDKDeviceLock(Base, device);
        }
    }
}
