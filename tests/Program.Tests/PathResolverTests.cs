using System.IO;
using Xunit;

public class PathResolverTests
{
    [Fact]
    public void NormalizePathMakesFullLowerCasePath()
    {
        // The file sits under the temp folder so GetFullPath returns a rooted path on any OS. The
        // expected value is that full path lower-cased with the invariant culture.
        string path = Path.Combine(Path.GetTempPath(), "Dir", "Book.XLSM");
        Assert.Equal(Path.GetFullPath(path).ToLowerInvariant(), PathResolver.NormalizePath(path));
        // A null path gives null back rather than throwing.
        Assert.Null(PathResolver.NormalizePath(null));
    }

    [Theory]
    [InlineData("Report.DOCX~12.tmp", "Report.DOCX")]
    [InlineData("a.docx", "a.docx")]
    [InlineData("a.docm~1.tmp", "a.docm")]
    [InlineData("notes.txt", "notes.txt")]
    public void TrimToKnownExtensionCutsAfterTheFirstKnownToken(string input, string expected)
    {
        // Text after the first known extension is cut off. A name with no known extension, such as
        // notes.txt, comes back unchanged.
        Assert.Equal(expected, PathResolver.TrimToKnownExtension(input));
    }

    [Fact]
    public void HaveSameFileNameComparesBaseNamesIgnoringCaseAndFolder()
    {
        // Only the base names are compared, ignoring case. The folders and extensions may differ.
        Assert.True(PathResolver.HaveSameFileName("/a/Book.XLSM", "/b/book.XLSX"));
        Assert.True(PathResolver.HaveSameFileName("/a/book.xlsm", "/b/book.xlsx"));
        Assert.False(PathResolver.HaveSameFileName("/a/Book.XLSM", "/a/Other.XLSM"));
        Assert.False(PathResolver.HaveSameFileName(null, "/a/Book.XLSM"));
    }

    [Theory]
    [InlineData("/d/a.docx", "/d/a_\u2764\ufe0f_SELRIZOdocx.htm")]
    [InlineData("", null)]
    public void BuildExtensionSuffixedPathFoldsTheExtensionIntoTheName(string input, string expected)
    {
        // An empty path gives null instead of a suffixed name.
        Assert.Equal(expected, PathResolver.BuildExtensionSuffixedPath(input));
    }

    [Fact]
    public void FindFilePathTrimsATemporaryHostNameWhileReadPathPropertyKeepsIt()
    {
        var document = new OfficeStandIn.OfficeObject().With("FullName", "/d/Report.DOCX~12.tmp");
        Assert.Equal("/d/Report.DOCX", PathResolver.FindFilePath(document));
        // ReadPathProperty returns FullName as stored. Only FindFilePath trims the temporary
        // suffix.
        Assert.Equal("/d/Report.DOCX~12.tmp", PathResolver.ReadPathProperty(document));
        Assert.Null(PathResolver.FindFilePath(new OfficeStandIn.OfficeObject().With("FullName", "")));
    }

    /// <summary>
    /// A temporary or marked copy is looked up among the documents of its application, found by
    /// the application's window handle among the kept instances.
    /// </summary>
    [Fact]
    public void FindFilePathReturnsTheOpenDocumentBehindATemporaryOrMarkedCopy()
    {
        var real = new OfficeStandIn.OfficeObject().With("FullName", "/real/Report.docx");
        var marked = new OfficeStandIn.OfficeObject().With("FullName", "/real/Marked.docx")
            .With("Document", new OfficeStandIn.OfficeObject().With("FullName", "/t/${asd1asd}$Marked.docx"));
        // The application carries the same handle, 5151, under both properties, so it can be
        // matched to the cached entry.
        var app = new OfficeStandIn.OfficeObject().With(RuntimeProbe.zc(720586298), 5151).With("Hwnd", 5151)
            .With("Documents", new OfficeStandIn.OfficeObject().WithItem("Report.docx", real).WithItem("Marked.docx", marked));
        // The cache is static. The entry is removed in finally so it cannot leak into other tests.
        ComObjectCache.AddEntry("/real/Report.docx", new ComObjectCache.WindowInfo(app, real));
        try
        {
            var temporary = new OfficeStandIn.OfficeObject().With("FullName", "/tmp/Report.docx~12.tmp").With("Application", app);
            Assert.Equal("/real/Report.docx", PathResolver.FindFilePath(temporary));
            var copy = new OfficeStandIn.OfficeObject().With("FullName", "/t/${asd1asd}$Marked.docx").With("Application", app);
            Assert.Equal("/real/Marked.docx", PathResolver.FindFilePath(copy));
        }
        finally
        {
            ComObjectCache.RemoveByKey("/real/Report.docx");
        }
    }
}
