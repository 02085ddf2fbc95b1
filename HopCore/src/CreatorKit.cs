/*
 * Parses creator view, like and comment counts from text into a timestamped record, defines a
 * per-currency sales total record, and probes a web address for its HTTP status and response time.
 * Check validates the address, sends a HEAD request and falls back to GET when the server rejects
 * HEAD, all within a 12-second limit tied to the caller's token. Network failures and that
 * internal timeout become a null status, while cancellation by the caller is rethrown.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;

namespace Hop.Core;

public sealed record CreatorMetrics(
    long Views,
    long Likes,
    long Comments,
    DateTimeOffset ObservedAt)
{
    public static CreatorMetrics Parse(
        string views,
        string likes,
        string comments,
        DateTimeOffset now)
    {
        // NumberStyles.None rejects signs, group separators and decimals after the trim, so " 42 "
        // gives 42 but "1,200" or "-1" throws; the cap is one trillion inclusive.
        long Count(string input) => long.TryParse(
            input.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value) &&
            value <= 1_000_000_000_000
            ? value
            : throw new ArgumentException("Enter a count from 0 to 1,000,000,000,000.");
        return new(Count(views), Count(likes), Count(comments), now);
    }
}

public sealed record CommerceTotal(
    string Currency,
    long Units,
    decimal Revenue,
    decimal GrossProfit);

public sealed record SiteObservation(
    int? HttpStatus,
    long Milliseconds,
    DateTimeOffset CheckedAt)
{
    public static async Task<SiteObservation> Check(
        HttpClient http,
        string address,
        CancellationToken token)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var url) ||
            url.Scheme is not ("http" or "https") || url.UserInfo.Length > 0)
            throw new ArgumentException("Enter the project's HTTP(S) address.");
        // Linking the caller's token means either the caller's cancellation or the 12-second limit
        // stops whichever request is in flight.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(12));
        async Task<int> Send(HttpMethod method)
        {
            using var request = new HttpRequestMessage(method, url);
            // ResponseHeadersRead completes once headers arrive, so the status is read without
            // downloading a body.
            using var response = await http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            return (int)response.StatusCode;
        }
        var started = Stopwatch.GetTimestamp();
        int? status;
        try
        {
            status = await Send(HttpMethod.Head);
            // 405 and 501 mean the server refuses HEAD, so the probe is retried with GET; the
            // measured time then covers both requests.
            if (status is 405 or 501) status = await Send(HttpMethod.Get);
        }
        catch (HttpRequestException) { status = null; }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        { status = null; }
        // A caller cancellation that surfaced as an HttpRequestException was swallowed above, so
        // it is rethrown here rather than reported as an unreachable site.
        token.ThrowIfCancellationRequested();
        return new(status,
            (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds,
            DateTimeOffset.UtcNow);
    }
}
