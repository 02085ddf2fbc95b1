namespace Hop.Core;

/// <summary>
/// When the job tab may reach the recruiter sites. Windows and weekdays are read on the Beijing
/// clock (a fixed UTC+8, China keeps no daylight saving).
/// </summary>
public sealed class JobPacing
{
    internal static readonly TimeSpan Beijing = TimeSpan.FromHours(8);

    // Runs on every request of the job tab, so it only reads the clock and the schedule.
    public bool CanAccess(JobSchedule schedule, DateTimeOffset now)
    {
        var local = now.ToOffset(Beijing);
        var minute = local.Hour * 60 + local.Minute;
        return schedule.Enabled && schedule.ApplicationWeekdays.Contains((int)local.DayOfWeek + 1)
            && schedule.ApplicationWindows.Any(window => window.Start <= minute && minute < window.End);
    }

    /// <summary>
    /// The window holding now, else the next one within a week; null when the schedule is off or
    /// names no window on an allowed day.
    /// </summary>
    public (DateTimeOffset start, DateTimeOffset end)? Window(JobSchedule schedule, DateTimeOffset now)
    {
        if (!schedule.Enabled) return null;
        var today = new DateTimeOffset(now.ToOffset(Beijing).Date, Beijing);
        for (var day = 0; day <= 7; day++)
        {
            var date = today.AddDays(day);
            if (!schedule.ApplicationWeekdays.Contains((int)date.DayOfWeek + 1)) continue;
            foreach (var window in schedule.ApplicationWindows.OrderBy(window => window.Start))
                if (date.AddMinutes(window.End) > now)
                    return (date.AddMinutes(window.Start).ToUniversalTime(), date.AddMinutes(window.End).ToUniversalTime());
        }
        return null;
    }

    // The multiplier spreads the checks, so they do not come at a fixed beat.
    public TimeSpan PollDelay(JobSchedule schedule, double multiplier) =>
        TimeSpan.FromSeconds(schedule.MessageIntervalSeconds * multiplier);
}
