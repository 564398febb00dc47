using System;
using System.IO;

/// <summary>
/// ByteSource over a byte array in memory. StreamBinaryReader reads it in place: GetOffset() is the
/// current offset into GetBuffer(), Skip(n) consumes up to n bytes and ReadInt32() reads an Int32.
/// </summary>
internal sealed class ChunkedByteStream : ByteSource
{
    private readonly byte[] buffer;

    private int position;

    private bool isOpen;

    public ChunkedByteStream(byte[] buffer)
    {
        this.buffer = buffer;
        this.isOpen = true;
    }

    public override bool CanRead()
    {
        return this.isOpen;
    }

    public override void Close()
    {
        this.isOpen = false;
    }

    public override int ReadByte()
    {
        if (this.position >= this.buffer.Length)
        {
            return -1;
        }
        return this.buffer[this.position++];
    }

    public override void SetPosition(long position)
    {
        this.position = (int)position;
    }

    public override long Seek(long offset, int origin)
    {
        this.position += (int)offset;
        return this.position;
    }

    public override int Read(byte[] target, int offset, int count)
    {
        int taken = this.Skip(count);
        Buffer.BlockCopy(this.buffer, this.position - taken, target, offset, taken);
        return taken;
    }

    public override bool CanSeek()
    {
        return this.isOpen;
    }

    public override long GetPosition()
    {
        return this.position;
    }

    public int GetOffset()
    {
        return this.position;
    }

    /// <summary>
    /// Moves past up to count bytes and returns how many it moved, 0 at the end.
    /// </summary>
    public int Skip(int count)
    {
        int taken = Math.Max(0, Math.Min(count, this.buffer.Length - this.position));
        this.position += taken;
        return taken;
    }

    public byte[] GetBuffer()
    {
        return this.buffer;
    }

    /// <summary>
    /// Reads four bytes in the order StreamBinaryReader.ReadInt32 uses for other sources ([0]
    /// lowest, then [2], [1], [3] highest), so both paths give the same number.
    /// </summary>
    public int ReadInt32()
    {
        if (this.buffer.Length - this.position < 4)
        {
            throw new EndOfStreamException();
        }
        int p = this.position;
        this.position += 4;
        return this.buffer[p] | (this.buffer[p + 3] << 24) | (this.buffer[p + 1] << 16) | (this.buffer[p + 2] << 8);
    }
}
