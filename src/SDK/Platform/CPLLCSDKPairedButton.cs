/*
 * Wraps a button device as a pulse-style sensor entity for the device-driver platform. The
 * constructor fixes its settings and builds the paired button object, which then handles linking,
 * event triggering and UI refresh. Configuration goes through applyPaired, and completed applies
 * the page once it is done. disposeWrapper is set so that disposing the wrapper also disposes the
 * paired button.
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
    public class CPLLCSDKPairedButton : CPLLCSDKPlatformExtension
    {
        #region Properties
        private SOLNOTECButtonDevice _button;
        private CPLLCSDKDeviceButton _paired;

        /// <summary>
        /// Order matters here: Base and the button must be set before the paired button is built,
        /// because it is created from both. testing sets the wrapper's isTesting and the Settings
        /// copy.
        /// </summary>
        public CPLLCSDKPairedButton(CPLLCSDKPlatform owner, SOLNOTECButtonDevice device, Boolean testing = false)
             : base(owner, device.ID)
        {
            Device = device;
            set_button(device);
            Base = this;
            Entity = this;
            // Lets the wrapper's disposal also dispose the paired button.
            disposeWrapper = dispose;
            _module = typeof(CPLLCSDKPairedButton).Name;
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Sensor;
            Settings.ui = "Pulse";
            Settings.isDevice = true;
            // A cover type that is already set is kept; an empty one becomes "Pulse", and the
            // close text then follows the cover type.
            Settings.coverType = string.IsNullOrEmpty(Settings.coverType) ? "Pulse" : Settings.coverType;
            Settings.textClose = Settings.coverType;
            // Of the prompt flags, only the screen prompt is turned on.
            Settings.promptScreen = true;
            Settings.promptClick = false;
            Settings.promptFields = false;
            Settings.promptPin = false;
            Settings.promptAuto = false;
            Settings.promptFeedback = false;
            Settings.promptTileOnly = false;
            Settings.promptPolling = false;
            Settings.promptIcons = false;
            Settings.defClick = true;
            Settings.defFeedback = false;
            Settings.defHome = false;
            Settings.defRoom = true;
            Settings.defTileOnly = true;
            Settings.defAuto = "[Firmware]";
            Settings.hasActions = true;
            Settings.hasEvents = true;
            Settings.hasClick = true;
            Settings.hasTileOnly = true;
            Settings.hasPin = false;

            set_paired(new CPLLCSDKDeviceButton(Base, button()));
            // ApplyConfigurationItems is passed in so that configuration of the paired attributes
            // comes back through applyPaired on this wrapper.
            paired().establishAttributes(ApplyConfigurationItems);
            paired().establishProperties();
        }

        private SOLNOTECButtonDevice button() { return _button; }
        private void set_button(SOLNOTECButtonDevice value) { _button = value; }

        private CPLLCSDKDeviceButton paired() { return _paired; }
        private void set_paired(CPLLCSDKDeviceButton value) { _paired = value; }

        #endregion
        #region Device

        public override string ToString()
        {
            return @"Paired Button: " + button().Name;
        }

        /// <summary>
        /// Replaces the button model; the log line shows the name of the old button.
        /// </summary>
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($@"{nameof(CPLLCSDKPairedButton)}::{nameof(button)}({button().Name}).{nameof(updateDevice)}");
            set_button((SOLNOTECButtonDevice)device);
        }

        #endregion
        #region Link

        /// <summary>
        /// Name and handlers are set before the paired button links, so its errors are reported.
        /// </summary>
        public override void Link()
        {
            onConsole?.Invoke($@"{nameof(CPLLCSDKPairedButton)}::Link({button().Name} {nameof(isTesting)}={isTesting})");
            _name = button().Name;
            paired().onConsole = toConsole;
            paired().onException = onException;
            paired().Link();
        }

        #endregion
        #region Trigger

        /// <summary>
        /// The user is only logged; each trigger fires the paired button's event.
        /// </summary>
        public override void Trigger(string user)
        {
            onConsole?.Invoke($@"{nameof(CPLLCSDKPairedButton)}::{nameof(button)}({button().Name}).{nameof(Trigger)} {user}");
            paired().triggerEvent();
        }
        #endregion
        #region Configuration

        /// <summary>
        /// Each configuration step goes through applyPaired with the current button, and completed
        /// is called back when it finishes.
        /// </summary>
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return applyPaired(button(), action, stepId, values, completed);
        }
        #endregion
        #region Update

        #region Initialize

        /// <summary>
        /// onInitialize fills the UI the first time, and onUpdate refreshes it later; both go to
        /// the paired button.
        /// </summary>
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
        #region Completion

        /// <summary>
        /// Called through disposeWrapper; it does nothing when there is no paired button.
        /// </summary>
        void dispose()
        {
            paired()?.Dispose();
        }

        /// <summary>
        /// Applies the page with the button; unlike the other wrappers it raises no event
        /// afterwards.
        /// </summary>
        private void completed()
        {
            applyPage(paired(), button());
        }

        #endregion
    }
}
