/*
 * The names the SDK pieces and the platform share: the driver's own settings, the form's item keys,
 * the device categories the host shows, and the parameters the driver's package may supply.
 */
namespace SOLNOTEC.SDK.Definitions
{
    public static class DriverSettings
    {
        public const string platform_LGThinQ = "LG ThinQ";
        public const string moduleName = "LGThinQ";
        public const string moduleButton = "Button";
        public const string step_Info = "Info";
        public const int noHours = 0;
    }

    public static class DriverProperties
    {
        public const string clientName = "clientName";
        public const string countryListing = "country";
        public const string userToken = "userToken";
        public const string tempScale = "tempScale";
        public const string nativeFans = "nativeFans";
        public const string step_Info = "Device Info";
    }

    public static class DeviceCategories
    {
        public const string Unknown = "unknown";
    }

    public static class DeviceUxCategory
    {
        public const string Sensor = "sensor";
        public const string Hvac = "hvac";
        public const string Fan = "fan";
        public const string Cover = "cover";
        public const string Light = "light";
    }

    public static class DeviceUi
    {
        public const string Button = "button";
    }

    public enum Temperature { C, F }

    public static class Constants
    {
        public const string property_host = "host";
        public const string property_mqttHost = "mqttHost";
    }
}
