/*
 * Mutable settings shared by the installer pages: a page writes its values on leaving, later pages
 * read them, and the database and login names are derived from other fields.
 */
using System;

namespace Boost.Installer.Models
{
    public class InstallerConfig
    {
        public string InstallDirectory { get; set; } = string.Empty;
        public bool CreateShortcut { get; set; } = true;
        /// <summary>
        /// Defaults to the all-users desktop folder, resolved when the object is constructed.
        /// </summary>
        public string ShortcutLocation { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
        public string DeploymentName { get; set; } = string.Empty;
        public string CompanyName { get; set; } = string.Empty;
        public string SqlServerName { get; set; } = string.Empty;
        public bool UseWindowsAuth { get; set; }
        public string AdminUsername { get; set; } = string.Empty;
        public string AdminPassword { get; set; } = string.Empty;
        public string ZenlavoDbName { get; set; } = string.Empty;
        /// <summary>
        /// Recomputed on every read, e.g. suffix "Prod" gives "Boost_Prod".
        /// </summary>
        public string BoostDbName => "Boost_" + BoostDbSuffix;
        public string BoostDbSuffix { get; set; } = string.Empty;
        /// <summary>
        /// Follows DeploymentName, so changing the deployment changes the login, e.g. "Acme" gives
        /// "BOOST_Acme".
        /// </summary>
        public string BoostLoginName => "BOOST_" + DeploymentName;
        public string BoostLoginPassword { get; set; } = string.Empty;
    }
}
