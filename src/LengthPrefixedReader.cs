using System;

/// <summary>
/// Reader that SignatureVerifier.ComputeChecksum builds from the encoded values and a limit, and
/// asks for the payload of a file.
/// </summary>
internal sealed class LengthPrefixedReader
{
    private readonly byte[] data;

    private readonly long limit;

    public LengthPrefixedReader(byte[] data, long limit)
    {
        this.data = data;
        this.limit = limit;
    }

    /// <summary>
    /// The file is the signature bytes given to the constructor, a four-byte little-endian length
    /// and that many payload bytes; the payload, or null when the signature differs or the length
    /// exceeds the limit or the file.
    /// </summary>
    public byte[] ReadPayload(byte[] file)
    {
        int start = this.data.Length + 4;
        if (file.Length < start)
        {
            return null;
        }
        for (int i = 0; i < this.data.Length; i++)
        {
            if (file[i] != this.data[i])
            {
                return null;
            }
        }
        long length = (uint)(file[start - 4] | (file[start - 3] << 8) | (file[start - 2] << 16) | (file[start - 1] << 24));
        if (length > this.limit || length > file.Length - start)
        {
            return null;
        }
        byte[] payload = new byte[length];
        Buffer.BlockCopy(file, start, payload, 0, (int)length);
        return payload;
    }
}
