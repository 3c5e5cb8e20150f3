/*
 * Holds one badge response, which is either a document (bytes, file name, content type) or, when
 * IsDocument is false, an action with UI state, message, animation URL and raw JSON.
 */
namespace ReactFast.Models;

public sealed class BadgeDocumentResult
{
    // Document output (PDF/ODT/...)
    public bool IsDocument { get; init; }
    public byte[]? Bytes { get; init; }
    public string? FileName { get; init; }
    public string? ContentType { get; init; }

    // Action output (JSON)
    public bool IsAction => !IsDocument;
    public string? Action { get; init; }
    public string? UiState { get; init; }
    public string? UiMessage { get; init; }
    public string? UiLottieUrl { get; init; }
    public string? RawJson { get; init; }
}
