/*
 * Exercises the badge path builder and the startup cleanup on the real temp folder, so files from
 * other runs may be present and removed too.
 */
using Xunit;

namespace ReactFast.Tests;

public class BadgeTempStorageTests
{
    [Fact]
    public void UniquePathsKeepTheExtension()
    {
        // Two identical names still differ by their Guid part. The umlaut and the space each
        // become an underscore, and without a name the extension comes from the OpenDocument text
        // type.
        var a = BadgeTempStorage.CreateUniqueBadgePath("Max Müller.pdf", "application/octet-stream");
        var b = BadgeTempStorage.CreateUniqueBadgePath("Max Müller.pdf", "application/octet-stream");
        var fromType = BadgeTempStorage.CreateUniqueBadgePath(null, "application/vnd.oasis.opendocument.text");

        Assert.NotEqual(a, b);
        Assert.EndsWith(".pdf", a);
        Assert.StartsWith("Max_M_ller_", Path.GetFileName(a));
        Assert.EndsWith(".odt", fromType);
        Assert.EndsWith(".odt", BadgeTempStorage.CreateBadgePath("badge.odt"));
    }

    [Fact]
    public void ClearOnStartupEmptiesTheFolder()
    {
        // Both files land in Folder, which ClearOnStartup must leave empty.
        File.WriteAllText(BadgeTempStorage.CreateBadgePath("left.pdf"), "x");
        File.WriteAllText(BadgeTempStorage.CreateBadgePath("over.bin"), "y");

        BadgeTempStorage.ClearOnStartup();

        Assert.Empty(Directory.GetFiles(BadgeTempStorage.Folder));
    }
}
