/*
 * Checks that flag emoji are read as a lower-case country code, removed from names along with
 * surrounding spaces, and mapped to Russian country names.
 */
using v2rayN.Views;
using Xunit;

namespace Veyra.Tests;

public class AlleroFlagsTests
{
    [Fact]
    public void Flags_AreReadStrippedAndNamed()
    {
        Assert.Equal("de", AlleroFlags.CountryCode("Франкфурт 🇩🇪 🇳🇱"));
        Assert.Null(AlleroFlags.CountryCode("Франкфурт"));
        Assert.Equal("Франкфурт", AlleroFlags.StripFlags(" 🇩🇪 Франкфурт🇳🇱 "));
        Assert.Equal("Германия", AlleroFlags.CountryName("de"));
        Assert.Equal("", AlleroFlags.CountryName(null));
        // Humanize swaps each flag for its country name, while a flag with no known name is left
        // as its upper-case letters.
        Assert.Equal("Подключено: Германия Франкфурт, XK Приштина", AlleroCountries.Humanize("Подключено: 🇩🇪 Франкфурт, 🇽🇰 Приштина"));
    }
}
