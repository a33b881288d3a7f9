/*
 * Builds one fixed default setup per product and hands it out by product type. Each setup is named
 * after the product, has an empty host name and a product-specific default port, and uses
 * bin/<product>.dll as its detection file. That dll and web.config are the files a folder must
 * hold to pass validation.
 */
using System.IO;
using IisConfigurationTool.Models;
using IisConfigurationTool.Models.Enums;

namespace IisConfigurationTool.Config
{
    /// <summary>
    /// The default site settings of each product.
    /// </summary>
    public static class SetupConfiguration
    {
        /// <summary>
        /// Created once when the type initializes, so every call to For returns this same instance,
        /// and a change made through one caller is seen by all.
        /// </summary>
        public static SetupConfig SmarterMailConfiguration { get; } = Create(ProductType.SmarterMail, 9998);
        public static SetupConfig SmarterTrackConfiguration { get; } = Create(ProductType.SmarterTrack, 9997);
        public static SetupConfig SmarterStatsConfiguration { get; } = Create(ProductType.SmarterStats, 9996);

        /// <summary>
        /// Null for ProductType.None.
        /// </summary>
        public static SetupConfig For(ProductType product)
        {
            switch (product)
            {
                case ProductType.SmarterMail:
                    return SmarterMailConfiguration;
                case ProductType.SmarterTrack:
                    return SmarterTrackConfiguration;
                case ProductType.SmarterStats:
                    return SmarterStatsConfiguration;
                default:
                    return null;
            }
        }

        static SetupConfig Create(ProductType product, int defaultPort)
        {
            // Path.Combine uses the platform separator. One string serves both install detection
            // and the file check, so the two always agree.
            string detectionDll = Path.Combine("bin", product + ".dll");
            return new SetupConfig
            {
                SiteName = product.ToString(),
                Hostname = "",
                DefaultPort = defaultPort,
                InstallDetectionString = detectionDll,
                PathValidationDetails = new PathValidationDetails { FileArray = new[] { "web.config", detectionDll } },
            };
        }
    }
}
