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

    public byte[] ReadPayload(byte[] file)
    {
        throw new NotImplementedException("pending: licence");
    }
}
