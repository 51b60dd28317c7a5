/*
 * COM interop declarations for Office custom task panes. An ICTPFactory is handed to an
 * ICustomTaskPaneConsumer implementer through CTPFactoryAvailable. That factory's CreateCTP builds
 * a pane from a control identifier and a title, with an optional parent window, and returns a
 * CustomTaskPane. The pane interface then exposes its title, size, visibility, docking and
 * deletion through fixed dispatch ids.
 */
namespace MsoCustomTaskPaneInterop;
using System;
using System.Reflection;
using System.Runtime.InteropServices;

[ComImport]
[TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDual)]
[Guid("000C033D-0000-0000-C000-000000000046")]
public interface ICTPFactory
{
    /// <summary>
    /// Both strings cross as BSTRs, and the optional parent window crosses as a VARIANT, so it can
    /// be omitted.
    /// </summary>
    [DispId(1)]
    [return: MarshalAs(UnmanagedType.Interface)]
    CustomTaskPane CreateCTP([In, MarshalAs(UnmanagedType.BStr)] string CTPAxID, [In, MarshalAs(UnmanagedType.BStr)] string CTPTitle, [In, Optional, MarshalAs(UnmanagedType.Struct)] object CTPParentWindow);
}

[ComImport]
[TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDual)]
[Guid("000C033E-0000-0000-C000-000000000046")]
public interface ICustomTaskPaneConsumer
{
    [DispId(1)]
    void CTPFactoryAvailable([In, MarshalAs(UnmanagedType.Interface)] ICTPFactory CTPFactoryInst);
}

public enum MsoCTPDockPosition
{
    msoCTPDockPositionLeft = 0,
    msoCTPDockPositionTop = 1,
    msoCTPDockPositionRight = 2,
    msoCTPDockPositionBottom = 3,
    msoCTPDockPositionFloating = 4,
}

/// <summary>
/// Limits which dock positions a pane may move to; None leaves every position open.
/// </summary>
public enum MsoCTPDockPositionRestrict
{
    msoCTPDockPositionRestrictNone = 0,
    msoCTPDockPositionRestrictNoChange = 1,
    msoCTPDockPositionRestrictNoHorizontal = 2,
    msoCTPDockPositionRestrictNoVertical = 3,
}

/// <summary>
/// The dispatch ids 0 to 9 fix each member's slot for late-bound callers, so they must match the
/// host's type library.
/// </summary>
[ComImport]
[Guid("000C033B-0000-0000-C000-000000000046")]
[TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDual)]
[DefaultMember("Title")]
public interface _CustomTaskPane
{
    /// <summary>
    /// As DispId 0 and the DefaultMember, Title is the value a late-bound caller reads when it uses
    /// the pane itself as a value.
    /// </summary>
    [DispId(0)]
    string Title
    {
        [return: MarshalAs(UnmanagedType.BStr)]
        get;
    }

    [DispId(1)]
    object Application
    {
        [return: MarshalAs(UnmanagedType.IDispatch)]
        get;
    }

    [DispId(2)]
    object Window
    {
        [return: MarshalAs(UnmanagedType.IDispatch)]
        get;
    }

    [DispId(3)]
    bool Visible { get; set; }

    [DispId(4)]
    object ContentControl
    {
        [return: MarshalAs(UnmanagedType.IDispatch)]
        get;
    }

    [DispId(5)]
    int Height { get; set; }

    [DispId(6)]
    int Width { get; set; }

    [DispId(7)]
    MsoCTPDockPosition DockPosition { get; set; }

    [DispId(8)]
    MsoCTPDockPositionRestrict DockPositionRestrict { get; set; }

    [DispId(9)]
    void Delete();
}

/// <summary>
/// The coclass interface that CreateCTP returns. It adds nothing to _CustomTaskPane and shares its
/// Guid.
/// </summary>
[ComImport]
[Guid("000C033B-0000-0000-C000-000000000046")]
public interface CustomTaskPane : _CustomTaskPane
{
}
