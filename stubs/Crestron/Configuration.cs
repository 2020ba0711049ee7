// Stand-in for the controller's SDK (Crestron.DeviceDrivers.SDK and .SDK.EntityModel): the
// creation arguments, resources, the configuration controller and the errors of a step. It carries
// values and hands the host's apply call on to the driver; no other behaviour.
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.SDK
{
    public class DriverControllerCreationArgs
    {
    }

    public class DriverImplementationResources
    {
    }

    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction
        {
            Next,
            Apply,
            TestConnection
        }

        /// <summary>The host's call: applies one configuration step with its values.</summary>
        public ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return ApplyConfigurationItems(action, stepId, values);
        }

        protected abstract ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>The errors of a step, by item id.</summary>
    public class ConfigurationItemErrors : Dictionary<string, string>
    {
    }
}
