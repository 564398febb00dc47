using System;

/// <summary>
/// Integer value wrapper with kind code 1.
/// </summary>
internal sealed class Int32Value : DataValue
{
    private int value;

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
        int num;
        switch (value)
        {
            case ushort num2:
                // Wider and floating inputs are cast unchecked, so out-of-range values wrap or
                // truncate instead of throwing.
                num = num2;
                break;
            case uint num3:
                num = (int)num3;
                break;
            case long num4:
                num = (int)num4;
                break;
            case ulong num5:
                num = (int)num5;
                break;
            case float num6:
                num = (int)num6;
                break;
            case double num7:
                num = (int)num7;
                break;
            default:
                // Other types go through Convert, which throws on overflow or unsupported types.
                num = Convert.ToInt32(value);
                break;
        }

        SetInt(num);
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
        int num = dt.GetKind();
        int num2;
        // Dispatch is by the source's numeric kind code; the cast must match that code or it
        // throws.
        switch (num)
        {
            case 15:
                num2 = Convert.ToByte(((ByteValue)dt).GetBool());
                break;
            case 12:
                num2 = ((ByteValue3)dt).GetValue();
                break;
            case 26:
                num2 = ((DoubleValue)dt).GetShort();
                break;
            case 1:
                num2 = ((Int32Value)dt).GetInt();
                break;
            case 17:
                num2 = ((SByteValue)dt).GetSByteValue();
                break;
            case 16:
                num2 = ((UInt16Value)dt).GetValue();
                break;
            case 13:
                num2 = Convert.ToInt32(((UInt32Value)dt).GetLong());
                break;
            case 19:
                num2 = Convert.ToInt32(((DateValue)dt).GetEnum());
                break;
            case 7:
                num2 = Convert.ToInt32(((CharValue)dt).GetChar());
                break;
            case 0:
                num2 = (int)((IntPtrValue)dt).GetIntPtr();
                break;
            case 20:
                num2 = (int)(uint)((NativeUIntValue)dt).GetValue();
                break;
            case 22:
                num2 = (int)((ByteValue2)dt).GetFloat();
                break;
            case 8:
                num2 = (int)((ErrorValue)dt).GetDouble();
                break;
            case 14:
                num2 = (int)((ULongNode)dt).GetULong();
                break;
            case 3:
                num2 = (int)((UIntValue)dt).Value();
                break;
            default:
                // Any kind not listed is rejected.
                throw new ArgumentOutOfRangeException();
        }

        SetInt(num2);
        return this;
    }
}
