/*
 * Unit tests for host blocking, upload path rules and screenshot masking, all run on in-memory
 * input with no browser. SiteDomains reads public-suffix-style rules, including comments,
 * wildcards and exceptions, and maps a host to its site key; HostBlocker uses those site keys to
 * block a listed host only when it is third-party to the page's site. ScreenshotMasks paints
 * masked regions directly into a raw 4-byte-per-pixel buffer.
 */
namespace Hop.Core.Tests;

public class PageSafetyTests
{
    [Fact]
    public void AdBlockingHitsListedThirdPartyHostsOnly()
    {
        var sites = new SiteDomains(["// rules", "com", "co.uk", "*.ck", "!www.ck"]);
        // The inline "# tracker" comment is ignored, and the bare IP entry never blocks.
        var blocker = new HostBlocker(["ads.example.com # tracker", "tracker.co.uk", "1.2.3.4", "b.ck"], sites);
        // The page's site as MainWindow.PageSite derives it.
        var news = sites.SiteKey("www.news.co.uk");
        Assert.Equal("news.co.uk", news);
        // A subdomain of a listed host is blocked, while an unlisted host under the same parent
        // domain is not.
        Assert.True(blocker.BlocksResource("x.ads.example.com", news, true));
        Assert.True(blocker.BlocksResource("tracker.co.uk", news, true));
        Assert.False(blocker.BlocksResource("cdn.example.com", news, true));
        // A listed host is not blocked on a page of its own site.
        Assert.False(blocker.BlocksResource("ads.example.com", sites.SiteKey("example.com"), true));
        Assert.False(blocker.BlocksResource("1.2.3.4", news, true));
        // With the last argument false, nothing is blocked.
        Assert.False(blocker.BlocksResource("ads.example.com", news, false));
        // Under the wildcard "b.ck" is a public suffix, so it never blocks, while "www.ck" is a site.
        Assert.False(blocker.BlocksResource("a.b.ck", news, true));
        Assert.Equal("www.ck", sites.SiteKey("x.www.ck"));
    }

    [Fact]
    public void UploadPathsRefuseProtectedAliasedAndNonLocalForms()
    {
        // Only full drive-letter paths pass, and a "~" inside a file name is allowed. Profile data
        // folders, 8.3 short names, trailing dots, leading spaces, empty segments, UNC and device
        // paths, relative paths and drive-relative paths are all refused.
        Assert.True(AiUploadPath.IsAllowed(@"C:\Users\me\Documents\cv.pdf"));
        Assert.True(AiUploadPath.IsAllowed("D:/data/a~b.txt"));
        foreach (var path in new[]
        {
            @"C:\Users\me\AppData\Local\x.txt", @"C:\Users\me\.ssh\id_rsa", @"C:\Users\me\APPDAT~1\x.txt",
            @"C:\Users\me\AppData.\x.txt", @"C:\Users\me\ Documents\x.txt", @"C:\Users\\x.txt",
            @"\\server\share\x.txt", @"\\?\C:\x.txt", @"Documents\x.txt", "C:x.txt",
        })
            Assert.False(AiUploadPath.IsAllowed(path), path);
    }

    [Fact]
    public void ScreenshotMasksPaintGrownRegionsAndRefuseAChangedViewport()
    {
        // A 20 by 10 image of 4-byte pixels, every byte set to 200.
        var pixels = Enumerable.Repeat((byte)200, 20 * 10 * 4).ToArray();
        byte[] Pixel(int x, int y) => pixels.AsSpan((y * 20 + x) * 4, 4).ToArray();
        // CSS 5..6 at scale 2 is columns 10..12, grown 2 px each way to 8..14.
        ScreenshotMasks.Apply(pixels, 20, 10, 10, 5, 2, [new ScreenshotMask(5, 0, 6, 1)]);
        Assert.Equal([20, 20, 20, 255], Pixel(8, 0));
        Assert.Equal([20, 20, 20, 255], Pixel(13, 3));
        Assert.Equal([200, 200, 200, 200], Pixel(7, 0));
        Assert.Equal([200, 200, 200, 200], Pixel(14, 0));
        Assert.Equal([200, 200, 200, 200], Pixel(8, 4));
        // A CSS width of 12 at scale 2 does not match the 20-pixel buffer, so Apply throws.
        Assert.Throws<InvalidDataException>(() => ScreenshotMasks.Apply(pixels, 20, 10, 12, 5, 2, []));
        // A mask whose left edge lies right of its right edge is rejected.
        Assert.Throws<InvalidDataException>(() => ScreenshotMasks.Apply(pixels, 20, 10, 10, 5, 2, [new ScreenshotMask(6, 0, 5, 1)]));
    }
}
