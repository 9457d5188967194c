/*
 * Defines the JSON request and response shapes exchanged with the admin server, plus a
 * support-ticket message type that also feeds chat-bubble bindings. Every serialized property
 * carries an explicit camelCase JSON name, so the wire names do not depend on the serializer's
 * naming policy. Some defaults are computed per instance: each SyncTelemetryRequest gets its own
 * batch id and each SyncTelemetryRecord a UTC timestamp, so callers that leave them unset still
 * send distinct values. TicketMessageDto's display properties are excluded from JSON and derived
 * on every read from SenderType and the current theme.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SpeedMonitor.Services.UltimateAdmin.Models;

public class ExchangeCodeRequest
{
    [JsonPropertyName("authorizationCode")]
    public string AuthorizationCode { get; set; } = string.Empty;

    [JsonPropertyName("installationId")]
    public string InstallationId { get; set; } = string.Empty;

    /// <summary>
    /// Nullable and optional, unlike the two strings above, which default to empty rather than
    /// null.
    /// </summary>
    [JsonPropertyName("credential")]
    public string? Credential { get; set; }
}

public class HeartbeatRequest
{
    [JsonPropertyName("installationId")]
    public string InstallationId { get; set; } = string.Empty;

    [JsonPropertyName("deviceFingerprint")]
    public string DeviceFingerprint { get; set; } = string.Empty;

    /// <summary>
    /// Sent as-is whenever a caller does not set the version explicitly.
    /// </summary>
    [JsonPropertyName("clientVersion")]
    public string ClientVersion { get; set; } = "1.0.4";

    [JsonPropertyName("osVersion")]
    public string? OsVersion { get; set; }
}

/// <summary>
/// Adds no members; it reuses the OAuthExchangeResponse shape under this name.
/// </summary>
public class ExchangeResponse : OAuthExchangeResponse { }

public class SyncTelemetryRequest
{
    [JsonPropertyName("installationId")]
    public string InstallationId { get; set; } = string.Empty;

    [JsonPropertyName("batchId")]
    public string BatchId { get; set; } = Guid.NewGuid().ToString("N");

    [JsonPropertyName("records")]
    public List<SyncTelemetryRecord> Records { get; set; } = new();
}

public class SyncTelemetryRecord
{
    [JsonPropertyName("downloadSpeedBps")]
    public double DownloadSpeedBps { get; set; }

    [JsonPropertyName("uploadSpeedBps")]
    public double UploadSpeedBps { get; set; }

    [JsonPropertyName("latencyMs")]
    public double LatencyMs { get; set; }

    [JsonPropertyName("packetLossPercent")]
    public double PacketLossPercent { get; set; }

    [JsonPropertyName("bytesDownloaded")]
    public long BytesDownloaded { get; set; }

    [JsonPropertyName("bytesUploaded")]
    public long BytesUploaded { get; set; }

    [JsonPropertyName("adapterName")]
    public string? AdapterName { get; set; }

    [JsonPropertyName("timestamp")]
    public string Timestamp { get; set; } = DateTime.UtcNow.ToString("o");
}

public class SyncTelemetryResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("processed")]
    public int Processed { get; set; }

    [JsonPropertyName("batchId")]
    public string? BatchId { get; set; }

    [JsonPropertyName("serverCursor")]
    public string? ServerCursor { get; set; }
}

public class CheckUpdateResponse
{
    [JsonPropertyName("updateAvailable")]
    public bool UpdateAvailable { get; set; }

    [JsonPropertyName("currentVersion")]
    public string? CurrentVersion { get; set; }

    [JsonPropertyName("latestVersion")]
    public string? LatestVersion { get; set; }

    /// <summary>
    /// UpdateService compares this field, not LatestVersion, against the running version.
    /// </summary>
    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("buildNumber")]
    public int BuildNumber { get; set; }

    [JsonPropertyName("isMandatory")]
    public bool IsMandatory { get; set; }

    [JsonPropertyName("releaseNotes")]
    public string? ReleaseNotes { get; set; }

    [JsonPropertyName("downloadUrl")]
    public string? DownloadUrl { get; set; }

    [JsonPropertyName("checksumSha256")]
    public string? ChecksumSha256 { get; set; }

    [JsonPropertyName("fileSizeBytes")]
    public string? FileSizeBytes { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}

public class TicketMessageDto
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("senderType")]
    public string SenderType { get; set; } = "user";

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; }

    [JsonIgnore]
    public bool IsUser => string.Equals(SenderType, "user", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public string SenderDisplayName => IsUser ? "You" : "Support Specialist";

    /// <summary>
    /// "Right" or "Left" as text, which a HorizontalAlignment binding converts; a WPF-typed
    /// property would make the serializer load the WPF assemblies to read any message.
    /// </summary>
    [JsonIgnore]
    public string BubbleAlignment => IsUser ? "Right" : "Left";

    /// <summary>
    /// Read from ThemeManager on every get and never cached; this class raises no change
    /// notification, so a rendered binding keeps the colour it read until it is evaluated again.
    /// </summary>
    [JsonIgnore]
    public string BubbleBg => SpeedMonitor.Helpers.ThemeManager.IsDarkTheme
        ? (IsUser ? "#0E2445" : "#0D172A") // Deep navy/cyan tones in dark
        : (IsUser ? "#E0F2FE" : "#F1F5F9"); // Light sky/cool tones in light

    [JsonIgnore]
    public string BubbleBorder => SpeedMonitor.Helpers.ThemeManager.IsDarkTheme
        ? (IsUser ? "#1E4477" : "#1E293B")
        : (IsUser ? "#BAE6FD" : "#CBD5E1");

    [JsonIgnore]
    public string SenderColor => SpeedMonitor.Helpers.ThemeManager.IsDarkTheme
        ? (IsUser ? "#38BDF8" : "#818CF8")
        : (IsUser ? "#0284C7" : "#6366F1");

    [JsonIgnore]
    public string MessageColor => SpeedMonitor.Helpers.ThemeManager.IsDarkTheme
        ? "#F0F4F8"
        : "#0F172A";
}
