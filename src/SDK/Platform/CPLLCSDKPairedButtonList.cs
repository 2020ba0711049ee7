/*
 * Wraps a list of buttons for the device-driver platform: pressing item n goes to the device's
 * setPress, and a press reported by the device, or new item names, are shown to the controller.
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
    public class CPLLCSDKPairedButtonList : CPLLCSDKPlatformExtension
    {
        private SOLNOTECListButtonsDevice _list;
        private CPLLCSDKDeviceButtonList _paired;

        public CPLLCSDKPairedButtonList(CPLLCSDKPlatform owner, SOLNOTECListButtonsDevice device, string item, string icon, string feedback, int number, CPLLCSDKOverride settings, List<string[]> items)
            : base(owner, device.ID)
        {
            Device = device;
            _list = device;
            Base = this;
            Entity = this;
            _module = typeof(CPLLCSDKPairedButtonList).Name;
            UxCategory = DeviceUxCategory.ButtonList;
            _paired = new CPLLCSDKDeviceButtonList(Base, device, item, number);
            _paired.setItems(items);
        }

        public override string ToString()
        {
            return @"Paired Button List: " + _list.Name;
        }

        public void setItems(List<string[]> items)
        {
            onConsole?.Invoke($@"{_module}::{nameof(setItems)}({_list.Name}, {items.Count})");
            _paired.setItems(items);
        }

        public void pressedAtDevice(int index)
        {
            onConsole?.Invoke($@"{_module}::{nameof(pressedAtDevice)}({_list.Name}, {index})");
            _paired.pressedAtDevice(index);
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($@"{_module}::{nameof(updateDevice)} {_list.Name}");
            _list = (SOLNOTECListButtonsDevice)device;
        }

        public override void Link()
        {
            onConsole?.Invoke($@"{_module}::Link({_list.Name} {nameof(isTesting)}={isTesting})");
            _name = _list.Name;
            _paired.onConsole = toConsole;
            _paired.onException = onException;
            _paired.Link();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return applyPaired(_list, action, stepId, values, () => applyPage(_paired));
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
