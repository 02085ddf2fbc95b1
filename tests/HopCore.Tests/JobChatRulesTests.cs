/*
 * Tests job-chat rules: recognizing conversation links, telling a résumé request from a message
 * that holds a phone number, the Beijing-time access window, persistent counters for observed
 * messages and reserved sends, and the inbox through which a worker claims and answers a reply
 * task.
 */
namespace Hop.Core.Tests;

public sealed class JobChatRulesTests : IDisposable
{
    /// <summary>
    /// Each test instance gets a fresh temporary folder that holds its JSON files and is deleted in
    /// Dispose.
    /// </summary>
    readonly string _folder = Directory.CreateTempSubdirectory("hop-jobs-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void ConversationLinksParse()
    {
        var boss = JobConversation.Parse("https://www.zhipin.com/web/geek/chat?id=abc&source=1");
        Assert.Equal("boss", boss?.Platform);
        // With or without www, a trailing slash, a reordered query and a fragment still give the
        // same identity.
        Assert.Equal(boss?.Identity, JobConversation.Parse("https://zhipin.com/web/geek/chat/?source=2&id=abc#top")?.Identity);
        Assert.Equal("linkedin", JobConversation.Parse("https://www.linkedin.com/messaging/thread/2-xyz/?trk=a")?.Platform);
        // The messaging path alone is not enough; an unknown host gives null.
        Assert.Null(JobConversation.Parse("https://example.com/messaging/thread/2-xyz/"));
    }

    [Fact]
    public void ResumeRequestAndPhoneNumberAreToldApart()
    {
        Assert.True(JobConversation.RequestsResume("您好，方便发一份简历吗？"));
        Assert.False(JobConversation.NeedsReview("您好，方便发一份简历吗？"));
        Assert.False(JobConversation.RequestsResume("我的电话是 138 0013 8000"));
        // A phone number needs review even though the message asks for nothing.
        Assert.True(JobConversation.NeedsReview("我的电话是 138 0013 8000"));
        // The verb "resume" asks for nothing; the noun does, accented or not.
        Assert.False(JobConversation.RequestsResume("Thanks! We will resume interviews after the holiday."));
        Assert.True(JobConversation.RequestsResume("Could you send your resume?"));
        Assert.True(JobConversation.RequestsResume("Résumé, please."));
    }

    [Fact]
    public void AccessOnlyInsideBeijingWindowOnAllowedDay()
    {
        var pacing = new JobPacing();
        var schedule = new JobSchedule { Enabled = true };
        // 2025-01-06 is a Monday; 02:00 UTC is 10:00 in Beijing.
        var monday = new DateTimeOffset(2025, 1, 6, 2, 0, 0, TimeSpan.Zero);
        Assert.True(pacing.CanAccess(schedule, monday));
        Assert.False(pacing.CanAccess(schedule, monday.AddHours(12)));
        Assert.False(pacing.CanAccess(schedule, monday.AddDays(-1)));
        // The default window is 01:00–13:00 UTC, which is 09:00–21:00 in Beijing (UTC+8); 22:00
        // Beijing time and the Sunday before both fall outside.
        Assert.Equal((monday.AddHours(-1), monday.AddHours(11)), pacing.Window(schedule, monday));
    }

    [Fact]
    public void ObservedKeyCountsOnce()
    {
        var activity = new JobActivity(Path.Combine(_folder, "job-messages.json"));
        var now = DateTimeOffset.UtcNow;
        Assert.True(activity.Observe("k", "Engineer", now));
        // The same key seen again is not counted a second time.
        Assert.False(activity.Observe("k", "Engineer", now));
        Assert.Equal("Engineer", Assert.Single(activity.Today(now)).Position);
    }

    [Fact]
    public void ReservationsAndBossLimitSurviveReload()
    {
        var path = Path.Combine(_folder, "job-sends.json");
        var now = DateTimeOffset.UtcNow;
        var ledger = new JobSendLedger(path);
        // Reserving an existing key fails; b, timed now against a limit of 1, takes the day's only
        // boss slot.
        Assert.True(ledger.Reserve("a", null, 100));
        Assert.False(ledger.Reserve("a", null, 100));
        Assert.True(ledger.Reserve("b", now, 1));
        // A second ledger on the same file sees both keys and the used slot, so c is refused.
        var reloaded = new JobSendLedger(path);
        Assert.True(reloaded.Contains("a"));
        Assert.False(reloaded.HasBossSlot(now, 1));
        Assert.False(reloaded.Reserve("c", now, 1));
    }

    [Fact]
    public async Task WorkerClaimsAndSubmitsReply()
    {
        var inbox = new JobReplyInbox();
        var reply = await inbox.Request("worker", "Engineer", "Five years of C#", "Are you interested?", async deadline =>
        {
            var now = DateTimeOffset.UtcNow;
            // Only the worker named in Request can claim the task.
            Assert.Null(inbox.Claim("other", now, null));
            var task = inbox.Claim("worker", now, "rec")!;
            Assert.Equal("Are you interested?", task.Message);
            // A reply that contains a link is refused; the plain one is accepted.
            Assert.False(inbox.Submit("worker", task.Id, "See https://example.com", now));
            Assert.True(inbox.Submit("worker", task.Id, "Yes, I am interested.", now));
            // Request returns the submitted reply even though this callback ends only through its
            // deadline token.
            await Task.Delay(Timeout.Infinite, deadline);
        }, CancellationToken.None, null, "rec");
        Assert.Equal("Yes, I am interested.", reply);
    }
}
