/*
 * Wraps a relay used as a binary sensor for the device-driver platform, forwarding linking,
 * configuration, UI refresh and device events to a paired relay object. Configuration runs through
 * applyPaired; completed then applies the page with the sensor, shows the display and raises
 * onApplied.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedBinarySensor : CPLLCSDKPlatformExtension
    {
        /// <summary>
        /// Current relay model, exposed as Sensor and replaced by updateDevice.
        /// </summary>
        private SOLNOTECRelayDevice _sensor;
        public SOLNOTECRelayDevice Sensor { get { return _sensor; } }

        private CPLLCSDKDeviceRelay _paired;

        /// <summary>
        /// Shows a relay that only reports, such as a smoke detector, as a sensor; the label and
        /// question name what its on state means.
        /// </summary>
        public CPLLCSDKPairedBinarySensor(CPLLCSDKPlatform owner, SOLNOTECRelayDevice relay, CPLLCSDKOverride settings, string label, string question)
             : base(owner, relay.ID)
        {
            Device = relay;
            set_sensor(relay);
            Base = this;
            Entity = this;
            _module = typeof(CPLLCSDKPairedBinarySensor).Name;
            UxCategory = DeviceUxCategory.Sensor;
            Settings.ui = label;
            Settings.textClose = question;
            Settings.uiTitle = relay.Name;
            set_paired(new CPLLCSDKDeviceRelay(Base, relay));
        }

        private SOLNOTECRelayDevice sensor() { return _sensor; }
        private void set_sensor(SOLNOTECRelayDevice value) { _sensor = value; }

        private CPLLCSDKDeviceRelay paired() { return _paired; }
        private void set_paired(CPLLCSDKDeviceRelay value) { _paired = value; }

        #region Event

        /// <summary>
        /// Raised last when a configuration finishes, after the page has been applied and the
        /// display shown.
        /// </summary>
        public Action<CPLLCSDKPairedBinarySensor> onApplied;

        #endregion
        #region Device

        public override string ToString()
        {
            return @"Paired Relay: " + sensor().Name;
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            // The log line uses the name of the relay being replaced.
            onConsole?.Invoke($@"{nameof(CPLLCSDKPairedBinarySensor)}::{nameof(sensor)}({sensor().Name}).{nameof(updateDevice)}");
            set_sensor((SOLNOTECRelayDevice)device);
        }

        #endregion
        #region Link

        public override void Link()
        {
            onConsole?.Invoke($@"{nameof(CPLLCSDKPairedBinarySensor)}::Link({sensor().Name} {nameof(isTesting)}={isTesting})");
            // Name and handlers are set before the paired relay links, so its errors are reported.
            _name = sensor().Name;
            paired().onConsole = toConsole;
            paired().onException = onException;
            paired().Link();
        }

        #endregion
        #region Configuration

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return applyPaired(sensor(), action, stepId, values, completed);
        }
        #endregion
        #region Update

        /// <summary>
        /// Update, onInitialize and onUpdate forward to the paired relay: a device refresh, the
        /// first UI fill, and later UI refreshes.
        /// </summary>
        public override void Update()
        {
            paired().update();
        }

        #region Initialize

        public override void onInitialize()
        {
            paired().updateUIInitialize();
        }

        #endregion
        #region Update

        public override void onUpdate()
        {
            paired().updateUI();
        }

        #endregion
        #endregion
        #region API

        /// <summary>
        /// Returns false when there is no paired relay; otherwise it returns the paired relay's own
        /// result for the event name.
        /// </summary>
        public Boolean deviceEvent(String name)
        {
            onConsole?.Invoke($@"{nameof(CPLLCSDKPairedBinarySensor)}::{nameof(sensor)}({sensor().Name}).{nameof(deviceEvent)}({name})");
            return paired()?.deviceEvent(name)??false;
        }

        #endregion
        #region Completion

        /// <summary>
        /// The page is applied with the sensor and a true flag, the display is shown, and only then
        /// are listeners told.
        /// </summary>
        private void completed()
        {
            applyPage(paired(), sensor(), true);
            showDisplay();
            onApplied?.Invoke(this);
        }
        #endregion
    }
}
