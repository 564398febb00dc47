/*
 * Value type pairing an integer index with a byte tag; equality, hashing and text all use only the
 * index, so two slots that differ only in tag compare equal.
 */
using System;

internal struct Slot
{
    int index;
    readonly byte tag;

    public Slot(int index, byte tag)
    {
        // The index field is assigned first because a struct constructor must assign every field
        // before it can call an instance method such as SetIndex.
        this.index = 0;
        this.tag = tag;
        this.SetIndex(index);
    }

    [TagAttribute]
    public int Index()
    {
        return this.index;
    }

    public void SetIndex(int value)
    {
        this.index = value;
    }

    [TagAttribute]
    public byte Tag()
    {
        return this.tag;
    }

    public override bool Equals(object obj)
    {
        if (obj is Slot)
        {
            Slot other = (Slot) obj;
            return this.Matches(other);
        }
        return false;
    }

    public bool Matches(Slot other)
    {
        return other.Index() == this.Index();
    }

    public static bool operator ==(Slot left, Slot right)
    {
        return left.Matches(right);
    }

    public static bool operator !=(Slot left, Slot right)
    {
        return !(left == right);
    }

    public override int GetHashCode()
    {
        return this.Index().GetHashCode();
    }

    public override string ToString()
    {
        return this.Index().ToString();
    }
}
