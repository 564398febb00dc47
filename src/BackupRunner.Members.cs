/// <summary>
/// The VBE window and backup tools of the MCP server.
/// </summary>
internal sealed partial class BackupRunner
{
    private readonly dynamic vbe;
    // Read by FindMatchingFile; nothing assigns it.
    private dynamic lockObject;

    public BackupRunner(object vbe)
    {
        this.vbe = vbe;
    }

    public object flq()
    {
        throw new System.NotImplementedException("pending: MCP server");
    }

    public object flr()
    {
        throw new System.NotImplementedException("pending: MCP server");
    }

    public object fls(string value)
    {
        throw new System.NotImplementedException("pending: MCP server");
    }

    public object flw(string value)
    {
        throw new System.NotImplementedException("pending: MCP server");
    }
}
