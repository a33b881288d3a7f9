/*
 * Drives the licensing custom actions through Sessions built from CustomActionData and checks the
 * dialog properties they set. Results reach the installer UI as an LK_VALIDATE code with a message
 * in LK_KEY_ERROR. User mistakes such as a blank key return Success with code 2, while data that
 * cannot be parsed returns Failure. HandleActivationResult is called directly with a refused
 * ActivationApiOutputs, so each refusal code can be mapped without a real activation.
 */
using Microsoft.Deployment.WindowsInstaller;
using SmarterTools.License.Activation;

namespace ZenveTo.Tests;

// The licence library's stand-in refuses every licence, key and activation.
public class LicenseTests
{
    [Fact]
    public void HasLicense_FindsNoValidLicense()
    {
        // Data is product, install path and version; with no license file under the install, the
        // flag is 0 and the action still succeeds.
        string install = Directory.CreateTempSubdirectory().FullName;
        var session = Sessions.With($"SmarterMail|{install}|100.0.9000");
        Assert.Equal(ActionResult.Success, CustomActions.HasLicense(session));
        Assert.Equal("0", session["HAS_LICENSE"]);

        string licenseFolder = Path.Combine(install, "Service", "Settings");
        Directory.CreateDirectory(licenseFolder);
        // Even with a license file in Service\Settings, the flag stays 0.
        File.WriteAllText(Path.Combine(licenseFolder, "license.json"), """{"ProductDisplayName":"Mail"}""");
        Assert.Equal(ActionResult.Success, CustomActions.HasLicense(session));
        Assert.Equal("0", session["HAS_LICENSE"]);

        // A version that does not parse makes the action fail rather than report no license.
        Assert.Equal(ActionResult.Failure, CustomActions.HasLicense(Sessions.With($"SmarterMail|{install}|new")));
        Directory.Delete(install, true);
    }

    [Fact]
    public void SearchForLicenseKey_FindsNone()
    {
        var session = Sessions.With("SmarterMail");
        Assert.Equal(ActionResult.Success, CustomActions.SearchForLicenseKey(session));
        // Nothing is found, so both the found key and the key field stay empty.
        Assert.Equal("", session["FOUND_LICENSE_KEY"]);
        Assert.Equal("", session["LI_LICENSEKEY"]);
    }

    [Fact]
    public void LicenseKeyValidate_RejectsBlankKeysAndBadVersionsAndIsRefused()
    {
        // Data is product, key, version, email and a fifth field; a whitespace-only key counts as
        // blank.
        var blank = Sessions.With("SmarterMail| |1.0|a@example.com|A");
        Assert.Equal(ActionResult.Success, CustomActions.LicenseKeyValidate(blank));
        Assert.Equal(("2", "License key is blank."), (blank["LK_VALIDATE"], blank["LK_KEY_ERROR"]));

        // The version is parsed as well, and a non-numeric one fails the action with code 3
        // instead of giving a key error.
        var badVersion = Sessions.With("SmarterMail|KEY|one|a@example.com|A");
        Assert.Equal(ActionResult.Failure, CustomActions.LicenseKeyValidate(badVersion));
        Assert.Equal("3", badVersion["LK_VALIDATE"]);

        var refused = Sessions.With("SmarterMail|KEY|1.0|a@example.com|A");
        Assert.Equal(ActionResult.Success, CustomActions.LicenseKeyValidate(refused));
        Assert.Equal(("2", "This license key is invalid."), (refused["LK_VALIDATE"], refused["LK_KEY_ERROR"]));
    }

    [Fact]
    public void LicenseManualValidate_RejectsBlankTextAndIsRefused()
    {
        // Only product and version come from the data. The activation text is read from the
        // LI_MANUAL_ACTIVATION property, which is unset here and so counts as blank.
        var session = Sessions.With("SmarterMail|1.0");
        Assert.Equal(ActionResult.Success, CustomActions.LicenseManualValidate(session));
        Assert.Equal(("2", "Manual activation input is blank."), (session["LK_VALIDATE"], session["LK_KEY_ERROR"]));

        session["LI_MANUAL_ACTIVATION"] = "activation text";
        Assert.Equal(ActionResult.Success, CustomActions.LicenseManualValidate(session));
        Assert.Equal(("2", "This license key is invalid."), (session["LK_VALIDATE"], session["LK_KEY_ERROR"]));
    }

    /// <summary>
    /// Login and credential problems give code 1, problems with the key itself give 2, and an
    /// unrecognised code gives 3. The manual flag turns the no-activations message into one about
    /// this computer, and the wrong-product message names the product passed in.
    /// </summary>
    [Theory]
    [InlineData(ActivationResultCodes.OnlineLicenseRequiresLogin, false, "1", "Please log in.")]
    [InlineData(ActivationResultCodes.BadCredentials, false, "1", "The credentials are not valid.")]
    [InlineData(ActivationResultCodes.Expired, false, "2", "This license key is expired.")]
    [InlineData(ActivationResultCodes.WrongProduct, false, "2", "This license is not for SmarterMail. Please ensure that you enter the correct one.")]
    [InlineData(ActivationResultCodes.NoActivationsLeft, false, "2", "There no activations left on this license. Contact sales@vendor.example for assistance.")]
    [InlineData(ActivationResultCodes.NoActivationsLeft, true, "2", "This license key is invalid for this computer. Contact sales@vendor.example for assistance.")]
    [InlineData((ActivationResultCodes)99, false, "3", "There was an unknown error with activation.")]
    public void HandleActivationResult_MapsRefusalsOntoTheDialog(ActivationResultCodes code, bool manual, string validate, string error)
    {
        // No CustomActionData is needed because the product and outputs are passed as arguments.
        var session = new Session();
        var refused = new ActivationApiOutputs { Result = false, ActivationResult = code };
        Assert.Equal(ActionResult.Success, CustomActions.HandleActivationResult(session, "SmarterMail", refused, manual));
        Assert.Equal((validate, error), (session["LK_VALIDATE"], session["LK_KEY_ERROR"]));
    }

    [Fact]
    public void SaveLicenseDetails_FailsWithoutAnActivation()
    {
        // The temp folder serves as an install path with no activation behind it, so both product
        // names fail.
        string install = Path.GetTempPath();
        Assert.Equal(ActionResult.Failure, CustomActions.SaveLicenseDetails(Sessions.With($"Mail|{install}")));
        Assert.Equal(ActionResult.Failure, CustomActions.SaveLicenseDetails(Sessions.With($"SmarterMail|{install}")));
    }
}
