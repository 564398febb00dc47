/// <summary>
/// Base of the small values that report a one-byte kind code, e.g. IntPairValue (3).
/// </summary>
internal abstract class ValueBase
{
    public abstract byte GetKindCode();
}
