/*
 * Resolves the XMID GUID from the registry and caches it, and keeps the registry copy usable.
 * GetXmid tries HKLM first, then HKCU, accepting a value only if it parses as a GUID equal to its
 * cleaned form. If neither does, it accepts a zero-padded value that has at least 8 hex digits. As
 * a last resort it generates a new value and stores it under HKCU. Xmid and XmidString cache the
 * result under s_syncRoot, and ResetXmidCache clears both caches so the next access repeats the
 * whole lookup. CleanXmid normalises any input to 32 uppercase hex digits, and each step here
 * relies on that.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace SelleTra
{
    public static class XmidLookup
    {
        private static Guid? s_xmid = null;
        private static string s_xmidString = null;
        private static readonly object s_syncRoot = new object();

        /// <summary>
        /// The first access calls GetXmid, and every later access returns the cached result,
        /// including Guid.Empty after a failure, until ResetXmidCache runs. The lock makes
        /// concurrent first accesses do the registry work only once.
        /// </summary>
        public static Guid Xmid
        {
            get
            {
                lock (s_syncRoot)
                {
                    if (false == s_xmid.HasValue)
                    {
                        s_xmid = GetXmid();
                    }

                    return s_xmid.Value;
                }
            }
        }

        private static Guid GetXmid()
        {
            try
            {
                //try to get the XMID from the HKLM
                string xmidStringLM = TryGettingXmidStringFromRegistry(Registry.LocalMachine);
                string xmidStringLMValidatedAndCleaned = CleanXmid(xmidStringLM, XmidFillMode.Random);
                // The check compares parsed values, so an HKLM string in braces or hyphenated form
                // is accepted. A string that was short and got random padding is rejected, because
                // the raw string will not parse.
                if (GuidStringsAreValidAndValueEqual(xmidStringLM, xmidStringLMValidatedAndCleaned))
                {
                    return new Guid(xmidStringLMValidatedAndCleaned);
                }
                //try the current user hive
                string xmidStringCU = TryGettingXmidStringFromRegistry(Registry.CurrentUser);
                string xmidStringCUValidatedAndCleaned = CleanXmid(xmidStringCU, XmidFillMode.Random);
                if (GuidStringsAreValidAndValueEqual(xmidStringCU, xmidStringCUValidatedAndCleaned))
                {
                    // Only the HKCU copy is rewritten into the 32-digit uppercase form, for
                    // example when the stored text has hyphens or lowercase letters. A failed
                    // write is ignored, and the parsed value is still returned.
                    if (xmidStringCU != xmidStringCUValidatedAndCleaned)
                    {
                        try
                        {
                            using (RegistryKey cuAlvavikKey = Registry.CurrentUser.OpenSubKey("Software\\Alvavik", true))
                            {
                                if (null != cuAlvavikKey)
                                {
                                    cuAlvavikKey.SetValue("XMID", xmidStringCUValidatedAndCleaned);
                                }
                            }
                        }
                        catch {/*meh*/}
                    }
                    return new Guid(xmidStringCUValidatedAndCleaned);
                }
                //check for the '0' fill in case something got cut off at some point
                if (null != xmidStringLM && XmidLookup.FilterToHexCharactersAndUpperCase(xmidStringLM).Length >= 8)
                {
                    string xmidStringLMZeroFilled = XmidLookup.CleanXmid(xmidStringLM, XmidFillMode.Zeros);
                    return new Guid(xmidStringLMZeroFilled);
                }
                if (null != xmidStringCU && XmidLookup.FilterToHexCharactersAndUpperCase(xmidStringCU).Length >= 8)
                {
                    string xmidStringCUZeroFilled = XmidLookup.CleanXmid(xmidStringCU, XmidFillMode.Zeros);
                    return new Guid(xmidStringCUZeroFilled);
                }
                //if all of the options above have failed, create a new guid, and store it in the registry in the CU hive
                string xmidStringNew = XmidLookup.CleanXmid(xmidStringLM, XmidFillMode.Random);
                try
                {
                    using (RegistryKey cuAlvavikKey = Registry.CurrentUser.CreateSubKey("Software\\Alvavik"))
                    {
                        cuAlvavikKey.SetValue("XMID", xmidStringNew);
                    }
                }
                catch { return Guid.Empty; /* if we can't write to the registry, we won't be able to persist a new guid, and I'm not ok with changing the guid every time*/ }
                return new Guid(xmidStringNew);
            }
            catch (Exception ex)
            {
                // Any unexpected failure, including the exception CleanXmid throws for an unknown
                // fill mode, ends up as Guid.Empty, which Xmid then caches.
                AlvavikLogger.WriteException(Level.Exception, "Exception getting XMID", ex);
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Returns null when the key is missing, when the XMID value is missing, or when the value
        /// is not a string type.
        /// </summary>
        private static string TryGettingXmidStringFromRegistry(RegistryKey registryHive)
        {
            using (RegistryKey alvavikKey = registryHive.OpenSubKey("Software\\Alvavik", false))
            {
                if (null == alvavikKey)
                {
                    return null;
                }
                return alvavikKey.GetValue("XMID", null) as string;
            }
        }


        /// <summary>
        /// Locked like Xmid, so a ResetXmidCache cannot fall between reading Xmid and storing its
        /// string. Format is 32 uppercase hex digits with no hyphens.
        /// </summary>
        public static string XmidString
        {
            get
            {
                lock (s_syncRoot)
                {
                    if (null != s_xmidString)
                    {
                        return s_xmidString;
                    }

                    // Xmid takes s_syncRoot again on the same thread; this works because C# lock
                    // (Monitor) is re-entrant.
                    s_xmidString = Xmid.ToString("N").ToUpperInvariant();

                    return s_xmidString;
                }
            }
        }

        public static void ResetXmidCache()
        {
            lock (s_syncRoot)
            {
                s_xmidString = null;
                s_xmid = null;
            }
        }

        /// <summary>
        /// Null counts as empty, so Random fill on null gives a completely new value. Non-hex
        /// characters such as braces, spaces and letters past F are dropped. A longer result keeps
        /// its first 32 digits, and a shorter one is padded.
        /// </summary>
        public static string CleanXmid(string x, XmidFillMode fillMode)
        {
            //they're supposed to strip all the hypens out
            if (null == x)
            {
                x = String.Empty;
            }
            x = FilterToHexCharactersAndUpperCase(x);

            if (32 == x.Length)
            {
                return x;
            }
            else if (32 < x.Length)
            {
                return x.Substring(0, 32);
            }
            string fill;

            switch(fillMode)
            {
                case XmidFillMode.Random:
                    fill = Guid.NewGuid().ToString("N").ToUpperInvariant();
                    break;
                case XmidFillMode.Zeros:
                    fill = String.Empty.PadRight(32, '0');
                    break;
                // Any fill mode other than these two throws, which GetXmid's outer catch turns
                // into Guid.Empty.
                default:
                    throw new Exception("Unrecognized xmid fill mode");
            }
            // Worked example: with 10 digits left, fill.Substring(0, 22) appends 22 characters,
            // which gives exactly 32.
            x += fill.Substring(0, 32 - x.Length);
            return x;
        }

        
        private static string FilterToHexCharactersAndUpperCase(string x)
        {
            // Upper-casing first means the switch only has to list A–F, and lowercase a–f survive
            // as uppercase digits.
            x = x.ToUpperInvariant();
            List<char> chars = new List<Char>();

            for (int izChar = 0; izChar < x.Length; izChar++)
            {
                switch (x[izChar])
                {
                    case '0':
                    case '1':
                    case '2':
                    case '3':
                    case '4':
                    case '5':
                    case '6':
                    case '7':
                    case '8':
                    case '9':
                    case 'A':
                    case 'B':
                    case 'C':
                    case 'D':
                    case 'E':
                    case 'F':
                        chars.Add(x[izChar]);
                        break;
                    default:
                        break;
                }
            }

            return new String(chars.ToArray());
        }

        /// <summary>
        /// Both strings are parsed by the Guid constructor, so formatting differences don't matter.
        /// A null string, or any string the constructor rejects, gives false instead of an
        /// exception.
        /// </summary>
        private static bool GuidStringsAreValidAndValueEqual(string x, string y)
        {
            try
            {
                Guid xGuid = new Guid(x);
                Guid yGuid = new Guid(y);
                return xGuid.Equals(yGuid);
            }
            catch
            {
                return false;
            }
        }
    }
}
