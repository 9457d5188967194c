/*
 * Runs the program's backend services against a BackendServer started on a free loopback port for
 * each test: installation, notifications, support, inquiries, sign-in, telemetry sync, updates and
 * banner caching. Each test then checks what the services return and what the server's State
 * recorded. Every test gets a new server and a new UltimateAdminClient. The API base variable is
 * set to that server's address in the constructor and cleared in Dispose. A separate class checks
 * version comparison on its own.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Web;
using SpeedMonitor.Constants;
using SpeedMonitor.Helpers;
using SpeedMonitor.Services.Interfaces;
using SpeedMonitor.Services.UltimateAdmin;
using SpeedMonitor.Services.UltimateAdmin.Models;
using SpeedMonitor.Stubs.Backend;
using Xunit;

namespace SpeedMonitor.Tests;

/// <summary>
/// The backend services against the stand-in on a free loopback port. ApiRoutes reads the
/// process-wide SPEEDMONITOR_API_BASE, so every test that needs it stays in this one class, whose
/// tests xunit runs one at a time.
/// </summary>
public class BackendServicesTests : IDisposable
{
    private readonly BackendServer _server;
    private readonly UltimateAdminClient _client;

    public BackendServicesTests()
    {
        // Binding port 0 makes the OS pick a free loopback port, which is read back; the probe is
        // stopped so BackendServer can bind that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = new BackendServer(port);
        _server.Start();
        // Points ApiRoutes at this server before any service is created or called.
        Environment.SetEnvironmentVariable(ApiRoutes.ApiBaseEnvironmentVariable, _server.BaseUrl);
        _client = new UltimateAdminClient();
    }

    public void Dispose()
    {
        _client.Dispose();
        _server.Dispose();
        // Cleared so this server's address does not outlive the test.
        Environment.SetEnvironmentVariable(ApiRoutes.ApiBaseEnvironmentVariable, null);
    }

    [Fact]
    public async Task RegistersTheInstallationAndSendsAHeartbeat()
    {
        var service = new InstallationService(_client);

        Assert.True(await service.RegisterAsync());
        Assert.True(await service.SendHeartbeatAsync());

        // A single registration must leave exactly one installation, and the single heartbeat must
        // be counted once.
        var installation = Assert.Single(_server.State.Installations);
        Assert.Equal((_client.InstallationId, _client.DeviceFingerprint), (installation.InstallationId, installation.DeviceFingerprint));
        Assert.Equal((DeviceIdentity.GetClientVersion(), "Windows"), (installation.ClientVersion, installation.Platform));
        Assert.Equal(1, installation.Heartbeats);
    }

    [Fact]
    public async Task APostedNotificationIsRaisedOnceAndItsInteractionsRecorded()
    {
        // Posted before the service's first check, so the first check finds it.
        var posted = _server.State.PostNotification("Maintenance", "Tonight at ten", "app://support");
        var service = new NotificationService(_client);
        var received = new List<NotificationDto>();
        service.NotificationReceived += received.Add;

        // Two checks while the same notification stays on the server; received must still hold it
        // only once.
        await service.CheckNotificationsAsync();
        await service.CheckNotificationsAsync();
        await service.InteractAsync(posted.Id, "clicked");

        var notification = Assert.Single(received);
        Assert.Equal((posted.Id, "Maintenance", "app://support"), (notification.Id, notification.Title, notification.ActionUrl));
        // "delivered" is sent without being awaited.
        await WaitUntil(() => _server.State.Interactions.Count == 2);
        var interactions = _server.State.Interactions;
        // Order sorts the event types, so the check holds whichever of clicked and delivered
        // arrived first.
        Assert.Equal(new[] { "clicked", "delivered" }, interactions.Select(i => i.EventType).Order());
        Assert.All(interactions, i => Assert.Equal(_client.InstallationId, i.InstallationId));
    }

    [Theory]
    [InlineData("app://update", true)]
    [InlineData(" APP://Settings ", true)]
    [InlineData("app://uninstall", false)]
    [InlineData("file:///etc/hosts", false)]
    public void InAppActionLinksAreHandedOnAndOthersRefused(string link, bool handedOn)
    {
        var service = new NotificationService(_client);
        string? requested = null;
        service.AppActionRequested += url => requested = url;

        Assert.Equal(handedOn, service.ExecuteAction(link));
        Assert.Equal(handedOn ? link.Trim() : null, requested);
    }

    [Fact]
    public async Task ATicketIsCreatedListedWithItsMessagesAndRepliedTo()
    {
        var service = new SupportService(_client);

        var created = await service.CreateTicketAsync("Slow speeds", "Download drops at night", "Technical", "high");
        Assert.NotNull(created);
        var sent = await service.SendMessageAsync(created.Id, "Still happening");
        // Written straight into state from the support side, so the listing must show the message
        // as not from the user and the ticket as resolved.
        _server.State.AddTicketMessage(created.Id, null, "support", "Please restart the router", "resolved");

        Assert.Equal("Still happening", sent?.Message);
        var ticket = Assert.Single(await service.GetTicketsAsync());
        Assert.Equal((created.Id, created.TicketNumber, "Technical", "resolved"), (ticket.Id, ticket.TicketNumber, ticket.Category, ticket.Status));
        Assert.Equal(new[] { "Download drops at night", "Still happening", "Please restart the router" }, ticket.Messages.Select(m => m.Message));
        // The first message and the follow-up came from the user; the reply sent as "support" did
        // not.
        Assert.Equal(new[] { true, true, false }, ticket.Messages.Select(m => m.IsUser));
    }

    [Fact]
    public async Task AnInquiryReturnsItsNumber()
    {
        var result = await new InquiryService(_client).SubmitInquiryAsync(new CreateInquiryRequest
        {
            Name = "Ana", Email = "ana@example.com", Company = "Co", Subject = "[Sales] Seats", Message = "We need fifty seats", Priority = "high"
        });

        var stored = Assert.Single(_server.State.Inquiries);
        Assert.False(string.IsNullOrEmpty(result?.InquiryNumber));
        Assert.Equal(stored.InquiryNumber, result.InquiryNumber);
        // Source and ApplicationId are absent from the request, so the service must have filled
        // them in.
        Assert.Equal(("[Sales] Seats", "application", "speed-monitor"), (stored.Subject, stored.Source, stored.ApplicationId));
    }

    [Fact]
    public async Task TheCodeExchangeSignsInAndTheSessionCheckRestoresTheUser()
    {
        using var browser = new HttpClient();
        // Fetching the sign-in url takes the place of a browser; the sign-in only finishes once
        // the server's answer brings a code back to the service.
        var auth = new AuthService(_client, openBrowser: url => _ = browser.GetAsync(url));
        var states = new List<bool>();
        auth.AuthStateChanged += states.Add;

        Assert.True(await auth.LoginWithOAuthAsync("google"));
        Assert.True(auth.IsAuthenticated);
        // The fresh server's LocalUser has no phone yet.
        Assert.True(auth.NeedsPhone);
        Assert.Equal(_server.State.LocalUser.Email, auth.CurrentUser?.Email);
        Assert.Equal(new[] { true }, states);

        // A second AuthService on the same client restores the user from the token that the first
        // sign-in left on the client.
        var restored = new AuthService(_client);
        await restored.CheckCurrentSessionAsync();
        Assert.True(restored.IsAuthenticated);
        Assert.Equal(_server.State.LocalUser.Name, restored.CurrentUser?.Name);
    }

    [Fact]
    public async Task ASessionCheckWithARejectedTokenClearsIt()
    {
        // A token the server never issued, so UserForToken gives null for it.
        _client.SetAccessToken("expired");
        var auth = new AuthService(_client);

        await auth.CheckCurrentSessionAsync();

        Assert.False(auth.IsAuthenticated);
        Assert.Null(auth.CurrentUser);
        Assert.Null(_client.GetAccessToken());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task SignInReturnsFalseWhenCancelledOrTheCodeIsRejected(bool cancel)
    {
        using var browser = new HttpClient();
        using var cts = new CancellationTokenSource();
        var auth = new AuthService(_client, openBrowser: url =>
        {
            if (cancel)
            {
                // The redirect is never opened, so only the token, cancelled after 100 ms, can end
                // the wait.
                cts.CancelAfter(100);
                return;
            }
            string? redirectUri = HttpUtility.ParseQueryString(new Uri(url).Query)["redirectUri"];
            // Sends a code that IssueCode never made, which ExchangeCode refuses.
            _ = browser.GetAsync(redirectUri + "?code=forged");
        });

        Assert.False(await auth.LoginWithOAuthAsync("microsoft", cts.Token));
        Assert.False(auth.IsAuthenticated);
    }

    [Fact]
    public async Task CountriesAreListedAndThePhoneNumberIsStored()
    {
        using var browser = new HttpClient();
        var auth = new AuthService(_client, openBrowser: url => _ = browser.GetAsync(url));

        var india = Assert.Single(await auth.GetActiveCountriesAsync(), c => c.Shortname == "IN");
        Assert.True(await auth.LoginWithOAuthAsync("google"));
        Assert.True(await auth.UpdatePhoneAsync("9876543210", india.Phonecode.ToString(), india.Shortname));

        // Matches the India row of the server's country table: code 91 and 10 digits.
        Assert.Equal((91, 10), (india.Phonecode, india.PhoneLength));
        Assert.False(auth.NeedsPhone);
        var user = _server.State.LocalUser;
        Assert.Equal(("9876543210", "91", "IN"), (user.Phone, user.PhoneCode, user.CountryIso));
    }

    [Fact]
    public async Task CountriesAreAnEmptyListWhenTheBackendIsDown()
    {
        // With the server stopped, the request fails and must give an empty list rather than
        // throw.
        _server.Dispose();

        Assert.Empty(await new AuthService(_client).GetActiveCountriesAsync());
    }

    [Fact]
    public async Task ATelemetrySyncSendsOnlyResultsRecordedSinceTheLastSync()
    {
        var history = new InMemoryHistory();
        var start = DateTime.UtcNow.AddDays(-1);
        // More than one page of history.
        for (int i = 0; i < 150; i++) history.Add(start.AddMinutes(i), 50);
        var sync = new DataSyncService(_client, history);

        await sync.SyncAsync();
        // Twelve hours in, this is later than the last earlier result at 149 minutes, so it falls
        // after the cursor.
        history.Add(start.AddHours(12), 300);
        await sync.SyncAsync();
        // A third sync with nothing new must send no batch, which leaves exactly two.
        await sync.SyncAsync();

        var batches = _server.State.TelemetryBatches;
        Assert.Equal(new[] { 150, 1 }, batches.Select(b => b.Records.Count));
        Assert.Equal(150, batches[0].Records.Select(r => r.Timestamp).Distinct().Count());
        // 300 Mbps × 125,000 bytes per second per Mbps = 37,500,000 bytes per second.
        Assert.Equal(300 * 125_000, batches[1].Records[0].DownloadSpeedBps);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task AnUpdateIsFoundDownloadedAndAWrongChecksumRefused(bool wrongChecksum)
    {
        // 300,000 random bytes; the check must report version 99.0.0 as available.
        _server.State.PublishUpdate("99.0.0", RandomNumberGenerator.GetBytes(300_000));
        var service = new UpdateService(_client);
        var progress = new List<int>();

        var info = await service.CheckForUpdateAsync();
        Assert.NotNull(info);
        Assert.True(info.UpdateAvailable);
        // 64 zeros is well-formed hex, but it disagrees with the hash of the downloaded file.
        if (wrongChecksum) info.ChecksumSha256 = new string('0', 64);
        // Off Windows the elevated installer start fails after the check, so only the events tell.
        await service.DownloadAndInstallUpdateAsync(info, progress.Add);

        var events = _server.State.UpdateEvents;
        Assert.Equal(("downloading", "99.0.0"), (events[0].Status, events[0].Version));
        // Progress reaches 100 in both cases, because the checksum is compared after the download.
        Assert.Equal(100, progress.Last());
        if (wrongChecksum)
            Assert.Equal(("failed", "Checksum mismatch"), (events[1].Status, events[1].ErrorMessage));
        else
            Assert.Equal("downloaded", events[1].Status);
    }

    [Fact]
    public async Task ABannerIsDownloadedOnceAndThenServedFromTheCache()
    {
        byte[] image = RandomNumberGenerator.GetBytes(2048);
        _server.State.AddFile("banner.png", image);
        string url = $"{_server.BaseUrl}/files/banner.png";

        string? path = await BannerCacheHelper.GetLocalBannerPathAsync(url);
        // After this the server is down, so the second call can only succeed from the cache, and
        // an uncached name gives null.
        _server.Dispose();

        Assert.NotNull(path);
        Assert.Equal(image, File.ReadAllBytes(path));
        Assert.Equal(path, await BannerCacheHelper.GetLocalBannerPathAsync(url));
        Assert.Null(await BannerCacheHelper.GetLocalBannerPathAsync($"{_server.BaseUrl}/files/other.png"));
        File.Delete(path);
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        // Polls up to 100 times at 50 ms, about five seconds, and returns without failing; the
        // asserts after it report a timeout.
        for (int i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
    }

    /// <summary>Speed-test history in memory; only the read the sync uses is implemented.</summary>
    private sealed class InMemoryHistory : IHistoryRepository
    {
        private readonly List<SpeedTestResultRecord> _results = new();

        public void Add(DateTime testedAt, double downloadMbps) =>
            _results.Add(new SpeedTestResultRecord { TestedAt = testedAt, DownloadMbps = downloadMbps });

        public Task<List<SpeedTestResultRecord>> GetSpeedTestHistoryAsync(int limit, int offset) =>
            Task.FromResult(_results.OrderByDescending(r => r.TestedAt).Skip(offset).Take(limit).ToList());

        /// <summary>
        /// The other members throw, so a sync that used them would fail the test.
        /// </summary>
        public Task InitializeAsync() => throw new NotSupportedException();
        public Task PruneOldRecordsAsync(DateTime cutoffUtc) => throw new NotSupportedException();
        public Task SaveSpeedTestAsync(SpeedTestResultRecord record) => throw new NotSupportedException();
        public Task<int> GetSpeedTestHistoryCountAsync() => throw new NotSupportedException();
        public Task ClearSpeedTestHistoryAsync() => throw new NotSupportedException();
        public Task SaveAppUsageSnapshotsAsync(IEnumerable<AppUsageSnapshot> snapshots) => throw new NotSupportedException();
        public Task<List<AppUsageSnapshot>> GetAppUsageSnapshotsAsync(string appName, DateTime fromUtc, DateTime toUtc) => throw new NotSupportedException();
    }
}

/// <summary>
/// Versions compare by their numeric parts: 1.0.10 beats 1.0.9, a leading v is ignored, a trailing
/// .0 counts as equal, and null or non-numeric offers are never newer.
/// </summary>
public class ApiRoutesTests
{
    [Theory]
    [InlineData("1.0.5", "1.0.4", true)]
    [InlineData("1.0.10", "1.0.9", true)]
    [InlineData("v2.0", "1.9.9", true)]
    [InlineData("1.0.4", "1.0.4", false)]
    [InlineData("1.0.4.0", "1.0.4", false)]
    [InlineData("1.0.3", "1.0.4", false)]
    [InlineData(null, "1.0.4", false)]
    [InlineData("latest", "1.0.4", false)]
    public void AnOfferedVersionIsNewerOnlyWhenItIsHigher(string? offered, string current, bool newer)
    {
        Assert.Equal(newer, ApiRoutes.IsNewerVersion(offered, current));
    }
}
