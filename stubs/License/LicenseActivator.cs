// Stand-in for the licence library and its activation server, which are not part of this project.
// It refuses every key and activation, and no licence file it reads is ever valid: no signature can
// be checked here.
using System;
using System.IO;
using System.Text.Json;
using SmarterTools.License.Activation;
using SmarterTools.License.LicenseDetails;

namespace SmarterTools.License
{
    public static class LicenseActivator
    {
        public static ActivationApiOutputs Activate(string product, Version version, string key, string email, string holderName) => Refused();

        public static ActivationApiOutputs ManualActivation(string product, Version version, string activationText) => Refused();

        static ActivationApiOutputs Refused() => new ActivationApiOutputs { Result = false, ActivationResult = ActivationResultCodes.Error_InvalidLicense };

        public static ProductLicense LoadFromFile(string path) => JsonSerializer.Deserialize<ProductLicense>(File.ReadAllText(path));

        public static ProductLicense LoadLicense(string activationStringMethod, string activationString, string activationSignatureMethod, string activationSignature)
        {
            throw new InvalidOperationException("The licence signature can't be verified.");
        }

        public static void SaveToFile(string path, ProductLicense license)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, JsonSerializer.Serialize(license, license.GetType()));
        }

        public static string SearchForLicenseKey(string product, string searchPath) => null;
    }
}

namespace SmarterTools.License.Activation
{
    public class ActivationApiOutputs
    {
        public bool Result { get; set; }
        public ActivationResultCodes ActivationResult { get; set; }
        public string ActivationString { get; set; }
        public string ActivationStringMethod { get; set; }
        public string ActivationSignature { get; set; }
        public string ActivationSignatureMethod { get; set; }
    }

    public enum ActivationResultCodes
    {
        WrongVersion,
        OnlineLicenseRequiresLogin,
        Error_BadCredentials,
        BadCredentials,
        Disabled,
        Expired,
        Error_InvalidLicense,
        PlatformError,
        NoActivationsLeft,
        WrongProduct,
    }
}

namespace SmarterTools.License.LicenseDetails
{
    public class ProductLicense
    {
        public string ProductDisplayName { get; set; }

        public LicenseValidation ValidateLicense(string product, Version version) => new LicenseValidation { Valid = false };
    }

    public class FreeLicenseDetails : ProductLicense
    {
    }

    public class LicenseValidation
    {
        public bool Valid { get; set; }
    }
}
