using IisConfigurationTool.Models.Enums;

namespace IisConfigurationTool.Models
{
    /// <summary>
    /// The site chosen or entered for an install: an existing one, or the settings for a new one.
    /// </summary>
    public class CurrentConfigurationItem
    {
        public ProductType Product { get; set; }
        public string SiteName { get; set; }
        public string Hostname { get; set; }
        public string InstallPath { get; set; }
        public string IpAddress { get; set; }
        public string Port { get; set; }
    }
}
