/*
 * Immutable pair of two values of any types, exposed through read-only properties and compared by
 * value. Equality and hashing both use the default comparer of each type, so equal pairs always
 * get equal hash codes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

internal sealed class Pair<T0, T1>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T0 activationCode;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T1 saveTime;

    public T0 activation_code => activationCode;
    public T1 save_time => saveTime;

    [DebuggerHidden]
    public Pair(T0 activation_code, T1 save_time)
    {
        activationCode = activation_code;
        saveTime = save_time;
    }

    [DebuggerHidden]
    public override bool Equals(object obj)
    {
        Pair<T0, T1> other = obj as Pair<T0, T1>;
        // Identical references short-circuit; otherwise the other object must be a Pair with the
        // same two type arguments, since the as cast yields null for anything else.
        return object.ReferenceEquals(this, other) || (other != null && EqualityComparer<T0>.Default.Equals(activationCode, other.activationCode) && EqualityComparer<T1>.Default.Equals(saveTime, other.saveTime));
    }

    [DebuggerHidden]
    public override int GetHashCode()
    {
        return (-371294283 + EqualityComparer<T0>.Default.GetHashCode(activationCode)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(saveTime);
    }

    [DebuggerHidden]
    public override string ToString()
    {
        return string.Format(null, RuntimeProbe.zc(720592173), new object[] { activationCode != null ? activationCode.ToString() : null, saveTime != null ? saveTime.ToString() : null });
    }
}
