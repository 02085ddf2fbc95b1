/*
 * Holds one studio item's text fields and timestamps, with optional listing, metrics and
 * site-check data.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Hop.Core;

/// <summary>
/// The trailing optional members default to null, so callers may omit them.
/// </summary>
public sealed record StudioRecord(string Id, string Studio, string Title, string State, string Url, string Notes,
    DateTimeOffset? Due, DateTimeOffset Updated, DateTimeOffset? Notified = null, CommerceListing? Listing = null,
    CreatorMetrics? Metrics = null, SiteObservation? SiteCheck = null, DateTimeOffset? AppliedAt = null);
