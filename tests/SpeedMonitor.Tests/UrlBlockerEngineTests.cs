/*
 * Tests that BlockDomainAsync refuses malformed input with an "Invalid domain" failure, and that
 * without elevation it asks for administrator rights and leaves both the current list and the
 * stored list without the domain.
 */
using SpeedMonitor.Models;
using Xunit;

namespace SpeedMonitor.Tests;

public class UrlBlockerEngineTests
{
    [Theory]
    [InlineData("")]
    [InlineData("localhost")]
    [InlineData("https://ab/path")]
    [InlineData("ads.example\r\n127.0.0.1 bank.example")]
    public async Task BlockDomain_RefusesAnInvalidDomain(string input)
    {
        var result = await new UrlBlockerEngine().BlockDomainAsync(input, "Custom");

        Assert.False(result.Success);
        // Invalid input is never reported as needing admin rights, so the caller shows the
        // validation message and doesn't prompt for elevation.
        Assert.False(result.NeedsAdmin);
        Assert.Contains("Invalid domain", result.Message);
    }

    [Fact]
    public async Task BlockDomain_AsksForAdministratorInsteadOfWriting()
    {
        // Elevated, the engine would rewrite this machine's real hosts file.
        if (UrlBlockerEngine.IsRunningAsAdmin()) return;
        const string domain = "blocked-by-test.example";
        var engine = new UrlBlockerEngine();

        // A full URL with scheme, www prefix and path is passed, while the checks below look for
        // the bare domain.
        var result = await engine.BlockDomainAsync("https://www." + domain + "/x", "Custom");

        Assert.False(result.Success);
        Assert.True(result.NeedsAdmin);
        Assert.DoesNotContain(engine.GetItems(), i => i.Domain == domain);
        // A fresh engine reloads the stored list and the hosts file: nothing was saved.
        Assert.DoesNotContain(new UrlBlockerEngine().GetItems(), i => i.Domain == domain);
    }
}
