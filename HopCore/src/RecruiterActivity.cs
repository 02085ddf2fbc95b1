/*
 * Record holding a key, position and observed time.
 */
namespace Hop.Core;

public sealed record RecruiterActivity(string Key, string Position, DateTimeOffset Observed);
