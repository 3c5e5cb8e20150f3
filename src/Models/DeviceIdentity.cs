/*
 * Device credentials stored as JSON: serial number, API key and the base URL they belong to.
 * CreatedAtUtc is set to the UTC time when the object is constructed.
 */
using System;
using System.Text.Json.Serialization;

namespace ReactFast.Models;

public sealed class DeviceIdentity
{
    [JsonPropertyName("serialNumber")]
    public string SerialNumber { get; set; } = "";

    [JsonPropertyName("apiKey")]
    public string ApiKey { get; set; } = ""; // X-API-Key

    [JsonPropertyName("baseUrl")]
    public string BaseUrl { get; set; } = ""; // to detect env mismatch

    [JsonPropertyName("createdAtUtc")]
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}
