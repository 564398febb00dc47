using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Turns the values SignatureVerifier checks into bytes.
/// </summary>
internal static class ValueEncoder
{
    /// <summary>
    /// A byte array as it is, a string as UTF-8, a sequence as its elements' encodings one after
    /// the other, any other value as the UTF-8 of its invariant text.
    /// </summary>
    public static byte[] Encode(object value)
    {
        if (value is byte[] bytes)
        {
            return bytes;
        }
        if (!(value is string) && value is IEnumerable sequence)
        {
            using (MemoryStream joined = new MemoryStream())
            {
                foreach (object item in sequence)
                {
                    byte[] part = Encode(item);
                    joined.Write(part, 0, part.Length);
                }
                return joined.ToArray();
            }
        }
        return Encoding.UTF8.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The message's encoding run through the engine in blocks of its input size, the outputs
    /// joined and cut to at most length bytes.
    /// </summary>
    public static byte[] Encode(object message, ulong length, BlockCipherEngine engine, RandomNumberGenerator random)
    {
        byte[] data = Encode(message);
        int blockSize = engine.__nf73333ed0164304ec7871abb();
        byte[] block = new byte[engine.__n709c9bd2f0b00244e6c30704()];
        using (MemoryStream joined = new MemoryStream())
        {
            for (int offset = 0; offset < data.Length; offset += blockSize)
            {
                int written = engine.__nf73333ed0164304ec7871abb(data, offset, Math.Min(blockSize, data.Length - offset), block, 0, random);
                joined.Write(block, 0, written);
            }
            if ((ulong)joined.Length > length)
            {
                joined.SetLength((long)length);
            }
            return joined.ToArray();
        }
    }
}
