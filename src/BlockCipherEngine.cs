using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;

/// <summary>
/// RSA block engine over a SourceBlob key; BouncyCastle's RsaEngine does the arithmetic, wrapped in
/// its PKCS#1 v1.5 encoding when the engine is built to pad its own blocks.
/// </summary>
internal sealed class BlockCipherEngine : jh
{
    private readonly IAsymmetricBlockCipher cipher;

    private readonly bool padded;

    public BlockCipherEngine(bool forEncryption, SourceBlob key, bool padded)
    {
        this.padded = padded;
        this.cipher = padded ? (IAsymmetricBlockCipher)new Pkcs1Encoding(new RsaEngine()) : new RsaEngine();
        this.cipher.Init(forEncryption, key);
    }

    public bool cyb()
    {
        return this.padded;
    }

    public int __n709c9bd2f0b00244e6c30704()
    {
        return this.cipher.GetOutputBlockSize();
    }

    public int __nf73333ed0164304ec7871abb()
    {
        return this.cipher.GetInputBlockSize();
    }

    /// <summary>
    /// The random source is not used: raw RSA needs none and BouncyCastle's padding brings its own.
    /// A raw result shorter than the output block is written right-aligned behind zeros, so the
    /// block keeps its numeric value.
    /// </summary>
    public int __nf73333ed0164304ec7871abb(byte[] input, int inputOffset, int length, byte[] output, int outputOffset, RandomNumberGenerator random)
    {
        byte[] result = this.cipher.ProcessBlock(input, inputOffset, length);
        int lead = this.padded ? 0 : Math.Max(0, this.cipher.GetOutputBlockSize() - result.Length);
        Array.Clear(output, outputOffset, lead);
        Buffer.BlockCopy(result, 0, output, outputOffset + lead, result.Length);
        return lead + result.Length;
    }

    public void Dispose()
    {
    }
}
