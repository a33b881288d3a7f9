/*
 * Possible outcomes of a site creation check, including a duplicate name and binding conflicts.
 */
namespace IisConfigurationTool.Models
{
    public enum SiteCreationValidResult
    {
        Successful,
        Exception,
        DuplicateSiteName,
        BindingError_PORT,
        BindingError_IP_PORT,
    }
}
