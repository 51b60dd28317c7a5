/*
 * COM interop declarations for Office ribbon extensibility. GetCustomUI returns ribbon markup as a
 * BSTR for a given ribbon identifier. IRibbonUI lets the caller refresh either the whole ribbon or
 * one named control. IRibbonControl describes the control that raised a callback through its id,
 * tag and context object.
 */
namespace MsoRibbonExtensibilityInterop;
using System;
using System.Runtime.InteropServices;

[ComImport]
[Guid("000C0395-0000-0000-C000-000000000046")]
[TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FDual)]
public interface IRibbonControl
{
    [DispId(1)]
    string Id
    {
        [return: MarshalAs(UnmanagedType.BStr)]
        get;
    }

    [DispId(2)]
    object Context
    {
        [return: MarshalAs(UnmanagedType.IDispatch)]
        get;
    }

    [DispId(3)]
    string Tag
    {
        [return: MarshalAs(UnmanagedType.BStr)]
        get;
    }
}

[ComImport]
[TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FDual)]
[Guid("000C0396-0000-0000-C000-000000000046")]
public interface IRibbonExtensibility
{
    [DispId(1)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string GetCustomUI([In, MarshalAs(UnmanagedType.BStr)] string RibbonID);
}

[ComImport]
[Guid("000C03A7-0000-0000-C000-000000000046")]
[TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FDual)]
public interface IRibbonUI
{
    [DispId(1)]
    void Invalidate();

    [DispId(2)]
    void InvalidateControl([In, MarshalAs(UnmanagedType.BStr)] string ControlID);
}
