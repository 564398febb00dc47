using System;
using Org.BouncyCastle.Math;

/// <summary>
/// Arbitrary-precision integer; BouncyCastle's BigInteger does the work.
/// </summary>
internal sealed class BigNumber
{
    private readonly BigInteger value;

    /// <summary>
    /// sign is -1, 0 or 1; magnitude is big-endian and unsigned.
    /// </summary>
    public BigNumber(int sign, byte[] magnitude)
    {
        this.value = new BigInteger(sign, magnitude);
    }

    public static BigNumber biv(ulong value)
    {
        byte[] magnitude = BitConverter.GetBytes(value);
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(magnitude);
        }
        return new BigNumber(1, magnitude);
    }

    internal BigInteger ToBigInteger()
    {
        return this.value;
    }
}
