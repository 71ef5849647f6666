using System;
using System.Configuration;

namespace PRIDALIN.DBPatch
{
    /// <summary>
    /// The program's settings, read from the appSettings of App.config. Each can be set in code.
    /// </summary>
    public static class DatabaseSetting
    {
        #region "Properties"
        public static string Title { get; set; } = ConfigurationManager.AppSettings["Title"];
        public static string ServerName { get; set; } = ConfigurationManager.AppSettings["ServerName"];
        public static string UserName { get; set; } = ConfigurationManager.AppSettings["UserName"];
        public static string Password { get; set; } = ConfigurationManager.AppSettings["Password"];
        public static bool SilentInstall { get; set; } = Convert.ToBoolean(ConfigurationManager.AppSettings["SilentInstall"]);
        public static string PromptMsg { get; set; } = ConfigurationManager.AppSettings["PromptMsg"];
        /// <summary>
        /// The databases that a silent install patches, separated by '|'.
        /// </summary>
        public static string Databasename { get; set; } = ConfigurationManager.AppSettings["Databasename"];
        public static string SystemVersion { get; set; } = ConfigurationManager.AppSettings["SystemVersion"];
        /// <summary>
        /// "databasepatch" or "updatedata".
        /// </summary>
        public static string Mode { get; set; } = ConfigurationManager.AppSettings["Mode"];
        public static bool RunProduction { get; set; }
        #endregion
    }
}
