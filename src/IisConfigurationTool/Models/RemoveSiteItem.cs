/*
 * Plain data holder grouping a product type with a site name and a site app-pool string.
 */
using IisConfigurationTool.Models.Enums;

namespace IisConfigurationTool.Models
{
    public class RemoveSiteItem
    {
        public ProductType Product { get; set; }
        public string SiteName { get; set; }
        public string SiteAppPool { get; set; }
    }
}
