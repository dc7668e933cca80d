using System.Configuration;

namespace UniversalCommunicationServer.Properties
{
    /// <summary>
    /// The device link's settings, read from the applicationSettings of the exe's config file.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = new Settings();

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Empty: no serial port is tried.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string SerialPortName
        {
            get { return (string)this["SerialPortName"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("115200")]
        public int SerialBaudRate
        {
            get { return (int)this["SerialBaudRate"]; }
        }

        /// <summary>
        /// The device's USB interface class GUID, which UsmViaUsb looks for.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string UsbInterfaceGuid
        {
            get { return (string)this["UsbInterfaceGuid"]; }
        }
    }
}
