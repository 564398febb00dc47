/// <summary>
/// Base of the value classes: a kind code (GetKind(), fixed by the constructor and matching
/// TypeHelpers.TypeCodes), a tag (SetTag(x) sets it, GetTag() reads it) and three slots that the
/// subclasses fill under different names: the boxed value (Value, GetValue/SetValue, BoxedValue,
/// GetBoxedValue/SetBoxedValue), the clone (Clone, Duplicate) and the copy from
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

    public int GetKind()
    {
        return this.kind;
    }

    public void SetTag(object tag)
    {
        this.tag = tag;
    }

    public object GetTag()
    {
        return this.tag;
    }

    public virtual object Value { get => GetValue(); set => SetValue(value); }

    public virtual object GetValue() => BoxedValue;

    public virtual void SetValue(object value) => BoxedValue = value;

    public virtual object BoxedValue { get => GetBoxedValue(); set => SetBoxedValue(value); }

    public virtual object GetBoxedValue() => Value;

    public virtual void SetBoxedValue(object value) => Value = value;

    public virtual DataValue Clone() => Duplicate();

    public virtual DataValue Duplicate() => Clone();

    public virtual DataValue CopyFrom(DataValue source) => AssignFrom(source);

    public virtual DataValue AssignFrom(DataValue source) => CopyFrom(source);
}
