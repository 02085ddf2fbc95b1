/*
 * Checks the data files copied next to the test binaries: the block lists, the site catalog, the
 * installable skill and the string tables. Shipped builds each path under
 * AppContext.BaseDirectory.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Hop.Core.Tests;

public class ShippedDataTests
{
    static string Shipped(params string[] parts) => Path.Combine([AppContext.BaseDirectory, .. parts]);

    [Fact]
    public void ShippedListsBlockAListedAdHostOnlyOnOtherSites()
    {
        // Load returns the blocker together with the site rules it uses.
        var (blocker, sites) = Hop.BlockLists.Load();
        // The shipped suffix rules make bbc.co.uk the page's site, not co.uk.
        var page = sites.SiteKey("www.bbc.co.uk");
        Assert.Equal("bbc.co.uk", page);
        Assert.True(blocker.BlocksResource("stats.g.doubleclick.net", page, true));
        Assert.True(blocker.BlocksResource("www.google-analytics.com", page, true));
        // The ad network's own pages may load its hosts.
        Assert.False(blocker.BlocksResource("stats.g.doubleclick.net", sites.SiteKey("www.doubleclick.net"), true));
    }

    [Fact]
    public void ShippedCatalogFindsASiteByAlias()
    {
        using var json = File.OpenRead(Shipped("Assets", "SiteCatalog.json"));
        // An alias search must return exactly one entry, which is the expected home URL.
        Assert.Equal("https://www.bilibili.com/", Assert.Single(HomeSiteCatalog.Read(json).Search("B站")).Url);
    }

    [Fact]
    public void InstallerAcceptsTheShippedSkill()
    {
        // A throwaway home directory, deleted in finally even when an assertion fails.
        var home = Directory.CreateTempSubdirectory().FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(home, ".codex"));
            // The skill is installed into the skills folder below the .codex directory created
            // above, and both language versions are checked for their opening sentence.
            SkillInstaller.Install(home, Shipped("Assets", "hop-browser"));
            var installed = Path.Combine(home, ".codex", "skills", "hop-browser");
            Assert.Contains("When you need a browser, use Hop by default.", File.ReadAllText(Path.Combine(installed, "SKILL.md")));
            Assert.Contains("需要浏览器时默认用 Hop。", File.ReadAllText(Path.Combine(installed, "SKILL.zh.md")));
        }
        finally { Directory.Delete(home, true); }
    }

    [Fact]
    public void StringResourcesHoldTheEnglishTableInEachLanguage()
    {
        // Maps each data element's name to its value; a duplicate name makes ToDictionary throw.
        static Dictionary<string, string> Strings(string language) =>
            XDocument.Load(Shipped("Strings", language, "Resources.resw")).Root!.Elements("data")
                .ToDictionary(data => (string)data.Attribute("name")!, data => (string)data.Element("value")!);
        // Sorted {n} tokens joined by commas, so only which placeholders appear matters, not their
        // order; "{1} of {0}" gives "{0},{1}".
        static string Placeholders(string text) => string.Join(",", Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).Order());
        // L10n.cs needs Windows, so its English table is read as text.
        var english = Regex.Matches(File.ReadAllText(Shipped("Strings", "L10n.cs")), @"\[""(\w+)""\]=""([^""]*)""")
            .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
        // en-US must equal the English table exactly, while zh-Hans must have the same keys and
        // the same placeholder set for each key.
        Assert.Equal(english.OrderBy(entry => entry.Key), Strings("en-US").OrderBy(entry => entry.Key));
        var chinese = Strings("zh-Hans");
        Assert.Equal(english.Keys.Order(), chinese.Keys.Order());
        Assert.All(english, entry => Assert.Equal(Placeholders(entry.Value), Placeholders(chinese[entry.Key])));
    }
}
