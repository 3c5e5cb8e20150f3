using System.IO;
using ReactFast.Services;

namespace ReactFast;

/// <summary>
/// The folder under the system temp folder where downloaded badges are written before printing.
/// </summary>
public static class BadgeTempStorage
{
    public static string Folder => Path.Combine(Path.GetTempPath(), "ReactFast", "badges");

    /// <summary>
    /// Deletes the badges left from an earlier run; a file that is still locked stays and is logged.
    /// </summary>
    public static void ClearOnStartup()
    {
        if (!Directory.Exists(Folder)) return;

        foreach (var file in Directory.EnumerateFiles(Folder))
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception ex)
            {
                Logger.Warning($"Badge temp file not deleted: {file}", ex);
            }
        }
    }

    /// <summary>
    /// A new path for a badge: the sanitized name, a unique part and the extension taken from the
    /// name or, without one, from the content type.
    /// </summary>
    public static string CreateUniqueBadgePath(string? fileNameFromHeader, string? contentType)
    {
        Directory.CreateDirectory(Folder);
        var baseName = PrinterService.SanitizeFileName(Path.GetFileNameWithoutExtension(fileNameFromHeader ?? ""));
        if (baseName.Length == 0) baseName = "badge";
        var ext = PrinterService.GuessExtension(fileNameFromHeader, contentType);
        return Path.Combine(Folder, $"{baseName}_{Guid.NewGuid():N}{ext}");
    }

    public static string CreateBadgePath(string fileName) => CreateUniqueBadgePath(fileName, null);
}
