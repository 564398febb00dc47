/*
 * Encrypts a byte range in place with an XXTEA-style block cipher: the bytes are packed into
 * little-endian 32-bit words, mixed over several rounds with a four-word key, then written back to
 * the same positions.
 */
using System;

internal static class XxteaCipher
{
    private static uint Mix(uint sum, uint y, uint z, int index, uint limit, uint[] key)
    {
        // The key word is picked by the low two bits of index XORed with limit; index 5 with limit
        // 2 uses key[1 ^ 2], which is key[3].
        return (((z >> 5) ^ (y << 2)) + ((y >> 3) ^ (z << 4))) ^ ((sum ^ y) + (key[(index & 3) ^ limit] ^ z));
    }

    public static void Encrypt(byte[] dataInfo, int pos, int len, byte[] keyInfo)
    {

        if (dataInfo.Length == 0) return;
        // At least two words are required, so EncryptBlock always has a neighbour for each word;
        // 12 bytes are accepted, while 10 or 4 are rejected.
        if (pos + len > dataInfo.Length || len % 4 != 0 || len < 8)
            throw new ArgumentException();
      

        if (keyInfo == null || keyInfo.Length > 16)
            throw new ArgumentNullException();
     

        uint[] val = new uint[len / 4];
        ToUInt32Array(dataInfo, pos, len, val, 0);

        uint[] key = new uint[4];
        // Key bytes fill the key words in order, and words beyond the key's length stay zero, so
        // an 8-byte key leaves key[2] and key[3] at 0.
        ToUInt32Array(keyInfo, 0, keyInfo.Length, key, 0);

        EncryptBlock(val, key);

        ToByteArray(val, 0, val.Length, dataInfo, pos);
    }

    private static void EncryptBlock(uint[] valInfo, uint[] keyInfo)
    {
        int _end = valInfo.Length - 1;
        if (_end < 1)
            return;

        uint y, z = valInfo[_end];

        int j;
        uint sum = 0;

        const uint _delta = 0x9e3779b9;
        // Fewer rounds run as blocks grow: 2 words give 6 + 26 = 32 rounds, 4 words give 6 + 13 =
        // 19.
        int logr = 6 + 52 / (_end + 1);
        while (0 < logr--)
        {
            sum += _delta;
            uint l = (sum >> 2) & 3;

            for (j = 0; j < _end; j++)
            {
                y = valInfo[j + 1];
                z = unchecked(valInfo[j] += Mix(sum, y, z, j, l, keyInfo));
            }

            y = valInfo[0];
            // The last word wraps around and uses the first word, already updated in this round,
            // as its neighbour.
            z = unchecked(valInfo[_end] += Mix(sum, y, z, j, l, keyInfo));
        }
    }

    private static uint[] ToUInt32Array(byte[] dataInfo, int offset, int count, uint[] valInfo, int n)
    {
        if (offset + count > dataInfo.Length) throw new ArgumentException();

        int val_len = count / 4;
        if (n + val_len > valInfo.Length) throw new ArgumentException();

        int end = offset + count;
        // Each word takes four bytes with the first as its lowest byte, so bytes 01 02 03 04
        // become 0x04030201; ToByteArray reverses this.
        for (int i = offset, j = n; i < end; i += 4, j++)
            valInfo[j] = dataInfo[i] | (uint)dataInfo[i + 1] << 8 | (uint)dataInfo[i + 2] << 16 | (uint)dataInfo[i + 3] << 24;

        return valInfo;
    }

    private static void ToByteArray(uint[] valInfo, int offset, int count, byte[] dataInfo, int n)
    {
        if (offset + count > valInfo.Length) throw new ArgumentException();

        int data_len = count * 4;
        if (n + data_len > dataInfo.Length) throw new ArgumentException();

        int end = n + data_len;
        for (int i = n, j = offset; i < end; i += 4, j++)
        {
            uint _val = valInfo[j];
            dataInfo[i] = (byte)_val;
            dataInfo[i + 1] = (byte)(_val >> 8);
            dataInfo[i + 2] = (byte)(_val >> 16);
            dataInfo[i + 3] = (byte)(_val >> 24);
        }
    }
}
