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
}
