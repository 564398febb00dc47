/// <summary>
/// Single-precision value under kind code 22 (the TypeHelpers code for float), despite the class name.
/// </summary>
internal sealed class ByteValue2 : DataValue
{
    private readonly float value;

    public ByteValue2(float value) : base(22)
    {
        this.value = value;
    }

    public float GetFloat()
    {
        return value;
    }
}
