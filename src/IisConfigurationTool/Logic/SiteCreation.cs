/*
 * Checks and creates IIS sites through ServerManager. GetAvailableIps lists addresses a binding
 * could use. VerifySiteCreationValid scans existing sites for a name clash or an http binding on
 * the same port. CreateSite parses the port, runs that check, and only then adds the pool and site
 * and commits. Each call opens its own ServerManager, so the check and the creation read the
 * configuration separately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using IisConfigurationTool.Models;
using Microsoft.Web.Administration;

namespace IisConfigurationTool.Logic
{
    public static class SiteCreation
    {
        /// <summary>
        /// The unicast addresses of the network interfaces that are up.
        /// </summary>
        public static IEnumerable<string> GetAvailableIps()
        {
            // Interfaces that are not up are skipped. ToList runs the query once, here, rather
            // than on each enumeration.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address.ToString())
                .ToList();
        }

        /// <summary>
        /// Item2 names the site in the way, or the exception's message.
        /// </summary>
        public static (SiteCreationValidResult, string) VerifySiteCreationValid(string siteName, string ipAddress, int port)
        {
            try
            {
                using (ServerManager serverManager = new ServerManager())
                {
                    // Materialized once, so the name search and the binding scan walk the same
                    // list.
                    var sites = serverManager.Sites.ToList();

                    // Site names are case-insensitive in IIS.
                    var duplicate = sites.FirstOrDefault(s => string.Equals(s.Name, siteName, StringComparison.OrdinalIgnoreCase));
                    // The name is checked before bindings, so a site clashing on both is reported
                    // as a duplicate name. The stored spelling is returned: "mail" finds and
                    // reports "Mail".
                    if (null != duplicate)
                        return (SiteCreationValidResult.DuplicateSiteName, duplicate.Name);

                    foreach (var site in sites)
                    {
                        // Only protocols starting with "http" (http, https) are compared; other
                        // bindings are ignored.
                        foreach (var binding in site.Bindings.Where(b => b.Protocol.StartsWith("http", StringComparison.OrdinalIgnoreCase)))
                        {
                            // "ip:port:host", where an IPv6 address holds colons of its own.
                            string information = binding.BindingInformation;
                            // Searching from the end copes with IPv6 colons. For
                            // "[::1]:8080:host", hostStart is the last colon and portStart the one
                            // before it, giving port "8080" and IP "::1" once the brackets are
                            // trimmed. For "*:8080:" this gives "8080" and "*".
                            int hostStart = information.LastIndexOf(':');
                            int portStart = information.LastIndexOf(':', hostStart - 1);
                            // The port is compared as text against port.ToString(), so 8080
                            // matches "8080".
                            if (information.Substring(portStart + 1, hostStart - portStart - 1) != port.ToString())
                                continue;

                            string boundIp = information.Substring(0, portStart).Trim('[', ']');
                            if (string.Equals(boundIp, ipAddress, StringComparison.OrdinalIgnoreCase))
                                return (SiteCreationValidResult.BindingError_IP_PORT, site.Name);
                            if (boundIp == "*" || ipAddress == "*")
                                return (SiteCreationValidResult.BindingError_PORT, site.Name);
                        }
                    }
                }

                return (SiteCreationValidResult.Successful, "");
            }
            catch (Exception ex)
            {
                // Any failure becomes this result, including a configuration that can't be loaded.
                return (SiteCreationValidResult.Exception, ex.Message);
            }
        }

        /// <summary>
        /// Adds the site with one http binding, running in an application pool of its own name.
        /// </summary>
        public static Task<SiteResult> CreateSite(CurrentConfigurationItem config)
        {
            // A non-numeric port fails here before IIS is touched. No range check is made.
            if (!int.TryParse(config.Port, out int port))
                return Result(false, $"Port is incorrectly formatted. ({config.Port})");

            var valid = VerifySiteCreationValid(config.SiteName, config.IpAddress, port);
            if (valid.Item1 != SiteCreationValidResult.Successful)
                return Result(false, $"{valid.Item1}: {valid.Item2}");

            // IPv6 needs brackets in binding information, so "::1" becomes "[::1]:7000:host". IPv4
            // and "*" pass through unchanged.
            string ipAddress = config.IpAddress.Contains(':') ? $"[{config.IpAddress}]" : config.IpAddress;

            using (ServerManager serverManager = new ServerManager())
            {
                // An existing pool of the same name is reused. This comparison is case-sensitive,
                // unlike the site-name check.
                if (!serverManager.ApplicationPools.Any(p => p.Name == config.SiteName))
                    serverManager.ApplicationPools.Add(config.SiteName);

                var site = serverManager.Sites.Add(config.SiteName, "http", $"{ipAddress}:{port}:{config.Hostname}", config.InstallPath);
                // Applications[0] is the root application that Sites.Add just created.
                site.Applications[0].ApplicationPoolName = config.SiteName;

                // Nothing is written before this call. The method is not async, so an exception in
                // this block escapes the call itself instead of coming back as a faulted Task.
                serverManager.CommitChanges();
            }

            return Result(true, "");
        }

        static Task<SiteResult> Result(bool success, string message) => Task.FromResult(new SiteResult { Success = success, Message = message });
    }
}
