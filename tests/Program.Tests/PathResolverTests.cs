using System.IO;
using Xunit;

public class PathResolverTests
{
    [Fact]
    public void NormalizePathMakesFullLowerCasePath()
    {
        string path = Path.Combine(Path.GetTempPath(), "Dir", "Book.XLSM");
        Assert.Equal(Path.GetFullPath(path).ToLowerInvariant(), PathResolver.NormalizePath(path));
        Assert.Null(PathResolver.NormalizePath(null));
    }

    [Theory]
    [InlineData("Report.DOCX~12.tmp", "Report.DOCX")]
    [InlineData("a.docx", "a.docx")]
    [InlineData("page.htm.bak", "page.htm")]
    [InlineData("notes.txt", "notes.txt")]
    public void TrimToKnownExtensionCutsAfterTheFirstKnownToken(string input, string expected)
    {
        Assert.Equal(expected, PathResolver.TrimToKnownExtension(input));
    }

    [Fact]
    public void HaveSameFileNameComparesBaseNamesIgnoringCaseAndFolder()
    {
        Assert.True(PathResolver.HaveSameFileName("/a/Book.XLSM", "/b/book.XLSX"));
        Assert.False(PathResolver.HaveSameFileName("/a/Book.XLSM", "/a/Other.XLSM"));
        Assert.False(PathResolver.HaveSameFileName(null, "/a/Book.XLSM"));
    }
}
