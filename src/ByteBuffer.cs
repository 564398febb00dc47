using System.Collections.Generic;

internal sealed partial class ByteBuffer : IByteAccessor, System.IDisposable
{
    /// <summary>
    /// Stored bytes are transformed by position, so raw list contents differ from what ReadByteAt
    /// returns; always go through the accessor methods.
    /// </summary>
    System.Collections.Generic.List<byte> bytes = new System.Collections.Generic.List<byte>();

    public ByteBuffer()
    {
    }

    public int Count
    {
        get
        {
            return this.bytes.Count;
        }
    }

    public void Clear()
    {
        this.bytes.Clear();
    }

    public IByteAccessor CreateEmpty()
    {
        return new ByteBuffer();
    }

    public void Dispose()
    {
        Clear();
        // After Dispose the list is null, so any further call throws.
        this.bytes = null;
    }

    public void ReadByteAt(int index, out byte value)
    {
        value = TransformRead(this.bytes[index], index);
    }

    /// <summary>
    /// Writing past the end pads the gap with transformed zeros, e.g. Count 2 and index 5 adds
    /// slots 2, 3 and 4 before the value lands at 5.
    /// </summary>
    public void WriteByteAt(int index, ref byte value)
    {
        int count = this.bytes.Count;
        while (true)
        {
            if (count > index)
            {
                this.bytes[index] = TransformWrite(value, index);
                return;
            }
            if (count == index)
            {
                this.bytes.Add(TransformWrite(value, count));
                return;
            }
            this.bytes.Add(TransformWrite(0, count));
            count++;
        }
    }

    /// <summary>
    /// Undoes TransformWrite at the same index.
    /// </summary>
    private static byte TransformRead(byte stored, int index)
    {
        return (byte)(stored ^ (byte)(index * 167 + 91));
    }

    /// <summary>
    /// Stores a byte XORed with a mask taken from its position, so equal values (and the zero
    /// padding) differ from slot to slot.
    /// </summary>
    private static byte TransformWrite(byte value, int index)
    {
        return (byte)(value ^ (byte)(index * 167 + 91));
    }
}
