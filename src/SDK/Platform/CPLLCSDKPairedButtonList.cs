/*
 * Wraps a list of buttons for the device-driver platform: pressing item n goes to the device's
 * setPress, and a press reported by the device, or new item names, are shown to the controller.
 */
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedButtonList : CPLLCSDKPairedDevice<SOLNOTECListButtonsDevice, CPLLCSDKDeviceButtonList>
    {
        public CPLLCSDKPairedButtonList(CPLLCSDKPlatform owner, SOLNOTECListButtonsDevice device, string item, string icon, string feedback, int number, CPLLCSDKOverride settings, List<string[]> items)
            : base(owner, device, @"Button List", DeviceUxCategory.ButtonList)
        {
            _paired = new CPLLCSDKDeviceButtonList(Base, device, item, number);
            _paired.setItems(items);
        }

        public void setItems(List<string[]> items)
        {
            onConsole?.Invoke($@"{_module}::{nameof(setItems)}({_device.Name}, {items.Count})");
            _paired.setItems(items);
        }

        public void pressedAtDevice(int index)
        {
            onConsole?.Invoke($@"{_module}::{nameof(pressedAtDevice)}({_device.Name}, {index})");
            _paired.pressedAtDevice(index);
        }
    }
}
