using IisConfigurationTool.Models.Enums;

namespace IisConfigurationTool.Models
{
    /// <summary>
    /// Our setup configuration is the primary source of information for what we want our IIS site to look
    /// like.
    /// </summary>
    public class SetupConfig
    {
        /// <summary>
        /// Folder the product is installed into, or where an existing install is looked for.
        /// </summary>
        public string InstallPath { get; set; }

        /// <summary>
        /// identifier string that only exists in existing install directory. All our products 
        /// contain a detection DLL, that this string is meant to point to for file-existence purposes.
        /// </summary>
        public string InstallDetectionString { get; set; }

        /// <summary>
        /// This is our default site name.
        /// </summary>
        public string SiteName { get; set; }

        /// <summary>
        /// This is what we use to create a IIS site at first.
        /// </summary>
        public int DefaultPort { get; set; }

        /// <summary>
        /// User configured host name for the IIS site.
        /// </summary>
        public string Hostname { get; set; }
        /// <summary>
        /// Files checked to decide whether a chosen path holds a valid install.
        /// </summary>
        public PathValidationDetails PathValidationDetails { get; set; }
    }
}
