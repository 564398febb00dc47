/// <summary>
/// Holds a mutable on/off flag with a text label; the constructor routes both values through the
/// setters, and the label may be null.
/// </summary>
internal sealed class LabeledFlag
{
    bool enabled;
    string label;

    internal LabeledFlag(bool enabled, string label)
    {
        this.SetEnabled(enabled);
        this.SetLabel(label);
    }

    internal bool Enabled()
    {
        return this.enabled;
    }

    internal void SetEnabled(bool enabled)
    {
        this.enabled = enabled;
    }

    internal string Label()
    {
        return this.label;
    }

    internal void SetLabel(string s)
    {
        this.label = s;
    }
}
