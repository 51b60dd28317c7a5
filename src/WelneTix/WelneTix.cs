/*
 * Declares an invoke-target enum and a dual COM interface. The interface's OnConnection2 receives
 * the host application through CustomApplicationMarshaler, along with a flag saying whether the
 * connection happens at startup.
 */
namespace WelneTix;
using System;
using System.Runtime.InteropServices;

internal enum ExtensibilityInvokeTarget
{
    OnDisconnection = 0,
    OnBeginShutdown = 1,
    OnAddInsUpdate = 2,
    OnStartupComplete = 3,
}

[ComImport]
[TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDual)]
[Guid("AA6B6B5A-990F-4498-B48F-598801C2F7E1")]
public interface IAlvavikConnect
{
    void OnConnection2([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "WelneTix.CustomApplicationMarshaler")] object Application, bool ConnectModeIsStartup);
}
