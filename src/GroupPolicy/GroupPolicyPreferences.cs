using System;
using System.Collections.Generic;
using Microsoft.Win32;
using SelleTra;

namespace GroupPolicy
{
    /// <summary>
    /// Reads the sidebar policies from the registry. Each feature switch is a DWORD under the
    /// Preferences key, where 1 means On, 0 means Off, and a missing value means not configured.
    /// </summary>
    public static class GroupPolicyPreferences
    {
        private const string k_projectName = "GroupPolicyPreferences";
        private const string k_regKeyAlvavikPolicies = @"Software\Policies\Alvavik\Alvavik Sidebar";
        private const string k_regKeyPreferencesKeyPath = @"Software\Policies\Alvavik\Alvavik Sidebar\Preferences";
        private const string k_autoUpdates = "auto_updates_on";
        private const string k_ceip = "ceip_on";
        private const string k_linkedIn = "linked_in_on";
        private const string k_facebook = "facebook_on";
        private const string k_ldap = "ldap_on";
        private const string k_skype = "skype_on";
        private const string k_yahoo = "yahoo_on";
        private const string k_phoneHome = "phone_home_on";
        private const string k_alvavikEnabled = "alvavik_on";
        private const string k_webSearch = "web_search_on";
        private const string k_dataFilesDirEnabled = "data_files_dir";
        private const string k_bottomWebSearch = "bottom_web_search_on";
        private const string k_statistics = "statistics_on";
        private const string k_funfacts = "funfacts_on";




        /// <summary>
        /// The dictionary is filled only when the licence loads, verifies, and matches this
        /// machine; otherwise the input is returned unchanged.
        /// </summary>
        public static Dictionary<string, object> GetRegistryPolices(Dictionary<string, object> policies)
        {
            if (!CheckSecurity())
            {
                return policies;
            }

            // Get the local users Regkey
            FillAlvavikPolicies(Registry.CurrentUser, k_regKeyAlvavikPolicies, policies, 0);
            // Get the local machine Regkey
            FillAlvavikPolicies(Registry.LocalMachine, k_regKeyAlvavikPolicies, policies, 0);
 
            
            return policies;
        }

        private static bool CheckSecurity()
        {
            GroupPolicySecurity security = new GroupPolicySecurity();

            if (!security.Initialize())
            {
                return false;
            }
            if (!security.ValidLicenseKey())
            {
                return false;
            }
            if (!security.ValidateMachine())
            {
                return false;
            }

            return true;
        }

        public static Dictionary<string, object> GetRegistryPolices()
        {
            Dictionary<string, object> policies = new Dictionary<string, object>();
            return GetRegistryPolices(policies);
        }

        /// <summary>
        /// Normalises names to lower case with underscores, so "Web Search" and "web_search" fall
        /// on the same dictionary key.
        /// </summary>
        private static string FixupFeatureDriverName(string dictionaryValue)
        {
            if (string.IsNullOrEmpty(dictionaryValue))
            {
                return string.Empty;
            }

            return dictionaryValue.ToLower().Replace(" ", "_").Trim();
        }

        /// <summary>
        /// Level 0 writes values straight into policyList. Deeper keys each get a nested dictionary
        /// named after the normalised subkey. Any exception is logged and the branch is skipped.
        /// </summary>
        private static void FillAlvavikPolicies(RegistryKey parentKey, string subKeyName, Dictionary<string, object> policyList, int level)
        {
            try
            {
                using (RegistryKey currentKey = parentKey.OpenSubKey(subKeyName))
                {
                    if (currentKey == null)
                    {
                        return;
                    }

                    subKeyName = FixupFeatureDriverName(subKeyName);

                    Dictionary<string,object> subPolicies;

                    // At the root, a subkey that already holds a non-dictionary value under the
                    // same name would make the cast below throw; that throw is caught by the outer
                    // handler.
                    if (level == 0) // already Alvavik Side Bar, use that key for values
                    {
                        subPolicies = policyList;   
                    }
                    else
                    {
                        if (!policyList.ContainsKey(subKeyName))
                        {
                            policyList.Add(subKeyName, new Dictionary<string, object>());
                        }
                        subPolicies = (Dictionary<string, object>) policyList[subKeyName];
                    }

                    // Get each value from the key
                    foreach (string value in currentKey.GetValueNames())
                    {
                        string keyValue = FixupFeatureDriverName(value);

                        object o = currentKey.GetValue(value);
                        // A value that exists but cannot be read is logged and skipped.
                        if (o == null)
                            AlvavikLogger.Write(Level.Exception, string.Format("Can't get Group Preference {0} {1}", parentKey.ToString(), "keyValues"));
                        
                        else
                        {
                            if (subPolicies.ContainsKey(keyValue))
                            {
                                subPolicies[keyValue] = o;
                            }
                            else
                            {
                                subPolicies.Add(keyValue, o);
                            }
                        }
                    }

                    // Get all the subkeys from this key
                    foreach (string subKey in currentKey.GetSubKeyNames())
                    {
                        // ++level changes level for every later sibling too, so it only ever
                        // grows. Any value above 0 still means nested, so the behaviour holds.
                        FillAlvavikPolicies(currentKey, subKey, subPolicies, ++level);
                    }

                    // Empty nested keys are removed so callers never see empty sections. At level
                    // 0 the name is not a dictionary key, so Remove does nothing.
                    if (subPolicies.Keys.Count <= 0)
                    {
                        policyList.Remove(subKeyName);
                    }
                }
            }
            catch (Exception e)
            {
                AlvavikLogger.WriteException(Level.Exception, string.Format("FillAlvavikPolicies {0}", parentKey.ToString()), e);
            }
        }

        /// <summary>
        // FALSE if the AutoUpdates key is set to 0 (off)
        // Otherwise true
        // (If AutoUpdates is not present, you can't get info, so we must assume true)
        /// </summary>
        /// <returns></returns>
        public static bool AutoUpdatesEnabled()
        {
            try
            {
                // Only HKLM counts here, so a user cannot turn auto updates off. A missing or
                // unreadable value means on.
                return CheckComputerPolicy(k_autoUpdates) ?? true;
            }
            catch (Exception e)
            {
                try
                {
                    AlvavikLogger.WriteException(Level.Exception, "AutoUpdates Group Policy", e);
                }
                catch
                {
                }
                
                return true;
            }
        }

        /// <summary>
        /// Determine if statistics is enabled for both machine and user.  Machine values override user values.
        /// The default is to use the parameter.
        /// </summary>
        private static bool StatisticsEnabled(bool defaultValue)
        {
            return CheckLocalMachineAndUserValue(k_statistics) ?? defaultValue;
        }

        /// <summary>
        /// Determine if funfacts is enabled for both machine and user.  Machine values override user values.
        /// The default is to use the parameter.
        /// </summary>
        private static bool FunFactsEnabled(bool defaultValue)
        {
            return CheckLocalMachineAndUserValue(k_funfacts) ?? defaultValue;
        }

        /// <summary>
        /// Determine if the customer experience improvement program is enabled for both machine and user.  Machine values override user values.
        /// The default is to use the parameter.
        /// </summary>
        public static Boolean CeipEnabled(Boolean defaultValue)
        {
            return CheckLocalMachineAndUserValue(k_ceip) ?? defaultValue;
        }

        /// <summary>
        /// Determine if LinkedIn is enabled for both machine and user.  Machine values override user values.
        /// The default is to use the parameter.
        /// </summary>
        public static Boolean LinkedInEnabled(Boolean defaultValue)
        {
            return CheckLocalMachineAndUserValue(k_linkedIn) ?? defaultValue;
        }

        /// <summary>
        /// Determine if Facebook is enabled for both machine and user.  Machine values override user values.
        /// The default is to use the parameter.
        /// </summary>
        public static Boolean FacebookEnabled(Boolean defaultValue)
        {
            return CheckLocalMachineAndUserValue(k_facebook) ?? defaultValue;
        }

        /// <summary>
        /// Determine if LDAP is enabled for both machine and user.  Machine values override user values.
        /// The default is to use the parameter.
        /// </summary>
        public static Boolean LDAPEnabled(Boolean defaultValue)
        {
            return CheckLocalMachineAndUserValue(k_ldap) ?? defaultValue;
        }

        /// <summary>
        /// Determine if Skype is enabled for both machine and user.  Machine values override user values.
        /// The default is to use the parameter.
        /// </summary>
        public static Boolean SkypeEnabled(Boolean defaultValue)
        {
            return CheckLocalMachineAndUserValue(k_skype) ?? defaultValue;
        }     
        
        /// <summary>
        /// Determine if Yahoo is enabled for both machine and user.  Machine values override user values.
        /// The default is to use the parameter.
        /// </summary>
        public static Boolean YahooEnabled(Boolean defaultValue)
        {
            return CheckLocalMachineAndUserValue(k_yahoo) ?? defaultValue;
        }

        /// <summary>
        /// Falls back to true on any failure, matching the behaviour when the value is missing.
        /// </summary>
        public static bool StatisticsEnabled()
        {
            try
            {
                return StatisticsEnabled(true);
            }
            catch(Exception e)
            {
                AlvavikLogger.WriteException(Level.Exception, "StatisticsEnabled", e);
                return true;
            }
        }

        public static bool FunFactsEnabled()
        {
            try
            {
                return FunFactsEnabled(true);
            }
            catch (Exception e)
            {
                AlvavikLogger.WriteException(Level.Exception, "FunFactsEnabled", e);
                return true;
            }
        }

   

        public static bool LinkedInEnabled()
        {
            return LinkedInEnabled(true);
        }

        public static bool WebSearchEnabled(Boolean defaultValue)
        {
            return CheckLocalMachineAndUserValue(k_webSearch) ?? defaultValue;
        }
        
        /// <summary>
        /// The feature switches below default to on when neither hive sets them.
        /// </summary>
        public static bool PhoneHomeEnabled()
        {
            return CheckLocalMachineAndUserValue(k_phoneHome) ?? true;
        }

        public static bool AlvavikEnabled()
        {
            return CheckLocalMachineAndUserValue(k_alvavikEnabled) ?? true;
        }


        public static bool DataFilesDirEnabled()
        {
            return CheckLocalMachineAndUserValue(k_dataFilesDirEnabled) ?? true;
        }


        public static bool BottomSearchBarEnabled()
        {
            return CheckLocalMachineAndUserValue(k_bottomWebSearch) ?? true;
        }



        /// <summary>
        /// The same value name is read twice: as a DWORD switch through DataFilesDirEnabled, and as
        /// a string path. A string value is not 0 or 1, so it is treated as not configured and the
        /// switch stays on.
        /// </summary>
        public static String GetDataFilesDir()
        {
            if (DataFilesDirEnabled())
                return CheckLocalMachineAndUserStringValue(k_dataFilesDirEnabled);
            else
                return string.Empty;
        }

        #region commonCode
        /// <summary>
        /// Returns a nullable bool, true if the regValueName in HKLM is On, null if the regValueName in HKLM 
        /// is absent, false if the regValueName is Off in HKLM
        /// </summary>
        /// <param name="regValueName"></param>
        /// <returns></returns>
        private static bool? CheckComputerPolicy(string regValueName)
        {
            return CalculatePolicySetting(Registry.LocalMachine, regValueName);
        }

        /// <summary>
        /// Returns a nullable bool, true if the regValueName in HKCU is On, null if the regValueName in HKCU 
        /// is absent, false if the regValueName is Off in HKCU
        /// </summary>
        /// <param name="regValueName"></param>
        /// <returns></returns>
        private static bool? CheckUserPolicy(string regValueName)
        {
            return CalculatePolicySetting(Registry.CurrentUser, regValueName);
        }

        /// <summary>
        /// Returns a nullable bool: the setting of regValueName in HKLM if it is configured there,
        /// otherwise the setting of regValueName in HKCU.
        /// NULL if it is unspecified in both HKLM and HKCU.
        /// </summary>
        /// <param name="regValueName"></param>
        /// <returns></returns>
        private static bool? CheckLocalMachineAndUserValue(string regValueName)
        {
            // HKLM wins whenever it holds 0 or 1. HKCU is read only when HKLM is missing,
            // unreadable, or holds another number.
            PolicySetting setting = GetPolicyValue(Registry.LocalMachine, regValueName);

            // Not configured, this means the setting shouldn't default to OFF 
            // unless this user's value is set to off
            return (setting == PolicySetting.NotConfigured) ? CheckUserPolicy(regValueName) : (setting == PolicySetting.On);
        }

        /// <summary>
        /// Reads RegistryKeys 
        /// </summary>
        /// <param name="regValueName"></param>
        /// <returns></returns>
        private static string CheckLocalMachineAndUserStringValue(string regValueName)
        {
            string setting = GetRegistryStringValue(Registry.LocalMachine, regValueName);
            // An empty string in HKLM counts as unset, so the HKCU value is used instead.
            if (string.IsNullOrEmpty(setting))
            {
                setting = GetRegistryStringValue(Registry.CurrentUser, regValueName);
            }

            return setting;
        }



        /// <summary>
        /// Returns a nullable bool, true if "hive"\\regValueName is On, null if the regValueName in "hive"
        /// is absent, false if the regValueName is Off in "hive"
        /// </summary>
        /// <param name="hive"></param>
        /// <param name="regValueName"></param>
        /// <returns></returns>
        private static bool? CalculatePolicySetting(RegistryKey hive, string regValueName)
        {
            // Unknown enum values are logged and reported as not configured, never as Off.
            try
            {
                PolicySetting setting = GetPolicyValue(hive, regValueName);

                switch (setting)
                {
                    case PolicySetting.Off:
                        return false;
                    case PolicySetting.On:
                        return true;
                    case PolicySetting.NotConfigured:
                        return null;
                    default:
                        throw new ApplicationException(string.Format("Bad Policy setting for {0}", regValueName));
                }
            }
            catch (Exception e)
            {
                AlvavikLogger.WriteException(Level.Exception, "CalculatePolicySetting", e);
                return null;
            }
        }

        /// <summary>
        /// Gets the number in the regKey and maps it to a PolicySetting
        /// </summary>
        /// <param name="hive"></param>
        /// <param name="regValueName"></param>
        /// <returns></returns>
        private static PolicySetting GetPolicyValue(RegistryKey hive, string regValueName)
        {
            try
            {
                int? results = GetRegistryValue(hive, regValueName);

                if (results == null)
                {
                    return PolicySetting.NotConfigured;
                }

                // Only 0 and 1 are accepted. Any other number, for example 2, is logged and
                // treated as not configured.
                switch (results.Value)
                {
                    case 0:
                        return PolicySetting.Off;

                    case 1:
                        return PolicySetting.On;

                    default:
                        throw new ApplicationException(string.Format("Bad Policy Value {0}", regValueName));
                }
            }
            catch (Exception e)
            {
                AlvavikLogger.WriteException(Level.Exception, string.Format("CheckRegistryValue {0}", regValueName), e);
                return PolicySetting.NotConfigured;
            }
        }

        /// <summary>
        /// Reads the nullable int from the reg specfied by the hive and regValueName
        /// </summary>
        /// <param name="hive"></param>
        /// <param name="regValueName"></param>
        /// <returns></returns>
        private static int? GetRegistryValue(RegistryKey hive, string regValueName)
        {
            try
            {
                using (RegistryKey rk = hive.OpenSubKey(k_regKeyPreferencesKeyPath))
                {
                    if (rk == null)
                    {
                        return null;

                    }
                    // A value of a non-DWORD type, such as a string, makes this cast throw; it is
                    // logged and treated as absent.
                    return (int?)rk.GetValue(regValueName, null);
                }
            }
            catch (Exception e)
            {
                AlvavikLogger.WriteException(Level.Exception, string.Format("GetRegistryValue {0}", regValueName), e);
                return null;
            }
        }

        private static string GetRegistryStringValue(RegistryKey hive, string regValueName)
        {
            try
            {
                using (RegistryKey rk = hive.OpenSubKey(k_regKeyPreferencesKeyPath))
                {
                    if (rk == null)
                    {
                        return null;

                    }
                    return rk.GetValue(regValueName, null) as String;
                }
            }
            catch (Exception e)
            {
                AlvavikLogger.WriteException(Level.Exception, string.Format("GetRegistryStringValue {0}", regValueName), e);
                return null;
            }
        }
        #endregion
    }
}
