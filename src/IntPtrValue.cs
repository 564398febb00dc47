/// <summary>
/// Native signed integer value under kind code 0 (the TypeHelpers code for nint).
/// </summary>
internal sealed class IntPtrValue : DataValue
{
    private readonly System.IntPtr value;

    public IntPtrValue(System.IntPtr value) : base(0)
    {
        this.value = value;
    }

    public System.IntPtr GetIntPtr()
    {
        return value;
    }
}
