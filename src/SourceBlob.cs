using Org.BouncyCastle.Crypto.Parameters;

/// <summary>
/// An RSA key: modulus and exponent, private or public; BouncyCastle's RsaKeyParameters.
/// </summary>
internal sealed class SourceBlob : RsaKeyParameters
{
    public SourceBlob(bool isPrivate, BigNumber modulus, BigNumber exponent)
        : base(isPrivate, modulus.ToBigInteger(), exponent.ToBigInteger())
    {
    }
}
