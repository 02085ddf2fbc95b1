using System.Globalization;
using System.Text.Json;

namespace Hop.Core;

/// <summary>
/// One application window in minutes of the Beijing day; End is after Start.
/// </summary>
public sealed record JobWindow(int Start, int End);

/// <summary>
/// The recruiter-chat schedule kept in settings. Windows and weekdays are Beijing time; weekday 1
/// is Sunday.
/// </summary>
public sealed record JobSchedule
{
    public bool Enabled { get; init; }
    public IReadOnlyList<JobWindow> ApplicationWindows { get; init; } = [new(9 * 60, 21 * 60)];
    public IReadOnlyList<int> ApplicationWeekdays { get; init; } = [2, 3, 4, 5, 6];
    public int MessageIntervalSeconds { get; init; } = 300;
    public int BossDailyLimit { get; init; } = 20;

    // Case-insensitive, so both the UI's serialized windows and an assistant's camelCase copy read.
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A copy with one setting changed, from the settings_set key and string value the UI and MCP
    /// both send. Bad input throws ArgumentException and leaves this schedule as it was.
    /// </summary>
    public JobSchedule WithSetting(string key, string value) => key switch
    {
        "application_windows" => this with { ApplicationWindows = Windows(Read<JobWindow[]>(value)) },
        "application_weekdays" => this with { ApplicationWeekdays = Weekdays(Read<int[]>(value)) },
        "job.messageIntervalSeconds" => this with { MessageIntervalSeconds = Number(value, 120, 3600) },
        // The text-reply cap in JobSendLedger is 100 a day; BOSS résumés stay within it.
        "job.bossDailyLimit" => this with { BossDailyLimit = Number(value, 0, 100) },
        "job.automaticMessageHandling" => this with
        {
            Enabled = bool.TryParse(value, out var enabled) ? enabled : throw new ArgumentException("Expected true or false.")
        },
        _ => throw new ArgumentException("Unknown setting.")
    };

    /// <summary>
    /// Reads "09:00–12:00, 14:00–18:00" (en dash or hyphen, "24:00" allowed as an end) into
    /// windows.
    /// </summary>
    public static IReadOnlyList<JobWindow> ParseClockWindows(string text) =>
        Windows(text.Split([',', '，'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Split(['–', '-'], StringSplitOptions.TrimEntries) is [var start, var end]
                ? new JobWindow(Clock(start), Clock(end))
                : throw new ArgumentException("Expected HH:mm–HH:mm."))
            .ToArray());

    static int Clock(string text) =>
        TimeSpan.TryParseExact(text, @"hh\:mm", CultureInfo.InvariantCulture, out var time) ? (int)time.TotalMinutes
            : text == "24:00" ? 24 * 60 : throw new ArgumentException("Expected HH:mm.");

    static IReadOnlyList<JobWindow> Windows(JobWindow[] windows) =>
        windows.Length > 0 && windows.All(window => window is not null && window.Start >= 0 && window.Start < window.End && window.End <= 24 * 60)
            ? windows : throw new ArgumentException("Expected windows within one day, each ending after it starts.");

    static IReadOnlyList<int> Weekdays(int[] days) =>
        days.Length > 0 && days.All(day => day is >= 1 and <= 7) && days.Distinct().Count() == days.Length
            ? days : throw new ArgumentException("Expected distinct weekdays 1 (Sunday) to 7.");

    static int Number(string text, int min, int max) =>
        int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) && number >= min && number <= max
            ? number : throw new ArgumentException($"Expected a whole number from {min} to {max}.");

    static T Read<T>(string json)
    {
        try { return JsonSerializer.Deserialize<T>(json, Json) ?? throw new ArgumentException("Expected a JSON array."); }
        catch (JsonException error) { throw new ArgumentException("Expected a JSON array.", error); }
    }
}
