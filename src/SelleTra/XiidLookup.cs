/*
 * Reads three string values, XIID, TrackedXIID and TrackedXIIDInstallTime, from the current user's
 * Software\Alvavik registry key. Each property getter follows the same pattern on its own static
 * field: while the field is null or empty, it opens the key read-only, reads the named value and
 * stores any string it gets. Nothing here writes to the registry, and there is no locking, so
 * concurrent first calls may each perform the read.
 */
using System;
using Microsoft.Win32;

namespace SelleTra
{
    /// <summary>
    /// Read-only lookups of values under HKCU Software\Alvavik, each cached in a static field
    /// after the first non-empty read.
    /// </summary>
    public static class XiidLookup
    {
        /// <summary>
        /// The fields start empty rather than null, and the getters treat the two the same way, so
        /// an empty field means the registry is read again.
        /// </summary>
        private static string s_xiidString = String.Empty;
        private static string s_trackedXiidString = String.Empty;
        private static string s_trackedXiidInstallTimeString = String.Empty;

        public static string Xiid
        {
            get
            {
                // A missing key or value leaves the field empty, so every later access retries the
                // registry read until a non-empty string has been stored.
                if (null == s_xiidString || String.Empty.Equals(s_xiidString))
                {
                    using (RegistryKey alvavikKey = Registry.CurrentUser.OpenSubKey("Software\\Alvavik", false))
                    {
                        if (null != alvavikKey)
                        {
                            // A missing value returns the String.Empty default. A value of a
                            // non-string registry type, such as a DWORD, makes the as-cast return
                            // null, so the field stays unchanged and the getter returns empty.
                            string xiid = alvavikKey.GetValue("XIID", String.Empty) as string;
                            if (null != xiid)
                            {
                                s_xiidString = xiid;
                            }
                        }
                    }
                }

                return s_xiidString;
            }
        }

        public static string TrackedXiid
        {
            get
            {
                if (null == s_trackedXiidString || String.Empty.Equals(s_trackedXiidString))
                {
                    using (RegistryKey alvavikKey = Registry.CurrentUser.OpenSubKey("Software\\Alvavik", false))
                    {
                        if (null != alvavikKey)
                        {
                            string xiid = alvavikKey.GetValue("TrackedXIID", String.Empty) as string;
                            if (null != xiid)
                            {
                                s_trackedXiidString = xiid;
                            }
                        }
                    }
                }

                return s_trackedXiidString;
            }
        }

        public static string TrackedXiidInstallTime
        {
            get
            {
                if (null == s_trackedXiidInstallTimeString || String.Empty.Equals(s_trackedXiidInstallTimeString))
                {
                    using (RegistryKey alvavikKey = Registry.CurrentUser.OpenSubKey("Software\\Alvavik", false))
                    {
                        if (null != alvavikKey)
                        {
                            // The value comes back as the raw registry string; it is not parsed
                            // into a date or time here.
                            string xiid = alvavikKey.GetValue("TrackedXIIDInstallTime", String.Empty) as string;
                            if (null != xiid)
                            {
                                s_trackedXiidInstallTimeString = xiid;
                            }
                        }
                    }
                }

                return s_trackedXiidInstallTimeString;
            }
        }
    }
}
