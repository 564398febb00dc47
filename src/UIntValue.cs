/*
 * Holds one unsigned 32-bit number as a DataValue of kind 3, which CopyFrom also accepts as its
 * own kind. A value arrives through the typed setter, through BoxedValue from a boxed number, or
 * through CopyFrom from another DataValue whose kind code selects the cast.
 */
using System;

internal sealed class UIntValue : DataValue
{
    uint value;

    public UIntValue() : base(3)
    {
    }

    public new uint Value()
    {
        return this.value;
    }

    public void SetValue(uint newValue)
    {
        this.value = newValue;
    }

    public override object BoxedValue
    {
        get
        {
            return this.Value();
        }
        set
        {
            // Numeric types are cast directly, so in the default unchecked context negative
            // integers wrap, e.g. an int or short of -1 becomes 4294967295, a long keeps only its
            // low 32 bits, and a float or double of 3.7 becomes 3.
            if (value is short)
            {
                this.SetValue((uint)((short)value));
            }
            else if (value is int)
            {
                this.SetValue((uint)((int)value));
            }
            else if (value is long)
            {
                this.SetValue((uint)((long)value));
            }
            else if (value is ulong)
            {
                this.SetValue((uint)((ulong)value));
            }
            else if (value is float)
            {
                this.SetValue((uint)((float)value));
            }
            else if (value is double)
            {
                this.SetValue((uint)((double)value));
            }
            else
            {
                // Every other type, including uint, byte, ushort, bool and string, goes through
                // Convert.ToUInt32, which throws OverflowException for out-of-range values, parses
                // strings and turns null into 0.
                this.SetValue(System.Convert.ToUInt32(value));
            }
        }
    }

    public override DataValue Clone()
    {
        UIntValue copy = new UIntValue();
        copy.SetValue(this.value);
        // The copy receives the same tag as this object, alongside the number.
        copy.SetTag(this.GetTag());
        return copy;
    }

    public override DataValue CopyFrom(DataValue value)
    {
        // The source's tag is applied before the type switch, so it is set even
        // when the switch throws.
        this.SetTag(value.GetTag());
        // Each kind code selects the concrete class the source is cast to, so a source whose kind
        // does not match its class throws InvalidCastException.
        switch (value.GetKind())
        {
            case 0x0f:
                this.SetValue((uint)System.Convert.ToByte(((ByteValue)value).GetBool()));
                break;

            case 0x0c:
                this.SetValue((uint)((ByteValue3)value).GetValue());
                break;

            case 0x1a:
                this.SetValue((uint)((DoubleValue)value).GetShort());
                break;

            case 1:
                this.SetValue((uint)((Int32Value)value).GetInt());
                break;

            case 0x11:
                this.SetValue((uint)((SByteValue)value).GetSByteValue());
                break;

            case 0x10:
                this.SetValue((uint)((UInt16Value)value).GetValue());
                break;

            case 3:
                this.SetValue(((UIntValue)value).Value());
                break;

            case 0x0d:
                this.SetValue((uint)((UInt32Value)value).GetLong());
                break;

            case 14:
                this.SetValue((uint)((ULongNode)value).GetULong());
                break;

            case 0x13:
                this.SetValue(System.Convert.ToUInt32(((DateValue)value).GetEnum()));
                break;

            case 7:
                this.SetValue(System.Convert.ToUInt32(((CharValue)value).GetChar()));
                break;

            case 0:
                // IntPtr.ToInt32 throws OverflowException in a 64-bit process when the value does
                // not fit in 32 bits; a negative result then wraps in the uint cast.
                this.SetValue((uint)((IntPtrValue)value).GetIntPtr().ToInt32());
                break;

            case 20:
                this.SetValue((uint)((NativeUIntValue)value).GetValue());
                break;

            case 0x16:
                this.SetValue((uint)((ByteValue2)value).GetFloat());
                break;

            case 8:
                this.SetValue((uint)((ErrorValue)value).GetDouble());
                break;

            default:
                throw new ArgumentOutOfRangeException();
        }
        // Returns this object, so the call can be chained.
        return this;
    }
}
