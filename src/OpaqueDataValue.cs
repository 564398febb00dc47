/*
 * Base for DataValue kinds that have no boxed form. Reading or writing Value always throws
 * InvalidOperationException, so a subclass that does not override Value cannot be read or set
 * through it.
 */
using System;

internal abstract class OpaqueDataValue : DataValue
{
    public OpaqueDataValue(int typeCode)
        : base(typeCode)
    {
    }

    public override object Value
    {
        get
        {
            throw new InvalidOperationException();
        }
        set
        {
            throw new InvalidOperationException();
        }
    }
}
