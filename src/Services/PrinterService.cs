/*
 * Prints badge files on Windows. SaveTempFile writes the received bytes to a path chosen by
 * BadgeTempStorage, and PrintDefault picks a route by file extension. PDFs go to SumatraPDF and
 * ODT files to LibreOffice, each started as a hidden process that prints to the default printer.
 * If that program cannot be found, or the extension is anything else, the file goes to the shell
 * "print" verb. Executables are looked up first from the settings path (a file or a folder), then
 * in standard install folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Printing;
using ReactFast;
using ReactFast.Models;

namespace ReactFast.Services;

public sealed class PrinterService
{
    public string SaveTempFile(byte[] bytes, string fileNameFromHeader, string contentType)
    {
        var path = BadgeTempStorage.CreateUniqueBadgePath(fileNameFromHeader, contentType);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// Never throws. It returns the default queue's full name, then its short name, or a German
    /// placeholder when no default is set or the print server cannot be read.
    /// </summary>
    public string GetDefaultPrinterName()
    {
        try
        {
            using var server = new LocalPrintServer();
            using var q = server.DefaultPrintQueue;
            var result = q?.FullName ?? q?.Name ?? "(kein Standarddrucker gesetzt)";
            Logger.Debug($"Default printer: {result}");
            return result;
        }
        catch (Exception ex)
        {
            Logger.Warning("Could not read default printer", ex);
            return "(konnte Standarddrucker nicht lesen)";
        }
    }

    /// <summary>
    /// Arguments are checked first, so a missing file throws FileNotFoundException before any
    /// external program starts. The extension is compared in lowercase, so "BADGE.PDF" takes the
    /// PDF route.
    /// </summary>
    public void PrintDefault(string path, AppSettings settings)
    {
        if (settings is null) throw new ArgumentNullException(nameof(settings));
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("path is empty", nameof(path));
        if (!File.Exists(path)) throw new FileNotFoundException("File not found", path);

        var ext = Path.GetExtension(path).ToLowerInvariant();

        // PDF -> SumatraPDF silent print
        if (ext == ".pdf")
        {
            PrintPdfWithSumatra(path, settings);
            return;
        }

        // ODT -> direct soffice print
        if (ext == ".odt")
        {
            var soffice = ResolveLibreOfficeExe(settings.LibreOfficePath);
            if (!string.IsNullOrWhiteSpace(soffice) && File.Exists(soffice))
            {
                PrintOdtWithLibreOffice(path, soffice);
                return;
            }

            // Fallback: Shell print (may open app)
            ShellPrint(path);
            return;
        }

        // Fallback: Shell print
        ShellPrint(path);
    }

    private static void PrintPdfWithSumatra(string pdfPath, AppSettings settings)
    {
        var sumatra = ResolveSumatraExe(settings.SumatraPdfPath);
        if (string.IsNullOrWhiteSpace(sumatra) || !File.Exists(sumatra))
        {
            // Fallback: Shell print
            ShellPrint(pdfPath);
            return;
        }

        // Silent print to default printer, no dialogs
        // -print-to-default requires printer default set
        var psi = new ProcessStartInfo
        {
            FileName = sumatra,
            Arguments = $"-print-to-default -silent \"{pdfPath}\"",
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            UseShellExecute = false
        };

        using var proc = Process.Start(psi) ?? throw new Exception("SumatraPDF konnte nicht gestartet werden.");
        // wait up to 20 seconds
        proc.WaitForExit(20000);

        // WaitForExit can return after 20 s while SumatraPDF is still running. HasExited is then
        // false, ExitCode is not read (reading it would throw), and the call counts as success.
        // Only a finished process with a nonzero exit code throws.
        if (proc.HasExited && proc.ExitCode != 0)
        {
            Logger.Error($"SumatraPDF Print fehlgeschlagen (ExitCode {proc.ExitCode})");
            throw new Exception($"SumatraPDF Print fehlgeschlagen (ExitCode {proc.ExitCode}).");
        }
        
        Logger.Info($"SumatraPDF print successful: {pdfPath}");
    }

    private static void PrintOdtWithLibreOffice(string odtPath, string sofficeExe)
    {
        // Direct headless print to printer. (No conversion required.)
        var psi = new ProcessStartInfo
        {
            FileName = sofficeExe,
            Arguments = $"--headless --nologo --nolockcheck --nodefault --norestore -p \"{odtPath}\"",
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            UseShellExecute = false
        };

        using var proc = Process.Start(psi) ?? throw new Exception("LibreOffice (soffice) konnte nicht gestartet werden.");
        // Waits up to 30 s under the same rule as the SumatraPDF route: only a finished process
        // with a nonzero exit code throws.
        proc.WaitForExit(30000);

        if (proc.HasExited && proc.ExitCode != 0)
        {
            Logger.Error($"LibreOffice Print fehlgeschlagen (ExitCode {proc.ExitCode})");
            throw new Exception($"LibreOffice Print fehlgeschlagen (ExitCode {proc.ExitCode}).");
        }
        
        Logger.Info($"LibreOffice print successful: {odtPath}");
    }

    private static void ShellPrint(string path)
    {
        var psi = new ProcessStartInfo
        {
            FileName = path,
            Verb = "print",
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            UseShellExecute = true
        };

        // With UseShellExecute the result is null when the verb ran through an already open app;
        // the document was still handed on. A verb that cannot run throws here.
        using var proc = Process.Start(psi);
        if (proc is null) Logger.Info($"Shell print handed to a running application: {path}");
        // no waiting: shell print is async anyway
    }

    /// <summary>
    /// Spaces and quotes are trimmed from the configured value, which may name a folder or the
    /// executable itself. For example, "\"C:\Tools\Sumatra\"" becomes C:\Tools\Sumatra, and if that
    /// is a folder, SumatraPDF.exe inside it is tried. Otherwise the per-user, Program Files and
    /// Program Files (x86) installs are checked in that order, and null is returned if none exists.
    /// </summary>
    private static string? ResolveSumatraExe(string? configured)
    {
        if (!string.IsNullOrWhiteSpace(configured))
        {
            // configured may be folder OR exe
            var p = configured.Trim().Trim('"');
            if (Directory.Exists(p))
            {
                var candidate = Path.Combine(p, "SumatraPDF.exe");
                if (File.Exists(candidate)) return candidate;
            }
            if (File.Exists(p)) return p;

            var candidateExe = Path.Combine(p, "SumatraPDF.exe");
            if (File.Exists(candidateExe)) return candidateExe;
        }

        // common installs
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var prog = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var prog86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        var guesses = new[]
        {
            Path.Combine(local, @"SumatraPDF\SumatraPDF.exe"),
            Path.Combine(prog, @"SumatraPDF\SumatraPDF.exe"),
            Path.Combine(prog86, @"SumatraPDF\SumatraPDF.exe"),
        };

        foreach (var g in guesses)
            if (File.Exists(g)) return g;

        return null;
    }

    /// <summary>
    /// Uses the same lookup as ResolveSumatraExe, but checks the file case before the folder case
    /// and falls back only to LibreOffice\program under the two Program Files folders.
    /// </summary>
    private static string? ResolveLibreOfficeExe(string? configured)
    {
        if (!string.IsNullOrWhiteSpace(configured))
        {
            var p = configured.Trim().Trim('"');
            if (File.Exists(p))
            {
                // if it's soffice.exe itself
                return p;
            }
            if (Directory.Exists(p))
            {
                var candidate = Path.Combine(p, "soffice.exe");
                if (File.Exists(candidate)) return candidate;
            }
            var candidate2 = Path.Combine(p, "soffice.exe");
            if (File.Exists(candidate2)) return candidate2;
        }

        // common installs
        var prog = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var prog86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        var guesses = new[]
        {
            Path.Combine(prog, @"LibreOffice\program\soffice.exe"),
            Path.Combine(prog86, @"LibreOffice\program\soffice.exe"),
        };

        foreach (var g in guesses)
            if (File.Exists(g)) return g;

        return null;
    }

    /// <summary>
    /// The file name's extension wins and is lowercased, e.g. "Badge.PDF" gives ".pdf". Without
    /// one, the content type decides: any type containing "pdf" gives ".pdf", one containing
    /// "opendocument" gives ".odt", and anything else gives ".bin".
    /// </summary>
    internal static string GuessExtension(string? fileName, string? contentType)
    {
        // prefer filename extension
        var ext = Path.GetExtension(fileName ?? "");
        if (!string.IsNullOrWhiteSpace(ext))
        {
            if (!ext.StartsWith('.')) ext = "." + ext;
            return ext.ToLowerInvariant();
        }

        // fallback based on contentType
        contentType = (contentType ?? "").ToLowerInvariant();
        if (contentType.Contains("pdf")) return ".pdf";
        if (contentType.Contains("opendocument") || contentType.Contains("vnd.oasis.opendocument"))
            return ".odt";

        return ".bin";
    }

    /// <summary>
    /// Replaces each run of characters other than ASCII letters, digits, underscore and hyphen with
    /// a single underscore, then trims underscores at both ends. For example, "Gast #1.pdf" becomes
    /// "Gast_1_pdf". Null, or input made only of such characters, gives "".
    /// </summary>
    internal static string SanitizeFileName(string s)
    {
        s = s ?? "";
        s = System.Text.RegularExpressions.Regex.Replace(s, @"[^A-Za-z0-9_-]+", "_");
        return s.Trim('_');
    }
}
