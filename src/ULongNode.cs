/// <summary>
/// Unsigned 64-bit value under kind code 14.
/// </summary>
internal sealed class ULongNode : DataValue
{
    private readonly ulong value;

    public ULongNode(ulong value) : base(14)
    {
        this.value = value;
    }

    public ulong GetULong()
    {
        return value;
    }
}
