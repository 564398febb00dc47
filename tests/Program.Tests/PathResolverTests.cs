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

    [Theory]
    [InlineData("/d/a.docx", "/d/a_\u2764\ufe0f_SELRIZOdocx.htm")]
    [InlineData("", null)]
    public void BuildExtensionSuffixedPathFoldsTheExtensionIntoTheName(string input, string expected)
    {
        Assert.Equal(expected, PathResolver.BuildExtensionSuffixedPath(input));
    }

    [Fact]
    public void FindFilePathTrimsATemporaryHostNameWhileReadPathPropertyKeepsIt()
    {
        var document = new OfficeStandIn.OfficeObject().With("FullName", "/d/Report.DOCX~12.tmp");
        Assert.Equal("/d/Report.DOCX", PathResolver.FindFilePath(document));
        Assert.Equal("/d/Report.DOCX~12.tmp", PathResolver.ReadPathProperty(document));
        Assert.Null(PathResolver.FindFilePath(new OfficeStandIn.OfficeObject().With("FullName", "")));
    }
}
