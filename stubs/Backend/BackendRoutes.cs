/*
 * Routes each request by HTTP method and its unescaped path segments. File downloads and /admin
 * calls are matched first on the bare path; everything else matches only after an api/v1 prefix. A
 * false return leaves the request unhandled for the caller. A body that is not valid JSON reads as
 * an empty object, so every field taken with Str comes back null. The sign-in start page issues a
 * code at once, with no provider step, and the exchange answers 401 for an unknown code. Update
 * checks compare versions with System.Version, so if either version fails to parse, no update is
 * reported as available.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SpeedMonitor.Stubs.Backend;

/// <summary>
/// Backend stand-in: the API under /api/v1 that the program's backend client calls (installations,
/// notifications, support tickets, inquiries, countries, sign-in, telemetry, updates), the files it
/// serves under /files, and operator calls under /admin that put data in. Answers use the
/// {"data": ...} envelope the client unwraps; the inquiry answer is not wrapped.
/// </summary>
public sealed partial class BackendServer
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly JsonNodeOptions NodeOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Backend API routes under /api/v1; returns false for a request it does not serve.</summary>
    private async Task<bool> HandleBackendAsync(HttpListenerContext ctx)
    {
        var request = ctx.Request;
        string[] path = request.Url!.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();

        switch (request.HttpMethod, path)
        {
            // ── Files (banners, installers) ──
            case ("GET", ["files", var name]):
                var file = State.GetFile(name);
                if (file == null) return Status(ctx, 404);
                ctx.Response.ContentType = ContentTypeOf(name);
                ctx.Response.ContentLength64 = file.Length;
                await ctx.Response.OutputStream.WriteAsync(file);
                return true;

            // ── Operator calls ──
            case ("POST", ["admin", "notifications"]):
                var posted = await ReadObjectAsync(request);
                return await WriteAsync(ctx, Data(State.PostNotification(Str(posted, "title"), Str(posted, "message"),
                    Str(posted, "actionUrl"), Str(posted, "bannerUrl"))), 201);
            case ("POST", ["admin", "files", var name]):
                State.AddFile(name, await ReadBytesAsync(request));
                return await WriteAsync(ctx, Data(new { url = $"{BaseUrl}/files/{Uri.EscapeDataString(name)}" }), 201);
            case ("POST", ["admin", "updates"]):
                string? version = request.QueryString["version"];
                if (string.IsNullOrEmpty(version)) return Status(ctx, 400);
                return await WriteAsync(ctx, Data(State.PublishUpdate(version, await ReadBytesAsync(request),
                    request.QueryString["notes"], request.QueryString["mandatory"] == "true")), 201);
            case ("POST", ["admin", "tickets", var ticketId, "reply"]):
                var reply = await ReadObjectAsync(request);
                var answer = State.AddTicketMessage(ticketId, null, "support", Str(reply, "message"), Str(reply, "status"));
                return answer == null ? Status(ctx, 404) : await WriteAsync(ctx, Data(answer), 201);
            case ("GET", ["admin", "state"]):
                return await WriteAsync(ctx, Data(new
                {
                    installations = State.Installations, notifications = State.Notifications, interactions = State.Interactions,
                    tickets = State.Tickets, inquiries = State.Inquiries, user = State.LocalUser,
                    telemetryBatches = State.TelemetryBatches, update = State.Update, updateEvents = State.UpdateEvents
                }));
        }

        if (path.Length < 3 || path[0] != "api" || path[1] != "v1") return false;
        string[] route = path[2..];

        switch (request.HttpMethod, route)
        {
            // ── Installations ──
            case ("POST", ["installations", "register"]):
                var installation = await ReadAsync<Installation>(request);
                if (string.IsNullOrEmpty(installation?.InstallationId)) return Status(ctx, 400);
                State.Register(installation);
                return await WriteAsync(ctx, Data(new
                {
                    success = true, installToken = Guid.NewGuid().ToString("N"), installationCredential = installation.Credential
                }));
            case ("POST", ["installations", "heartbeat"]):
                return State.Heartbeat(Str(await ReadObjectAsync(request), "installationId"))
                    ? await WriteAsync(ctx, Data(new { success = true }))
                    : Status(ctx, 404);

            // ── Notifications ──
            case ("GET", ["notifications"]):
                return await WriteAsync(ctx, Data(State.Notifications));
            case ("POST", ["notifications", var notificationId, "interact"]):
                var interaction = await ReadObjectAsync(request);
                return State.RecordInteraction(notificationId, Str(interaction, "eventType"), Str(interaction, "installationId"))
                    ? await WriteAsync(ctx, Data(new { success = true }))
                    : Status(ctx, 404);

            // ── Support tickets ──
            case ("GET", ["support", "tickets"]):
                return await WriteAsync(ctx, Data(State.TicketsOf(OwnerOf(request))));
            case ("POST", ["support", "tickets"]):
                var newTicket = await ReadObjectAsync(request);
                return await WriteAsync(ctx, Data(State.CreateTicket(OwnerOf(request), Str(newTicket, "subject"), Str(newTicket, "message"),
                    Str(newTicket, "category"), Str(newTicket, "priority"))), 201);
            case ("POST", ["support", "tickets", var ticketId, "messages"]):
                var message = State.AddTicketMessage(ticketId, OwnerOf(request), "user", Str(await ReadObjectAsync(request), "message"));
                return message == null ? Status(ctx, 404) : await WriteAsync(ctx, Data(message), 201);

            // ── Inquiries (answered without the envelope) ──
            case ("POST", ["inquiries"]):
                var inquiry = await ReadAsync<Inquiry>(request);
                if (inquiry == null) return Status(ctx, 400);
                return await WriteAsync(ctx, State.AddInquiry(inquiry), 201);

            case ("GET", ["countries"]):
                return await WriteAsync(ctx, Data(State.Countries));

            // ── Sign-in: the start page sends the browser straight back with a code ──
            case ("GET", ["auth", "oauth", _, "start"]):
                string? redirectUri = request.QueryString["redirectUri"];
                if (string.IsNullOrEmpty(redirectUri)) return Status(ctx, 400);
                ctx.Response.Redirect(redirectUri + (redirectUri.Contains('?') ? "&" : "?") + "code=" + State.IssueCode());
                return true;
            case ("POST", ["auth", "exchange"]):
                string? token = State.ExchangeCode(Str(await ReadObjectAsync(request), "authorizationCode"));
                if (token == null) return Status(ctx, 401);
                var signedIn = State.UserForToken(token)!;
                return await WriteAsync(ctx, Data(new { accessToken = token, user = signedIn, needsPhone = signedIn.Phone == null }));
            case ("GET", ["auth", "me"]):
                var me = State.UserForToken(BearerOf(request));
                return me == null ? Status(ctx, 401) : await WriteAsync(ctx, Data(me));
            case ("POST", ["auth", "phone"]):
                var user = State.UserForToken(BearerOf(request));
                if (user == null) return Status(ctx, 401);
                var phone = await ReadObjectAsync(request);
                State.SetPhone(user, Str(phone, "phone"), Str(phone, "phoneCode"), Str(phone, "countryIso"));
                return await WriteAsync(ctx, Data(new { success = true }));

            // ── Telemetry ──
            case ("POST", ["telemetry", "sync"]):
                var batch = await ReadAsync<TelemetryBatch>(request);
                if (string.IsNullOrEmpty(batch?.BatchId)) return Status(ctx, 400);
                var (processed, cursor) = State.AddTelemetry(batch);
                return await WriteAsync(ctx, Data(new { success = true, processed, batchId = batch.BatchId, serverCursor = cursor }));

            // ── Updates ──
            case ("POST", ["updates", "check"]):
                string current = Str(await ReadObjectAsync(request), "currentVersion") ?? "0.0.0";
                var update = State.Update;
                if (update == null)
                    return await WriteAsync(ctx, Data(new { updateAvailable = false, currentVersion = current, message = "No update published." }));
                bool available = Version.TryParse(update.Version, out var offered) && Version.TryParse(current, out var running) && offered > running;
                return await WriteAsync(ctx, Data(new
                {
                    updateAvailable = available, currentVersion = current, latestVersion = update.Version, version = update.Version,
                    buildNumber = update.BuildNumber, isMandatory = update.IsMandatory, releaseNotes = update.ReleaseNotes,
                    downloadUrl = update.DownloadUrl, checksumSha256 = update.ChecksumSha256,
                    fileSizeBytes = update.FileSizeBytes.ToString(),
                    message = available ? $"Version {update.Version} is available." : "You have the latest version."
                }));
            case ("POST", ["updates", "event"]):
                var updateEvent = await ReadObjectAsync(request);
                State.AddUpdateEvent(new UpdateEvent(Str(updateEvent, "installationId"), Str(updateEvent, "version"),
                    Str(updateEvent, "status"), Str(updateEvent, "errorMessage"), DateTime.UtcNow));
                return await WriteAsync(ctx, Data(new { success = true }));
        }
        return false;
    }

    private static object Data(object? value) => new { data = value };

    /// <summary>Tickets belong to the signed-in user, else to the calling installation.</summary>
    private string OwnerOf(HttpListenerRequest request) =>
        State.UserForToken(BearerOf(request))?.Id ?? request.Headers["x-installation-id"] ?? "";

    private static string? BearerOf(HttpListenerRequest request)
    {
        string? header = request.Headers["Authorization"];
        return header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
    }

    private static string? Str(JsonObject body, string name) =>
        body[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private static async Task<byte[]> ReadBytesAsync(HttpListenerRequest request)
    {
        using var buffer = new MemoryStream();
        await request.InputStream.CopyToAsync(buffer);
        return buffer.ToArray();
    }

    private static async Task<JsonObject> ReadObjectAsync(HttpListenerRequest request)
    {
        try
        {
            return JsonNode.Parse(Encoding.UTF8.GetString(await ReadBytesAsync(request)), NodeOptions) as JsonObject ?? new JsonObject(NodeOptions);
        }
        catch (JsonException)
        {
            return new JsonObject(NodeOptions);
        }
    }

    private static async Task<T?> ReadAsync<T>(HttpListenerRequest request)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(await ReadBytesAsync(request), Json);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    private static async Task<bool> WriteAsync(HttpListenerContext ctx, object body, int status = 200)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(body, Json);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        return true;
    }

    private static bool Status(HttpListenerContext ctx, int status)
    {
        ctx.Response.StatusCode = status;
        return true;
    }

    private static string ContentTypeOf(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        _ => "application/octet-stream"
    };
}
