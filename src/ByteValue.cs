/// <summary>
/// Boolean value under kind code 15 (the TypeHelpers code for bool), despite the class name.
/// </summary>
internal sealed class ByteValue : DataValue
{
    private readonly bool value;

    public ByteValue(bool value) : base(15)
    {
        this.value = value;
    }

    public bool GetBool()
    {
        return value;
    }
}
