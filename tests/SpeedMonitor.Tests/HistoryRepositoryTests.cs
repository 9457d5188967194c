/*
 * Round-trips records through SqliteHistoryRepository on a database file in a per-test temp
 * folder. The tests cover paging and ordering of speed tests, reading them through a second
 * instance, waiting on schema setup, time-range queries on app usage, and pruning by cutoff. xUnit
 * builds a new instance for each test, so every test gets its own folder, and Dispose removes it.
 */
using Microsoft.Data.Sqlite;
using SpeedMonitor.Services;
using SpeedMonitor.Services.Interfaces;
using Xunit;

namespace SpeedMonitor.Tests;

public class HistoryRepositoryTests : IDisposable
{
    /// <summary>
    /// Captured once, so every stored record and every expected value derive from the same instant
    /// and timestamps can be compared exactly.
    /// </summary>
    private static readonly DateTime Now = DateTime.UtcNow;
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "sm-db-" + Guid.NewGuid().ToString("N"));
    private string DbPath => Path.Combine(_dir, "history.db");

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, so the pools are cleared
        // first to let the folder delete succeed.
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Upload, ping, jitter, server and notes are fixed, so only the time taken and the download
    /// speed differ between rows.
    /// </summary>
    private static SpeedTestResultRecord Test(double hoursAgo, double download) => new()
    {
        TestedAt = Now.AddHours(-hoursAgo), DownloadMbps = download, UploadMbps = 20.5,
        PingMs = 12, JitterMs = 1.5, Server = "Frankfurt", Notes = "Wi-Fi (Upload N/A)"
    };

    /// <summary>
    /// Upload is always 7, so DownloadBytes is what identifies each row in the asserts.
    /// </summary>
    private static AppUsageSnapshot Snapshot(string app, double startDaysAgo, double endDaysAgo, long download) => new()
    {
        AppName = app, FriendlyName = app, PeriodStart = Now.AddDays(-startDaysAgo),
        PeriodEnd = Now.AddDays(-endDaysAgo), DownloadBytes = download, UploadBytes = 7
    };

    [Fact]
    public async Task SpeedTestHistoryComesBackNewestFirstInPagesAndClears()
    {
        var writer = new SqliteHistoryRepository(DbPath);
        await writer.InitializeAsync();
        // Rows go in out of time order, so a newest-first result has to come from TestedAt and not
        // from insertion order.
        await writer.SaveSpeedTestAsync(Test(1, 200));
        await writer.SaveSpeedTestAsync(Test(3, 100));
        await writer.SaveSpeedTestAsync(Test(2, 150));

        // A second instance over the same file stands for the next start of the program.
        var repo = new SqliteHistoryRepository(DbPath);
        await repo.InitializeAsync();
        Assert.Equal(3, await repo.GetSpeedTestHistoryCountAsync());
        // The first argument is the page size and the second the offset, so the page at offset 2
        // over three rows holds only the oldest row, 100.
        var first = await repo.GetSpeedTestHistoryAsync(2, 0);
        var rest = await repo.GetSpeedTestHistoryAsync(2, 2);
        Assert.Equal(new[] { 200.0, 150.0 }, first.Select(r => r.DownloadMbps));
        Assert.Equal(100.0, Assert.Single(rest).DownloadMbps);

        var top = first[0];
        // Exact equality and the Utc kind show that the time comes back at full tick precision and
        // marked as UTC.
        Assert.Equal(Now.AddHours(-1), top.TestedAt);
        Assert.Equal(DateTimeKind.Utc, top.TestedAt.Kind);
        Assert.Equal((20.5, 12.0, 1.5, "Frankfurt", "Wi-Fi (Upload N/A)"),
            (top.UploadMbps, top.PingMs, top.JitterMs, top.Server, top.Notes));

        await repo.ClearSpeedTestHistoryAsync();
        Assert.Equal(0, await repo.GetSpeedTestHistoryCountAsync());
        Assert.Empty(await repo.GetSpeedTestHistoryAsync(15, 0));
    }

    [Fact]
    public async Task CallsMadeWhileTheSchemaIsBeingCreatedWaitForIt()
    {
        var repo = new SqliteHistoryRepository(DbPath);
        // The save is started before initialization is awaited, and it must wait for the schema
        // rather than fail.
        var init = repo.InitializeAsync();
        await repo.SaveSpeedTestAsync(Test(0, 50));
        await init;
        Assert.Equal(1, await repo.GetSpeedTestHistoryCountAsync());
    }

    [Fact]
    public async Task AppUsageSnapshotsAreReadBackByAppAndOverlappingTimeRange()
    {
        var repo = new SqliteHistoryRepository(DbPath);
        await repo.InitializeAsync();
        var rows = new[]
        {
            ("chrome.exe", 40.0, 39.0, 1L),   // ended before the range
            ("chrome.exe", 31.0, 29.0, 2L),   // straddles the range start
            ("chrome.exe", 1.0, 0.5, 3L),
            ("firefox.exe", 1.0, 0.5, 4L),
        };
        // A lazy Select, as the controller passes at shutdown.
        await repo.SaveAppUsageSnapshotsAsync(rows.Select(r => Snapshot(r.Item1, r.Item2, r.Item3, r.Item4)));

        // App names match without regard to case, like the usage engine's keys.
        var found = await repo.GetAppUsageSnapshotsAsync("Chrome.EXE", Now.AddDays(-30), Now);

        // The range runs from 30 days ago to now. The 40-to-39 row ended before it and is left
        // out, the 31-to-29 row overlaps its start and is kept, and firefox never matches. Results
        // come oldest first.
        Assert.Equal(new[] { 2L, 3L }, found.Select(s => s.DownloadBytes));
        Assert.Equal(Now.AddDays(-1), found[1].PeriodStart);
        Assert.Equal(DateTimeKind.Utc, found[1].PeriodEnd.Kind);
        Assert.Equal(("chrome.exe", 7L), (found[1].AppName, found[1].UploadBytes));
    }

    [Fact]
    public async Task PruningDeletesRowsOlderThanTheCutoff()
    {
        var repo = new SqliteHistoryRepository(DbPath);
        await repo.InitializeAsync();
        await repo.SaveSpeedTestAsync(Test(100 * 24, 10));
        await repo.SaveSpeedTestAsync(Test(10 * 24, 20));
        await repo.SaveAppUsageSnapshotsAsync(new[]
        {
            Snapshot("app.exe", 101, 100, 1),
            Snapshot("app.exe", 95, 85, 2),   // ends after the cutoff, so it stays
            Snapshot("app.exe", 11, 10, 3),
        });

        // The cutoff is 90 days ago. The 100-day-old speed test and the snapshot ending 100 days
        // ago are deleted, while the 95-to-85 snapshot stays because it ends after the cutoff.
        await repo.PruneOldRecordsAsync(Now.AddDays(-90));

        Assert.Equal(20.0, Assert.Single(await repo.GetSpeedTestHistoryAsync(15, 0)).DownloadMbps);
        var left = await repo.GetAppUsageSnapshotsAsync("app.exe", Now.AddDays(-200), Now);
        Assert.Equal(new[] { 2L, 3L }, left.Select(s => s.DownloadBytes));
    }
}
