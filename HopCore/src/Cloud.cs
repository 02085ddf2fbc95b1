using System.Net.Http.Headers;
using System.Net.Http.Json; using System.Text.Json; using System.Text.Json.Nodes;
namespace Hop.Core;
/// <summary>A cloud LLM endpoint preset.</summary>
public sealed record CloudProvider(string Id, string Label, string Endpoint, string ModelExample = "");
/// <summary>OpenAI-compatible chat/completions client for the background model. Accepts only HTTPS endpoints with no
/// credentials, query or fragment, and appends /chat/completions when it is missing. Callers should share one client per
/// endpoint (HttpClient/CA5399).</summary>
public sealed class BackgroundModel(HttpClient http) {
#pragma warning disable CA5399, CA5404
    public const string DeepSeekDefault = "deepseek-flash"; // wire default for the legacy sentinel
    /// <summary>Old stored sentinel, mapped to DeepSeekDefault on the wire only (see WireModel); the stored value is never rewritten.</summary>
    internal const string LegacyDeepSeekModel = "deepseek-v4.1-flash";
    /// The provider whose endpoint the person types in.
    public const string CustomId = "custom";
    public static Uri Endpoint(CloudProvider provider, string custom) {
        string raw = provider.Id == CustomId ? custom.Trim() : provider.Endpoint;
        Uri uri = Checked(raw) ?? throw new ArgumentException("Invalid HTTPS API endpoint.");
        string url = uri.AbsoluteUri.TrimEnd('/');
        return new Uri(url.EndsWith("/chat/completions", StringComparison.Ordinal) ? url : url + "/chat/completions");
    }
    /// Endpoint's rules without throwing, for the settings form.
    public static bool TryValidateEndpoint(string endpoint) => Checked(endpoint) != null;
    // A query or fragment would end up after the appended path, so these are rejected along
    // with credentials and non-HTTPS schemes.
    static Uri? Checked(string raw) =>
        Uri.TryCreate(raw, UriKind.Absolute, out Uri? uri) && uri.Scheme == "https" && uri.UserInfo.Length == 0 && uri.Query.Length == 0 && uri.Fragment.Length == 0 ? uri : null;
    /// True for DeepSeek's official API only, with or without the /v1 path segment.
#pragma warning disable S1067, CA1508
    static bool OfficialDeepSeek(Uri endpoint) => endpoint.AbsoluteUri == "https://api.deepseek.com/chat/completions"
        || endpoint.AbsoluteUri == "https://api.deepseek.com/v1/chat/completions";
#pragma warning restore S1067, CA1508
    /// Wire id: the stored model passes through, except the legacy DeepSeek sentinel on the official endpoint → DeepSeekDefault.
    public static string WireModel(Uri endpoint, string model) => OfficialDeepSeek(endpoint) && model == LegacyDeepSeekModel ? DeepSeekDefault : model;
    public async Task<string> Generate(CloudProvider provider, string model, string endpoint, string apiKey, string system, string prompt, CancellationToken token) {
        Uri uri = Endpoint(provider, endpoint);
        // Official DeepSeek gets thinking mode disabled; other providers send no thinking key.
#pragma warning disable S1141
        JsonObject payload = new() { ["model"] = WireModel(uri, model), ["messages"] = new JsonArray(
            new JsonObject { ["role"] = "system", ["content"] = system }, new JsonObject { ["role"] = "user", ["content"] = prompt }) };
        if (OfficialDeepSeek(uri)) payload["thinking"] = new JsonObject { ["type"] = "disabled" };
#pragma warning restore S1141
        using HttpRequestMessage request = new(HttpMethod.Post, uri) { Content = JsonContent.Create(payload) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        using HttpResponseMessage response = await http.SendAsync(request, token);
        // A non-success status throws before the body is read.
        response.EnsureSuccessStatusCode();
#pragma warning disable CA1031
        var reply = await response.Content.ReadFromJsonAsync<JsonObject>(token);
#pragma warning restore CA1031
        // A missing choices, message or content at any level yields null, which is then reported
        // as an empty reply.
        string? text = (string?)reply?["choices"]?[0]?["message"]?["content"] is { } content ? content.Trim() : null;
        // A reply of only whitespace counts as empty.
        return text is { Length: > 0 } ? text : throw new InvalidDataException("Empty model reply.");
    }
    /// Provider presets.
    public static IReadOnlyList<CloudProvider> Providers { get; } = [
        new CloudProvider("deepseek", "DeepSeek", "https://api.deepseek.com/v1", DeepSeekDefault),
        new CloudProvider("kimi", "Kimi", "https://api.moonshot.cn/v1", ""),
        new CloudProvider("qwen", "Qwen", "https://dashscope.aliyuncs.com/compatible-mode/v1", ""),
        new CloudProvider("ark", "豆包 · Ark", "https://ark.cn-beijing.volces.com/api/v3", ""),
        new CloudProvider("glm", "智谱 GLM", "https://open.bigmodel.cn/api/paas/v4", ""),
        new CloudProvider("openai", "OpenAI", "https://api.openai.com/v1", ""),
        new CloudProvider(CustomId, "", "", "")];
}
/// Public-suffix registrable domains from PSL text. Site identity only, not origin security.
public sealed class SiteDomains {
    private readonly HashSet<string> _exact, _wildcards, _exceptions;
    public SiteDomains(IEnumerable<string> lines) {
        _exact = new HashSet<string>(StringComparer.Ordinal);
        _wildcards = new HashSet<string>(StringComparer.Ordinal);
        _exceptions = new HashSet<string>(StringComparer.Ordinal);
        foreach (string raw in lines) {
            // Drops "//" comments, both whole-line and trailing.
            string line = raw.Split("//", 2, StringSplitOptions.None)[0].Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith('!')) { string? domain = HostNames.Canonical(line[1..]); if (domain != null) _exceptions.Add(domain); continue; }
            if (line.StartsWith("*.", StringComparison.Ordinal)) { string? domain = HostNames.Canonical(line[2..]); if (domain != null) _wildcards.Add(domain); continue; }
            string? exact = HostNames.Canonical(line);
            if (exact != null) _exact.Add(exact);
        }
    }
    /// Registrable domain of a raw host, or null.
    public string? RegistrableDomain(string rawHost) {
        string? host = HostNames.Canonical(rawHost);
        return host == null ? null : RegistrableDomainOfCanonicalHost(host);
    }
    /// For already-canonical hosts (HostBlocker normalizes once).
    public string? RegistrableDomainOfCanonicalHost(string host) {
        // A host of only digits and dots is taken as an IPv4 literal.
        if (host.All(static character => character is >= '0' and <= '9' or '.')) return null; // IP literals have no registrable domain
        string[] labels = host.Split('.');
        // With no rule matching, the last label alone is the public suffix.
        int registrableLabels = 1; // PSL default algorithm: implicit *
        // Suffixes are tried from the longest ("a.b.c") to the last label ("c"). Exact and
        // wildcard rules keep the largest match.
        for (int start = 0; start < labels.Length; start++) {
            string suffix = string.Join('.', labels.Skip(start));
            int suffixLabels = labels.Length - start;
            if (_exceptions.Contains(suffix)) { registrableLabels = suffixLabels - 1; break; }
            if (_exact.Contains(suffix)) registrableLabels = Math.Max(registrableLabels, suffixLabels);
            // A wildcard rule stored as "ck" makes the suffix one label longer and needs a label
            // before it. For "a.b.ck", "b.ck" becomes the public suffix and "a.b.ck" the
            // registrable domain.
            if (start > 0 && _wildcards.Contains(suffix)) registrableLabels = Math.Max(registrableLabels, suffixLabels + 1);
        }
        // A registrable domain is the public suffix plus one label: with rule "co.uk",
        // "a.b.example.co.uk" has 5 labels and registrableLabels 2, so it skips 2 and gives
        // "example.co.uk". A host that is itself a public suffix gives null.
        return labels.Length <= registrableLabels ? null : string.Join('.', labels.Skip(labels.Length - registrableLabels - 1));
    }
    /// <summary>
    /// IP literals, public suffixes and hosts Canonical rejects fall back to the lowercased host
    /// without its trailing dot.
    /// </summary>
    public string SiteKey(string host) => RegistrableDomain(host) ?? host.ToLowerInvariant().TrimEnd('.');
    // No rules: only the implicit * rule applies.
    public static SiteDomains Empty { get; } = new([]);
}
/// Exact-or-subdomain host blocking from a canonical hosts file (static snapshot; lookups labelwise).
public sealed class HostBlocker {
    private readonly HashSet<string> _hosts;
    private readonly SiteDomains _domains;
    public HostBlocker(IEnumerable<string> lines, SiteDomains domains) {
        _domains = domains;
        _hosts = new(StringComparer.Ordinal);
        // Text after '#' is dropped. Lines that Canonical rejects are skipped.
        foreach (string line in lines) { string? host = HostNames.Canonical(line.Split('#', 2, StringSplitOptions.None)[0]); if (host != null) _hosts.Add(host); }
    }
    public bool Blocks(string rawHost) {
        string? normalized = HostNames.Canonical(rawHost);
        if (normalized == null) return false;
        string? domain = _domains.RegistrableDomainOfCanonicalHost(normalized);
        return domain != null && Matches(normalized, domain); // IP-only → no registrable domain → not blocked
    }
    /// Embedded-resource policy: blocker must be enabled, page has real site identity, request identity differs and blocks.
    /// Null request/page identity → not blocked.
    public bool BlocksResource(string requestHost, string pageSite, bool blockingEnabled) {
        if (!blockingEnabled || pageSite == null) return false;
        string? normalized = HostNames.Canonical(requestHost);
        if (normalized == null) return false;
        string? requestSite = _domains.RegistrableDomainOfCanonicalHost(normalized);
        // Resources from the page's own site are never blocked; only third-party hosts listed in
        // the hosts file are.
        return requestSite != null && !requestSite.Equals(pageSite, StringComparison.Ordinal) && Matches(normalized, requestSite);
    }
    private bool Matches(string host, string domain) {
        string current = host;
        while (true) {
            if (_hosts.Contains(current)) return true;
            // The walk stops at the registrable domain. A hosts entry that is a public suffix such
            // as "com" therefore never blocks its subdomains.
            if (current == domain) return false;
            int dot = current.IndexOf('.');
            // A host with no further dot, or a trailing dot, has no parent label to try.
            if (dot < 0 || dot == current.Length - 1) return false;
            current = current[(dot + 1)..];
        }
    }
    // Empty: nothing loaded, never blocks.
    public static HostBlocker Empty { get; } = new([], SiteDomains.Empty);
}
