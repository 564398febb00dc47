/*
 * Holds a reference to another DataValue as the value of kind 2.
 */
using System;

internal sealed class ObjectValue : OpaqueDataValue
{
    private DataValue value;

    public ObjectValue() : base(2)
    {
    }

    /// <summary>
    /// This hides rather than overrides the base GetValue, so a call through a base-typed reference
    /// doesn't reach it.
    /// </summary>
    public new DataValue GetValue()
    {
        return value;
    }

    public void SetValue(DataValue value)
    {
        this.value = value;
    }

    public override DataValue CopyFrom(DataValue dt)
    {
        SetTag(dt.GetTag());
        if (dt.GetKind() == 2)
        {
            SetValue(((ObjectValue)dt).GetValue());
        }
        else
        {
            throw new ArgumentOutOfRangeException();
        }
        return this;
    }

    public override DataValue Duplicate()
    {
        ObjectValue val = new ObjectValue();
        // The copy shares the held DataValue instead of duplicating it.
        val.SetValue(GetValue());
        val.SetTag(GetTag());
        return val;
    }
}
