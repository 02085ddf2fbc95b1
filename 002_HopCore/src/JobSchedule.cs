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
}
