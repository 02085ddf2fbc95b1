/*
 * Checks how typed address-bar text is sorted into a site to open, a search, an invalid entry or
 * nothing, how the search engine is picked from the setting and the region, and which typed web
 * addresses are made canonical or refused.
 */
namespace Hop.Core.Tests;

public class AddressBarTests
{
    [Fact]
    public void ParseTellsSitesFromSearchesAndInvalidText()
    {
        Assert.Equal("https://example.com/a", Assert.IsType<AddressInput.Open>(AddressParser.Parse(" example.com/a ")).Address.Url);
        Assert.Equal("hop browser", Assert.IsType<AddressInput.Search>(AddressParser.Parse("hop browser")).Query);
        Assert.IsType<AddressInput.Search>(AddressParser.Parse("site:example.com hop"));
        Assert.IsType<AddressInput.Invalid>(AddressParser.Parse("chrome://settings"));
        Assert.IsType<AddressInput.Empty>(AddressParser.Parse("   "));
    }

    [Fact]
    public void SearchFallsBackToTheRegionsEngineAndEncodesTheQuery()
    {
        // An unknown engine name falls back to the region's engine, Naver for "kr"; the query is
        // trimmed, spaces become + and & becomes %26.
        Assert.Equal("https://search.naver.com/search.naver?query=a+b%26c", SearchEngines.Parse("unknown", "kr").Search(" a b&c "));
        Assert.Same(SearchEngines.Google, SearchEngines.Parse(null, "FR"));
        Assert.Same(SearchEngines.Bing, SearchEngines.Parse("bing", "KR"));
    }

    [Fact]
    public void TypedWebAddressIsCanonicalOrRefused()
    {
        // An emoji is one rune: its four UTF-8 bytes, not two replacement characters.
        Assert.Equal("https://a.com:443/%F0%9F%98%80/%C3%A9?q=%4A%25#x", WebAddress.Parse("HTTPS://A.Com.:443/😀/é?q=%4a%#x")!.Url);
        Assert.Equal("http://[::1]:8080/", WebAddress.Parse("http://[::1]:8080/")!.Url);
        // Refused: a non-web scheme, user info, a three-part IPv4 host, port zero, no scheme at
        // all, and a raw space in the path.
        foreach (var refused in new[] { "ftp://a.com", "http://u@a.com/", "http://1.2.3", "http://a.com:0", "a.com", "http://a.com/a b" })
            Assert.Null(WebAddress.Parse(refused));
    }
}
