namespace Hop.Core;

/// <summary>
/// The model and endpoint saved for one cloud provider.
/// </summary>
public sealed class ProviderSettings
{
    public string Endpoint { get; set; } = "";
    public string Model { get; set; } = "";
}

/// <summary>
/// Settings kept in library.json. Setters only change memory; callers call LibraryStore.Save.
/// </summary>
public sealed class BrowserSettings
{
    // Blank until App picks the recommended engine for the region on first run.
    public string SearchEngine { get; set; } = "";
    // On by default, so a fresh profile has its MCP listener up.
    public bool AiControlEnabled { get; set; } = true;
    public bool AiMachineApproved { get; set; }
    public bool AskBeforeSensitiveActions { get; set; }
    // Off until the user turns it on (BlockAdsDetail).
    public bool BlockAds { get; set; }
    public bool ShowFrequentSites { get; set; } = true;
    public bool ShowBookmarkBar { get; set; } = true;
    // Blank means the first preset provider.
    public string AiProvider { get; set; } = "";
    // The custom provider's address as typed.
    public string AiEndpoint { get; set; } = "";
    public Dictionary<string, ProviderSettings> Providers { get; set; } = [];
    public JobSchedule JobSchedule { get; set; } = new();
    // Per-site overrides of BlockAds, keyed by site.
    public Dictionary<string, bool> SiteBlocking { get; set; } = [];
    public List<string> AlwaysTranslate { get; set; } = [];
    public List<string> NeverTranslate { get; set; } = [];
    public List<string> NeverTranslateSites { get; set; } = [];

    /// <summary>
    /// The saved model, else the preset's example model, else "".
    /// </summary>
    public string ModelFor(string providerId) =>
        Providers.TryGetValue(providerId, out var saved) && saved.Model.Length > 0 ? saved.Model
            : BackgroundModel.Providers.FirstOrDefault(p => p.Id == providerId)?.ModelExample ?? "";

    /// <summary>
    /// A site's own choice wins over BlockAds; a null site follows BlockAds.
    /// </summary>
    public bool BlockingEnabledFor(string? site) =>
        site != null && SiteBlocking.TryGetValue(site, out var on) ? on : BlockAds;

    public void SetSiteBlocking(string site, bool on) => SiteBlocking[site] = on;
}
