using System;
using System.Reflection;

/// <summary>
/// Base of the value classes: a kind code (bej(), fixed by the constructor and matching
/// TypeHelpers.TypeCodes), a tag (bej(x) sets it, iyo() reads it) and three slots that the
/// subclasses fill under different names: the boxed value (Value, GetValue/SetValue, BoxedValue,
/// GetBoxedValue/SetBoxedValue), the clone (Clone, __n06eefecff9551e6d1ec2d02a) and the copy from
/// another value (CopyFrom, AssignFrom). A name a subclass does not override forwards to the name of
/// the same slot that it does override; with none overridden the slot throws NotSupportedException.
/// </summary>
internal abstract class DataValue
{
    private readonly int kind;

    private object tag;

    protected DataValue(int kind)
    {
        this.kind = kind;
    }

    public int bej()
    {
        return this.kind;
    }

    public void bej(object tag)
    {
        this.tag = tag;
    }

    public object iyo()
    {
        return this.tag;
    }

    public virtual object Value
    {
        get
        {
            return this.ReadBoxed();
        }
        set
        {
            this.WriteBoxed(value);
        }
    }

    public virtual object GetValue()
    {
        return this.ReadBoxed();
    }

    public virtual void SetValue(object value)
    {
        this.WriteBoxed(value);
    }

    public virtual object BoxedValue
    {
        get
        {
            return this.ReadBoxed();
        }
        set
        {
            this.WriteBoxed(value);
        }
    }

    public virtual object GetBoxedValue()
    {
        return this.ReadBoxed();
    }

    public virtual void SetBoxedValue(object value)
    {
        this.WriteBoxed(value);
    }

    public virtual DataValue Clone()
    {
        return this.CloneSlot();
    }

    public virtual DataValue __n06eefecff9551e6d1ec2d02a()
    {
        return this.CloneSlot();
    }

    public virtual DataValue CopyFrom(DataValue source)
    {
        return this.CopySlot(source);
    }

    public virtual DataValue AssignFrom(DataValue source)
    {
        return this.CopySlot(source);
    }

    private object ReadBoxed()
    {
        if (this.Overrides("get_Value"))
        {
            return this.Value;
        }
        if (this.Overrides("GetValue"))
        {
            return this.GetValue();
        }
        if (this.Overrides("get_BoxedValue"))
        {
            return this.BoxedValue;
        }
        if (this.Overrides("GetBoxedValue"))
        {
            return this.GetBoxedValue();
        }
        throw new NotSupportedException();
    }

    private void WriteBoxed(object value)
    {
        if (this.Overrides("set_Value"))
        {
            this.Value = value;
        }
        else if (this.Overrides("SetValue"))
        {
            this.SetValue(value);
        }
        else if (this.Overrides("set_BoxedValue"))
        {
            this.BoxedValue = value;
        }
        else if (this.Overrides("SetBoxedValue"))
        {
            this.SetBoxedValue(value);
        }
        else
        {
            throw new NotSupportedException();
        }
    }

    private DataValue CloneSlot()
    {
        if (this.Overrides("Clone"))
        {
            return this.Clone();
        }
        if (this.Overrides("__n06eefecff9551e6d1ec2d02a"))
        {
            return this.__n06eefecff9551e6d1ec2d02a();
        }
        throw new NotSupportedException();
    }

    private DataValue CopySlot(DataValue source)
    {
        if (this.Overrides("CopyFrom"))
        {
            return this.CopyFrom(source);
        }
        if (this.Overrides("AssignFrom"))
        {
            return this.AssignFrom(source);
        }
        throw new NotSupportedException();
    }

    /// <summary>
    /// True when a class between the runtime type and this base overrides the named member of this
    /// base; members that only share the name (hidden with new, or other overloads) do not count.
    /// </summary>
    private bool Overrides(string name)
    {
        for (Type type = this.GetType(); type != typeof(DataValue); type = type.BaseType)
        {
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (method.Name == name && method.GetBaseDefinition().DeclaringType == typeof(DataValue))
                {
                    return true;
                }
            }
        }
        return false;
    }
}
