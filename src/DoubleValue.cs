/// <summary>
/// 16-bit integer value under kind code 26 (the TypeHelpers code for short), despite the class name; the copy switches assign it to int without a cast.
/// </summary>
internal sealed class DoubleValue : DataValue
{
    private readonly short value;

    public DoubleValue(short value) : base(26)
    {
        this.value = value;
    }

    public short GetShort()
    {
        return value;
    }
}
