/// <summary>
/// Unsigned 16-bit value under kind code 16. GetValue hides the base's boxed GetValue slot.
/// </summary>
internal sealed class UInt16Value : DataValue
{
    private readonly ushort value;

    public UInt16Value(ushort value) : base(16)
    {
        this.value = value;
    }

    public new ushort GetValue()
    {
        return value;
    }
}
