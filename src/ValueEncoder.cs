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
            return (byte[])bytes.Clone();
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

    public static byte[] Encode(object message, ulong length, BlockCipherEngine engine, RandomNumberGenerator random)
    {
        throw new NotImplementedException("pending: licence");
    }
}
