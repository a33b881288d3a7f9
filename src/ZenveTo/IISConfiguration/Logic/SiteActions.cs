/*
 * Manages IIS application pools through the ServerManager class from Microsoft.Web.Administration.
 * It can find the pools whose applications have a virtual directory path containing a given
 * string, and it can recycle pools by stopping and then starting them. Each public entry point
 * opens its own ServerManager and disposes it when done. Recycling goes through StopAppPool and
 * then StartAppPool, which poll the pool state and throw if the target state is not reached in
 * time. RecycleApplicationPool passes any exception to IisConfigLog.AppendException, while
 * RecycleSelectedAppPoolsByName lets the first failure propagate and skips the remaining pools.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using IisConfigurationTool.Logic;
using Microsoft.Web.Administration;

namespace ZenveTo.IISConfiguration.Logic
{
    public class SiteActions
    {
        // utilities
        public static List<string> FindAllAppPoolsContainingInstallDir(string installDetectionStr)
        {
            // Keeps the order in which pools are first found; the check below keeps duplicates
            // out.
            var foundAppPoolsList = new List<string>();

            using (ServerManager iis = new ServerManager())
            {
                var sites = iis.Sites;

                foreach(var site in sites)
                {
                    if (site.Applications == null) continue;
                    foreach(var application in site.Applications)
                    {
                        if (application.VirtualDirectories == null) continue;
                        // Both sides are lowercased, so the match ignores case. For example,
                        // "C:\Apps\Mail" matches "apps\mail". One matching directory is enough,
                        // because only the owning pool's name is recorded.
                        var result = application.VirtualDirectories.FirstOrDefault(p => p.PhysicalPath.ToLower().Contains(installDetectionStr.ToLower()));

                        if (result != null)
                        {
                            // A pool shared by several applications or sites is listed once.
                            if (!foundAppPoolsList.Contains(application.ApplicationPoolName)) foundAppPoolsList.Add(application.ApplicationPoolName);
                        }
                    }
                }
            }

            return foundAppPoolsList;
        }

        public static async Task RecycleSelectedAppPoolsByName(IEnumerable<string> appPools)
        {
            using (ServerManager sm = new ServerManager())
            {
                foreach (var appPoolName in appPools)
                {
                    // Retrieve the application pool by its name
                    ApplicationPool appPool = sm.ApplicationPools.FirstOrDefault(x => x.Name == appPoolName);

                    // Names with no matching pool are skipped without any error.
                    if (appPool != null)
                    {
                        // Stop and then start the application pool
                        await StopAppPool(appPool);
                        await StartAppPool(appPool);
                    }
                }
            }
        }

        /// <summary>
        /// The site name is compared exactly against pool names, so nothing happens unless a pool
        /// carries that same name.
        /// </summary>
        public static async Task RecycleApplicationPool(string siteName)
        {
            try
            {
                using (ServerManager sm = new ServerManager())
                {
                    // Retrieve the application pool by its name
                    ApplicationPool appPool = sm.ApplicationPools.FirstOrDefault(p => p.Name == siteName);

                    if (appPool != null)
                    {
                        // Stop and then start the application pool
                        await StopAppPool(appPool);
                        await StartAppPool(appPool);
                    }
                }
            }
            catch (Exception ex)
            {
                // Timeouts from StopAppPool or StartAppPool end up here too, so callers get no
                // signal that the recycle failed.
                IisConfigLog.AppendException(ex);
            }
        }

        public static async Task StopAppPool(ApplicationPool appPool)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            // A pool that is already stopped is left as it is, since stopping it again throws.
            if (appPool.State != ObjectState.Stopped)
                appPool.Stop();
            // The state is re-read every 100 ms, for at most two minutes.
            while (appPool.State != ObjectState.Stopped && stopwatch.Elapsed < TimeSpan.FromMinutes(2))
                await Task.Delay(100);
            stopwatch.Stop();
            // This check after the loop separates a timeout from a stop that did complete.
            if (appPool.State != ObjectState.Stopped)
                throw new Exception("Error occurred while stopping application pool: took too long to stop.");
        }

        public static async Task StartAppPool(ApplicationPool appPool)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            // Start is called without a state check; the recycle methods always stop the pool
            // first.
            appPool.Start();
            while (appPool.State != ObjectState.Started && stopwatch.Elapsed < TimeSpan.FromMinutes(2))
                await Task.Delay(100);
            stopwatch.Stop();
            if (appPool.State != ObjectState.Started)
                throw new Exception("Error occurred while starting application pool: took too long to start.");
        }
    }
}
