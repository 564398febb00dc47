/*
 * Holds a native-sized unsigned integer as one kind of DataValue, with kind code 20, and converts
 * values of other DataValue kinds into it. AssignFrom dispatches on the source's kind code, casts
 * the source to its concrete class and widens or narrows that class's value to nuint. Duplicate
 * returns an independent copy with the same value and tag.
 */
using System;

internal sealed class NativeUIntValue : DataValue
{
    private nuint storedValue;

    /// <summary>
    /// 20 is the kind code AssignFrom recognises for another NativeUIntValue.
    /// TypeHelpers.GetTypeCode also maps typeof(nuint) to 20.
    /// </summary>
    public NativeUIntValue()
        : base(20)
    {
    }

    public new nuint GetValue()
    {
        return storedValue;
    }

    public void SetValue(nuint newValue)
    {
        storedValue = newValue;
    }

    /// <summary>
    /// Copy carries both the stored value and the tag of the source.
    /// </summary>
    public override DataValue Duplicate()
    {
        NativeUIntValue copy = new NativeUIntValue();
        copy.SetValue(storedValue);
        copy.SetTag(GetTag());
        return copy;
    }

    public override object Value
    {
        get
        {
            return GetValue();
        }
        set
        {
            // This is an unboxing cast, so the object must be a boxed nuint. A boxed uint or ulong
            // throws InvalidCastException.
            SetValue((nuint)value);
        }
    }

    public override DataValue AssignFrom(DataValue source)
    {
        // The source's tag is taken over before conversion, so it is already updated if the
        // conversion below throws.
        SetTag(source.GetTag());
        switch (source.GetKind())
        {
            case 20:
                SetValue(((NativeUIntValue)source).GetValue());
                break;
            case 12:
                SetValue((uint)((ByteValue3)source).GetValue());
                break;
            case 1:
                // Casting through ulong sign-extends a negative int in the default unchecked
                // context, so -1 becomes the largest nuint value.
                SetValue((nuint)(ulong)((Int32Value)source).GetInt());
                break;
            case 16:
                SetValue((uint)((UInt16Value)source).GetValue());
                break;
            case 3:
                SetValue((UIntPtr)((UIntValue)source).Value());
                break;
            case 13:
                SetValue((nuint)(ulong)((UInt32Value)source).GetLong());
                break;
            case 14:
                SetValue((UIntPtr)((ULongNode)source).GetULong());
                break;
            case 7:
                SetValue((nuint)((CharValue)source).GetChar());
                break;
            case 22:
                // The fractional part of the float is dropped by the cast.
                SetValue((nuint)(ulong)((ByteValue2)source).GetFloat());
                break;
            case 19:
                SetValue(new UIntPtr(System.Convert.ToUInt64(((DateValue)source).GetEnum())));
                break;
            case 8:
                SetValue((nuint)(ulong)((ErrorValue)source).GetDouble());
                break;
            // Kinds that are not listed are rejected. Examples are 17, 26, 15 and 10, which
            // TypeHelpers gives to sbyte, short, bool and string.
            default:
                throw new ArgumentOutOfRangeException();
        }
        return this;
    }
}
