/*
 * Reads primitive values, characters and length-prefixed strings from a ByteSource in the manner
 * of BinaryReader, decoding text with a UTF-8 Decoder. FillBuffer first gathers fixed-size values
 * into the small buffer, and each reader then assembles its value from those bytes. Most
 * multi-byte numbers use a permuted byte order rather than plain little-endian: bytes 01 02 03 04
 * read by ReadInt32 give 0x04020301. Floating-point and decimal values are rebuilt by reordering
 * the bytes into scratch storage. A ChunkedByteStream source gets a direct path for ReadInt32 and
 * for decoding characters straight from its own buffer. The decoder keeps state between calls, so
 * a partial multibyte character carries over into the next read.
 */
using System;
using System.IO;
using System.Text;

internal sealed class StreamBinaryReader : IDisposable
{
    private ByteSource stream;

    private byte[] buffer;

    private Decoder decoder;

    private byte[] byteBuffer;

    private char[] singleChar;

    private char[] charBuffer;

    /// <summary>
    /// The most chars 128 bytes can decode to. It sizes charBuffer so that each 128-byte chunk of
    /// ReadString fits.
    /// </summary>
    private int maxCharsSize;

    private bool isTwoBytesPerChar;

    private bool isChunkedStream;

    private byte[] scratchBytes;

    private MemoryStream scratchStream;

    private BinaryReader scratchReader;

    public StreamBinaryReader(ByteSource source)
        : this(source, new UTF8Encoding())
    {
    }

    private StreamBinaryReader(ByteSource source, Encoding encoding)
    {
        if (source == null)
        {
            throw new ArgumentNullException();
        }
        if (encoding == null)
        {
            throw new ArgumentNullException();
        }
        if (!source.CanRead())
        {
            throw new ArgumentException();
        }
        stream = source;
        decoder = encoding.GetDecoder();
        maxCharsSize = encoding.GetMaxCharCount(128);
        // Raised to at least 16 because ReadDecimal calls FillBuffer(16), which writes 16 bytes
        // into buffer.
        int bufferSize = encoding.GetMaxByteCount(1);
        if (bufferSize < 16)
        {
            bufferSize = 16;
        }
        buffer = new byte[bufferSize];
        charBuffer = null;
        byteBuffer = null;
        // With the UTF8Encoding that the public constructor passes, this is false.
        isTwoBytesPerChar = encoding is UnicodeEncoding;
        // Checked once here. ReadInt32 and ReadCharsInternal later cast stream to
        // ChunkedByteStream on the strength of this flag.
        isChunkedStream = stream is ChunkedByteStream;
    }

    public ByteSource GetBaseStream()
    {
        return stream;
    }

    public void Close()
    {
        Dispose(true);
    }

    /// <summary>
    /// Clears the stream field before closing the source, so EnsureOpen fails from then on even if
    /// Close throws. A second call finds source null and closes nothing.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (disposing)
        {
            ByteSource source = stream;
            stream = null;
            source?.Close();
        }
        stream = null;
        buffer = null;
        decoder = null;
        byteBuffer = null;
        singleChar = null;
        charBuffer = null;
    }

    void IDisposable.Dispose()
    {
        Dispose(true);
    }

    /// <summary>
    /// Also returns -1 for a stream that cannot seek, so -1 does not by itself mean end of input.
    /// The char is actually read and the position is then restored.
    /// </summary>
    public int PeekChar()
    {
        EnsureOpen();
        if (!stream.CanSeek())
        {
            return -1;
        }
        long position = stream.GetPosition();
        int next = Read();
        stream.SetPosition(position);
        return next;
    }

    public int Read()
    {
        EnsureOpen();
        return ReadCharInternal();
    }

    /// <summary>
    /// Any nonzero byte reads as true.
    /// </summary>
    public bool ReadBoolean()
    {
        FillBuffer(1);
        return buffer[0] != 0;
    }

    /// <summary>
    /// Reads straight from the stream without going through buffer. End of input throws a plain
    /// Exception rather than returning -1.
    /// </summary>
    public byte ReadByte()
    {
        EnsureOpen();
        int value = stream.ReadByte();
        if (value == -1)
        {
            throw new Exception();
        }
        return (byte)value;
    }

    public sbyte ReadSByte()
    {
        FillBuffer(1);
        return (sbyte)buffer[0];
    }

    public char ReadChar()
    {
        int value = Read();
        if (value == -1)
        {
            throw new Exception();
        }
        return (char)value;
    }

    /// <summary>
    /// flags follows decimal's layout, with the sign in bit 31 and the scale in bits 16-23. For
    /// example, flags 0x80020000 with low 12345 gives -123.45. A scale above 28 makes the decimal
    /// constructor throw.
    /// </summary>
    private static decimal DecimalFromParts(int low, int middle, int high, int flags)
    {
        bool isNegative = (flags & int.MinValue) != 0;
        byte scale = (byte)(flags >> 16);
        return new decimal(low, middle, high, isNegative, scale);
    }

    /// <summary>
    /// Builds four little-endian 32-bit words, with low from bytes 0-3, middle from 4-7, high from
    /// 8-11 and flags from 12-15. The array needs at least 16 bytes.
    /// </summary>
    internal static decimal DecimalFromBytes(byte[] bytes)
    {
        int low = bytes[0] | (bytes[1] << 8) | (bytes[2] << 0x10) | (bytes[3] << 24);
        int middle = bytes[4] | (bytes[5] << 8) | (bytes[6] << 0x10) | (bytes[7] << 24);
        int high = bytes[8] | (bytes[9] << 8) | (bytes[10] << 0x10) | (bytes[11] << 24);
        int flags = bytes[12] | (bytes[13] << 8) | (bytes[14] << 0x10) | (bytes[15] << 24);
        return DecimalFromParts(low, middle, high, flags);
    }

    /// <summary>
    /// The length prefix counts bytes, not chars. Bytes are read in chunks of up to 128 and decoded
    /// as they arrive, so a 300-byte string is read as 128, 128 and 44 when each Read returns all
    /// it was asked for. A multibyte character split across two chunks is completed by the shared
    /// decoder on the next chunk.
    /// </summary>
    public string ReadString()
    {
        int position = 0;
        EnsureOpen();
        int length = Read7BitEncodedInt();
        if (length < 0)
        {
            throw new IOException();
        }
        if (length == 0)
        {
            return string.Empty;
        }
        byteBuffer = byteBuffer ?? new byte[128];
        charBuffer = charBuffer ?? new char[maxCharsSize];
        StringBuilder builder = null;
        do
        {
            int chunkSize = length - position > 128 ? 128 : (length - position);
            int bytesRead = stream.Read(byteBuffer, 0, chunkSize);
            // Input that ends before length bytes have arrived throws a plain Exception.
            if (bytesRead == 0)
            {
                throw new Exception();
            }
            int charsRead = decoder.GetChars(byteBuffer, 0, bytesRead, charBuffer, 0);
            // This path applies only when the first Read delivers the whole string. A short first
            // read falls through to the StringBuilder path.
            if (position == 0 && bytesRead == length)
            {
                return new string(charBuffer, 0, charsRead);
            }
            builder = builder ?? new StringBuilder(length);
            builder.Append(charBuffer, 0, charsRead);
            position += bytesRead;
        }
        while (position < length);
        return builder.ToString();
    }

    /// <summary>
    /// Returns the number of chars stored. It is fewer than count only when the stream runs out of
    /// bytes.
    /// </summary>
    public int ReadCharsInto(char[] target, int index, int count)
    {
        if (target == null)
        {
            throw new ArgumentNullException(RuntimeProbe.zc(720590583), RuntimeProbe.zc(720590536));
        }
        if (index < 0)
        {
            throw new ArgumentOutOfRangeException();
        }
        if (count < 0)
        {
            throw new ArgumentOutOfRangeException();
        }
        if (target.Length - index < count)
        {
            throw new ArgumentException();
        }
        EnsureOpen();
        return ReadCharsInternal(target, index, count);
    }

    /// <summary>
    /// Each pass asks for as many bytes as chars are still wanted, doubled for UnicodeEncoding and
    /// capped at 128, and decodes them directly into target at index. A read that yields no bytes
    /// ends the loop and returns the chars gathered so far.
    /// </summary>
    private int ReadCharsInternal(char[] target, int index, int count)
    {
        int charsRead = 0;
        int bytesToRead = 0;
        int remaining = count;
        byteBuffer = byteBuffer ?? new byte[128];
        while (remaining > 0)
        {
            bytesToRead = remaining;
            if (isTwoBytesPerChar)
            {
                bytesToRead <<= 1;
            }
            if (bytesToRead > 128)
            {
                bytesToRead = 128;
            }
            // offset is captured before Skip, and Skip's return value is used as the byte count.
            // The decoder then reads from the chunk's own buffer at that offset without copying.
            if (isChunkedStream)
            {
                ChunkedByteStream chunked = (ChunkedByteStream)stream;
                int offset = chunked.GetOffset();
                bytesToRead = chunked.Skip(bytesToRead);
                if (bytesToRead == 0)
                {
                    return count - remaining;
                }
                charsRead = decoder.GetChars(chunked.GetBuffer(), offset, bytesToRead, target, index);
            }
            else
            {
                bytesToRead = stream.Read(byteBuffer, 0, bytesToRead);
                if (bytesToRead == 0)
                {
                    return count - remaining;
                }
                charsRead = decoder.GetChars(byteBuffer, 0, bytesToRead, target, index);
            }
            remaining -= charsRead;
            index += charsRead;
        }
        return count;
    }

    /// <summary>
    /// Feeds the decoder one byte at a time (two for UnicodeEncoding) until it yields a char. A
    /// three-byte UTF-8 sequence therefore takes three passes, with GetChars returning 0 for the
    /// first two. End of input before a complete char returns -1.
    /// </summary>
    private int ReadCharInternal()
    {
        int charsRead = 0;
        int byteCount = 0;
        long position = 0L;
        if (stream.CanSeek())
        {
            position = stream.GetPosition();
        }
        byteBuffer = byteBuffer ?? new byte[128];
        singleChar = singleChar ?? new char[1];
        while (charsRead == 0)
        {
            byteCount = isTwoBytesPerChar ? 2 : 1;
            int nextByte = stream.ReadByte();
            byteBuffer[0] = (byte)nextByte;
            if (nextByte == -1)
            {
                byteCount = 0;
            }
            if (byteCount == 2)
            {
                nextByte = stream.ReadByte();
                byteBuffer[1] = (byte)nextByte;
                if (nextByte == -1)
                {
                    byteCount = 1;
                }
            }
            if (byteCount == 0)
            {
                return -1;
            }
            try
            {
                charsRead = decoder.GetChars(byteBuffer, 0, byteCount, singleChar, 0);
            }
            catch
            {
                if (stream.CanSeek())
                {
                    // The offset passed is the start position minus the current one, which is the
                    // negative of the number of bytes this call consumed. The exception is then
                    // rethrown.
                    stream.Seek(position - stream.GetPosition(), 1);
                }
                throw;
            }
        }
        return singleChar[0];
    }

    /// <summary>
    /// Returns a shorter array when the stream ends early. Buffer.BlockCopy counts bytes, hence 2
    /// bytes per char.
    /// </summary>
    public char[] ReadChars(int count)
    {
        EnsureOpen();
        if (count < 0)
        {
            throw new ArgumentOutOfRangeException();
        }
        char[] chars = new char[count];
        int charsRead = ReadCharsInternal(chars, 0, count);
        if (charsRead != count)
        {
            char[] trimmed = new char[charsRead];
            Buffer.BlockCopy(chars, 0, trimmed, 0, 2 * charsRead);
            chars = trimmed;
        }
        return chars;
    }

    /// <summary>
    /// Makes a single stream Read call and returns its count without looping, unlike ReadBytes.
    /// </summary>
    public int ReadBytesInto(byte[] target, int index, int count)
    {
        if (target == null)
        {
            throw new ArgumentNullException();
        }
        if (index < 0)
        {
            throw new ArgumentOutOfRangeException();
        }
        if (count < 0)
        {
            throw new ArgumentOutOfRangeException();
        }
        if (target.Length - index < count)
        {
            throw new ArgumentException();
        }
        EnsureOpen();
        return stream.Read(target, index, count);
    }

    private void EnsureOpen()
    {
        if (stream == null)
        {
            throw new Exception();
        }
    }

    /// <summary>
    /// Loops until count bytes have arrived or a read returns zero. A short result is trimmed, so
    /// end of input gives a shorter array rather than an exception. A count of 0 yields an empty
    /// array.
    /// </summary>
    public byte[] ReadBytes(int count)
    {
        if (count < 0)
        {
            throw new ArgumentOutOfRangeException();
        }
        EnsureOpen();
        byte[] result = new byte[count];
        int totalRead = 0;
        do
        {
            int bytesRead = stream.Read(result, totalRead, count);
            if (bytesRead == 0)
            {
                break;
            }
            totalRead += bytesRead;
            count -= bytesRead;
        }
        while (count > 0);
        if (totalRead != result.Length)
        {
            byte[] trimmed = new byte[totalRead];
            Buffer.BlockCopy(result, 0, trimmed, 0, totalRead);
            result = trimmed;
        }
        return result;
    }

    /// <summary>
    /// Unlike ReadBytes, this throws when input ends before count bytes have arrived. count must
    /// not exceed buffer's length, which is at least 16. A count of 1 is served by a single
    /// ReadByte.
    /// </summary>
    private void FillBuffer(int count)
    {
        EnsureOpen();
        int offset = 0;
        int bytesRead = 0;
        if (count == 1)
        {
            bytesRead = stream.ReadByte();
            if (bytesRead == -1)
            {
                throw new Exception();
            }
            buffer[0] = (byte)bytesRead;
            return;
        }
        do
        {
            bytesRead = stream.Read(buffer, offset, count - offset);
            if (bytesRead == 0)
            {
                throw new Exception();
            }
            offset += bytesRead;
        }
        while (offset < count);
    }

    /// <summary>
    /// Groups of 7 bits arrive low group first, and a set high bit means more bytes follow. For
    /// example, bytes AC 02 give 0x2C | (2 &lt;&lt; 7) = 300. A fifth byte is accepted, and its
    /// bits beyond 32 are lost in the shift by 28. A sixth byte throws FormatException. The result
    /// can be negative, which ReadString rejects with IOException.
    /// </summary>
    internal int Read7BitEncodedInt()
    {
        int result = 0;
        int shift = 0;
        byte current;
        do
        {
            if (shift == 35)
            {
                throw new FormatException();
            }
            current = ReadByte();
            result |= (current & 0x7F) << shift;
            shift += 7;
        }
        while ((current & 0x80) != 0);
        return result;
    }

    public int ReadInt32()
    {
        if (isChunkedStream)
        {
            return ((ChunkedByteStream)stream).ReadInt32();
        }
        FillBuffer(4);
        return buffer[0] | (buffer[3] << 24) | (buffer[1] << 16) | (buffer[2] << 8);
    }

    /// <summary>
    /// Uses a different order from ReadInt32: bytes 01 02 03 04 give 0x03040102.
    /// </summary>
    public uint ReadUInt32()
    {
        FillBuffer(4);
        return (uint)(buffer[3] << 0x10) | buffer[1] | (uint)(buffer[0] << 8) | (uint)(buffer[2] << 24);
    }

    /// <summary>
    /// The low word comes from bytes 0, 7, 1, 2 and the high word from bytes 4, 3, 6, 5, each
    /// listed least significant first.
    /// </summary>
    public long ReadInt64()
    {
        FillBuffer(8);
        return (uint)((buffer[7] << 8) | (buffer[2] << 24) | buffer[0] | (buffer[1] << 16)) | ((long)(buffer[5] << 24) | (long)(buffer[6] << 16) | buffer[4] | (long)(buffer[3] << 8)) << 32;
    }

    /// <summary>
    /// The low word comes from bytes 6, 4, 2, 5 and the high word from bytes 0, 3, 1, 7, each
    /// listed least significant first.
    /// </summary>
    public ulong ReadUInt64()
    {
        FillBuffer(8);
        return (uint)((buffer[2] << 16) | (buffer[5] << 24) | (buffer[4] << 8) | buffer[6]) | ((ulong)((buffer[1] << 16) | buffer[0] | (buffer[7] << 24) | (buffer[3] << 8)) << 32);
    }

    /// <summary>
    /// Big-endian: bytes 01 02 give 0x0102. ReadUInt16 uses the same order.
    /// </summary>
    public short ReadInt16()
    {
        FillBuffer(2);
        return (short)((buffer[0] << 8) | buffer[1]);
    }

    public ushort ReadUInt16()
    {
        FillBuffer(2);
        return (ushort)(buffer[1] | (buffer[0] << 8));
    }

    /// <summary>
    /// Allocated on first use with 16 bytes, enough for ReadDecimal. ReadSingle, ReadDouble and
    /// ReadDecimal share it, and each call overwrites it.
    /// </summary>
    private byte[] GetScratchBytes()
    {
        return scratchBytes ?? (scratchBytes = new byte[16]);
    }

    /// <summary>
    /// BinaryReader reads little-endian, so the float's bytes, least significant first, are source
    /// bytes 3, 1, 2, 0.
    /// </summary>
    public float ReadSingle()
    {
        FillBuffer(4);
        byte[] scratch = GetScratchBytes();
        scratch[1] = buffer[1];
        scratch[3] = buffer[0];
        scratch[2] = buffer[2];
        scratch[0] = buffer[3];
        return GetScratchReader(scratch).ReadSingle();
    }

    /// <summary>
    /// The double's bytes, least significant first, are source bytes 2, 5, 4, 3, 6, 1, 7, 0.
    /// </summary>
    public double ReadDouble()
    {
        FillBuffer(8);
        byte[] scratch = GetScratchBytes();
        scratch[5] = buffer[1];
        scratch[2] = buffer[4];
        scratch[0] = buffer[2];
        scratch[3] = buffer[3];
        scratch[7] = buffer[0];
        scratch[4] = buffer[6];
        scratch[1] = buffer[5];
        scratch[6] = buffer[7];
        return GetScratchReader(scratch).ReadDouble();
    }

    /// <summary>
    /// Reorders the 16 bytes into DecimalFromBytes's fixed layout. The flags word comes from source
    /// bytes 0, 5, 11, 7, so a scale above 28 there makes the decimal constructor throw.
    /// </summary>
    public decimal ReadDecimal()
    {
        FillBuffer(16);
        byte[] scratch = GetScratchBytes();
        scratch[14] = buffer[11];
        scratch[5] = buffer[12];
        scratch[7] = buffer[9];
        scratch[6] = buffer[1];
        scratch[10] = buffer[8];
        scratch[11] = buffer[10];
        scratch[8] = buffer[3];
        scratch[0] = buffer[14];
        scratch[4] = buffer[15];
        scratch[3] = buffer[13];
        scratch[1] = buffer[2];
        scratch[2] = buffer[6];
        scratch[15] = buffer[7];
        scratch[9] = buffer[4];
        scratch[12] = buffer[0];
        scratch[13] = buffer[5];
        return DecimalFromBytes(scratch);
    }

    /// <summary>
    /// Reuses one MemoryStream and one BinaryReader, rewinding to 0 and overwriting from the start
    /// on each call. All 16 scratch bytes are written even when only 4 or 8 are read. The reader
    /// stays valid only until the next call.
    /// </summary>
    private BinaryReader GetScratchReader(byte[] bytes)
    {
        MemoryStream memory = scratchStream;
        BinaryReader reader = scratchReader;
        if (memory == null)
        {
            scratchStream = (memory = new MemoryStream(8));
            scratchReader = (reader = new BinaryReader(memory));
        }
        else
        {
            reader.BaseStream.Position = 0L;
        }
        memory.Write(bytes, 0, bytes.Length);
        memory.Position = 0L;
        return reader;
    }
}
