using System;
using System.IO;

namespace IisConfigurationTool.Logic
{
    public static class IisConfigLog
    {
        /// <summary>
        /// Appends a timestamped line with the exception to IisConfigurationTool.log in the temp folder.
        /// </summary>
        public static void AppendException(Exception ex)
        {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "IisConfigurationTool.log"), $"{DateTime.Now:O} {ex}{Environment.NewLine}");
        }
    }
}
