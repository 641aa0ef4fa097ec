using System.Configuration;

namespace BrileDor.OrthoPhotoGalleryBELLAZA.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Folder holding one subfolder per case; empty until set in the main window.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string BaseDirectory
        {
            get { return (string)this["BaseDirectory"]; }
            set { this["BaseDirectory"] = value; }
        }
    }
}
