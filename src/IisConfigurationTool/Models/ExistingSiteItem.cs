/*
 * Plain data holder pairing a site name with an application string.
 */
namespace IisConfigurationTool.Models
{
    public class ExistingSiteItem
    {
        public string Name { get; set; }
        public string Application { get; set; }
    }
}
