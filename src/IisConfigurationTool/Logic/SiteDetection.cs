using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IisConfigurationTool.Config;
using IisConfigurationTool.Models;
using IisConfigurationTool.Models.Enums;
using Microsoft.Web.Administration;

namespace IisConfigurationTool.Logic
{
    public static class SiteDetection
    {
        /// <summary>
        /// The site and the folder of its application appPath; throws when either is not there.
        /// </summary>
        public static CurrentConfigurationItem UseExistingSite(string siteName, string appPath)
        {
            using (ServerManager serverManager = new ServerManager())
            {
                var application = FindApplication(serverManager, siteName, appPath);
                return new CurrentConfigurationItem { SiteName = siteName, InstallPath = PhysicalPath(application) };
            }
        }

        /// <summary>
        /// The name of the first site with an application whose folder holds the product's
        /// detection file, or null.
        /// </summary>
        public static string CheckForExistingSite(ProductType product, out Exception exception)
        {
            exception = null;
            try
            {
                string detectionFile = SetupConfiguration.For(product).InstallDetectionString;
                using (ServerManager serverManager = new ServerManager())
                {
                    return serverManager.Sites
                        .FirstOrDefault(s => s.Applications.Any(a => File.Exists(Path.Combine(PhysicalPath(a), detectionFile))))?.Name;
                }
            }
            catch (Exception ex)
            {
                exception = ex;
                return null;
            }
        }

        /// <summary>
        /// One item per application of every site, the root application's path given as "".
        /// Null on failure, with the exception.
        /// </summary>
        public static List<ExistingSiteItem> ListExistingSitesInIis(out Exception exception)
        {
            exception = null;
            try
            {
                using (ServerManager serverManager = new ServerManager())
                {
                    return serverManager.Sites
                        .SelectMany(s => s.Applications.Select(a => new ExistingSiteItem { Name = s.Name, Application = a.Path == "/" ? "" : a.Path }))
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                exception = ex;
                return null;
            }
        }

        internal static Application FindApplication(ServerManager serverManager, string siteName, string appPath)
        {
            var site = serverManager.Sites.FirstOrDefault(s => s.Name == siteName)
                ?? throw new Exception($"Site {siteName} was not found.");
            return site.Applications.FirstOrDefault(a => a.Path == appPath)
                ?? throw new Exception($"Application {appPath} was not found in site {siteName}.");
        }

        /// <summary>
        /// The folder of the application's root virtual directory.
        /// </summary>
        internal static string PhysicalPath(Application application) => application.VirtualDirectories.First(v => v.Path == "/").PhysicalPath;
    }
}
