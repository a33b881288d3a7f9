/*
 * Holds activation strings and signatures, each paired with a string naming its method.
 */
namespace ZenveTo.Models
{
    public class LicenseData
    {
        public string ActivationSignature { get; set; }
        public string ActivationSignatureMethod { get; set; }
        public string ActivationString { get; set; }
        public string ActivationStringMethod { get; set; }
    }
}
