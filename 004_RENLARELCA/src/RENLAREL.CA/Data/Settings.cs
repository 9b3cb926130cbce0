/*
 * Serializable bag of installer settings that SettingsHelper fills from session properties and
 * round-trips as JSON through a temp file. Strings and lists start empty, so readers meet empty
 * values rather than null for unset fields.
 */
using RENLAREL.Core.Theme;
using System;
using System.Collections.Generic;

namespace RENLAREL.CA.Data
{
    [Serializable]
    public class Settings
    {
        public string ApplicationName { get; set; } = string.Empty;
        public string ServiceName { get; set; } = string.Empty;
        public string DomainName { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        /// <summary>
        /// When unset, this is LocalUser, the enum's first value.
        /// </summary>
        public AccountType AccountType { get; set; }
        public string LicenseKey { get; set; } = string.Empty;
        public string LicenseFilePath { get; set; } = string.Empty;
        public List<string> Urls { get; set; } = new List<string>();
        public List<string> Administrators { get; set; } = new List<string>();
        public string ServiceAppconfigJson { get; set; } = string.Empty;
        public string WebAppconfigJson { get; set; } = string.Empty;
        public string BaseInstallDirId { get; set; } = string.Empty;
        public string SkeletonFile { get; set; } = string.Empty;
        public string HomePageFile { get; set; } = string.Empty;
        public string ProgramDataPath { get; set; } = string.Empty;

        /// <summary>
        /// No initializer, so this stays null unless assigned.
        /// </summary>
        public Theme Theme { get; set; }
    }
}
