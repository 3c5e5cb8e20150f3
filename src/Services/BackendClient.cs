/*
 * Builds one POST per attempt, carrying the device's API key and a JSON body, and runs it through
 * RetryPolicy. ReadResultAsync turns the response into a BadgeDocumentResult: either document
 * bytes with a file name and media type, or an action parsed from JSON. An error status becomes an
 * Exception whose message is user text. An HttpRequestException or timeout reaching this method
 * becomes an Exception with the NETWORK_ERROR or TIMEOUT text, logged first with technical
 * details. Cancellation by the caller surfaces as OperationCanceledException.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ReactFast.Models;

namespace ReactFast.Services;

/// <summary>
/// Asks the check-in server for a person's badge: POST {BaseUrl}/api/device/badge-document. The
/// answer is either the document itself or a JSON action for the kiosk.
/// </summary>
public sealed class BackendClient
{
    /// <summary>
    /// The caller supplies the HttpClient and so decides its timeout; that timeout shows up here as
    /// a TaskCanceledException while ct is not cancelled.
    /// </summary>
    private readonly HttpClient _http;

    public BackendClient(HttpClient http)
    {
        _http = http;
    }

    public async Task<BadgeDocumentResult> FetchBadgeAsync(DeviceIdentity identity, AppSettings settings, string personCode, CancellationToken ct)
    {
        var url = settings.BaseUrl.Trim().TrimEnd('/') + "/api/device/badge-document";
        // A blank PreferredAccept falls back to PDF. JSON is always offered as a second Accept
        // type so the server can answer with an action instead of a document.
        var accept = string.IsNullOrWhiteSpace(settings.PreferredAccept) ? "application/pdf" : settings.PreferredAccept.Trim();

        try
        {
            // Transport failures (HttpRequestException, the client's own timeout) are retried;
            // an error answer from the server is thrown as a plain Exception and is not.
            return await RetryPolicy.ExecuteAsync(async () =>
            {
                // The request is built inside the lambda because an HttpRequestMessage can be sent
                // only once, so each attempt needs a fresh one.
                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.TryAddWithoutValidation("X-API-Key", identity.ApiKey);
                request.Headers.TryAddWithoutValidation("Accept", new[] { accept, "application/json" });
                request.Content = JsonContent.Create(new
                {
                    serial = identity.SerialNumber,
                    personCode,
                    withoutPrinting = settings.WithoutPrintingValue
                });

                try
                {
                    // The response is disposed only after ReadResultAsync has read its content
                    // fully into a string or byte array, so the result holds no reference to the
                    // stream.
                    using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
                    return await ReadResultAsync(response, ct).ConfigureAwait(false);
                }
                catch (TaskCanceledException) when (ct.IsCancellationRequested)
                {
                    // The caller cancelled: not a timeout, and not retried.
                    throw new OperationCanceledException(ct);
                }
            }).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            // The caller sees only the mapped user message; the original exception is kept as
            // InnerException, which the unreachable-server test checks.
            Logger.Error($"badge-document {personCode}: {ErrorMapper.MapErrorToTechDetails("NETWORK_ERROR")}", ex);
            throw new Exception(ErrorMapper.MapErrorToUserMessage("NETWORK_ERROR"), ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            Logger.Error($"badge-document {personCode}: {ErrorMapper.MapErrorToTechDetails("TIMEOUT")}", ex);
            throw new Exception(ErrorMapper.MapErrorToUserMessage("TIMEOUT"), ex);
        }
    }

    /// <summary>
    /// Decides by status first and then by media type. An error status throws; a media type
    /// containing "json" gives an action result; anything else is taken as the document.
    /// </summary>
    private static async Task<BadgeDocumentResult> ReadResultAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // A missing Content-Type gives an empty media type, which falls through to the document
        // branch.
        var mediaType = response.Content.Headers.ContentType?.MediaType ?? "";

        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            string? code = null;
            string? error = null;
            try
            {
                // A body that parses but is not an object, such as an array, leaves both code and
                // error null, because GetString checks the kind.
                using var doc = JsonDocument.Parse(body);
                code = GetString(doc.RootElement, "code");
                error = GetString(doc.RootElement, "error");
            }
            catch (JsonException)
            {
                // a body that is not JSON carries no code
            }

            Logger.Warning($"badge-document HTTP {(int)response.StatusCode} code={code ?? "-"}: {ErrorMapper.MapErrorToTechDetails(code)}");

            // ErrorMapper answers an unknown code with its generic text; the server's own text
            // says more then.
            var message = ErrorMapper.MapErrorToUserMessage(code);
            // For example, a 404 with code PERSON_NOT_FOUND and error "Person code not found" ends
            // up with that server text, as the badge tests expect.
            if (message == ErrorMapper.MapErrorToUserMessage(null) && !string.IsNullOrWhiteSpace(error))
                message = error;
            throw new Exception(message);
        }

        if (mediaType.Contains("json", StringComparison.OrdinalIgnoreCase))
        {
            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // When ui is absent or not an object, default(JsonElement) has kind Undefined, so
            // GetString returns null for each ui field instead of throwing.
            var ui = root.TryGetProperty("ui", out var uiEl) && uiEl.ValueKind == JsonValueKind.Object ? uiEl : default;
            return new BadgeDocumentResult
            {
                IsDocument = false,
                Action = GetString(root, "action"),
                UiState = GetString(ui, "state"),
                UiMessage = GetString(ui, "message"),
                UiLottieUrl = GetString(ui, "lottieUrl"),
                RawJson = json
            };
        }

        // FileNameStar is preferred over FileName, and surrounding quotes are stripped. Without a
        // Content-Disposition header, FileName stays null.
        var disposition = response.Content.Headers.ContentDisposition;
        return new BadgeDocumentResult
        {
            IsDocument = true,
            Bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false),
            FileName = (disposition?.FileNameStar ?? disposition?.FileName)?.Trim('"'),
            ContentType = mediaType
        };
    }

    /// <summary>
    /// Returns null unless obj is an object whose property holds a JSON string; a number, a bool or
    /// a JSON null also gives null.
    /// </summary>
    private static string? GetString(JsonElement obj, string name)
    {
        return obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;
    }
}
