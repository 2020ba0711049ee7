/*
 * Wraps an appliance device for the device-driver platform, forwarding linking, configuration and
 * UI refresh to a paired appliance object. Configuration goes through applyPaired, and when it
 * finishes completed applies the page and then raises onApplied. A static helper normalises an
 * appliance name into two identifiers.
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
    public class CPLLCSDKPairedAppliance : CPLLCSDKPlatformExtension
    {
        #region Properties

        /// <summary>
        /// Current appliance model; updateDevice replaces it when the platform re-reports the
        /// device.
        /// </summary>
        private SOLNOTECApplianceDevice _appliance;
        private SOLNOTECApplianceDevice appliance() { return _appliance; }
        private void set_appliance(SOLNOTECApplianceDevice value) { _appliance = value; }

        /// <summary>
        /// Paired appliance object that carries out linking, UI refresh and alerts.
        /// </summary>
        private CPLLCSDKDeviceAppliance _paired;
        private CPLLCSDKDeviceAppliance paired() { return _paired; }
        private void set_paired(CPLLCSDKDeviceAppliance value) { _paired = value; }

        #endregion
        #region Event

        /// <summary>
        /// Raised after a configuration has been applied, with this wrapper as argument.
        /// </summary>
        public Action<CPLLCSDKPairedAppliance> onApplied;

        #endregion
        #region Device

        public override string ToString()
        {
            return @"Paired Appliance: " + appliance().Name;
        }

        /// <summary>
        /// The name is lower-cased and stripped of spaces before matching, so "Front Loader Washer"
        /// becomes "frontloaderwasher" and gives LOADING_WASHER_FRONT and UNLOADING_WASHER_FRONT.
        /// Dishwasher, dryer and both washer types get two different identifiers; every other match
        /// uses one identifier for both. A null or unknown name gives two empty strings.
        /// </summary>
        private static void convert(string name, out string id, out string alternate)
        {
            switch ((name ?? string.Empty).ToLowerInvariant().Replace(" ", string.Empty))
            {
                case @"dishwasher":
                    id = @"UNLOADING_DISHWASHER";
                    alternate = @"CLEANING_DISHWASHER";
                    return;
                case @"dryer":
                    id = @"DRYING_DRYER";
                    alternate = @"WASHING_DRYER";
                    return;
                case @"cleaningrobot":
                    id = @"CLEANING_ROBOT";
                    alternate = id;
                    return;
                case @"coffeemaker":
                case @"coffeemachine":
                    id = @"COOKING_COFFEE_MAKER";
                    alternate = id;
                    return;
                case @"faucet":
                    id = @"FAUCET";
                    alternate = id;
                    return;
                case @"frontloaderwasher":
                    id = @"LOADING_WASHER_FRONT";
                    alternate = @"UNLOADING_WASHER_FRONT";
                    return;
                case @"kettle":
                    id = @"WARMING_KETTLE";
                    alternate = id;
                    return;
                // A hob hood shares the oven identifier.
                case @"hobhood":
                    id = @"OVEN";
                    alternate = id;
                    return;
                case @"oven":
                    id = @"OVEN";
                    alternate = id;
                    return;
                case @"microwave":
                    id = @"MICROWAVE";
                    alternate = id;
                    return;
                case @"pressurecooker":
                    id = @"PRESSURE_COOKER";
                    alternate = id;
                    return;
                case @"refrigerator":
                    id = @"COOLING_REFRIGERATOR";
                    alternate = id;
                    return;
                case @"soundsystem":
                    id = @"SOUND_SYSTEM";
                    alternate = id;
                    return;
                case @"stovetop":
                    id = @"STOVE";
                    alternate = id;
                    return;
                case @"toploaderwasher":
                    id = @"LOADING_WASHER_TOP";
                    alternate = @"WASHING_WASHER_TOP";
                    return;
                case @"tv":
                    id = @"TV";
                    alternate = id;
                    return;
                case @"vacuumcleaner":
                    id = @"CLEANING_VACUUM_CLEANER";
                    alternate = id;
                    return;
                case @"windowcleaner":
                    id = @"CLEANING_WINDOW_CLEANER";
                    alternate = id;
                    return;
            }
            id = string.Empty;
            alternate = string.Empty;
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            // The log line is written before the swap, so it shows the name of the previous
            // appliance.
            onConsole?.Invoke($@"Platform::{nameof(updateDevice)} {appliance().Name} updateDevice");
            set_appliance((SOLNOTECApplianceDevice)device);
        }

        #endregion
        #region Link

        /// <summary>
        /// The wrapper's name is taken from the appliance, and console and exception handlers are
        /// wired before the paired object links, so errors during its link are reported.
        /// </summary>
        public override void Link()
        {
            onConsole?.Invoke($@"{nameof(CPLLCSDKPairedAppliance)}::Link({appliance().Name} {nameof(isTesting)}={isTesting})");
            _name = appliance().Name;
            paired().onConsole = toConsole;
            paired().onException = onException;
            paired().Link();
        }

        #endregion
        #region Configuration

        /// <summary>
        /// Hands each configuration step to applyPaired with the current appliance; completed is
        /// called back when the configuration finishes.
        /// </summary>
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return applyPaired(appliance(), action, stepId, values, completed);
        }
        #endregion
        #region Update

        /// <summary>
        /// Update, onInitialize and onUpdate each forward to the paired object: a device refresh,
        /// the first UI fill, and later UI refreshes.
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
        /// The alert name is passed unchanged, and the paired object's result is returned.
        /// </summary>
        public bool alert(string name)
        {
            onConsole?.Invoke($@"CPLLCSDKPairedAppliance::{nameof(appliance)}::alert({nameof(name)}) {appliance().Name} " + name);
            return paired().alert(name);
        }
        #endregion
        #region Completion

        /// <summary>
        /// The page is applied before onApplied fires, so listeners see the applied configuration.
        /// </summary>
        private void completed()
        {
            applyPage(paired());

            onApplied?.Invoke(this);
        }
        #endregion
    }
}
