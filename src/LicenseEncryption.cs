/*
 * Declares internal contracts for a sized block transform that writes into a caller's output
 * buffer using a supplied random source, and for a disposable accessor that reads and writes
 * single bytes by index.
 */
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

internal interface IBlockTransform
{
    int GetBlockSize();
    int GetKeySize();
    int TransformBlock(byte[] input, int inputOffset, int inputCount, byte[] output, int outputOffset, RandomNumberGenerator random);
}

internal interface IByteAccessor : IDisposable
{
    void ReadByteAt(int index, out byte value);
    void WriteByteAt(int index, ref byte value);
}
