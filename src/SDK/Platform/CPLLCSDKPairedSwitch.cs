/*
 * Wraps a switch for the device-driver platform: a plain relay, or, with the lights-as setting on,
 * a light through SOLNOTECRelayAsLight, which is synced from the relay on every update.
 */
using Crestron.DeviceDrivers.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedSwitch : CPLLCSDKPairedDevice<SOLNOTECRelayDevice, CPLLCSDKDevice>
    {
        private SOLNOTECRelayAsLight _light;

        public CPLLCSDKPairedSwitch(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, CPLLCSDKOverride settings)
            : base(owner, device, @"Switch", settings.asLights ? DeviceUxCategory.Light : DeviceUxCategory.Switch)
        {
            if (settings.asLights)
            {
                _light = new SOLNOTECRelayAsLight(device);
                _paired = new CPLLCSDKDeviceLight(Base, _light);
            }
            else
            {
                _paired = new CPLLCSDKDeviceRelay(Base, device);
            }
        }

        public override void Update()
        {
            _light?.sync();
            base.Update();
        }

        public override void onUpdate()
        {
            _light?.sync();
            base.onUpdate();
        }
    }
}
