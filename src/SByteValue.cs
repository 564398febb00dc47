/// <summary>
/// Signed byte value under kind code 17.
/// </summary>
internal sealed class SByteValue : DataValue
{
    private readonly sbyte value;

    public SByteValue(sbyte value) : base(17)
    {
        this.value = value;
    }

    public sbyte GetSByteValue()
    {
        return value;
    }
}
