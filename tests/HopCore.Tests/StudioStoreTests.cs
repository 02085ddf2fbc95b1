/*
 * Checks StudioStore against a studios.json file in a temporary folder that each test instance
 * creates and Dispose deletes. Persistence is shown by building a second store on the same path
 * and reading back saved jobs, metrics, site checks and deletions. Other tests cover refused
 * saves, due reminders, today's application count, and a saved listing feeding
 * StudioReports.Inventory.
 */
namespace Hop.Core.Tests;

public sealed class StudioStoreTests : IDisposable
{
    /// <summary>
    /// A fresh folder per instance keeps one test's saved entries out of the others.
    /// </summary>
    readonly string _folder = Directory.CreateTempSubdirectory("hop-studios-").FullName;
    string StudiosFile => Path.Combine(_folder, "studios.json");

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void SavedJobIsListedAndDeleted()
    {
        var store = new StudioStore(StudiosFile);
        var saved = store.Save("job", null, "Engineer", "interview", "https://example.com/job", "notes", null);
        Assert.Equal(saved, Assert.Single(store.List("job")));
        Assert.True(store.Delete("job", saved.Id));
        // A new store on the same file shows that the delete was written to disk, not just removed
        // in memory.
        Assert.Empty(new StudioStore(StudiosFile).List("job"));
    }

    [Fact]
    public void InvalidSaveIsRefused()
    {
        var store = new StudioStore(StudiosFile);
        // Each call breaks one rule: a blank title, "published" as a job state (it is accepted for
        // creator entries below), an ftp URL, or due text that cannot be parsed.
        Assert.Throws<ArgumentException>(() => store.Save("job", null, " ", "applied", "", ""));
        Assert.Throws<ArgumentException>(() => store.Save("job", null, "Engineer", "published", "", ""));
        Assert.Throws<ArgumentException>(() => store.Save("job", null, "Engineer", "applied", "ftp://example.com", ""));
        Assert.Throws<ArgumentException>(() => store.Save("job", null, "Engineer", "applied", "", "", "tomorrow", null, true));
        // Refused saves leave nothing stored.
        Assert.Empty(store.List("job"));
    }

    [Fact]
    public void PastCreatorPlanIsDueUntilNotified()
    {
        var store = new StudioStore(StudiosFile);
        // The due time is local time one hour ago in "yyyy-MM-dd HH:mm", so it is in the past
        // whatever the machine's time zone.
        var due = DateTime.Now.AddHours(-1).ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        store.Save("creator", null, "Video", "scheduled", "", "", due, null, true);
        var reminder = Assert.Single(store.DueReminders(DateTimeOffset.UtcNow));
        // Once a reminder is marked notified, it no longer appears among the due reminders.
        store.MarkNotified(reminder, DateTimeOffset.UtcNow);
        Assert.Empty(store.DueReminders(DateTimeOffset.UtcNow));
    }

    [Fact]
    public void JobAppliedTodayIsCounted()
    {
        var store = new StudioStore(StudiosFile);
        store.Save("job", null, "Engineer", "applied", "", "", null);
        // A job saved in the "applied" state counts toward today's applications.
        Assert.Equal(1, store.ApplicationsToday(DateTimeOffset.UtcNow));
    }

    [Fact]
    public void MetricsAndSiteCheckSurviveReload()
    {
        var store = new StudioStore(StudiosFile);
        var plan = store.Save("creator", null, "Video", "published", "", "");
        var project = store.Save("developer", null, "Site", "released", "https://example.com/", "");
        var metrics = new CreatorMetrics(10, 2, 1, DateTimeOffset.UtcNow);
        var check = new SiteObservation(200, 35, DateTimeOffset.UtcNow);
        store.RecordMetrics(plan.Id, metrics);
        store.RecordSiteCheck(project.Id, project.Url, check);
        var reloaded = new StudioStore(StudiosFile);
        Assert.Equal(metrics, reloaded.List("creator")[0].Metrics);
        Assert.Equal(check, reloaded.List("developer")[0].SiteCheck);
    }

    [Fact]
    public void ProductListingFeedsInventory()
    {
        var store = new StudioStore(StudiosFile);
        store.Save("commerce", null, "Mug", "listed", "", "", listing: new CommerceListing("MUG-1", "USD", 12.50m, 4m, 10));
        var total = Assert.Single(StudioReports.Inventory(store.List("commerce")));
        // 12.50*10 gives 125 in value, 4*10 gives 40 in cost, and the gross profit is 125-40=85.
        Assert.Equal(85m, total.GrossProfit);
    }
}
