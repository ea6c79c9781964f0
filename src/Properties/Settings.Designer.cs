namespace WBTools.Properties
{
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastSelectedPrinterName
        {
            get { return ((string)(this["LastSelectedPrinterName"])); }
            set { this["LastSelectedPrinterName"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("58")]
        public double LabelWidthMm
        {
            get { return ((double)(this["LabelWidthMm"])); }
            set { this["LabelWidthMm"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("40")]
        public double LabelHeightMm
        {
            get { return ((double)(this["LabelHeightMm"])); }
            set { this["LabelHeightMm"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Landscape")]
        public string LabelOrientationString
        {
            get { return ((string)(this["LabelOrientationString"])); }
            set { this["LabelOrientationString"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double LabelOffsetXMm
        {
            get { return ((double)(this["LabelOffsetXMm"])); }
            set { this["LabelOffsetXMm"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double LabelOffsetYMm
        {
            get { return ((double)(this["LabelOffsetYMm"])); }
            set { this["LabelOffsetYMm"] = value; }
        }
    }
}
