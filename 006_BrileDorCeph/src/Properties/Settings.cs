/*
 * Exposes the data file locations and the user's drawing sizes as .NET application settings. The
 * four file paths are application-scoped and read-only through these properties. The thumb
 * diameter and line thickness are user-scoped and can be set.
 */
using System.Configuration;

namespace BrileDor.Ceph.Properties
{
    /// <summary>
    /// The data files (relative to the program folder) and the user's drawing sizes.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the one shared instance so its values can be read and written from
        /// several threads.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [ApplicationScopedSetting, DefaultSettingValue("Ceph/Criteria.xml")]
        public string CriteriaPath => (string)this["CriteriaPath"];

        [ApplicationScopedSetting, DefaultSettingValue("Ceph/CriteriaPA.xml")]
        public string CriteriaPathPA => (string)this["CriteriaPathPA"];

        [ApplicationScopedSetting, DefaultSettingValue("Ceph/Structures.xml")]
        public string StructuresPath => (string)this["StructuresPath"];

        [ApplicationScopedSetting, DefaultSettingValue("Ceph/StructuresPA.xml")]
        public string StructuresPathPA => (string)this["StructuresPathPA"];

        /// <summary>
        /// User-scoped values are kept per user, and a new value is written to disk only when Save
        /// is called on the settings object.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("10")]
        public float ThumbDiameter
        {
            // The stored value is boxed as a float, so the cast must match the declared property
            // type exactly.
            get => (float)this["ThumbDiameter"];
            set => this["ThumbDiameter"] = value;
        }

        [UserScopedSetting, DefaultSettingValue("1")]
        public double LineThickness
        {
            get => (double)this["LineThickness"];
            set => this["LineThickness"] = value;
        }
    }
}
