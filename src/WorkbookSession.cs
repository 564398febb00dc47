/// <summary>
/// The engine SyncService keeps in SessionState: it tells whether VBA can be reached now and, after
/// a VBA error, re-reads the document path of the session.
/// </summary>
internal sealed class WorkbookSession
{
    private readonly object application;
    private string path;

    public WorkbookSession(object application, object document, string name, object project, string path, int kind)
    {
        this.application = application;
        this.path = path;
    }

    /// <summary>
    /// Ready when a VBE is at hand: the one given to the constructor, else the one attached in
    /// SessionState.
    /// </summary>
    public bool IsReady()
    {
        return this.application != null || SessionState.Vbe != null;
    }

    /// <summary>
    /// Takes the document path SessionState holds now; keeps the earlier path when none is held.
    /// </summary>
    public string ReadPath()
    {
        var current = SessionState.GetDocumentPath();
        if (!string.IsNullOrEmpty(current))
        {
            this.path = current;
        }

        return this.path;
    }
}
