/*
 * Stores AttachmentSignMethod as a per-user application setting, empty by default, through one
 * shared synchronized Settings instance.
 */
using System.Configuration;

namespace solvetra.Properties
{
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string AttachmentSignMethod
        {
            get { return (string)this["AttachmentSignMethod"]; }
            set { this["AttachmentSignMethod"] = value; }
        }
    }
}
