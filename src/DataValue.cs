/// <summary>
/// Base of the value classes: a kind code (bej(), fixed by the constructor and matching
/// TypeHelpers.TypeCodes), a tag (bej(x) sets it, iyo() reads it) and three slots that the
/// subclasses fill under different names: the boxed value (Value, GetValue/SetValue, BoxedValue,
/// GetBoxedValue/SetBoxedValue), the clone (Clone, __n06eefecff9551e6d1ec2d02a) and the copy from
/// another value (CopyFrom, AssignFrom). The names of a slot forward to each other in a ring, so any
/// name reaches the one a subclass overrides; a subclass that overrides none must not call them.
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

    public virtual object Value { get => GetValue(); set => SetValue(value); }

    public virtual object GetValue() => BoxedValue;

    public virtual void SetValue(object value) => BoxedValue = value;

    public virtual object BoxedValue { get => GetBoxedValue(); set => SetBoxedValue(value); }

    public virtual object GetBoxedValue() => Value;

    public virtual void SetBoxedValue(object value) => Value = value;

    public virtual DataValue Clone() => __n06eefecff9551e6d1ec2d02a();

    public virtual DataValue __n06eefecff9551e6d1ec2d02a() => Clone();

    public virtual DataValue CopyFrom(DataValue source) => AssignFrom(source);

    public virtual DataValue AssignFrom(DataValue source) => CopyFrom(source);
}
