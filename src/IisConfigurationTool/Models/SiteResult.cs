/*
 * Plain outcome holder with a delete flag, a success flag and a message.
 */
namespace IisConfigurationTool.Models
{
    public class SiteResult
    {
        public bool IsDelete { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
