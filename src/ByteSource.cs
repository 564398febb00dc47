/// <summary>
/// Stream-like source that StreamBinaryReader reads from. The overloads of
/// __n72b36255c6556dc506222944 are the reading and positioning members; its no-argument form is
/// ReadByte. CanRead and Close, also without arguments, carry their own names, since C# cannot tell
/// overloads apart by return type.
/// </summary>
internal abstract class ByteSource
{
    public abstract bool CanRead();

    public abstract void Close();

    /// <summary>
    /// Reads one byte; -1 at the end.
    /// </summary>
    public abstract int __n72b36255c6556dc506222944();

    /// <summary>
    /// Sets the position.
    /// </summary>
    public abstract void __n72b36255c6556dc506222944(long position);

    /// <summary>
    /// Moves the position by offset from the current position (the reader passes origin 1);
    /// returns the new position.
    /// </summary>
    public abstract long __n72b36255c6556dc506222944(long offset, int origin);

    /// <summary>
    /// Reads up to count bytes into buffer at offset; returns how many were read, 0 at the end.
    /// </summary>
    public abstract int __n72b36255c6556dc506222944(byte[] buffer, int offset, int count);

    /// <summary>
    /// CanSeek.
    /// </summary>
    public abstract bool __n9a205fefe559ceeb98371cc7();

    /// <summary>
    /// The position.
    /// </summary>
    public abstract long __n50803c11f3c1e754ed2d0e39();
}
