/*
 * Wraps a reflected MethodBase as the DataValue of kind 21, and can copy one only from another
 * value of that kind.
 */
using System;
using System.Reflection;

internal sealed class MethodValue : DataValue
{
    private MethodBase method;

    public MethodValue() : base(21)
    {
    }

    public MethodBase GetMethod()
    {
        return method;
    }

    public void SetMethod(MethodBase method)
    {
        this.method = method;
    }

    public IntPtr GetFunctionPointer()
    {
        // Throws NullReferenceException when no method has been set, because GetMethod then
        // returns null.
        return GetMethod().MethodHandle.GetFunctionPointer();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override object GetValue()
    {
        return GetMethod();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void SetValue(object value)
    {
        // A value that isn't a MethodBase fails the cast with InvalidCastException; null is stored
        // as is.
        SetMethod((MethodBase)value);
    }

    public override DataValue CopyFrom(DataValue dt)
    {
        // The tag is copied before the kind check, so a rejected source still changes it.
        SetTag(dt.GetTag());
        if (dt.GetKind() == 21)
        {
            SetMethod(((MethodValue)dt).GetMethod());
        }
        else
        {
            throw new ArgumentOutOfRangeException();
        }
        return this;
    }

    public override DataValue Duplicate()
    {
        MethodValue val = new MethodValue();
        // The copy refers to the same MethodBase instance.
        val.SetMethod(method);
        val.SetTag(GetTag());
        return val;
    }
}
