/// <summary>
/// Double-precision value under kind code 8 (the TypeHelpers code for double), despite the class name.
/// </summary>
internal sealed class ErrorValue : DataValue
{
    private readonly double value;

    public ErrorValue(double value) : base(8)
    {
        this.value = value;
    }

    public double GetDouble()
    {
        return value;
    }
}
