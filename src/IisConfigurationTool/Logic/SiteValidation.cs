/*
 * Confirms an existing site can take an install and throws, with a message naming the failed
 * check, at the first check that fails. First it checks that the site's application at appPath
 * points at the expected folder, then that the folder holds the product's required files.
 */
using System;
using System.IO;
using System.Linq;
using IisConfigurationTool.Config;
using IisConfigurationTool.Models;
using Microsoft.Web.Administration;

namespace IisConfigurationTool.Logic
{
    public static class SiteValidation
    {
        /// <summary>
        /// Throws, saying which check failed, unless the site has application appPath in folder
        /// physicalPath and that folder holds every file the product's install needs.
        /// </summary>
        public static void ValidateSite(CurrentConfigurationItem config, string appPath, string physicalPath)
        {
            using (ServerManager serverManager = new ServerManager())
            {
                string sitePath = SiteDetection.PhysicalPath(SiteDetection.FindApplication(serverManager, config.SiteName, appPath));
                // Both paths are made absolute, stripped of any trailing separator and compared
                // ignoring case, so "C:\Site\" matches "c:\site".
                if (!string.Equals(FullPath(sitePath), FullPath(physicalPath), StringComparison.OrdinalIgnoreCase))
                    throw new Exception($"The folder of {config.SiteName}{appPath} is {sitePath}, not {physicalPath}.");
            }

            // Files are checked in FileArray order, and only the first missing one is reported.
            string missing = SetupConfiguration.For(config.Product).PathValidationDetails.FileArray
                .FirstOrDefault(f => !File.Exists(Path.Combine(physicalPath, f)));
            if (null != missing)
                throw new Exception($"{missing} was not found in {physicalPath}.");
        }

        static string FullPath(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }
}
