// Stand-in (part of the licence client, see LicenseClient.cs): the account record the licence
// client library behind ActivationForm returns.
/// <summary>
/// A mutable pair of an integer count and a boolean flag, with no checks on either.
/// </summary>
public sealed class ConfigurationRecord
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
