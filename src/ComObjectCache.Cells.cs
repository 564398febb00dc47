/*
 * Reads and writes single cells of the object held by a WindowInfo through late-bound member
 * access, so no compile-time interop types are needed. ReadCell and WriteCell each resolve a
 * sheet, then its cells collection. They index that collection by row and column, then get or set
 * a member on the resulting cell. All member access goes through GetMemberByName and
 * SetMemberByName, which build C# runtime binder call sites. ReadCell reports failure by throwing,
 * while WriteCell validates its input first and reports outcomes through a three-entry result
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;

internal sealed partial class ComObjectCache
{
    /// <summary>
    /// The null-window check sits outside the try, so its exception escapes unwrapped; any later
    /// binding or COM failure is rethrown with row, column and the original message, keeping the
    /// original as the inner exception.
    /// </summary>
    public static object ReadCell(WindowInfo window, int row, int column)
    {
        if (window?.Instance == null)
        {
            throw new InvalidOperationException(RuntimeProbe.zc(720600112));
        }

        try
        {
            object sheet = GetMemberByName((object)window.Instance, RuntimeProbe.zc(720600091), false);
            dynamic cells = GetMemberByName(sheet, RuntimeProbe.zc(720600156), true);
            // Both indices go to the dynamic indexer as given; ReadCell does no range check of its
            // own, so out-of-range values surface from the binder and end in the catch.
            object cell = cells[row, column];
            return GetMemberByName(cell, RuntimeProbe.zc(720600144), false);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(string.Format(RuntimeProbe.zc(720601038), row, column, ex.Message), ex);
        }
    }

    public static Dictionary<string, object> WriteCell(WindowInfo window, int rowIndex, int colIndex,
        object content, string formula, string sheetName)
    {
        // The first and third entries start false and are only set true together after a
        // successful write; the second entry carries the status or error text.
        Dictionary<string, object> result = new Dictionary<string, object>
        {
            { RuntimeProbe.zc(720600887), false },
            { RuntimeProbe.zc(720600837), string.Empty },
            { RuntimeProbe.zc(720600859), false }
        };
        if (window?.Instance == null)
        {
            result[RuntimeProbe.zc(720600837)] = RuntimeProbe.zc(720600112);
            return result;
        }

        // Row and column must both be at least 1, so zero or negative values are rejected before
        // any member access.
        if (rowIndex <= 0 || colIndex <= 0)
        {
            result[RuntimeProbe.zc(720600837)] = RuntimeProbe.zc(720600937);
            return result;
        }

        // Null and whitespace-only strings count as no content; any other non-null value,
        // including 0 or false, counts as content.
        bool hasContent;
        if (content != null)
        {
            if (content is string str)
            {
                hasContent = !string.IsNullOrWhiteSpace(str);
            }
            else
            {
                hasContent = true;
            }
        }
        else
        {
            hasContent = false;
        }
        // Leading whitespace is ignored before checking for the marker, so an indented formula
        // still qualifies; a null or blank formula never does.
        bool startsWithEquals = !string.IsNullOrWhiteSpace(formula) && formula.TrimStart(Array.Empty<char>()).StartsWith(RuntimeProbe.zc(720600924));
        // Exactly one of content or formula must be supplied; giving neither and giving both are
        // each rejected with their own message.
        if (!hasContent && !startsWithEquals)
        {
            result[RuntimeProbe.zc(720600837)] = RuntimeProbe.zc(720600916);
            return result;
        }

        if (hasContent && startsWithEquals)
        {
            result[RuntimeProbe.zc(720600837)] = RuntimeProbe.zc(720600831);
            return result;
        }
        try
        {
            object sheet;
            // A non-blank sheetName selects the sheet by name from the owner's sheet collection;
            // blank or null falls back to the active-sheet member also used by ReadCell.
            if (!string.IsNullOrWhiteSpace(sheetName))
            {
                object owner = GetMemberByName((object)window.Instance, RuntimeProbe.zc(720600622), false);
                dynamic sheets = GetMemberByName(owner, RuntimeProbe.zc(720585331), true);
                // An unknown sheet name fails inside the dynamic indexer and is reported through
                // the catch below.
                sheet = sheets[sheetName];
            }
            else
            {
                sheet = GetMemberByName((object)window.Instance, RuntimeProbe.zc(720600091), false);
            }
            dynamic cells = GetMemberByName(sheet, RuntimeProbe.zc(720600156), true);
            object cell = cells[rowIndex, colIndex];
            if (startsWithEquals)
            {
                // The formula is trimmed at both ends and written to a different member from the
                // one that plain content uses.
                SetMemberByName(cell, RuntimeProbe.zc(720600629), formula.Trim());
            }
            else
            {
                SetMemberByName(cell, RuntimeProbe.zc(720600144), content);
            }
            result[RuntimeProbe.zc(720600887)] = true;
            result[RuntimeProbe.zc(720600837)] = startsWithEquals ? RuntimeProbe.zc(720600603) : RuntimeProbe.zc(720600586);
            result[RuntimeProbe.zc(720600859)] = true;
            return result;
        }
        catch (Exception ex)
        {
            // Failures are not rethrown; the message gets a fixed prefix and both flags stay
            // false.
            result[RuntimeProbe.zc(720600837)] = RuntimeProbe.zc(720600682) + ex.Message;
            return result;
        }
    }

    private static object GetMemberByName(object target, string name, bool resultIndexed)
    {
        // A new call site is created on every call; ResultIndexed is passed where the caller
        // indexes the result straight away, as with the cells collection.
        CallSite<Func<CallSite, object, object>> site = CallSite<Func<CallSite, object, object>>.Create(
            Binder.GetMember(
                resultIndexed ? CSharpBinderFlags.ResultIndexed : CSharpBinderFlags.None,
                name,
                typeof(ComObjectCache),
                new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
        return site.Target(site, target);
    }

    private static void SetMemberByName(object target, string name, object value)
    {
        // The value argument is flagged UseCompileTimeType, so the binder uses its static type,
        // object, rather than its runtime type.
        CallSite<Func<CallSite, object, object, object>> site = CallSite<Func<CallSite, object, object, object>>.Create(
            Binder.SetMember(
                CSharpBinderFlags.None,
                name,
                typeof(ComObjectCache),
                new[]
                {
                    CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                    CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
                }));
        site.Target(site, target, value);
    }
}
