/*
 * Holds the backend's records in memory as plain data classes: installations, notifications and
 * their interactions, tickets, inquiries, sign-in codes and tokens, telemetry batches, the
 * published update and served files. All of them sit in one BackendState that guards every list
 * behind a single lock. Callers change the records only through its methods, and tests read back
 * list copies whose items are the same objects. Ids come from one counter shared by all prefixes,
 * so n-1, t-2 and m-3 follow each other across kinds. Sign-in takes two steps: IssueCode maps a
 * one-time code to the single local user, and ExchangeCode removes that code and maps a fresh
 * token to the same User object.
 */
using System.Security.Cryptography;

namespace SpeedMonitor.Stubs.Backend;

public sealed partial class BackendServer
{
    /// <summary>Everything the backend stand-in keeps, in memory.</summary>
    public BackendState State { get; } = new();
}

public sealed class Installation
{
    public string InstallationId { get; set; } = "";
    public string? DeviceFingerprint { get; set; }
    public string? DeviceName { get; set; }
    public string? Platform { get; set; }
    public string? Architecture { get; set; }
    public string? OsName { get; set; }
    public string? OsVersion { get; set; }
    public string? ClientVersion { get; set; }
    public string Credential { get; set; } = "";
    public DateTime RegisteredAt { get; set; }
    public int Heartbeats { get; set; }
    public DateTime? LastHeartbeatAt { get; set; }
}

public sealed class Notification
{
    public string Id { get; set; } = "";
    public string? Title { get; set; }
    public string? Message { get; set; }
    public string? ActionUrl { get; set; }
    public string? BannerUrl { get; set; }
    public DateTime? SentAt { get; set; }
    public DateTime CreatedAt { get; set; }
}

public sealed record Interaction(string NotificationId, string? EventType, string? InstallationId, DateTime At);

public sealed class TicketMessage
{
    public string Id { get; set; } = "";
    public string SenderType { get; set; } = "user";
    public string Message { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}

public sealed class Ticket
{
    public string Id { get; set; } = "";
    public string TicketNumber { get; set; } = "";
    /// <summary>The signed-in user's id, else the installation id.</summary>
    public string Owner { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Category { get; set; } = "";
    public string Priority { get; set; } = "";
    public string Status { get; set; } = "open";
    public List<TicketMessage> Messages { get; set; } = new();
}

public sealed class Inquiry
{
    public string InquiryNumber { get; set; } = "";
    public string? Name { get; set; }
    public string? Email { get; set; }
    public string? Company { get; set; }
    public string? Phone { get; set; }
    public string? Subject { get; set; }
    public string? Message { get; set; }
    public string? Priority { get; set; }
    public string? Source { get; set; }
    public string? ApplicationId { get; set; }
    public DateTime CreatedAt { get; set; }
}

public sealed class User
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string? Phone { get; set; }
    public string? PhoneCode { get; set; }
    public string? CountryIso { get; set; }
}

public sealed record Country(string Name, string Shortname, int Phonecode, int PhoneLength, string? FlagUrl);

public sealed class TelemetryRecord
{
    public double DownloadSpeedBps { get; set; }
    public double UploadSpeedBps { get; set; }
    public double LatencyMs { get; set; }
    public double PacketLossPercent { get; set; }
    public long BytesDownloaded { get; set; }
    public long BytesUploaded { get; set; }
    public string? AdapterName { get; set; }
    public string Timestamp { get; set; } = "";
}

public sealed class TelemetryBatch
{
    public string BatchId { get; set; } = "";
    public string InstallationId { get; set; } = "";
    public List<TelemetryRecord> Records { get; set; } = new();
    public DateTime ReceivedAt { get; set; }
}

public sealed class PublishedUpdate
{
    public string Version { get; set; } = "";
    public int BuildNumber { get; set; }
    public bool IsMandatory { get; set; }
    public string? ReleaseNotes { get; set; }
    /// <summary>Relative to the server root, e.g. "files/setup-1.2.0.exe".</summary>
    public string DownloadUrl { get; set; } = "";
    public string ChecksumSha256 { get; set; } = "";
    public long FileSizeBytes { get; set; }
}

public sealed record UpdateEvent(string? InstallationId, string? Version, string? Status, string? ErrorMessage, DateTime At);

/// <summary>
/// The backend stand-in's memory: what the program sent and what an operator put in. Every member
/// takes one lock; lists are handed out as copies.
/// </summary>
public sealed class BackendState
{
    private readonly object _lock = new();
    private readonly Dictionary<string, Installation> _installations = new();
    private readonly List<Notification> _notifications = new();
    private readonly List<Interaction> _interactions = new();
    private readonly List<Ticket> _tickets = new();
    private readonly List<Inquiry> _inquiries = new();
    private readonly Dictionary<string, string> _codes = new();
    private readonly Dictionary<string, User> _tokens = new();
    private readonly List<TelemetryBatch> _batches = new();
    private readonly List<UpdateEvent> _updateEvents = new();
    private readonly Dictionary<string, byte[]> _files = new();
    private int _nextId;

    /// <summary>The one local user every sign-in signs in as.</summary>
    public User LocalUser { get; } = new() { Id = "user-1", Name = "Local User", Email = "user@localhost" };

    public IReadOnlyList<Country> Countries { get; } = new List<Country>
    {
        new("India", "IN", 91, 10, null),
        new("United States", "US", 1, 10, null),
        new("United Kingdom", "GB", 44, 10, null),
        new("Germany", "DE", 49, 11, null),
    };

    public PublishedUpdate? Update { get; private set; }

    public List<Installation> Installations { get { lock (_lock) return _installations.Values.ToList(); } }
    public List<Notification> Notifications { get { lock (_lock) return _notifications.ToList(); } }
    public List<Interaction> Interactions { get { lock (_lock) return _interactions.ToList(); } }
    public List<Ticket> Tickets { get { lock (_lock) return _tickets.ToList(); } }
    public List<Inquiry> Inquiries { get { lock (_lock) return _inquiries.ToList(); } }
    public List<TelemetryBatch> TelemetryBatches { get { lock (_lock) return _batches.ToList(); } }
    public List<UpdateEvent> UpdateEvents { get { lock (_lock) return _updateEvents.ToList(); } }

    private string NextId(string prefix) => $"{prefix}-{++_nextId}";

    // ── Installations ──

    /// <summary>Registers (or re-registers) an installation and issues a new credential.</summary>
    public Installation Register(Installation installation)
    {
        lock (_lock)
        {
            installation.Credential = Guid.NewGuid().ToString("N");
            installation.RegisteredAt = DateTime.UtcNow;
            _installations[installation.InstallationId] = installation;
            return installation;
        }
    }

    /// <summary>False for an installation that never registered.</summary>
    public bool Heartbeat(string? installationId)
    {
        lock (_lock)
        {
            if (installationId == null || !_installations.TryGetValue(installationId, out var installation)) return false;
            installation.Heartbeats++;
            installation.LastHeartbeatAt = DateTime.UtcNow;
            return true;
        }
    }

    // ── Notifications ──

    public Notification PostNotification(string? title, string? message, string? actionUrl = null, string? bannerUrl = null)
    {
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            var notification = new Notification
            {
                Id = NextId("n"), Title = title, Message = message, ActionUrl = actionUrl, BannerUrl = bannerUrl,
                CreatedAt = now, SentAt = now
            };
            _notifications.Add(notification);
            return notification;
        }
    }

    public bool RecordInteraction(string notificationId, string? eventType, string? installationId)
    {
        lock (_lock)
        {
            if (!_notifications.Any(n => n.Id == notificationId)) return false;
            _interactions.Add(new Interaction(notificationId, eventType, installationId, DateTime.UtcNow));
            return true;
        }
    }

    // ── Support tickets ──

    public List<Ticket> TicketsOf(string owner)
    {
        lock (_lock) return _tickets.Where(t => t.Owner == owner).ToList();
    }

    public Ticket CreateTicket(string owner, string? subject, string? message, string? category, string? priority)
    {
        lock (_lock)
        {
            var ticket = new Ticket
            {
                Id = NextId("t"), TicketNumber = $"TKT-{1000 + _tickets.Count + 1}", Owner = owner,
                Subject = subject ?? "", Category = category ?? "General", Priority = priority ?? "medium"
            };
            ticket.Messages.Add(new TicketMessage { Id = NextId("m"), SenderType = "user", Message = message ?? "", CreatedAt = DateTime.UtcNow });
            _tickets.Add(ticket);
            return ticket;
        }
    }

    /// <summary>Adds a message to a ticket; owner null skips the owner check (operator replies).</summary>
    public TicketMessage? AddTicketMessage(string ticketId, string? owner, string senderType, string? message, string? newStatus = null)
    {
        lock (_lock)
        {
            var ticket = _tickets.FirstOrDefault(t => t.Id == ticketId && (owner == null || t.Owner == owner));
            if (ticket == null) return null;
            var entry = new TicketMessage { Id = NextId("m"), SenderType = senderType, Message = message ?? "", CreatedAt = DateTime.UtcNow };
            ticket.Messages.Add(entry);
            if (!string.IsNullOrEmpty(newStatus)) ticket.Status = newStatus;
            return entry;
        }
    }

    // ── Inquiries ──

    public Inquiry AddInquiry(Inquiry inquiry)
    {
        lock (_lock)
        {
            inquiry.InquiryNumber = $"INQ-{_inquiries.Count + 1:D5}";
            inquiry.CreatedAt = DateTime.UtcNow;
            _inquiries.Add(inquiry);
            return inquiry;
        }
    }

    // ── Sign-in ──

    public string IssueCode()
    {
        lock (_lock)
        {
            var code = Guid.NewGuid().ToString("N");
            _codes[code] = LocalUser.Id;
            return code;
        }
    }

    /// <summary>Trades a code, once, for a bearer token; null for an unknown or used code.</summary>
    public string? ExchangeCode(string? code)
    {
        lock (_lock)
        {
            if (code == null || !_codes.Remove(code)) return null;
            var token = Guid.NewGuid().ToString("N");
            _tokens[token] = LocalUser;
            return token;
        }
    }

    public User? UserForToken(string? token)
    {
        lock (_lock) return token != null && _tokens.TryGetValue(token, out var user) ? user : null;
    }

    public void SetPhone(User user, string? phone, string? phoneCode, string? countryIso)
    {
        lock (_lock)
        {
            user.Phone = phone;
            user.PhoneCode = phoneCode;
            user.CountryIso = countryIso;
        }
    }

    // ── Telemetry ──

    /// <summary>
    /// Stores a batch once (a batch id sent again is not stored twice) and returns the number of
    /// records in it and the cursor: the timestamp of the newest record held for the installation.
    /// </summary>
    public (int Processed, string? Cursor) AddTelemetry(TelemetryBatch batch)
    {
        lock (_lock)
        {
            if (!_batches.Any(b => b.BatchId == batch.BatchId))
            {
                batch.ReceivedAt = DateTime.UtcNow;
                _batches.Add(batch);
            }
            var cursor = _batches.Where(b => b.InstallationId == batch.InstallationId)
                .SelectMany(b => b.Records)
                .MaxBy(r => DateTime.TryParse(r.Timestamp, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var t) ? t : DateTime.MinValue)
                ?.Timestamp;
            return (batch.Records.Count, cursor);
        }
    }

    // ── Updates and files ──

    /// <summary>Stores the installer as a served file and offers it as the latest update.</summary>
    public PublishedUpdate PublishUpdate(string version, byte[] installer, string? releaseNotes = null, bool isMandatory = false)
    {
        string fileName = $"setup-{version}.exe";
        AddFile(fileName, installer);
        lock (_lock)
        {
            Update = new PublishedUpdate
            {
                Version = version, BuildNumber = (Update?.BuildNumber ?? 0) + 1, IsMandatory = isMandatory, ReleaseNotes = releaseNotes,
                DownloadUrl = "files/" + fileName,
                ChecksumSha256 = Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant(),
                FileSizeBytes = installer.Length
            };
            return Update;
        }
    }

    public void AddUpdateEvent(UpdateEvent updateEvent)
    {
        lock (_lock) _updateEvents.Add(updateEvent);
    }

    /// <summary>Stores a file served at /files/{name}.</summary>
    public void AddFile(string name, byte[] content)
    {
        lock (_lock) _files[name] = content;
    }

    public byte[]? GetFile(string name)
    {
        lock (_lock) return _files.TryGetValue(name, out var content) ? content : null;
    }
}
