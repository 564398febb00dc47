/// <summary>
/// Enum value under kind code 19 (the TypeHelpers code for enums), despite the class name; the copy switches pass it to Convert.
/// </summary>
internal sealed class DateValue : DataValue
{
    private readonly System.Enum value;

    public DateValue(System.Enum value) : base(19)
    {
        this.value = value;
    }

    public System.Enum GetEnum()
    {
        return value;
    }
}
