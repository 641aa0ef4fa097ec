using System.Configuration;

namespace BrileDor.Segmentation.Properties
{
    /// <summary>
    /// Tags of the project file that are kept as settings.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [ApplicationScopedSetting, DefaultSettingValue("524293")]
        public uint TagSpecificCharSet => (uint)this["TagSpecificCharSet"];
    }
}
