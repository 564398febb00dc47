/*
 * Holds one 32-bit integer as the DataValue of kind 1 and fills it from boxed numbers or from
 * other DataValue kinds. SetValue narrows a boxed object by its runtime type, and CopyFrom picks
 * the source's accessor by its kind number and casts the source to the matching subclass; both end
 * in SetInt. Duplicate and CopyFrom carry the tag along with the number.
 */
using System;

internal sealed class Int32Value : DataValue
{
    private int value;

    /// <summary>
    /// Kind 1 is the number CopyFrom tests for when the source is itself an Int32Value.
    /// </summary>
    public Int32Value() : base(1)
    {
    }

    public Int32Value(int value) : this()
    {
        this.value = value;
    }

    public int GetInt()
    {
        return value;
    }

    public void SetInt(int value)
    {
        this.value = value;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override object GetValue()
    {
        return GetInt();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override void SetValue(object value)
    {
        int converted;
        // These explicit casts truncate instead of range-checking as Convert.ToInt32 does: in an
        // unchecked context a uint of 4294967295 becomes -1, a double of 3.7 becomes 3, and 3.5
        // becomes 3 where Convert would round to 4.
        switch (value)
        {
            case ushort ushortValue:
                converted = ushortValue;
                break;
            case uint uintValue:
                converted = (int)uintValue;
                break;
            case long longValue:
                converted = (int)longValue;
                break;
            case ulong ulongValue:
                converted = (int)ulongValue;
                break;
            case float floatValue:
                converted = (int)floatValue;
                break;
            case double doubleValue:
                converted = (int)doubleValue;
                break;
            default:
                // Other types, such as int, short, byte, bool or a numeric string, go through
                // Convert.ToInt32, which throws when the value is outside the int range; a null
                // argument yields 0.
                converted = Convert.ToInt32(value);
                break;
        }

        SetInt(converted);
    }

    public override DataValue Duplicate()
    {
        Int32Value val = new Int32Value();
        val.SetInt(value);
        // The copy carries over the value and the tag.
        val.SetTag(GetTag());
        return val;
    }

    public override DataValue CopyFrom(DataValue dt)
    {
        // The tag is taken before the kind switch, so it changes even when an unsupported
        // kind then throws.
        SetTag(dt.GetTag());
        int converted;
        // The kind number decides which subclass dt is cast to; kind 15 gives 0 or 1 from its
        // bool, and kind 13 goes through Convert.ToInt32, which throws on overflow, unlike the
        // plain casts used for kinds 0, 14 and 3.
        switch (dt.GetKind())
        {
            case 15:
                converted = Convert.ToByte(((ByteValue)dt).GetBool());
                break;
            case 12:
                converted = ((ByteValue3)dt).GetValue();
                break;
            case 26:
                converted = ((DoubleValue)dt).GetShort();
                break;
            case 1:
                converted = ((Int32Value)dt).GetInt();
                break;
            case 17:
                converted = ((SByteValue)dt).GetSByteValue();
                break;
            case 16:
                converted = ((UInt16Value)dt).GetValue();
                break;
            case 13:
                converted = Convert.ToInt32(((UInt32Value)dt).GetLong());
                break;
            case 19:
                converted = Convert.ToInt32(((DateValue)dt).GetEnum());
                break;
            case 7:
                converted = Convert.ToInt32(((CharValue)dt).GetChar());
                break;
            case 0:
                converted = (int)((IntPtrValue)dt).GetIntPtr();
                break;
            case 20:
                converted = (int)(uint)((NativeUIntValue)dt).GetValue();
                break;
            case 22:
                converted = (int)((ByteValue2)dt).GetFloat();
                break;
            case 8:
                converted = (int)((ErrorValue)dt).GetDouble();
                break;
            case 14:
                converted = (int)((ULongNode)dt).GetULong();
                break;
            case 3:
                converted = (int)((UIntValue)dt).Value();
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        SetInt(converted);
        return this;
    }
}
