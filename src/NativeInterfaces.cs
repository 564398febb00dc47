/*
 * Declares internal contracts for resource handles, their providers, refreshable objects, a lookup
 * of components by native handle, a start/end extent pair, and a COM binding of IDispatch under
 * its standard interface id.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

internal struct Extent
{
    public int Start;
    public int End;
}

internal interface IResourceHandle
{
    bool IsReady();
    object GetState();
    void Release();
}

internal interface IHandleProvider
{
    IResourceHandle GetHandle();
}

internal interface IRefreshable
{
    void Refresh();
}

[ComImport]
[Guid("00020400-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDispatch
{
    /// <summary>
    /// Methods must stay in IDispatch's vtable order; with PreserveSig each call returns its
    /// HRESULT instead of throwing.
    /// </summary>
    [PreserveSig]
    int GetTypeInfoCount(out uint count);

    [PreserveSig]
    int GetTypeInfo(uint index, uint localeId, out ITypeInfo typeInfo);
}

internal interface IComponentLookup
{
    bool FindComponent(IntPtr handle, string name, string kind);
    bool TryFindComponent(IntPtr handle, out AlertInfo info);
}
