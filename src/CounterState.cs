/// <summary>
/// A mutable pair of an integer count and a boolean flag, with no checks on either.
/// </summary>
internal sealed class CounterState
{
    private int count;

    private bool flag;

    public int GetCount()
    {
        return count;
    }

    public void SetCount(int value)
    {
        count = value;
    }

    public bool GetFlag()
    {
        return flag;
    }

    public void SetFlag(bool value)
    {
        flag = value;
    }
}
