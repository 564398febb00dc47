/// <summary>
/// 64-bit integer value under kind code 13 (the TypeHelpers code for long), despite the class name.
/// </summary>
internal sealed class UInt32Value : DataValue
{
    private readonly long value;

    public UInt32Value(long value) : base(13)
    {
        this.value = value;
    }

    public long GetLong()
    {
        return value;
    }
}
