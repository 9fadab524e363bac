/*
 * Holds the mod's version number as one constant string.
 */
namespace WelteNia;

[SourceNotice(SourceNotice.Short)]
internal static class ModVersion
{
    internal const string Current = "4.4.0";
}
