/*
 * Plain holder for one settable string array, null until assigned.
 */
namespace IisConfigurationTool.Models
{
    public class PathValidationDetails
    {
        public string[] FileArray { get; set; }
    }
}
