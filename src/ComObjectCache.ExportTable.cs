/*
 * Exports the cells and metadata reachable from a window's COM instance into a nested dictionary,
 * using late-bound reflection calls. ExportTable reads three objects from the instance and fills a
 * metadata map from their properties and from a static PathResolver method. It then walks a
 * row-by-column loop that reads each cell through ReadIndex and ReadProperty. The result holds the
 * metadata map and a list of rows under two keys from RuntimeProbe.zc.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

internal sealed partial class ComObjectCache
{
    public static Dictionary<string, object> ExportTable(WindowInfo window)
    {
        // A null window and a null Instance both throw here, outside the try, so this exception is
        // not rewrapped below.
        if (window?.Instance == null)
            throw new InvalidOperationException(RuntimeProbe.zc(720600112));

        var data = new Dictionary<string, object>();
        var meta = new Dictionary<string, object>();
        var grids = new List<List<object>>();

        try
        {
            object book = ReadProperty(window.Instance, RuntimeProbe.zc(720600622));
            object sheet = ReadProperty(window.Instance, RuntimeProbe.zc(720600091));
            object range = ReadProperty(window.Instance, RuntimeProbe.zc(720598517));

            // The PathResolver method is found by name, and InvokeStatic also binds non-public
            // static methods.
            meta[RuntimeProbe.zc(720598969)] = InvokeStatic(typeof(PathResolver), RuntimeProbe.zc(720598922), book);
            meta[RuntimeProbe.zc(720598095)] = ReadProperty(book, RuntimeProbe.zc(720587885));
            meta[RuntimeProbe.zc(720599724)] = ReadProperty(sheet, RuntimeProbe.zc(720587885));
            meta[RuntimeProbe.zc(720598943)] = ReadProperty(sheet, RuntimeProbe.zc(720587468));
            meta[RuntimeProbe.zc(720599740)] = ReadProperty(range, RuntimeProbe.zc(720591688));
            meta[RuntimeProbe.zc(720598235)] = ReadProperty(ReadProperty(range, RuntimeProbe.zc(720600181)), RuntimeProbe.zc(720600124));
            meta[RuntimeProbe.zc(720598056)] = ReadProperty(ReadProperty(range, RuntimeProbe.zc(720600142)), RuntimeProbe.zc(720600124));
            meta[RuntimeProbe.zc(720599022)] = DateTime.UtcNow.ToString(RuntimeProbe.zc(720599038));

            // The same nested reads as the two metadata entries above are made again here and
            // converted to int to bound the loops.
            int maxRow = Convert.ToInt32(ReadProperty(ReadProperty(range, RuntimeProbe.zc(720600181)), RuntimeProbe.zc(720600124)));
            int maxCol = Convert.ToInt32(ReadProperty(ReadProperty(range, RuntimeProbe.zc(720600142)), RuntimeProbe.zc(720600124)));

            // Indices start at 1 and include the upper bound: counts of 3 and 2 give three rows of
            // two values each, and a count of 0 gives no rows.
            for (int r = 1; r <= maxRow; r++)
            {
                var linearArray = new List<object>();

                for (int c = 1; c <= maxCol; c++)
                {
                    try
                    {
                        // When a single cell fails, null is added in its place, so every row still
                        // has exactly maxCol entries.
                        object cell = ReadIndex(ReadProperty(range, RuntimeProbe.zc(720600156)), r, c);
                        linearArray.Add(ReadProperty(cell, RuntimeProbe.zc(720600144)));
                    }
                    catch
                    {
                        // 某些格子访问失败时，添加null占位，保持索引一致
                        linearArray.Add(null);
                    }
                }
                grids.Add(linearArray);
            }

            data[RuntimeProbe.zc(720599007)] = meta;    //元数据
            data[RuntimeProbe.zc(720591931)] = grids;
        }
        catch (Exception ex)
        {
            // The new message is a prefix plus the inner message, and the original exception is
            // kept as the InnerException.
            throw new InvalidOperationException(RuntimeProbe.zc(720598104) + ex.Message, ex);
        }

        return data;
    }

    private static object ReadProperty(object target, string name)
    {
        return target.GetType().InvokeMember(name,
            BindingFlags.GetProperty | BindingFlags.Public | BindingFlags.Instance,
            null, target, null);
    }

    private static object ReadIndex(object target, int row, int column)
    {
        // For COM objects, "[DISPID=0]" names the default member. Otherwise the empty name makes
        // reflection use the type's declared default member.
        string defaultMember = Marshal.IsComObject(target) ? "[DISPID=0]" : string.Empty;
        return target.GetType().InvokeMember(defaultMember,
            BindingFlags.GetProperty | BindingFlags.Public | BindingFlags.Instance,
            null, target, new object[] { row, column });
    }

    private static object InvokeStatic(Type type, string name, object argument)
    {
        // The argument is wrapped in a one-element array, so the target method must take exactly
        // one parameter.
        return type.InvokeMember(name,
            BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
            null, null, new[] { argument });
    }
}
