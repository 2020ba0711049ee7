// Stand-in for the controller's SDK (Crestron.DeviceDrivers.EntityModel, Crestron.RAD.Common.Enums):
// the UX categories a device is shown under. Values only.
namespace Crestron.DeviceDrivers.EntityModel
{
    public enum DeviceUxCategory
    {
        Unknown,
        Light,
        Lock,
        Shade,
        Thermostat,
        Sensor,
        ContactSensor,
        MotionSensor,
        WaterSensor,
        Switch,
        Outlet,
        ButtonList,
        Appliance
    }
}

namespace Crestron.RAD.Common.Enums
{
    // Named by the driver's files; none of its members is called.
    public enum CommonEnumsPlaceholder
    {
    }
}
