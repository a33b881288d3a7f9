/*
 * Exercises the IIS custom actions against a file-backed ServerManager. Each test gets its own
 * temporary folder holding a two-site applicationHost.config, and the folder is deleted
 * afterwards. Actions are called with a Session, and the tests read the results back from session
 * properties, ControlItems, or a fresh ServerManager.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Web.Administration;
using SiteActions = ZenveTo.IISConfiguration.Logic.SiteActions;

namespace ZenveTo.Tests;

// Every test writes its own applicationHost.config and points IIS_APPHOST_CONFIG at it; xunit runs
// the tests of one class one at a time, so they stay in this class.
public class IisTests : IDisposable
{
    /// <summary>
    /// xunit creates a new instance for each test, so every test gets a fresh folder and
    /// configuration.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory().FullName;
    readonly string config;

    public IisTests()
    {
        config = Path.Combine(dir, "applicationHost.config");
        File.WriteAllText(config, $"""
            <configuration><system.applicationHost>
              <applicationPools><add name="MailPool" /><add name="AppPool" /><add name="OtherPool" state="Stopped" /></applicationPools>
              <sites>
                <site name="Mail" id="1">
                  <application path="/" applicationPool="MailPool"><virtualDirectory path="/" physicalPath="{dir}/MRS" /></application>
                  <application path="/app" applicationPool="AppPool"><virtualDirectory path="/" physicalPath="{dir}/MRS/app" /></application>
                  <bindings><binding protocol="http" bindingInformation="*:8080:" /></bindings>
                </site>
                <site name="Other" id="2">
                  <application path="/" applicationPool="OtherPool"><virtualDirectory path="/" physicalPath="{dir}/other" /></application>
                  <bindings><binding protocol="http" bindingInformation="127.0.0.1:9090:" /></bindings>
                </site>
              </sites>
            </system.applicationHost></configuration>
            """);
        // The variable is process-wide, so the most recently constructed instance decides which
        // file every ServerManager opens.
        Environment.SetEnvironmentVariable("IIS_APPHOST_CONFIG", config);
    }

    /// <summary>
    /// The recursive delete also removes any product files a test wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// A new ServerManager reloads the file, so these are the states as currently saved.
    /// </summary>
    static string[] PoolStates()
    {
        using var serverManager = new ServerManager();
        return serverManager.ApplicationPools.Select(p => $"{p.Name}:{p.State}").ToArray();
    }

    /// <summary>
    /// Writes the two files SmarterMail's setup requires into Mail's root folder, making Mail
    /// detectable and valid. The /app folder is still not created.
    /// </summary>
    void WriteProductFiles()
    {
        Directory.CreateDirectory(Path.Combine(dir, "MRS", "bin"));
        File.WriteAllText(Path.Combine(dir, "MRS", "web.config"), "<configuration />");
        File.WriteAllText(Path.Combine(dir, "MRS", "bin", "SmarterMail.dll"), "");
    }

    [Fact]
    public void IsIISInstalled_TellsWhetherTheConfigurationIsThere()
    {
        var session = new Session();
        Assert.Equal(ActionResult.Success, CustomActions.IsIISInstalled(session));
        Assert.Equal("1", session["HAS_IIS"]);

        // Without the file, ServerManager's load throws, and the same session is then expected to
        // read "0".
        File.Delete(config);
        CustomActions.IsIISInstalled(session);
        Assert.Equal("0", session["HAS_IIS"]);
    }

    [Fact]
    public void StopAndStartAppPool_ChangeThePoolsUnderTheApplicationOnly()
    {
        Assert.Equal(ActionResult.Success, CustomActions.StopAppPool(Sessions.With("Mail")));
        // OtherPool was already stopped in the fixture, so only MailPool and AppPool show the
        // action's effect.
        Assert.Equal(["MailPool:Stopped", "AppPool:Stopped", "OtherPool:Stopped"], PoolStates());

        // "Mail/app" names only the /app application, so only AppPool is started again.
        Assert.Equal(ActionResult.Success, CustomActions.StartAppPool(Sessions.With("Mail/app")));
        Assert.Equal(["MailPool:Stopped", "AppPool:Started", "OtherPool:Stopped"], PoolStates());
    }

    [Fact]
    public async Task RecycleSelectedAppPoolsByName_LeavesThePoolStarted()
    {
        // "Missing" names no pool; the call must still complete and start OtherPool, which began
        // stopped.
        await SiteActions.RecycleSelectedAppPoolsByName(["OtherPool", "Missing"]);
        Assert.Contains("OtherPool:Started", PoolStates());
    }

    [Fact]
    public async Task RecycleApplicationPool_LeavesThePoolStarted()
    {
        await SiteActions.RecycleApplicationPool("OtherPool");
        Assert.Contains("OtherPool:Started", PoolStates());
    }

    [Theory]
    [InlineData("New|*|7000", "SUCCESS", "")]
    [InlineData("mail|*|7000", "FAILED", "An existing IIS site named Mail already exists. Please choose another name and try again.")]
    [InlineData("New|127.0.0.1|9090", "FAILED", "The IP Address and Port bindings overlap bindings set by Other. Please fix the binding issues and try again.")]
    [InlineData("New|127.0.0.2|8080", "FAILED", "The Port bindings overlap bindings set by Mail. Please fix the binding issues and try again.")]
    [InlineData("New|*|9090", "FAILED", "The Port bindings overlap bindings set by Other. Please fix the binding issues and try again.")]
    [InlineData("New|*|port", "WAITING", "", ActionResult.Failure)]
    public void ValidateSiteSettings_FindsNameAndBindingConflicts(string data, string result, string error, ActionResult action = ActionResult.Success)
    {
        var session = Sessions.With(data);
        Assert.Equal(action, CustomActions.ValidateSiteSettings(session));
        // A tuple is compared so a failure shows both properties together.
        Assert.Equal((result, error), (session["VERIFY_SITE_RESULT"], session["IIS_CREATE_ERROR_TEXT"]));
    }

    [Fact]
    public void CheckForExistingSite_FindsTheSiteHoldingTheProduct()
    {
        WriteProductFiles();
        var session = Sessions.With("SmarterMail");
        Assert.Equal(ActionResult.Success, CustomActions.CheckForExistingSite(session));
        Assert.Equal("Mail", session["FOUND_SITE"]);

        // No folder holds SmarterStats's detection file, so nothing is found and the create option
        // is chosen.
        session = Sessions.With("SmarterStats");
        Assert.Equal(ActionResult.Success, CustomActions.CheckForExistingSite(session));
        Assert.Equal(("", "IISCONFIG_CREATE"), (session["FOUND_SITE"], session["IISCONFIG_RBGROUP"]));
    }

    [Fact]
    public void ListCurrentWebsites_ListsEveryApplicationWithTheFoundSiteFirst()
    {
        var session = new Session();
        // The found site is expected first. The count is 3 because it counts applications, not
        // sites.
        session["FOUND_SITE"] = "Other";
        Assert.Equal(ActionResult.Success, CustomActions.ListCurrentWebsites(session));
        Assert.Equal(["Other", "Mail", "Mail/app"], session.ControlItems["LISTBOX_IISWEBSITES"]);
        Assert.Equal(("3", "Other"), (session["FOUND_SITES_COUNT"], session["LISTBOX_IISWEBSITES"]));

        // A found site that is not a listed site name leaves the list in order.
        session["FOUND_SITE"] = "Mail/app";
        Assert.Equal(ActionResult.Success, CustomActions.ListCurrentWebsites(session));
        Assert.Equal(["Mail", "Mail/app", "Other"], session.ControlItems["LISTBOX_IISWEBSITES"]);

        // Once the configuration is gone the action fails and the count reads "-1".
        File.Delete(config);
        Assert.Equal(ActionResult.Failure, CustomActions.ListCurrentWebsites(session));
        Assert.Equal("-1", session["FOUND_SITES_COUNT"]);
    }

    [Fact]
    public void IisInstallAction_CreatesTheSiteAndItsPool()
    {
        // The data carries the name New, host mail.example.com, port 7000, IP * and folder
        // dir/new, which the assertions expect back in the binding, pool and virtual directory.
        var session = Sessions.With($"SmarterMail|IISCONFIG_CREATE|||New|mail.example.com|7000|*|{dir}/new|{dir}");
        Assert.Equal(ActionResult.Success, CustomActions.IisInstallAction(session));
        Assert.Equal("1", session["ACTION_IIS_PERFORMED"]);
        using (var serverManager = new ServerManager())
        {
            var site = serverManager.Sites.Single(s => s.Name == "New");
            Assert.Equal("*:7000:mail.example.com", site.Bindings.Single().BindingInformation);
            Assert.Equal(("New", $"{dir}/new"), (site.Applications[0].ApplicationPoolName, site.Applications[0].VirtualDirectories[0].PhysicalPath));
            Assert.Contains(serverManager.ApplicationPools, p => p.Name == "New");
        }

        // Port 8080 on * collides with Mail's *:8080 binding, so creation fails.
        var takenPort = Sessions.With($"SmarterMail|IISCONFIG_CREATE|||Newer||8080|*|{dir}/newer|{dir}");
        Assert.Equal(ActionResult.Failure, CustomActions.IisInstallAction(takenPort));
    }

    [Fact]
    public void IisInstallAction_AcceptsAnExistingSiteOnlyWhereItHoldsTheProduct()
    {
        string existing = $"SmarterMail|IISCONFIG_EXISTING||Mail||||||{dir}";
        // Mail's folder has no product files yet, so validation fails.
        Assert.Equal(ActionResult.Failure, CustomActions.IisInstallAction(Sessions.With(existing)));

        WriteProductFiles();
        // With the files present, changing only the last field to dir/other still fails, while the
        // original data now succeeds.
        Assert.Equal(ActionResult.Failure, CustomActions.IisInstallAction(Sessions.With($"SmarterMail|IISCONFIG_EXISTING||Mail||||||{dir}/other")));
        Assert.Equal(ActionResult.Success, CustomActions.IisInstallAction(Sessions.With(existing)));
    }
}
