// Stand-in for the program's hidden strings: the strings are hidden in the original build and are
// not decoded here. Every id is returned as its own digits, so each id stays one distinct key.
using System.Globalization;

internal static class RuntimeProbe
{
    public static string zc(int id)
    {
        return id.ToString(CultureInfo.InvariantCulture);
    }

    public static string GetString(int id)
    {
        return zc(id);
    }

    public static string DecodeString(int id)
    {
        return zc(id);
    }
}

internal static class StringDecoder
{
    public static string zc(int id)
    {
        return RuntimeProbe.zc(id);
    }

    public static string Decode(int id)
    {
        return RuntimeProbe.zc(id);
    }
}
