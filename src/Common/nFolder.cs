/*
 * Relative folder names under CTSigningHub for cache, config, temp and template files, written
 * with backslash separators.
 */
namespace dalbeLix.Common
{
    internal class nFolder
    {
        internal static string foCache = "CTSigningHub\\Cache";
        internal static string foConfig = "CTSigningHub\\Config";
        internal static string foTemp = "CTSigningHub\\Temp";
        internal static string foTemplate = "CTSigningHub\\Template";
    }
}
