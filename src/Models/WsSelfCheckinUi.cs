/*
 * JSON models for a WebSocket configuration update. WsConfigUpdated wraps a ui payload holding a
 * mode, a config reference with a name and an active flag, a badge object and a self check-in
 * section. That section pairs display texts and animation URLs under the same state keys (closed,
 * waiting, checking, printing, creating, success, lead created, denied, blacklist, double badge,
 * full payment) and adds a banner URL. Every property is nullable, so a member missing from the
 * JSON stays null.
 */
using System.Text.Json.Serialization;

namespace ReactFast.Models;

public sealed class WsUiPayload
{
    [JsonPropertyName("mode")]
    public string? Mode { get; set; }

    [JsonPropertyName("config")]
    public WsUiConfigRef? Config { get; set; }

    [JsonPropertyName("badge")]
    public WsUiBadge? Badge { get; set; }

    [JsonPropertyName("selfCheckinUi")]
    public WsSelfCheckinUi? SelfCheckinUi { get; set; }
}

/// <summary>
/// Display text for each kiosk state; a state the server leaves out stays null.
/// </summary>
public sealed class WsSelfCheckinMessages
{
    [JsonPropertyName("closed")]
    public string? Closed { get; set; }

    [JsonPropertyName("waiting")]
    public string? Waiting { get; set; }

    [JsonPropertyName("checking")]
    public string? Checking { get; set; }

    [JsonPropertyName("printing")]
    public string? Printing { get; set; }

    [JsonPropertyName("creating")]
    public string? Creating { get; set; }

    [JsonPropertyName("success")]
    public string? Success { get; set; }

    [JsonPropertyName("leadCreated")]
    public string? LeadCreated { get; set; }

    [JsonPropertyName("denied")]
    public string? Denied { get; set; }

    [JsonPropertyName("blacklist")]
    public string? Blacklist { get; set; }

    [JsonPropertyName("doubleBadge")]
    public string? DoubleBadge { get; set; }

    [JsonPropertyName("requiresFullPayment")]
    public string? RequiresFullPayment { get; set; }
}

/// <summary>
/// Animation URLs for the same states as WsSelfCheckinMessages, under the same key names with a
/// "Url" suffix.
/// </summary>
public sealed class WsSelfCheckinLottie
{
    [JsonPropertyName("closedUrl")]
    public string? ClosedUrl { get; set; }

    [JsonPropertyName("waitingUrl")]
    public string? WaitingUrl { get; set; }

    [JsonPropertyName("checkingUrl")]
    public string? CheckingUrl { get; set; }

    [JsonPropertyName("printingUrl")]
    public string? PrintingUrl { get; set; }

    [JsonPropertyName("creatingUrl")]
    public string? CreatingUrl { get; set; }

    [JsonPropertyName("successUrl")]
    public string? SuccessUrl { get; set; }

    [JsonPropertyName("leadCreatedUrl")]
    public string? LeadCreatedUrl { get; set; }

    [JsonPropertyName("deniedUrl")]
    public string? DeniedUrl { get; set; }

    [JsonPropertyName("blacklistUrl")]
    public string? BlacklistUrl { get; set; }

    [JsonPropertyName("doubleBadgeUrl")]
    public string? DoubleBadgeUrl { get; set; }

    [JsonPropertyName("requiresFullPaymentUrl")]
    public string? RequiresFullPaymentUrl { get; set; }
}

public sealed class WsUiConfigRef
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    /// <summary>
    /// Null when the server sends no flag; only an explicit false means CLOSED.
    /// </summary>
    [JsonPropertyName("isActive")]
    public bool? IsActive { get; set; }
}

/// <summary>
/// Has no members, so all fields inside "badge" are dropped on deserialization; only whether the
/// object is present (non-null) can be read.
/// </summary>
public sealed class WsUiBadge
{
}

public sealed class WsSelfCheckinUi
{
    [JsonPropertyName("messages")]
    public WsSelfCheckinMessages? Messages { get; set; }

    [JsonPropertyName("lottie")]
    public WsSelfCheckinLottie? Lottie { get; set; }

    [JsonPropertyName("bannerUrl")]
    public string? BannerUrl { get; set; }
}

/// <summary>
/// The WebSocket message {"type":"configUpdated","ui":{...}}.
/// </summary>
public sealed class WsConfigUpdated
{
    /// <summary>
    /// Only "ui" is mapped; the "type" field has no property here and is dropped when deserializing
    /// into this class.
    /// </summary>
    [JsonPropertyName("ui")]
    public WsUiPayload? Ui { get; set; }
}
