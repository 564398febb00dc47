/// <summary>
/// Character value under kind code 7, the code the copy switches read it with (TypeHelpers gives char 6 and object 7).
/// </summary>
internal sealed class CharValue : DataValue
{
    private readonly char value;

    public CharValue(char value) : base(7)
    {
        this.value = value;
    }

    public char GetChar()
    {
        return value;
    }
}
