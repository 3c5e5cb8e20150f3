/*
 * Kiosk settings read and written as JSON under camelCase names: the server address, the serial
 * scanner's port and speed, paths to printing tools, timing values in milliseconds and a switch
 * that turns printing off. Any property the JSON leaves out keeps the default set here.
 */
using System.Text.Json.Serialization;

namespace ReactFast.Models;

public sealed class AppSettings
{
    [JsonPropertyName("baseUrl")]
    public string BaseUrl { get; set; } = "https://checkin-server.example";

    [JsonPropertyName("comPort")]
    public string? ComPort { get; set; }

    [JsonPropertyName("baudRate")]
    public int BaudRate { get; set; } = 9600;

    [JsonPropertyName("sumatraPdfPath")]
    public string? SumatraPdfPath { get; set; }

    [JsonPropertyName("libreOfficePath")]
    public string? LibreOfficePath { get; set; }

    [JsonPropertyName("preferredAccept")]
    public string? PreferredAccept { get; set; } // z.B. application/pdf

    [JsonPropertyName("kioskPrintingScreenMs")]
    public int KioskPrintingScreenMs { get; set; } = 3000;

    [JsonPropertyName("sameQrIgnoreMs")]
    public int SameQrIgnoreMs { get; set; } = 5000;
    
    [JsonPropertyName("deactivatePrinting")]
    public bool DeactivatePrinting { get; set; } = false;
    
    /// <summary>
    /// Turns the printing switch into the text "yes" when printing is deactivated, otherwise "no".
    /// </summary>
    public string WithoutPrintingValue => DeactivatePrinting ? "yes" : "no";
}
