/*
 * The paired device objects of each kind: what each shows the controller and the commands each
 * hands to its device model.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Shows the relay's on state and passes on and off to the relay model.
    /// </summary>
    public class CPLLCSDKDeviceRelay : CPLLCSDKDevice
    {
        private SOLNOTECRelayDevice relay => (SOLNOTECRelayDevice)cd;
        public CPLLCSDKDeviceRelay(ICPLLCOwner owner, SOLNOTECRelayDevice device) : base(owner, device) { }

        protected override void read() { State["on"] = relay.isOn; }

        public override bool command(string name, string value)
        {
            // A read-only relay refuses every command, so the caller reports it as not taken.
            if (relay.isReadOnly) return false;
            // setOn and setOff reach the model's setClose and setOpen through the base relay
            // class, unless a subclass overrides them.
            if (name == "on") relay.setOn();
            else if (name == "off") relay.setOff();
            else return false;
            return true;
        }

        /// <summary>Shows a named event of the relay; true while the relay is on.</summary>
        public bool deviceEvent(string name)
        {
            // State is locked because update writes it under the same lock; cs.changed then tells
            // the owner that the shown state moved.
            lock (State) State["event"] = name;
            cs.changed();
            return relay.isOn;
        }
    }

    public class CPLLCSDKDeviceLight : CPLLCSDKDevice
    {
        private SOLNOTECLightDevice light => (SOLNOTECLightDevice)cd;
        public CPLLCSDKDeviceLight(ICPLLCOwner owner, SOLNOTECLightDevice device) : base(owner, device) { }

        /// <summary>
        /// Runs inside update's lock on State, after "available" is set, so it writes State
        /// directly.
        /// </summary>
        protected override void read()
        {
            State["on"] = light.isOn;
            // shown turns the model's 0 to 1 into percent or degrees: I = 0.456 shows as 46, and H
            // = 0.5 with full 360 shows as 180.
            if (light.isDimmable) State["level"] = shown(light.I);
            if (light.isColor) { State["hue"] = shown(light.H, 360); State["saturation"] = shown(light.S); }
            // Kelvin is copied unscaled from the model.
            if (light.isCCT) State["kelvin"] = light.T;
        }

        public override bool command(string name, string value)
        {
            switch (name)
            {
                case "on": light.setOn(); return true;
                case "off": light.setOff(); return true;
                // "75" becomes I = 0.75 before setI is called. number uses double.Parse, so an
                // empty or non-numeric value throws instead of returning false.
                case "level": light.I = fraction(value); light.setI(); return true;
                // Colour commands return false when the light lacks that capability, and the model
                // is left unchanged.
                case "kelvin": if (!light.isCCT) return false; light.T = number(value); light.setT(); return true;
                // Hue arrives in degrees: "90" becomes H = 0.25.
                case "hue": if (!light.isColor) return false; light.H = fraction(value, 360); light.setH(); return true;
                case "saturation": if (!light.isColor) return false; light.S = fraction(value); light.setS(); return true;
            }
            return false;
        }
    }

    public class CPLLCSDKDeviceLock : CPLLCSDKDevice
    {
        private SOLNOTECLockDevice @lock => (SOLNOTECLockDevice)cd;
        public CPLLCSDKDeviceLock(ICPLLCOwner owner, SOLNOTECLockDevice device) : base(owner, device) { }

        /// <summary>
        /// The lock model keeps locked in isOn.
        /// </summary>
        protected override void read() { State["locked"] = @lock.isOn; }

        public override bool command(string name, string value)
        {
            if (name == "lock") @lock.setLock();
            else if (name == "unlock") @lock.setUnlock();
            else return false;
            return true;
        }
    }

    public class CPLLCSDKDeviceShade : CPLLCSDKDevice
    {
        private SOLNOTECCoverDevice cover => (SOLNOTECCoverDevice)cd;
        public CPLLCSDKDeviceShade(ICPLLCOwner owner, SOLNOTECCoverDevice device) : base(owner, device) { }

        protected override void read()
        {
            // The move state enum is shown as it stands, next to position and tilt in percent.
            State["state"] = cover.state;
            if (cover.hasPosition) State["position"] = shown(cover.position);
            if (cover.hasTilt) State["tilt"] = shown(cover.tilt);
        }

        public override bool command(string name, string value)
        {
            switch (name)
            {
                case "open": cover.setOpen(); return true;
                case "close": cover.setClose(); return true;
                // Commands that need a capability return false when the cover lacks it, so the
                // command is reported as not taken.
                case "stop": if (!cover.hasStop) return false; cover.setStop(); return true;
                case "position": if (!cover.hasPosition) return false; cover.setPosition(fraction(value)); return true;
                case "tilt": if (!cover.hasTilt) return false; cover.setTiltPosition(fraction(value)); return true;
            }
            return false;
        }
    }

    public class CPLLCSDKDeviceHVAC : CPLLCSDKDevice
    {
        private CPLLCHVACDevice hvac => (CPLLCHVACDevice)cd;
        private readonly Func<bool> fahrenheit;

        public CPLLCSDKDeviceHVAC(ICPLLCOwner owner, CPLLCHVACDevice device, Func<bool> fahrenheit) : base(owner, device) { this.fahrenheit = fahrenheit; }

        /// <summary>A Celsius temperature of the model in the chosen scale.</summary>
        public double toScale(double celsius) { return fahrenheit() ? Math.Round(celsius * 9 / 5 + 32, 1) : celsius; }
        /// <summary>
        /// The inverse of toScale, without its rounding: 68 °F gives (68 − 32) × 5 / 9 = 20 °C, and
        /// toScale(20) gives back 68.
        /// </summary>
        public double fromScale(double value) { return fahrenheit() ? (value - 32) * 5 / 9 : value; }

        protected override void read()
        {
            // fahrenheit is asked again on every read, so a change of scale shows at the next
            // update.
            State["scale"] = fahrenheit() ? "F" : "C";
            if (hvac.hasCurrentTemp) State["temperature"] = toScale(hvac.currentTemp);
            // The set point shown is the heat range's value.
            State["setpoint"] = toScale(hvac.heat.value);
            State["mode"] = hvac.currentMode;
            State["smart"] = hvac.currentSmart;
            if (hvac.hasHumidity) State["humidity"] = hvac.humidity;
        }

        public override bool command(string name, string value)
        {
            switch (name)
            {
                // The set point arrives in the controller's scale and is turned into Celsius
                // before reaching the model.
                case "setpoint": hvac.setHeatTemp(fromScale(number(value))); return true;
                // The value must be a mode id, a key of modes, not its label; a null value is
                // checked as an empty string.
                case "mode": if (!hvac.modes.ContainsKey(value ?? string.Empty)) return false; hvac.sendModeCommand(value); return true;
                case "smart": if (!hvac.smartModes.ContainsKey(value ?? string.Empty)) return false; hvac.sendSmartCommand(value); return true;
            }
            return false;
        }
    }

    public class CPLLCSDKDeviceSensor : CPLLCSDKDevice
    {
        private SOLNOTECSensorDevice sensor => (SOLNOTECSensorDevice)cd;
        private readonly SOLNOTECSensorKind kind;

        public CPLLCSDKDeviceSensor(ICPLLCOwner owner, SOLNOTECSensorDevice device, SOLNOTECSensorKind kind) : base(owner, device) { this.kind = kind; }

        /// <summary>
        /// No command override, so every command sent to a sensor returns false.
        /// </summary>
        protected override void read()
        {
            State["kind"] = kind;
            State["on"] = sensor.isOn;
            if (sensor.hasTemperature) State["temperature"] = sensor.temperature;
            if (sensor.hasHumidity) State["humidity"] = sensor.humidity;
            if (sensor.hasLightLevel) State["light"] = sensor.lightLevel;
        }
    }

    public class CPLLCSDKDeviceButton : CPLLCSDKDevice
    {
        private Func<Crestron.DeviceDrivers.SDK.DataDrivenConfigurationController.ApplyConfigurationAction, string, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?>, Crestron.DeviceDrivers.SDK.EntityModel.ConfigurationItemErrors> apply;
        public CPLLCSDKDeviceButton(ICPLLCOwner owner, SOLNOTECButtonDevice device) : base(owner, device) { }

        public void establishAttributes(Func<Crestron.DeviceDrivers.SDK.DataDrivenConfigurationController.ApplyConfigurationAction, string, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?>, Crestron.DeviceDrivers.SDK.EntityModel.ConfigurationItemErrors> apply) { this.apply = apply; }
        /// <summary>
        /// Must run before triggerEvent, which reads State["pulses"] as an int and throws while the
        /// key is missing; read writes nothing, so update leaves the count alone.
        /// </summary>
        public void establishProperties() { lock (State) State["pulses"] = 0; }
        protected override void read() { }

        public void triggerEvent()
        {
            // The count is read and increased under one lock, so two pulses are not counted as
            // one.
            lock (State) State["pulses"] = (int)State["pulses"] + 1;
            cs.changed();
        }
    }

    public class CPLLCSDKDeviceAppliance : CPLLCSDKDevice
    {
        public CPLLCSDKDeviceAppliance(ICPLLCOwner owner, SOLNOTECApplianceDevice device) : base(owner, device) { }
        protected override void read() { State["on"] = cd.isOn; }

        public bool alert(string name)
        {
            // A null or empty alert name is refused and nothing is shown.
            if (string.IsNullOrEmpty(name)) return false;
            lock (State) State["alert"] = name;
            cs.changed();
            return true;
        }
    }

    public class CPLLCSDKDeviceButtonList : CPLLCSDKDevice
    {
        protected CPLLCSDKExtensionUIButtonList _list;
        private SOLNOTECListButtonsDevice list => (SOLNOTECListButtonsDevice)cd;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number) : base(owner, device)
        {
            _list = newList(item, number);
        }

        /// <summary>
        /// Called from the constructor, so an override runs before the subclass's own constructor
        /// body and cannot rely on that subclass's fields.
        /// </summary>
        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(cs, co.coverType, 100, item, number);
        }

        /// <summary>
        /// The items are replaced and updateUI then refreshes State and notifies the owner.
        /// </summary>
        public void setItems(List<string[]> items) { _list.setItems(items); updateUI(); }

        protected override void read()
        {
            List<string> names = new List<string>();
            // The first element of each item is its name: items {"A", …} and {"B"} show as "A|B".
            foreach (string[] each in _list.Items) names.Add(each[0]);
            State["items"] = string.Join("|", names);
            State["pressed"] = _list.Pressed;
        }

        /// <summary>A press reported by the device, shown to the controller.</summary>
        public void pressedAtDevice(int index)
        {
            // A press made at the device is only recorded and shown; setPress is not called, so
            // nothing is sent back to the device.
            _list.press(index);
            updateUI();
        }

        public override bool command(string name, string value)
        {
            if (name != "press") return false;
            // The index counts from 0 and the cast truncates, so "2.7" presses item 2; an index
            // outside the items is refused.
            int index = (int)number(value);
            if (index < 0 || index >= _list.Items.Count) return false;
            list.setPress(index, _list.Items[index]);
            return true;
        }
    }
}
