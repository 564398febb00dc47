/*
 * Classifies reflection Types and rebuilds composite ones. GetTypeCode maps a Type to the integer
 * kind codes that DataValue kinds use, such as 20 for nuint, which NativeUIntValue passes to its
 * base. GetTypeModifiers and ParseTypeModifiers both express array, by-ref and pointer layers as a
 * Stack<Extent> with the outermost layer at the bottom. In each Extent, Start is 2 for an array
 * (with End holding the rank), 1 for by-ref and 0 for pointer. ApplyTypeModifiers pops that stack
 * innermost first onto an element type, so applying the stack from GetTypeModifiers to
 * GetRootElementType of the same type rebuilds the original type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

internal static class TypeHelpers
{
    public static readonly Type ObjectType = typeof(object);

    public static readonly Type ValueTypeType = typeof(ValueType);

    public static readonly Type EnumType = typeof(Enum);

    /// <summary>
    /// The generic definition of Nullable&lt;T&gt;, obtained from int? so it can be compared with
    /// any closed Nullable type.
    /// </summary>
    public static readonly Type NullableOpenType = typeof(int?).GetGenericTypeDefinition();

    public static readonly Type VoidType = typeof(void);

    public static readonly Assembly DeclaringAssembly = typeof(TypeHelpers).Assembly;

    /// <summary>
    /// An exact-type lookup only. Enums, arrays and every other type missing from the table fall
    /// through to the later checks in GetTypeCode.
    /// </summary>
    private static class TypeCodes
    {
        public static readonly Dictionary<Type, int> CodeByType = new Dictionary<Type, int> { 
        { typeof(object), 7 }, { typeof(byte), 12 }, { typeof(sbyte), 17 }, { typeof(short), 26 }, { typeof(int), 1 }, { typeof(long), 13 }, { typeof(ushort), 16 }, { typeof(uint), 3 }, { typeof(ulong), 14 }, { typeof(nint), 0 },
        { typeof(nuint), 20 }, { typeof(float), 22 }, { typeof(double), 8 }, { typeof(bool), 15 }, { typeof(char), 6 }, { typeof(string), 10 }
    };
    }

    /// <summary>
    /// True only for a closed Nullable&lt;T&gt; such as int?. The open Nullable&lt;&gt; definition
    /// itself is excluded.
    /// </summary>
    public static bool IsNullable(Type type)
    {
        return type.IsGenericType && !type.IsGenericTypeDefinition && type.GetGenericTypeDefinition() == NullableOpenType;
    }

    /// <summary>
    /// Strips every element layer, so int[][] and int*[] both give int.
    /// </summary>
    public static Type GetRootElementType(Type type)
    {
        while (type.HasElementType)
        {
            type = type.GetElementType();
        }
        return type;
    }

    /// <summary>
    /// Strips one by-ref or pointer layer but leaves arrays alone, so int* gives int while int[]
    /// stays int[].
    /// </summary>
    public static Type UnwrapByRefOrPointer(Type type)
    {
        if (type.HasElementType && !type.IsArray)
        {
            type = type.GetElementType();
        }
        return type;
    }

    /// <summary>
    /// Walks from the outer type inward, pushing one Extent per layer and stopping at the first
    /// type that is none of array, by-ref or pointer. For example, int*[] pushes the array (2, rank
    /// 1) and then the pointer (0), so the pointer ends up on top.
    /// </summary>
    public static Stack<Extent> GetTypeModifiers(Type type)
    {
        Stack<Extent> modifiers = new Stack<Extent>();
        Type current = type;
        while (true)
        {
            if (current.IsArray)
            {
                // int[,] gives End 2. Any rank-1 array gives End 1, which ApplyTypeModifiers
                // rebuilds as a vector with MakeArrayType().
                modifiers.Push(new Extent
                {
                    Start = 2,
                    End = current.GetArrayRank()
                });
            }
            else if (current.IsByRef)
            {
                modifiers.Push(new Extent
                {
                    Start = 1
                });
            }
            else
            {
                if (!current.IsPointer)
                {
                    break;
                }
                modifiers.Push(new Extent
                {
                    Start = 0
                });
            }
            current = current.GetElementType();
        }
        return modifiers;
    }

    /// <summary>
    /// Peels suffixes off the right end of the name, outermost first, so the stack comes out in the
    /// same order as GetTypeModifiers builds it. The loop stops at the first tail that matches no
    /// suffix. The element name that remains is not returned.
    /// </summary>
    public static Stack<Extent> ParseTypeModifiers(string typeName)
    {
        string remaining = typeName;
        int index;
        Stack<Extent> modifiers = new Stack<Extent>();
        while (true)
        {
            if (remaining.EndsWith(RuntimeProbe.zc(720590810), StringComparison.Ordinal))
            {
                modifiers.Push(new Extent
                {
                    Start = 1
                });
                remaining = remaining.Substring(0, remaining.Length - 1);
            }
            else if (remaining.EndsWith(RuntimeProbe.zc(720590802), StringComparison.Ordinal))
            {
                modifiers.Push(new Extent
                {
                    Start = 0
                });
                remaining = remaining.Substring(0, remaining.Length - 1);
            }
            else if (remaining.EndsWith(RuntimeProbe.zc(720590634), StringComparison.Ordinal))
            {
                modifiers.Push(new Extent
                {
                    Start = 2,
                    End = 1
                });
                remaining = remaining.Substring(0, remaining.Length - 2);
            }
            else
            {
                if (!remaining.EndsWith(RuntimeProbe.zc(720590653), StringComparison.Ordinal))
                {
                    break;
                }
                int rank = 1;
                int openIndex = -1;
                // Scans left from just before the last character, adding one to the rank per comma
                // until it reaches the opening bracket; two commas give rank 3. Setting index to
                // -1 ends the loop. Any other character, such as a digit, throws.
                for (index = remaining.Length - 2; index >= 0; index--)
                {
                    switch (remaining[index])
                    {
                        case ',':
                            rank++;
                            break;
                        case '[':
                            openIndex = index;
                            index = -1;
                            break;
                        default:
                            throw new InvalidOperationException(RuntimeProbe.zc(720590644));
                    }
                }
                if (openIndex < 0)
                {
                    throw new InvalidOperationException(RuntimeProbe.zc(720590602));
                }
                remaining = remaining.Substring(0, openIndex);
                modifiers.Push(new Extent
                {
                    Start = 2,
                    End = rank
                });
            }
        }
        return modifiers;
    }

    /// <summary>
    /// Consumes the stack, leaving it empty, so each call needs a fresh stack. An Extent whose
    /// Start is not 0, 1 or 2 is skipped.
    /// </summary>
    public static Type ApplyTypeModifiers(Type type, Stack<Extent> modifiers)
    {
        Type result = type;
        while (modifiers.Count > 0)
        {
            Extent modifier = modifiers.Pop();
            switch (modifier.Start)
            {
                case 2:
                    // End 1 makes a vector T[], which differs from MakeArrayType(1): that call
                    // yields a rank-1 multidimensional array.
                    if (modifier.End == 1)
                    {
                        result = result.MakeArrayType();
                    }
                    else
                    {
                        result = result.MakeArrayType(modifier.End);
                    }
                    break;
                case 1:
                    result = result.MakeByRefType();
                    break;
                case 0:
                    result = result.MakePointerType();
                    break;
            }
        }
        return result;
    }

    /// <summary>
    /// Checks run in this order: an exact table hit, then any array gives 9, an enum gives 19, a
    /// closed Nullable gives 5, another value type gives 25, and everything else gives 4. So string
    /// gets 10 from the table, int? gets 5, string[] gets 9, and a class gets 4.
    /// </summary>
    public static int GetTypeCode(Type type)
    {
        int code;
        if (TypeHelpers.TypeCodes.CodeByType.TryGetValue(type, out code))
        {
            return code;
        }
        if (type.IsArray)
        {
            return 9;
        }
        if (type.IsValueType)
        {
            if (type.IsSubclassOf(EnumType))
            {
                return 19;
            }
            if (IsNullable(type))
            {
                return 5;
            }
            return 25;
        }
        return 4;
    }
}
