using IisConfigurationTool.Config;
using IisConfigurationTool.Logic;
using IisConfigurationTool.Models;
using IisConfigurationTool.Models.Enums;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Web.Administration;
using Newtonsoft.Json;
using SmarterTools.License.LicenseDetails;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SiteActions = ZenveTo.IISConfiguration.Logic.SiteActions;

namespace ZenveTo
{
    /// <summary>
    /// No fields are kept and every member is static, so anything one action hands to a later one
    /// travels through session properties or the license temp file.
    /// </summary>
    public class CustomActions
    {
        /// <summary>
        /// Stops every application pool found for the install directory of an existing IIS site or
        /// application. The payload is a site id optionally followed by an application path, split
        /// by SplitSiteIntoParts; for example "3/app" means application "/app" of site 3.
        /// </summary>
        [CustomAction]
        public static ActionResult StopAppPool(Session session)
        {
            // With no CustomActionData entries the key is null; SplitSiteIntoParts then throws
            // inside the try block, and that exception is logged.
            string input = session.CustomActionData.FirstOrDefault().Key;

            try
            {
                var data = SplitSiteIntoParts(input);

                var site = SiteDetection.UseExistingSite(data.siteId, data.appString);

                // Pool names are resolved against a new ServerManager below, and a name that
                // matches no pool is skipped rather than treated as an error.
                var appPools = SiteActions.FindAllAppPoolsContainingInstallDir(site.InstallPath);

                using (ServerManager serverManager = new ServerManager())
                {
                    foreach (var appPoolName in appPools)
                    {
                        var appPool = serverManager.ApplicationPools.FirstOrDefault(x => x.Name == appPoolName);

                        // Blocking on each task stops pools one at a time, and
                        // GetAwaiter().GetResult() rethrows the task's own exception rather than
                        // an AggregateException, so the logged message is the original one.
                        if (null != appPool)
                            SiteActions.StopAppPool(appPool).GetAwaiter().GetResult();
                    }
                }

                session?.Log("Stopped app pool.");
            }
            catch (Exception ex)
            {
                session?.Log("Exception stopping app pool. Message: " + ex.Message);
            }

            // Success is returned even after a logged exception, so a pool that could not be
            // stopped never fails the action.
            return ActionResult.Success;
        }

        /// <summary>
        /// Mirrors StopAppPool with the same payload and pool lookup, but starts each pool; it
        /// likewise reports Success whatever happens.
        /// </summary>
        [CustomAction]
        public static ActionResult StartAppPool(Session session)
        {
            string input = session.CustomActionData.FirstOrDefault().Key;

            try
            {
                var data = SplitSiteIntoParts(input);

                var site = SiteDetection.UseExistingSite(data.siteId, data.appString);

                var appPools = SiteActions.FindAllAppPoolsContainingInstallDir(site.InstallPath);

                using (ServerManager serverManager = new ServerManager())
                {
                    foreach (var appPoolName in appPools)
                    {
                        var appPool = serverManager.ApplicationPools.FirstOrDefault(x => x.Name == appPoolName);

                        if (null != appPool)
                            SiteActions.StartAppPool(appPool).GetAwaiter().GetResult();
                    }
                }

                session?.Log("Started app pool.");
            }
            catch (Exception ex)
            {
                session?.Log("Exception starting app pool. Message: " + ex.Message);
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Turns a version string into the VERSION_STRING display text. The build component counts
        /// days from the fixed base date in the code: Build 0 shows the base date itself and Build
        /// 366 shows the date 366 days later, formatted with the current culture's short date
        /// pattern.
        /// </summary>
        [CustomAction]
        public static ActionResult GetBuildCode(Session session)
        {
            string version = session.CustomActionData.FirstOrDefault().Key;

            // An empty or unparseable string returns Failure before VERSION_STRING is touched,
            // leaving whatever value it already had.
            if (string.IsNullOrEmpty(version) || !Version.TryParse(version, out var fileVersion))
                return ActionResult.Failure;

            session["VERSION_STRING"] = $"Build {fileVersion.Build} ({new DateTime(2000, 1, 1).AddDays(fileVersion.Build).ToShortDateString()})";

            return ActionResult.Success;
        }

        /// <summary>
        /// Moves settings from the common application data folder into the install directory's
        /// Service\Settings folder. This happens only for the one product type checked below, and
        /// only when the destination has no settings.json yet while the source has one. The payload
        /// is "product|installDirectory"; fewer than two fields throw an IndexOutOfRangeException.
        /// </summary>
        [CustomAction]
        public static ActionResult InstallActionMove17BetaFolders(Session session)
        {
            var data = session.CustomActionData.FirstOrDefault().Key.Split('|');

            string productString = data[0];

            string installDirectory = data[1];

            // Failure is returned for an unparseable product, another product, an existing
            // destination settings.json or a missing source settings.json; only a failed copy or
            // delete returns MsiError.
            if (string.IsNullOrEmpty(productString) || !Enum.TryParse<ProductType>(productString, out var product))
                return ActionResult.Failure;

            if (ProductType.SmarterMail != product)
                return ActionResult.Failure;

            var existingSettingsFile = Path.Combine(installDirectory, "Service", "Settings", "settings.json");

            // An existing settings file at the destination wins, so nothing is copied over it.
            if (File.Exists(existingSettingsFile))
                return ActionResult.Failure;

            var betaMigrationSettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SmarterTools", "SmarterMail", "settings.json");

            if (!File.Exists(betaMigrationSettingsPath))
                return ActionResult.Failure;

            var rootFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SmarterTools", "SmarterMail");

            var destinationFolder = Path.Combine(installDirectory, "Service", "Settings");

            // CloneDirectory copies files without overwriting, so any file already present at the
            // destination makes it return false, and the source folder is then left in place.
            var success = CloneDirectory(rootFolder, destinationFolder);

            if (!success)
                return ActionResult.MsiError;

            try
            {
                // Only the copied folder is removed, and only after the whole copy succeeded, so
                // settings are copied before their source is deleted.
                DeleteDirectory(rootFolder);
            }
            catch (Exception)
            {
                return ActionResult.MsiError;
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Sets HAS_LICENSE to "1" only when the product's existing license.json loads, is not a
        /// free license and validates for the given product and version. The payload is
        /// "product|installDirectory|version". Every outcome other than a parse failure returns
        /// Success, so HAS_LICENSE, not the return value, tells the caller whether a license was
        /// found.
        /// </summary>
        [CustomAction]
        public static ActionResult HasLicense(Session session)
        {
            // Reset first, so every early return below leaves "0" rather than a value from an
            // earlier run.
            session["HAS_LICENSE"] = "0";

            var data = session.CustomActionData.FirstOrDefault().Key.Split('|');

            string productString = data[0];

            string installDirectory = data[1];

            string productVersionString = data[2];

            if (string.IsNullOrEmpty(productString) || !Enum.TryParse<ProductType>(productString, out var productType))
                return ActionResult.Failure;

            if (!Version.TryParse(productVersionString, out Version productVersion))
            {
                session.Log("Failed to parse version number for product.");
                return ActionResult.Failure;
            }

            // A product type not listed in the switch leaves the path empty; File.Exists returns
            // false for an empty string, so such products count as unlicensed.
            string licenseFile = "";
            switch (productType)
            {
                case ProductType.SmarterMail:
                    licenseFile = Path.Combine(installDirectory, "Service", "Settings", "license.json");
                    break;
                case ProductType.SmarterTrack:
                case ProductType.SmarterStats:
                    licenseFile = Path.Combine(installDirectory, "MRS", "App_Data", "Config", "license.json");
                    break;
            }

            if (!File.Exists(licenseFile))
                return ActionResult.Success;

            var license = SmarterTools.License.LicenseActivator.LoadFromFile(licenseFile);

            // A free license is reported as no license, leaving HAS_LICENSE at "0".
            if (license is FreeLicenseDetails)
                return ActionResult.Success;

            // productString is passed as received, not uppercased the way LicenseKeyValidate does
            // for activation.
            var outcome = license.ValidateLicense(productString, productVersion);

            if (!outcome.Valid)
                return ActionResult.Success;

            // L_PRODUCT_NAME is written only for a valid paid license, just before the flag is
            // raised.
            session["L_PRODUCT_NAME"] = license.ProductDisplayName;
            session["HAS_LICENSE"] = "1";
            return ActionResult.Success;
        }

        /// <summary>
        /// Looks up a license key for the product named in the first payload field and copies it
        /// into both FOUND_LICENSE_KEY and LI_LICENSEKEY. A null result becomes an empty string, so
        /// both properties are always set to a string.
        /// </summary>
        [CustomAction]
        public static ActionResult SearchForLicenseKey(Session session)
        {
            session["FOUND_LICENSE_KEY"] = "";

            var data = session.CustomActionData.FirstOrDefault().Key.Split('|');

            string productString = data[0];

            string key = SmarterTools.License.LicenseActivator.SearchForLicenseKey(productString, null) ?? "";

            session["FOUND_LICENSE_KEY"] = key;
            session["LI_LICENSEKEY"] = key;
            return ActionResult.Success;
        }

        /// <summary>
        /// Online activation with a typed key; the payload is
        /// "product|key|version|email|holderName". LK_VALIDATE starts at "3" and is replaced by "2"
        /// for a blank key, or by HandleActivationResult's code once activation has run. The
        /// blank-key check comes before the version parse, so a blank key reports "2" even when the
        /// version is bad.
        /// </summary>
        [CustomAction]
        public static ActionResult LicenseKeyValidate(Session session)
        {
            session["L_SET_LICENSE"] = "0";
            session["LK_VALIDATE"] = "3";
            session["LK_KEY_ERROR"] = "";

            var data = session.CustomActionData.FirstOrDefault().Key.Split('|');
            string productString = data[0];
            string key = data[1];

            if (string.IsNullOrWhiteSpace(key))
            {
                session["LK_VALIDATE"] = "2";
                session["LK_KEY_ERROR"] = "License key is blank.";
                return ActionResult.Success;
            }

            // A bad version is the only case that returns Failure; the other outcomes return
            // Success and are read from LK_VALIDATE and LK_KEY_ERROR.
            if (!Version.TryParse(data[2], out Version productVersion))
            {
                session.Log("Failed to parse version number for product.");
                session["LK_VALIDATE"] = "3";
                session["LK_KEY_ERROR"] = "Failed to parse version number for product.";
                return ActionResult.Failure;
            }

            var emailAddress = data[3];

            var licenseHolderName = data[4];

            // The product is uppercased for the activation call, while HandleActivationResult gets
            // the original string, which it parses as a ProductType to choose the temp file.
            var activateResult = SmarterTools.License.LicenseActivator.Activate(productString.ToUpperInvariant(), productVersion, key, emailAddress, licenseHolderName);
            return HandleActivationResult(session, productString, activateResult);
        }

        /// <summary>
        /// Offline activation: the activation text comes from the LI_MANUAL_ACTIVATION session
        /// property, not from CustomActionData, whose payload here is only "product|version".
        /// Passing true to HandleActivationResult changes only the message shown when no
        /// activations are left.
        /// </summary>
        [CustomAction]
        public static ActionResult LicenseManualValidate(Session session)
        {
            session["L_SET_LICENSE"] = "0";
            session["LK_VALIDATE"] = "3";
            session["LK_KEY_ERROR"] = "";

            var data = session.CustomActionData.FirstOrDefault().Key.Split('|');
            string productString = data[0];
            string activationString = session["LI_MANUAL_ACTIVATION"];
            var productVersionString = data[1];

            if (string.IsNullOrWhiteSpace(activationString))
            {
                session["LK_VALIDATE"] = "2";
                session["LK_KEY_ERROR"] = "Manual activation input is blank.";
                return ActionResult.Success;
            }

            if (!Version.TryParse(productVersionString, out Version productVersion))
            {
                session.Log("Failed to parse version number for product.");
                session["LK_VALIDATE"] = "3";
                session["LK_KEY_ERROR"] = "Failed to parse version number for product.";
                return ActionResult.Failure;
            }

            var activateResult = SmarterTools.License.LicenseActivator.ManualActivation(productString, productVersion, activationString);
            return HandleActivationResult(session, productString, activateResult, true);
        }

        /// <summary>
        /// Second half of activation: reads the temp JSON that HandleActivationResult wrote,
        /// rebuilds the license from its four fields and saves it as the product's license.json
        /// under the install directory. The payload is "product|installDirectory". The temp path is
        /// recomputed here, so it names the written file only when the product parses to the same
        /// ProductType and both actions run on the same UTC day of the year.
        /// </summary>
        [CustomAction]
        public static ActionResult SaveLicenseDetails(Session session)
        {
            var data = session.CustomActionData.FirstOrDefault().Key.Split('|');
            string productString = data[0];
            string installDirectory = data[1];

            if (string.IsNullOrEmpty(productString) || !Enum.TryParse<ProductType>(productString, out var productType))
                return ActionResult.Failure;

            var tempPath = GetLicenseTempFilePath(productType);

            session.Log("Loading temp file from " + tempPath);

            if (!File.Exists(tempPath))
            {
                session.Log($"File {tempPath} does not exist");
                return ActionResult.Failure;
            }

            // A file that deserializes to null or has no activation string returns Failure, and
            // the temp file is left where it is.
            var activateResult = JsonConvert.DeserializeObject<ZenveTo.Models.LicenseData>(File.ReadAllText(tempPath));

            if (null == activateResult || string.IsNullOrWhiteSpace(activateResult.ActivationString))
            {
                session.Log($"Could not load license data from file");
                return ActionResult.Failure;
            }

            string licenseFilePath = "";
            switch (productType)
            {
                case ProductType.SmarterMail:
                    licenseFilePath = Path.Combine(installDirectory, "Service", "Settings", "license.json");
                    break;
                case ProductType.SmarterTrack:
                case ProductType.SmarterStats:
                    licenseFilePath = Path.Combine(installDirectory, "MRS", "App_Data", "Config", "license.json");
                    break;
            }

            // Only products with a case in the switch above get a path; any other parsed
            // ProductType ends here with Failure.
            if (string.IsNullOrEmpty(licenseFilePath))
            {
                session.Log($"Could not save license file, path is blank.");
                return ActionResult.Failure;
            }

            session.Log("Destination path: " + licenseFilePath);

            // This call sits outside the try block, so an exception while rebuilding the license
            // is not turned into MsiError here.
            var license = SmarterTools.License.LicenseActivator.LoadLicense(activateResult.ActivationStringMethod,
                activateResult.ActivationString,
                activateResult.ActivationSignatureMethod,
                activateResult.ActivationSignature);

            try
            {
                session.Log($"Saving {licenseFilePath}");
                SmarterTools.License.LicenseActivator.SaveToFile(licenseFilePath, license);

                // The temp file is removed only after the license file was saved, and a failed
                // delete is ignored so it cannot undo a successful save. A failed save skips the
                // delete and keeps the temp file.
                try
                {
                    session.Log($"Deleting {tempPath}");
                    File.Delete(tempPath);
                }
                catch { }

                session.Log($"Save successful");
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log($"Exception saving license to file. Exception: {ex.Message}");
                return ActionResult.MsiError;
            }
        }

        /// <summary>
        /// Reports in HAS_IIS whether IIS can be reached. Reading the site count makes
        /// ServerManager load the server configuration, and any exception on the way sets "0". The
        /// action itself always returns Success.
        /// </summary>
        [CustomAction]
        public static ActionResult IsIISInstalled(Session session)
        {
            try
            {
                using (ServerManager serverManager = new ServerManager())
                {
                    int count = serverManager.Sites.Count;
                }

                session["HAS_IIS"] = "1";
            }
            catch (Exception)
            {
                session["HAS_IIS"] = "0";
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Fills a combo box whose property name is the payload. The first PopulateComboBox call
        /// passes the property name with no items. The second passes the name, then "*", then each
        /// address from SiteCreation.GetAvailableIps, all '|'-separated. The property is then set
        /// to "*" so the all-addresses entry is selected.
        /// </summary>
        [CustomAction]
        public static ActionResult SetAvailableIpsToComboBox(Session session)
        {
            string propertyName = session.CustomActionData.FirstOrDefault().Key;

            session["AI_COMBOBOX_DATA"] = propertyName;

            session.DoAction("PopulateComboBox");

            var ips = new List<string>() { "*" };
            ips.AddRange(SiteCreation.GetAvailableIps());

            session["AI_COMBOBOX_DATA"] = propertyName + "|" + string.Join("|", ips);

            session.DoAction("PopulateComboBox");

            session[propertyName] = "*";

            return ActionResult.Success;
        }

        /// <summary>
        /// Copies the default site name, host name and port of the product's setup configuration
        /// into EC_SITENAME, EC_HOSTNAME and EC_PORT. Only the three product types in the switch
        /// have defaults; ProductType.None or any other parsed value returns Failure without
        /// touching the properties.
        /// </summary>
        [CustomAction]
        public static ActionResult IISCreationDefaultsSet(Session session)
        {
            string type = session.CustomActionData.FirstOrDefault().Key;

            if (string.IsNullOrEmpty(type) || !Enum.TryParse<ProductType>(type, out var productType))
                return ActionResult.Failure;

            SetupConfig defaultConfiguration = null;
            switch (productType)
            {
                case ProductType.SmarterMail:
                    defaultConfiguration = SetupConfiguration.SmarterMailConfiguration;
                    break;
                case ProductType.SmarterTrack:
                    defaultConfiguration = SetupConfiguration.SmarterTrackConfiguration;
                    break;
                case ProductType.SmarterStats:
                    defaultConfiguration = SetupConfiguration.SmarterStatsConfiguration;
                    break;
            }

            if (null == defaultConfiguration)
                return ActionResult.Failure;

            session["EC_SITENAME"] = defaultConfiguration.SiteName;
            session["EC_HOSTNAME"] = defaultConfiguration.Hostname;
            session["EC_PORT"] = defaultConfiguration.DefaultPort.ToString();

            return ActionResult.Success;
        }

        /// <summary>
        /// Checks site settings without contacting IIS, in this order: the port is an integer, the
        /// port is within 1–65535, the site name is not blank, the IP is not blank, and the IP is
        /// "*" or parses as an address. The first failed check sets VERIFY_SITE_RESULT to "FAILED"
        /// with its message, so an empty name with port "abc" reports only the port format.
        /// Validation failures still return Success, leaving the verdict in the result properties.
        /// </summary>
        [CustomAction]
        public static ActionResult ValidateSiteSettingsNoIis(Session session)
        {
            session["VERIFY_SITE_RESULT"] = "WAITING";
            session["IIS_CREATE_ERROR_TEXT"] = "";

            var data = session.CustomActionData.FirstOrDefault().Key.Split('|');

            string siteName = data[0];

            string ipAddress = data[1];

            // Port "0" parses here but fails the range check below, while "80x" fails here.
            if (!int.TryParse(data[2], out int port))
            {
                session["IIS_CREATE_ERROR_TEXT"] = $"Port is incorrectly formatted. ({data[2]})";
                session["VERIFY_SITE_RESULT"] = "FAILED";
                return ActionResult.Success;
            }

            if (port < 1 || port > 65535)
            {
                session["IIS_CREATE_ERROR_TEXT"] = $"Port is out of bounds, use 1-65535. ({port})";
                session["VERIFY_SITE_RESULT"] = "FAILED";
                return ActionResult.Success;
            }

            if (String.IsNullOrWhiteSpace(siteName))
            {
                session["IIS_CREATE_ERROR_TEXT"] = $"Site name is empty. ({siteName})";
                session["VERIFY_SITE_RESULT"] = "FAILED";
                return ActionResult.Success;
            }

            if (String.IsNullOrWhiteSpace(ipAddress))
            {
                session["IIS_CREATE_ERROR_TEXT"] = $"IP Address is empty. ({ipAddress})";
                session["VERIFY_SITE_RESULT"] = "FAILED";
                return ActionResult.Success;
            }

            // "*" is accepted as the all-addresses binding; anything else must be an IPv4 or IPv6
            // literal that IPAddress.TryParse accepts.
            if (ipAddress != "*" && !System.Net.IPAddress.TryParse(ipAddress, out var _))
            {
                session["IIS_CREATE_ERROR_TEXT"] = $"IP Address format is incorrect. ({ipAddress})";
                session["VERIFY_SITE_RESULT"] = "FAILED";
                return ActionResult.Success;
            }

            session["IIS_CREATE_ERROR_TEXT"] = "";
            session["VERIFY_SITE_RESULT"] = "SUCCESS";
            return ActionResult.Success;
        }

        /// <summary>
        /// Takes the same inputs as ValidateSiteSettingsNoIis but checks them against IIS through
        /// SiteCreation.VerifySiteCreationValid, whose second tuple item names the conflicting site
        /// for the messages.
        /// </summary>
        [CustomAction]
        public static ActionResult ValidateSiteSettings(Session session)
        {
            session["VERIFY_SITE_RESULT"] = "WAITING";
            session["IIS_CREATE_ERROR_TEXT"] = "";

            var data = session.CustomActionData.FirstOrDefault().Key.Split('|');
            string siteName = data[0];
            string ipAddress = data[1];
            // A port that is not an integer returns Failure without updating the result
            // properties, which then stay at "WAITING" and empty.
            if (!int.TryParse(data[2], out int port))
                return ActionResult.Failure;

            var response = SiteCreation.VerifySiteCreationValid(siteName, ipAddress, port);

            switch (response.Item1)
            {
                case SiteCreationValidResult.DuplicateSiteName:
                    session["IIS_CREATE_ERROR_TEXT"] = $"An existing IIS site named {response.Item2} already exists. Please choose another name and try again.";
                    session["VERIFY_SITE_RESULT"] = "FAILED";
                    return ActionResult.Success;
                case SiteCreationValidResult.BindingError_IP_PORT:
                    session["IIS_CREATE_ERROR_TEXT"] = $"The IP Address and Port bindings overlap bindings set by {response.Item2}. Please fix the binding issues and try again.";
                    session["VERIFY_SITE_RESULT"] = "FAILED";
                    return ActionResult.Success;
                case SiteCreationValidResult.BindingError_PORT:
                    session["IIS_CREATE_ERROR_TEXT"] = $"The Port bindings overlap bindings set by {response.Item2}. Please fix the binding issues and try again.";
                    session["VERIFY_SITE_RESULT"] = "FAILED";
                    return ActionResult.Success;
                // Unlike the other rejections, an exception during validation also returns
                // Failure, after setting "FAILED" and a general message.
                case SiteCreationValidResult.Exception:
                    session["IIS_CREATE_ERROR_TEXT"] = $"There was an error validating the above settings. Please double check all fields are correct.";
                    session["VERIFY_SITE_RESULT"] = "FAILED";
                    return ActionResult.Failure;
                case SiteCreationValidResult.Successful:
                    session["IIS_CREATE_ERROR_TEXT"] = "";
                    session["VERIFY_SITE_RESULT"] = "SUCCESS";
                    return ActionResult.Success;
            }
            // Reached only for a result value not handled in the switch.
            return ActionResult.Failure;
        }

        /// <summary>
        /// Looks for an IIS site already used by the product and stores its name in FOUND_SITE.
        /// When none is found, or detection throws, IISCONFIG_RBGROUP is switched to
        /// "IISCONFIG_CREATE"; a found site leaves that property unchanged.
        /// </summary>
        [CustomAction]
        public static ActionResult CheckForExistingSite(Session session)
        {
            session["FOUND_SITE"] = "";

            string type = session.CustomActionData.FirstOrDefault().Key;

            if (string.IsNullOrEmpty(type) || !Enum.TryParse<ProductType>(type, out var productType))
                return ActionResult.Failure;

            var foundSite = SiteDetection.CheckForExistingSite(productType, out var ex);

            if (null != ex)
            {
                session.Log($"Exception finding existing IIS site. Exception: {ex.Message}");
                session["FOUND_SITE"] = "";
                session["IISCONFIG_RBGROUP"] = "IISCONFIG_CREATE";
                return ActionResult.Failure;
            }

            if (!string.IsNullOrEmpty(foundSite))
                session["FOUND_SITE"] = foundSite;
            else
                session["IISCONFIG_RBGROUP"] = "IISCONFIG_CREATE";

            return ActionResult.Success;
        }

        /// <summary>
        /// Fills the LISTBOX_IISWEBSITES list with all IIS sites and applications ordered by site
        /// name, moving the site stored in FOUND_SITE by CheckForExistingSite to the top and
        /// preselecting it. FOUND_SITES_COUNT is "0" before listing, the item count after it, and
        /// "-1" on any failure.
        /// </summary>
        [CustomAction]
        public static ActionResult ListCurrentWebsites(Session session)
        {
            var foundSite = session["FOUND_SITE"];

            session["FOUND_SITES_COUNT"] = "0";

            session["AI_LISTBOX_DATA"] = "LISTBOX_IISWEBSITES";

            // This first call passes the property name with no items, before the list of sites is
            // built.
            session.DoAction("PopulateListBox");

            string resultString = "";

            try
            {
                // A null list means detection failed; error may still be null then, so the log
                // line adds detection details only when they exist.
                var foundSites = SiteDetection.ListExistingSitesInIis(out var error)?.OrderBy(x => x.Name).ToList();

                if (null == foundSites)
                {
                    session.Log($"Exception finding IIS sites. {(null != error ? "Detection Exception: " + error.Message : "")}");
                    session["FOUND_SITES_COUNT"] = "-1";
                    return ActionResult.Failure;
                }

                // Moves the detected site to the top of the list. The name match is ordinal and
                // case-sensitive; a site that is not listed leaves the list as it is.
                if (!string.IsNullOrWhiteSpace(foundSite))
                {
                    var found = foundSites.FirstOrDefault(x => string.Equals(x.Name, foundSite));
                    if (foundSites.Remove(found))
                        foundSites.Insert(0, found);
                }

                // Each entry is the site name followed directly by the application path; for
                // example "Default Web Site" and "/app" give "Default Web Site/app". Entries are
                // joined with '|'.
                resultString = string.Join("|", foundSites.Select(s => s.Name + s.Application));
                session["FOUND_SITES_COUNT"] = foundSites.Count.ToString();
            }
            catch (Exception ex)
            {
                session["FOUND_SITES_COUNT"] = "-1";
                session.Log($"Exception finding IIS sites. Exception: {ex.Message}");
                return ActionResult.Failure;
            }

            // With no sites the list keeps only the empty first fill, and the action still
            // succeeds.
            if (string.IsNullOrEmpty(resultString))
                return ActionResult.Success;

            session["AI_LISTBOX_DATA"] = "LISTBOX_IISWEBSITES|" + resultString;

            session.DoAction("PopulateListBox");

            // PopulateListBox is expected to leave "SUCCESS" in AI_LISTBOX_DATA; any other value
            // makes this action fail and skips the preselection.
            if (string.Equals(session["AI_LISTBOX_DATA"], "SUCCESS", StringComparison.InvariantCultureIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(foundSite))
                    session["LISTBOX_IISWEBSITES"] = foundSite;
                return ActionResult.Success;
            }

            return ActionResult.Failure;
        }

        /// <summary>
        /// Runs the chosen IIS action during install. The payload carries ten '|'-separated fields
        /// in the order read below, and fewer fields throw before the try block. "IISCONFIG_NONE"
        /// is matched exactly here and returns at once; any other value goes to PerformIISActions.
        /// </summary>
        [CustomAction]
        public static ActionResult IisInstallAction(Session session)
        {
            var data = session.CustomActionData.FirstOrDefault().Key.Split('|');
            string productName = data[0];
            string action = data[1];
            string foundSite = data[2];
            string selectedExistingSite = data[3];
            string inputSiteName = data[4];
            string inputHostName = data[5];
            string inputPort = data[6];
            string inputIpAddress = data[7];
            string inputFilePath = data[8];
            string appDir = data[9];

            if (action == "IISCONFIG_NONE")
                return ActionResult.Success;

            try
            {
                // Blocking on Result wraps an exception thrown by the async method in an
                // AggregateException, and that wrapper's message is what gets logged.
                return PerformIISActions(productName, action, foundSite, selectedExistingSite, inputSiteName, inputHostName, inputPort, inputIpAddress, inputFilePath, appDir, session).Result;
            }
            catch (Exception ex)
            {
                session.Log($"Exception finding IIS sites. Exception: {ex.Message}");
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Turns an activation result into session properties. On success it writes the four
        /// activation fields to the product's temp JSON for SaveLicenseDetails, stores that path in
        /// L_TEMP_PATH and the license's display name in L_PRODUCT_NAME, and sets LK_VALIDATE to
        /// "0". On failure LK_VALIDATE becomes "1" for login or credential problems, "2" for a
        /// rejected key or "3" otherwise, with a matching LK_KEY_ERROR. Both branches return
        /// Success.
        /// </summary>
        public static ActionResult HandleActivationResult(Session session,
            string productName,
            SmarterTools.License.Activation.ActivationApiOutputs activateResult,
            bool isManualActivation = false)
        {
            if (activateResult.Result)
            {
                session["LK_VALIDATE"] = "0";
                session["LK_KEY_ERROR"] = "";

                string tempPath;
                // A product name that does not parse falls back to ProductType.None, which
                // GetLicenseTempFilePath maps to its shared default name.
                if (string.IsNullOrEmpty(productName) || !Enum.TryParse<ProductType>(productName, out var productType))
                    tempPath = GetLicenseTempFilePath(ProductType.None);
                else
                    tempPath = GetLicenseTempFilePath(productType);

                // WriteAllText replaces any earlier temp file for the same product and day, so a
                // second activation overwrites the first.
                File.WriteAllText(tempPath, JsonConvert.SerializeObject(new ZenveTo.Models.LicenseData()
                {
                    ActivationSignature = activateResult.ActivationSignature,
                    ActivationSignatureMethod = activateResult.ActivationSignatureMethod,
                    ActivationString = activateResult.ActivationString,
                    ActivationStringMethod = activateResult.ActivationStringMethod
                }));
                session["L_TEMP_PATH"] = tempPath;

                var license = SmarterTools.License.LicenseActivator.LoadLicense(activateResult.ActivationStringMethod,
                    activateResult.ActivationString,
                    activateResult.ActivationSignatureMethod,
                    activateResult.ActivationSignature);

                session["L_PRODUCT_NAME"] = license.ProductDisplayName;

                return ActionResult.Success;
            }
            else
            {
                // Starts as "3", so a result code that no case handles keeps the unknown-error
                // value.
                int validateResult = 3;
                string error = "";
                switch (activateResult.ActivationResult)
                {
                    case SmarterTools.License.Activation.ActivationResultCodes.WrongVersion:
                        {
                            validateResult = 2;
                            error = $"This license is for the wrong version of {productName}. Contact sales@vendor.example for assistance.";
                        }
                        break;
                    case SmarterTools.License.Activation.ActivationResultCodes.OnlineLicenseRequiresLogin:
                        {
                            error = "Please log in.";
                            validateResult = 1;
                        }
                        break;
                    case SmarterTools.License.Activation.ActivationResultCodes.Error_BadCredentials:
                    case SmarterTools.License.Activation.ActivationResultCodes.BadCredentials:
                        {
                            error = "The credentials are not valid.";
                            validateResult = 1;
                        }
                        break;
                    case SmarterTools.License.Activation.ActivationResultCodes.Disabled:
                        {
                            validateResult = 2;
                            error = $"This license key has been disabled.";
                        }
                        break;
                    case SmarterTools.License.Activation.ActivationResultCodes.Expired:
                        {
                            validateResult = 2;
                            error = "This license key is expired.";
                        }
                        break;
                    case SmarterTools.License.Activation.ActivationResultCodes.Error_InvalidLicense:
                    case SmarterTools.License.Activation.ActivationResultCodes.PlatformError:
                        {
                            validateResult = 2;
                            error = "This license key is invalid.";
                        }
                        break;
                    case SmarterTools.License.Activation.ActivationResultCodes.NoActivationsLeft:
                        {
                            validateResult = 2;
                            // Manual activation reports this code as a key that does not match
                            // this computer, while online activation reports exhausted
                            // activations.
                            error = isManualActivation ? "This license key is invalid for this computer. Contact sales@vendor.example for assistance." : "There no activations left on this license. Contact sales@vendor.example for assistance.";
                        }
                        break;
                    case SmarterTools.License.Activation.ActivationResultCodes.WrongProduct:
                        {
                            validateResult = 2;
                            error = $"This license is not for {productName}. Please ensure that you enter the correct one.";
                        }
                        break;
                    default:
                        {
                            validateResult = 3;
                            error = $"There was an unknown error with activation.";
                        }
                        break;
                }

                session.Log($"Error: {error}");
                session["LK_VALIDATE"] = validateResult.ToString();
                session["LK_KEY_ERROR"] = error;
                return ActionResult.Success;
            }
        }

        /// <summary>
        /// Creates a new IIS site or validates an existing one for the product, recording in
        /// ACTION_IIS_PERFORMED whether it finished. Every session use is null-checked, so the
        /// method also runs without an installer session. The action name is compared after
        /// ToUpperInvariant, so "iisconfig_create" matches as well.
        /// </summary>
        public static async Task<ActionResult> PerformIISActions(string productName,
            string action,
            string foundSite,
            string selectedExistingSite,
            string inputSiteName,
            string inputHostName,
            string inputPort,
            string inputIpAddress,
            string inputFilePath,
            string appDir,
            Session session = null)
        {
            session?.Log($"Performing IIS setup actions.");
            // "0" is written before any work, so every Failure return below leaves "0"; only the
            // end of the method sets "1".
            if (null != session)
                session["ACTION_IIS_PERFORMED"] = "0";

            if (string.IsNullOrEmpty(productName) || !Enum.TryParse<ProductType>(productName, out var productType))
                return ActionResult.Failure;

            bool errored = false;

            switch (action.ToUpperInvariant())
            {
                // selectedExistingSite uses the same "siteId/appPath" form as the app pool
                // actions, and the MRS folder under appDir is passed to the validation.
                case "IISCONFIG_EXISTING":
                    try
                    {
                        var site = SplitSiteIntoParts(selectedExistingSite);
                        var config = SiteDetection.UseExistingSite(site.siteId, site.appString);
                        config.Product = productType;
                        SiteValidation.ValidateSite(config, site.appString, Path.Combine(appDir, "MRS"));
                    }
                    catch (Exception ex)
                    {
                        errored = true;
                        session?.Log($"Exception validating existing site ({selectedExistingSite}). Exception: {ex.Message}");
                    }

                    break;
                case "IISCONFIG_CREATE":

                    try
                    {
                        var config = new CurrentConfigurationItem()
                        {
                            Product = productType,
                            SiteName = inputSiteName,
                            Hostname = inputHostName,
                            InstallPath = inputFilePath,
                            IpAddress = inputIpAddress,
                            Port = inputPort
                        };

                        // A result with Success false and a thrown exception are both treated as
                        // errors; neither stops the method before the shared error check below.
                        var result = await SiteCreation.CreateSite(config);

                        if (!result.Success)
                        {
                            session?.Log($"Error creating site ({inputSiteName}). Message: {result.Message}");
                            errored = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        errored = true;
                        session?.Log($"Exception creating site ({inputSiteName}). Exception: {ex.Message}");
                    }

                    break;
                // Reachable here only in spellings other than the exact one, since
                // IisInstallAction returns early for "IISCONFIG_NONE".
                case "IISCONFIG_NONE":
                    return ActionResult.Success;
            }

            // An action string matching no case skips the switch with errored still false, so it
            // ends with Success and ACTION_IIS_PERFORMED set to "1".
            if (errored)
            {
                session?.Log("There was an error while performing the IIS setup actions.");
                return ActionResult.Failure;
            }

            if (null != session)
                session["ACTION_IIS_PERFORMED"] = "1";

            return ActionResult.Success;
        }

        public static string LoadLicense(string path)
        {
            return "";
        }

        /// <summary>
        /// Recursively copies root's contents into dest: each subfolder is created when missing and
        /// cloned first, then root's own files are copied. A failed subfolder only clears the flag
        /// while copying continues; an exception at this level, including File.Copy meeting an
        /// existing file, returns false. dest itself is not created here, though creating a
        /// subfolder also creates its missing parents.
        /// </summary>
        static bool CloneDirectory(string root, string dest)
        {
            bool allClonesReturnedTrue = true;
            try
            {
                foreach (var directory in Directory.GetDirectories(root))
                {
                    string dirName = Path.GetFileName(directory);
                    if (!Directory.Exists(Path.Combine(dest, dirName)))
                    {
                        Directory.CreateDirectory(Path.Combine(dest, dirName));
                    }
                    bool cloneSuccessful = CloneDirectory(directory, Path.Combine(dest, dirName));
                    // Once false, the flag stays false; later successes do not reset it.
                    if (allClonesReturnedTrue && !cloneSuccessful)
                        allClonesReturnedTrue = false;
                }

                foreach (var file in Directory.GetFiles(root))
                {
                    File.Copy(file, Path.Combine(dest, Path.GetFileName(file)));
                }
                return allClonesReturnedTrue;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Splits "siteId/appPath" at the first '/' only: "3/app/sub" gives ("3", "/app/sub"), "3"
        /// gives ("3", "/") and "3/" gives ("3", "/"). A null input throws at Contains.
        /// </summary>
        static (string siteId, string appString) SplitSiteIntoParts(string input)
        {
            if (!input.Contains("/"))
                return (input, "/");

            var split = input.Split(new char[] { '/' }, 2);

            return (split[0], "/" + split[1]);
        }

        /// <summary>
        /// Deletes a folder tree bottom-up, removing each subfolder before its parent and then the
        /// folder itself. An IOException or UnauthorizedAccessException leads to one more attempt,
        /// and a failure on that attempt or in a recursive call propagates to the caller.
        /// </summary>
        static void DeleteDirectory(string path)
        {
            foreach (var directory in Directory.GetDirectories(path))
            {
                DeleteDirectory(directory);
            }

            try
            {
                Directory.Delete(path, true);
            }
            catch (IOException)
            {
                Directory.Delete(path, true);
            }
            catch (UnauthorizedAccessException)
            {
                Directory.Delete(path, true);
            }
        }

        /// <summary>
        /// Builds the temp file path shared by HandleActivationResult and SaveLicenseDetails from a
        /// fixed prefix per product type, with every other type sharing one default, followed by
        /// the UTC day of the year and ".json". On day 45, for example, the name is the product's
        /// prefix followed by "45.json".
        /// </summary>
        static string GetLicenseTempFilePath(ProductType type)
        {
            string filename = "";
            switch (type)
            {
                case ProductType.SmarterMail:
                    filename = "3a1cbb25-48a5-47f6-876d-";
                    break;
                case ProductType.SmarterStats:
                    filename = "74b1fb79-2526-4df1-a4d0-";
                    break;
                case ProductType.SmarterTrack:
                    filename = "e4919b32-97c1-4783-996e-";
                    break;
                default:
                    filename = "f33555f0-0843-4b4f-8827-";
                    break;
            }

            filename += DateTime.UtcNow.DayOfYear.ToString();

            string tempDir = null;
            try
            {
                // The machine-level TEMP variable is preferred over the per-user temp folder. A
                // failed read is ignored and, like a missing value, falls back to Path.GetTempPath
                // below.
                tempDir = Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine);
            }
            catch (Exception) { }

            if (string.IsNullOrEmpty(tempDir))
                tempDir = Path.GetTempPath();

            return Path.Combine(tempDir, filename + ".json");
        }
    }
}
