/*
 * Declares the JSON bodies the backend client sends and receives. Every property is bound to an
 * explicit wire name with JsonPropertyName, so renaming a C# property leaves the JSON unchanged.
 * Non-nullable strings and lists start as "" or empty, so a field missing from an answer reads as
 * that default rather than null. Only the properties typed nullable are meant to be absent.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SpeedMonitor.Services.UltimateAdmin.Models;

/// <summary>
/// A notification from the backend; SentAt is set when it was (re)sent, CreatedAt always.
/// </summary>
public class NotificationDto
{
    /// <summary>
    /// Id starts as "", so a notification without an id still deserializes with a non-null Id.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("actionUrl")]
    public string? ActionUrl { get; set; }

    [JsonPropertyName("bannerUrl")]
    public string? BannerUrl { get; set; }

    /// <summary>
    /// SentAt is null when the field is missing. CreatedAt, being non-nullable, falls back to
    /// DateTime.MinValue instead.
    /// </summary>
    [JsonPropertyName("sentAt")]
    public DateTime? SentAt { get; set; }

    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// A support ticket with its whole conversation; a Status of "resolved", "closed" or "rejected"
/// ends the conversation.
/// </summary>
public class TicketDto
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("ticketNumber")]
    public string TicketNumber { get; set; } = string.Empty;

    [JsonPropertyName("subject")]
    public string Subject { get; set; } = string.Empty;

    [JsonPropertyName("category")]
    public string Category { get; set; } = string.Empty;

    /// <summary>
    /// Status is plain text rather than an enum, so a status value the client does not know still
    /// deserializes.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// Starts as an empty list, so a ticket without messages reads as an empty conversation rather
    /// than null.
    /// </summary>
    [JsonPropertyName("messages")]
    public List<TicketMessageDto> Messages { get; set; } = new();
}

/// <summary>
/// A country for the phone step; Shortname is the ISO 3166 alpha-2 code.
/// </summary>
public class CountryDto
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("shortname")]
    public string Shortname { get; set; } = string.Empty;

    /// <summary>
    /// Phonecode is an int, so leading zeros are not kept. With default serializer options, a JSON
    /// string in this field makes deserialization throw.
    /// </summary>
    [JsonPropertyName("phonecode")]
    public int Phonecode { get; set; }

    /// <summary>Digits in a national number; 0 or less means unknown.</summary>
    [JsonPropertyName("phoneLength")]
    public int PhoneLength { get; set; }

    /// <summary>
    /// FlagUrl may be null when a country has no flag image.
    /// </summary>
    [JsonPropertyName("flagUrl")]
    public string? FlagUrl { get; set; }
}

/// <summary>
/// Phone is the only nullable field. Every other field starts as "", so an unset field is sent as
/// an empty string rather than left out.
/// </summary>
public class CreateInquiryRequest
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;

    [JsonPropertyName("company")]
    public string Company { get; set; } = string.Empty;

    [JsonPropertyName("phone")]
    public string? Phone { get; set; }

    [JsonPropertyName("subject")]
    public string Subject { get; set; } = string.Empty;

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("priority")]
    public string Priority { get; set; } = string.Empty;

    [JsonPropertyName("source")]
    public string Source { get; set; } = string.Empty;

    [JsonPropertyName("applicationId")]
    public string ApplicationId { get; set; } = string.Empty;
}

public class InquiryDto
{
    /// <summary>
    /// Only inquiryNumber is bound. With default options, any other member of the answer is
    /// ignored.
    /// </summary>
    [JsonPropertyName("inquiryNumber")]
    public string? InquiryNumber { get; set; }
}

public class UserDto
{
    /// <summary>
    /// Id defaults to "", while Name and Email stay null when the backend omits them.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("email")]
    public string? Email { get; set; }
}

/// <summary>
/// Answer to the sign-in code exchange: the bearer token, the user, and whether the backend still
/// needs the user's mobile number.
/// </summary>
public class OAuthExchangeResponse
{
    [JsonPropertyName("accessToken")]
    public string? AccessToken { get; set; }

    [JsonPropertyName("user")]
    public UserDto? User { get; set; }

    /// <summary>
    /// A missing needsPhone reads as false.
    /// </summary>
    [JsonPropertyName("needsPhone")]
    public bool NeedsPhone { get; set; }
}

public class RegisterInstallRequest
{
    /// <summary>
    /// All fields are non-nullable strings, sent as "" when not filled in.
    /// </summary>
    [JsonPropertyName("installationId")]
    public string InstallationId { get; set; } = string.Empty;

    [JsonPropertyName("deviceFingerprint")]
    public string DeviceFingerprint { get; set; } = string.Empty;

    [JsonPropertyName("deviceName")]
    public string DeviceName { get; set; } = string.Empty;

    [JsonPropertyName("platform")]
    public string Platform { get; set; } = string.Empty;

    [JsonPropertyName("architecture")]
    public string Architecture { get; set; } = string.Empty;

    [JsonPropertyName("osName")]
    public string OsName { get; set; } = string.Empty;

    [JsonPropertyName("osVersion")]
    public string OsVersion { get; set; } = string.Empty;

    [JsonPropertyName("clientVersion")]
    public string ClientVersion { get; set; } = string.Empty;
}

public class RegisterInstallResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    /// <summary>
    /// Both tokens may be null in the answer even when Success is true, so callers must check them
    /// before storing.
    /// </summary>
    [JsonPropertyName("installToken")]
    public string? InstallToken { get; set; }

    /// <summary>Sent back in the x-installation-credential header on every later call.</summary>
    [JsonPropertyName("installationCredential")]
    public string? InstallationCredential { get; set; }
}

/// <summary>
/// Only the success flag is read from a heartbeat answer.
/// </summary>
public class HeartbeatResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }
}

public class CheckUpdateRequest
{
    /// <summary>
    /// The version goes out as text; nothing here checks its format.
    /// </summary>
    [JsonPropertyName("currentVersion")]
    public string CurrentVersion { get; set; } = string.Empty;

    [JsonPropertyName("platform")]
    public string Platform { get; set; } = string.Empty;

    [JsonPropertyName("architecture")]
    public string Architecture { get; set; } = string.Empty;

    [JsonPropertyName("channel")]
    public string Channel { get; set; } = string.Empty;

    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = string.Empty;
}

/// <summary>
/// Status is "downloading", "downloaded", "installing" or "failed".
/// </summary>
public class UpdateEventRequest
{
    [JsonPropertyName("installationId")]
    public string InstallationId { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// ErrorMessage is the only optional field of the event.
    /// </summary>
    [JsonPropertyName("errorMessage")]
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Category and Priority are free text, with no set of values enforced here.
/// </summary>
public class CreateTicketRequest
{
    [JsonPropertyName("subject")]
    public string Subject { get; set; } = string.Empty;

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("category")]
    public string Category { get; set; } = string.Empty;

    [JsonPropertyName("priority")]
    public string Priority { get; set; } = string.Empty;
}

public class AddMessageRequest
{
    /// <summary>
    /// The body for one further message on an existing ticket.
    /// </summary>
    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;
}
