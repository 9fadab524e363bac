namespace WelteNia.Localization;

/// <summary>
/// The mod's texts. It ships one language, so a key is its own text; arguments fill {0}, {1}...
/// </summary>
[SourceNotice(SourceNotice.Short)]
internal static class L10n
{
    internal static string T(string key, params object[] args)
    {
        if (key == null) return "";
        return args == null || args.Length == 0
            ? key
            : string.Format(System.Globalization.CultureInfo.InvariantCulture, key, args);
    }
}
