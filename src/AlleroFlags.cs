using System.Text.RegularExpressions;

namespace v2rayN.Views;

/// <summary>Flag emoji in server names: a pair of regional-indicator letters.</summary>
public static partial class AlleroFlags
{
    /// <summary>Regional indicators are U+1F1E6–U+1F1FF, in UTF-16 a surrogate pair each.</summary>
    internal static readonly Regex FlagPattern = new(@"(?:\uD83C[\uDDE6-\uDDFF]){2}");

    /// <summary>The lower-case ISO code that a matched flag spells.</summary>
    internal static string Code(Match flag) =>
        string.Concat((char)('a' + flag.Value[1] - '\uDDE6'), (char)('a' + flag.Value[3] - '\uDDE6'));

    /// <summary>The code of the first flag in remarks, or null ("🇩🇪 Франкфурт" → "de").</summary>
    public static string? CountryCode(string? remarks)
    {
        Match flag = FlagPattern.Match(remarks ?? "");
        return flag.Success ? Code(flag) : null;
    }

    public static string StripFlags(string? remarks) => FlagPattern.Replace(remarks ?? "", "").Trim();

    /// <summary>The Russian name of the country, "" for null or an unknown code.</summary>
    public static string CountryName(string? code) =>
        code != null && AlleroCountries.Names.TryGetValue(code, out string? name) ? name : "";
}
