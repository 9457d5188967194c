/*
 * Checks that FileLogService drops entries below its minimum level and writes warnings and errors,
 * with their exceptions, to the current file. It also checks that a file already at the size limit
 * is archived before anything new is written. The test runs in a fresh temp folder, and the
 * finally block removes that folder whatever the asserts do.
 */
using SpeedMonitor.Services;
using Xunit;

namespace SpeedMonitor.Tests;

public class FileLogServiceTests
{
    [Fact]
    public void WritesEntriesAtOrAboveTheMinimumLevelAndRollsOverAFullFile()
    {
        var dir = Path.Combine(Path.GetTempPath(), "sm-log-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            // A current file already at the size limit is archived before the next entry.
            File.WriteAllText(Path.Combine(dir, "test.log"), new string('x', 5 * 1024 * 1024));

            var log = new FileLogService(dir, "test");
            log.Debug("hidden detail", "Tests");
            log.Warn("disk almost full", "Tests");
            log.Error("write failed", new IOException("boom"), "Tests");
            // Dispose comes before the reads so that every entry is in the file when it is read
            // back.
            log.Dispose();

            var current = File.ReadAllText(Path.Combine(dir, "test.log"));
            Assert.Contains("[WARN ] [Tests] disk almost full", current);
            Assert.Contains("System.IO.IOException: boom", current);
            Assert.DoesNotContain("hidden detail", current);
            var archive = Assert.Single(Directory.GetFiles(dir, "test_*.log"));
            // The archive still holds all 5 MiB of prefilled text, so rollover moves the full file
            // aside rather than trimming it.
            Assert.Equal(5 * 1024 * 1024, new FileInfo(archive).Length);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
