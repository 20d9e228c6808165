#region Using Directives

using System.Configuration;

#endregion

namespace ZalneVel.GarneVio.Properties
{
    /// <summary>
    /// The launcher's user settings: the edition that is started.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        #region Fields

        private static readonly Settings _default = (Settings) Synchronized(new Settings());

        #endregion



        internal static Settings Default
        { get { return _default; } }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ApplicationEdition
        {
            get { return (string) this["ApplicationEdition"]; }
            set { this["ApplicationEdition"] = value; }
        }
    }
}
