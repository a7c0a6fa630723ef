using System.Configuration;

namespace PixelFix.Properties
{
    /// <summary>
    /// Thresholds and options from the program's config file, PixelFix.exe.config.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings _default = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return _default; }
        }

        /// <summary>
        /// The highest mean brightness of a frame taken with the lens cap closed.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("40")]
        public int PixelFixBlackThreshold
        {
            get { return (int)this["PixelFixBlackThreshold"]; }
        }

        /// <summary>
        /// A pixel brighter than this in a closed-cap frame is hot.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("100")]
        public int PixelFixHotThreshold
        {
            get { return (int)this["PixelFixHotThreshold"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("False")]
        public bool ReconnectDeviceBeforeTestStage
        {
            get { return (bool)this["ReconnectDeviceBeforeTestStage"]; }
        }
    }
}
