// Stand-in for the controller's SDK (Crestron.DeviceDrivers.EntityModel.Data): a value that carries
// a string, a number or a bool. No behaviour beyond carrying it.
namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public struct DriverEntityValue
    {
        public string StringValue { get; }
        public double? NumberValue { get; }
        public bool? BoolValue { get; }

        public DriverEntityValue(string value) { StringValue = value; NumberValue = null; BoolValue = null; }
        public DriverEntityValue(double value) { StringValue = null; NumberValue = value; BoolValue = null; }
        public DriverEntityValue(bool value) { StringValue = null; NumberValue = null; BoolValue = value; }

        public override string ToString()
        {
            return StringValue ?? (NumberValue.HasValue ? NumberValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : BoolValue?.ToString() ?? string.Empty);
        }
    }
}
