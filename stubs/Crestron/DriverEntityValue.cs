// Stand-in for Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue (the Crestron host SDK is not
// here): one value of a form item or of a device entity, a text, a number or a yes/no.
using System;
using System.Globalization;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public sealed class DriverEntityValue
    {
        public DriverEntityValue(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public bool AsBool => Value is bool b ? b : bool.TryParse(ToString(), out b) && b;

        public double AsNumber => Convert.ToDouble(Value, CultureInfo.InvariantCulture);

        public override string ToString()
        {
            return Convert.ToString(Value, CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }
}
