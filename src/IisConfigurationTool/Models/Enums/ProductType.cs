/*
 * Enumerates product kinds; None comes first, so it is the default value zero.
 */
namespace IisConfigurationTool.Models.Enums
{
    public enum ProductType
    {
        None,
        SmarterMail,
        SmarterTrack,
        SmarterStats,
    }
}
