/*
 * Writes small PDF and ODT badge files and prints them through PrinterService, with settings that
 * point both print programs at stubs/printer/print. It then compares the copies found in the
 * PRINTER_SPOOL_DIR folder byte for byte. Each test instance makes its own temporary spool and
 * sets the variable in its constructor. Because of that, the blocked spool set by the failure test
 * does not carry over.
 */
using ReactFast.Models;
using ReactFast.Services;
using Xunit;

namespace ReactFast.Tests;

public class PrintTests
{
    private static readonly string PrinterStandIn = TestSetup.RepoPath("stubs/printer/print");
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a fresh spool folder.
    /// </summary>
    private readonly string _spool = Directory.CreateTempSubdirectory("spool-").FullName;
    private readonly PrinterService _printer = new();

    public PrintTests() => Environment.SetEnvironmentVariable("PRINTER_SPOOL_DIR", _spool);

    private static string WriteBadge(string name, byte[] bytes)
    {
        var path = BadgeTempStorage.CreateBadgePath(name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void PdfAndOdtBadgesLandInTheSpool()
    {
        var pdf = WriteBadge("badge.pdf", "%PDF-1.4 badge"u8.ToArray());
        var odt = WriteBadge("badge.odt", "PK odt badge"u8.ToArray());

        _printer.PrintDefault(pdf, new AppSettings { SumatraPdfPath = PrinterStandIn });
        _printer.PrintDefault(odt, new AppSettings { LibreOfficePath = PrinterStandIn });

        // The spooled copy must keep the badge's file name and exact bytes.
        Assert.Equal(File.ReadAllBytes(pdf), File.ReadAllBytes(Path.Combine(_spool, Path.GetFileName(pdf))));
        Assert.Equal(File.ReadAllBytes(odt), File.ReadAllBytes(Path.Combine(_spool, Path.GetFileName(odt))));
    }

    [Fact]
    public void FailingPrintProgramOrMissingFileThrows()
    {
        var pdf = WriteBadge("badge.pdf", "%PDF-1.4"u8.ToArray());
        var settings = new AppSettings { SumatraPdfPath = PrinterStandIn };

        // A spool "folder" that is a file makes the stand-in fail like a printer that refuses.
        var blocked = Path.Combine(_spool, "not-a-folder");
        File.WriteAllText(blocked, "");
        Environment.SetEnvironmentVariable("PRINTER_SPOOL_DIR", blocked);
        // A print program that exits with failure surfaces as an exception whose message contains
        // ExitCode.
        Assert.Contains("ExitCode", Assert.ThrowsAny<Exception>(() => _printer.PrintDefault(pdf, settings)).Message);

        // A badge path that does not exist must raise FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => _printer.PrintDefault(pdf + ".gone.pdf", settings));
    }
}
