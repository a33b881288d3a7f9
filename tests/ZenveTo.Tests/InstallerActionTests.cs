/*
 * Exercises the installer's custom actions by handing each one a Session built from a
 * CustomActionData string, then reading back its return code and the properties it wrote. Build
 * codes, site validation, default site values and the address list are checked in memory. The
 * folder move runs against real directories and removes them afterwards. Bad user input comes back
 * as Success with an error property set, while data that cannot be parsed yields Failure.
 */
using IisConfigurationTool.Logic;
using Microsoft.Deployment.WindowsInstaller;

namespace ZenveTo.Tests;

public class InstallerActionTests
{
    [Fact]
    public void GetBuildCode_ShowsTheBuildAsDaysSince2000()
    {
        // The third version part is the build number, counted in days from 1 January 2000. Because
        // 2000 is a leap year, 366 days lands on 1 January 2001, formatted with the current
        // culture's short date.
        var session = Sessions.With("1.0.366.0");
        Assert.Equal(ActionResult.Success, CustomActions.GetBuildCode(session));
        Assert.Equal($"Build 366 ({new DateTime(2001, 1, 1).ToShortDateString()})", session["VERSION_STRING"]);

        // An empty string and a version that does not parse both make the action fail.
        Assert.Equal(ActionResult.Failure, CustomActions.GetBuildCode(Sessions.With("")));
        Assert.Equal(ActionResult.Failure, CustomActions.GetBuildCode(Sessions.With("1.x")));
    }

    [Theory]
    [InlineData("Site|*|80", "")]
    [InlineData("Site|fe80::1|443", "")]
    [InlineData("Site|*|http", "Port is incorrectly formatted. (http)")]
    [InlineData("Site|*|65536", "Port is out of bounds, use 1-65535. (65536)")]
    [InlineData(" |*|80", "Site name is empty. ( )")]
    [InlineData("Site||80", "IP Address is empty. ()")]
    [InlineData("Site|10.0.0.256|80", "IP Address format is incorrect. (10.0.0.256)")]
    public void ValidateSiteSettingsNoIis_ChecksPortNameAndAddress(string data, string error)
    {
        // Data is name, address and port separated by pipes. Invalid input still returns Success
        // and is reported through VERIFY_SITE_RESULT and the error text, which quotes the rejected
        // field in parentheses; a whitespace-only name counts as empty, and the wildcard and an
        // IPv6 address both pass.
        var session = Sessions.With(data);
        Assert.Equal(ActionResult.Success, CustomActions.ValidateSiteSettingsNoIis(session));
        Assert.Equal(error == "" ? "SUCCESS" : "FAILED", session["VERIFY_SITE_RESULT"]);
        Assert.Equal(error, session["IIS_CREATE_ERROR_TEXT"]);
    }

    [Fact]
    public void InstallActionMove17BetaFolders_MovesTheBetaSettingsIntoTheInstall()
    {
        // The source sits under the machine-wide application data folder, so the test creates real
        // files there, plus a sibling product folder that must survive the move.
        string vendorFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SmarterTools");
        string source = Path.Combine(vendorFolder, "SmarterMail");
        Directory.CreateDirectory(Path.Combine(source, "Domains"));
        File.WriteAllText(Path.Combine(source, "settings.json"), "{}");
        File.WriteAllText(Path.Combine(source, "Domains", "domain.json"), "{}");
        string otherProduct = Path.Combine(vendorFolder, "Other", "data.json");
        Directory.CreateDirectory(Path.GetDirectoryName(otherProduct));
        File.WriteAllText(otherProduct, "{}");
        string install = Directory.CreateTempSubdirectory().FullName;
        string settings = Path.Combine(install, "Service", "Settings");
        Directory.CreateDirectory(settings);
        try
        {
            // Data is product name and install path; a product with no matching source folder
            // fails.
            Assert.Equal(ActionResult.Failure, CustomActions.InstallActionMove17BetaFolders(Sessions.With($"SmarterTrack|{install}")));
            // The move keeps the folder tree, so Domains ends up under Service\Settings, and the
            // source folder is gone afterwards.
            Assert.Equal(ActionResult.Success, CustomActions.InstallActionMove17BetaFolders(Sessions.With($"SmarterMail|{install}")));
            Assert.True(File.Exists(Path.Combine(settings, "settings.json")));
            Assert.True(File.Exists(Path.Combine(settings, "Domains", "domain.json")));
            Assert.False(Directory.Exists(source));
            Assert.True(File.Exists(otherProduct));

            // Settings already in the install are left alone, and so is the source.
            Directory.CreateDirectory(source);
            File.WriteAllText(Path.Combine(source, "settings.json"), "{}");
            Assert.Equal(ActionResult.Failure, CustomActions.InstallActionMove17BetaFolders(Sessions.With($"SmarterMail|{install}")));
            Assert.True(File.Exists(Path.Combine(source, "settings.json")));
        }
        finally
        {
            // Both trees are removed even when an assertion fails, so leftovers in the shared data
            // folder cannot affect the next run.
            Directory.Delete(install, true);
            if (Directory.Exists(vendorFolder))
                Directory.Delete(vendorFolder, true);
        }
    }

    [Fact]
    public void IISCreationDefaultsSet_GivesEachProductItsOwnSite()
    {
        var ports = new List<string>();
        foreach (var product in new[] { "SmarterMail", "SmarterTrack", "SmarterStats" })
        {
            var session = Sessions.With(product);
            Assert.Equal(ActionResult.Success, CustomActions.IISCreationDefaultsSet(session));
            Assert.Equal(product, session["EC_SITENAME"]);
            Assert.Equal("", session["EC_HOSTNAME"]);
            ports.Add(session["EC_PORT"]);
        }
        // Each product must get a different numeric port; int.Parse throws if any port is not a
        // number.
        Assert.Equal(3, ports.Select(int.Parse).Distinct().Count());
        // A product name not among these three fails.
        Assert.Equal(ActionResult.Failure, CustomActions.IISCreationDefaultsSet(Sessions.With("None")));
    }

    [Fact]
    public void SetAvailableIpsToComboBox_OffersAllAddressesFirstAndPreselectsThem()
    {
        var session = Sessions.With("IIS_IP");
        Assert.Equal(ActionResult.Success, CustomActions.SetAvailableIpsToComboBox(session));
        // The wildcard comes first, followed by every address the site logic reports in the same
        // order, and the property named by the data is preselected to the wildcard.
        Assert.Equal(new[] { "*" }.Concat(SiteCreation.GetAvailableIps()), session.ControlItems["IIS_IP"]);
        Assert.Equal("*", session["IIS_IP"]);
    }
}
