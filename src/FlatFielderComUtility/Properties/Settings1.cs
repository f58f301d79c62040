/*
 * Keeps one user-scoped setting, the COM port (default "COM1"), in a single synchronized instance
 * that every caller of Default shares.
 */
using System.Configuration;

namespace FlatFielderComUtility.Properties
{
    internal sealed class Settings1 : ApplicationSettingsBase
    {
        private static Settings1 defaultInstance = (Settings1)Synchronized(new Settings1());

        public static Settings1 Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("COM1")]
        public string ComPort
        {
            get { return (string)this["ComPort"]; }
            set { this["ComPort"] = value; }
        }
    }
}
