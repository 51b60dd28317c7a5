/*
 * A custom COM marshaler that turns a native interface pointer into a typed Outlook
 * ApplicationClass wrapper, and turns managed objects back into IUnknown pointers. The interop
 * layer obtains it through GetInstance. That method creates one shared instance lazily under a
 * lock and returns it on every call. A null object and a zero pointer map to each other in both
 * directions.
 */
namespace WelneTix;
using System;
using System.Runtime.InteropServices;

internal class CustomApplicationMarshaler : ICustomMarshaler
{
    private static readonly object s_singletonSyncRoot = new object();
    private static CustomApplicationMarshaler s_instance = null;

    public CustomApplicationMarshaler()
    {
    }

    /// <summary>
    /// The cookie is ignored, so every caller receives the same instance.
    /// </summary>
    internal static ICustomMarshaler GetInstance(string cookie)
    {
        lock (s_singletonSyncRoot)
        {
            if (s_instance == null)
            {
                s_instance = new CustomApplicationMarshaler();
            }
            return s_instance;
        }
    }

    public object MarshalNativeToManaged(IntPtr pNativeData)
    {
        if (pNativeData == IntPtr.Zero)
        {
            return null;
        }
        return Marshal.GetTypedObjectForIUnknown(pNativeData, typeof(Microsoft.Office.Interop.Outlook.ApplicationClass));
    }

    public void CleanUpManagedData(object ManagedObj)
    {
    }

    public IntPtr MarshalManagedToNative(object ManagedObj)
    {
        if (ManagedObj == null)
        {
            return IntPtr.Zero;
        }
        return Marshal.GetIUnknownForObject(ManagedObj);
    }

    /// <summary>
    /// This releases the reference that GetIUnknownForObject added in MarshalManagedToNative. A
    /// null object was marshaled as a zero pointer, which holds no reference.
    /// </summary>
    public void CleanUpNativeData(IntPtr pNativeData)
    {
        if (pNativeData != IntPtr.Zero)
        {
            Marshal.Release(pNativeData);
        }
    }

    public int GetNativeDataSize()
    {
        // Returning -1 marks the data as a reference rather than a fixed-size value type.
        return -1;
    }
}
