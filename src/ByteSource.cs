/// <summary>
/// Stream-like source that StreamBinaryReader reads from.
/// </summary>
internal abstract class ByteSource
{
    public abstract bool CanRead();

    public abstract void Close();

    /// <summary>
    /// Reads one byte; -1 at the end.
    /// </summary>
    public abstract int ReadByte();

    /// <summary>
    /// Sets the position.
    /// </summary>
    public abstract void SetPosition(long position);

    /// <summary>
    /// Moves the position by offset from the current position (the reader passes origin 1);
    /// returns the new position.
    /// </summary>
    public abstract long Seek(long offset, int origin);

    /// <summary>
    /// Reads up to count bytes into buffer at offset; returns how many were read, 0 at the end.
    /// </summary>
    public abstract int Read(byte[] buffer, int offset, int count);

    public abstract bool CanSeek();

    public abstract long GetPosition();
}
