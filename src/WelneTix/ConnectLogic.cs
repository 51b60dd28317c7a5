/*
 * Hosts a set of add-in assemblies inside Outlook and passes Outlook's ribbon and task-pane
 * callbacks on to them. Startup clears Outlook's resiliency startup list and reads assembly paths
 * from the RunOnce and Run registry keys. It then loads each assembly and connects every exported
 * IDTExtensibility2 class, storing the callbacks each add-in returns through its OnConnection
 * custom array. The ribbon methods forward Outlook's requests to those stored delegates and return
 * a fixed default when a slot was never filled. A task-pane factory is passed to the add-in
 * callback only once both the factory has arrived and Startup has finished, whichever happens
 * last; later lifecycle events reach connected add-ins through InvokeExtensibilityMember.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Extensibility;
using Microsoft.Win32;
using MsoCustomTaskPaneInterop;
using MsoRibbonExtensibilityInterop;
using SelleTra;


namespace WelneTix
{
    /// <summary>
    /// One shared instance holds every connected add-in and the last non-null delegate supplied for
    /// each ribbon slot, so all ribbon calls route through the same object.
    /// </summary>
    internal class ConnectLogic
    {
        /// <summary>
        /// Created on first access and returned unchanged afterwards.
        /// </summary>
        internal static ConnectLogic Instance { get { if (s_instance == null) s_instance = new ConnectLogic(); return s_instance; } }

        /// <summary>
        /// Compared byte by byte with each loaded assembly's public key in Startup; an assembly
        /// passes only when the two sequences match in both length and content.
        /// </summary>
        static readonly byte[] k_alvavikPublicKey = new byte[0];

        const string k_executableSuffix = ".exe";

        /// <summary>
        /// Both keys hold one string value per add-in whose data is an assembly path; the value
        /// names serve only as dictionary keys in GetRegValues.
        /// </summary>
        const string k_registryPathRun = @"Software\Alvavik\Run";
        const string k_registryPathRunOnce = @"Software\Alvavik\RunOnce";

        /// <summary>
        /// Read by GetOutOfProcess from both hives; the current user's value wins when both hives
        /// use the same name.
        /// </summary>
        const string k_settings = @"Software\Alvavik\Settings\";

        // BEGIN marketplace

        static ConnectLogic s_instance;
        /// <summary>
        /// Set only at the end of Startup; until then GetCustomUI returns an empty string and a
        /// task-pane factory that arrives early is held back.
        /// </summary>
        bool m_OnConnectionsCompleted;

        //
        // Store CTPFactory because the factory could be available before or after we set the
        // delegates
        MsoCustomTaskPaneInterop.ICTPFactory m_CTPFactoryInst = null;
        /// <summary>
        /// Combined with += rather than replaced, so when several add-ins fill slot 0, every one of
        /// them receives the factory.
        /// </summary>
        Action<object> m_CtpFactoryAvailableDelegate;

        //
        // Store function pointer for Outlook callback handler delegates
        // these callback functions are defined in OutlookAddin.cs
        // The order of these callback functions passed from OutlookAddin.cs is critical,
        // also need to match the order of delegates defined in this file.
        Delegate m_getCustomUIDelegate = null;
        Delegate m_onLoadDelegate = null;
        Delegate m_getTextFromControlDelegate = null;
        Delegate m_getSizeFromControlDelegate = null;
        Delegate m_getLabelFromControlDelegate = null;
        Delegate m_getContentFromControlDelegate = null;
        Delegate m_getImageFromControlDelegate = null;
        Delegate m_getItemCountFromControlDelegate = null;
        Delegate m_getItemLabelFromControlDelegate = null;
        Delegate m_getItemImageFromControlDelegate = null;
        Delegate m_onControlActionDelegate = null;
        Delegate m_onControlChangeDelegate = null;
        Delegate m_getSelectedItemIndexFromControlDelegate = null;
        Delegate m_getEnabledFromControlDelegate = null;
        Delegate m_getVisibleFromControlDelegate = null;
        Delegate m_getScreentipFromControlDelegate = null;
        Delegate m_getSupertipFromControlDelegate = null;
        Delegate m_getKeytipFromControlDelegate = null;
        // END marketplace

        private List<IDTExtensibility2> m_targets = new List<IDTExtensibility2>();

        /// <summary>
        /// Loads the add-in assemblies listed under RunOnce, then under Run, and connects every
        /// add-in class in them. RunOnce is deleted once read, so its entries load only once. An
        /// assembly that is not signed with the Alvavik key is skipped.
        /// </summary>
        internal void Startup(object application)
        {
            // Runs before any add-in is loaded, so Outlook's stored startup records are removed
            // before this session's connections begin.
            CleanResiliencyItems();

            // RunOnce paths come first and are read only from the current user hive; they are
            // copied into the list before the key is removed.
            List<string> paths = new List<string>(GetRunOncePaths().Values);
            // Removal happens before any assembly is loaded, so a RunOnce entry is gone even if
            // loading it later throws.
            DeleteRunOnceKey();
            // Run is read from both hives; GetRegValues decides which path wins when a value name
            // appears in both.
            paths.AddRange(GetRunPaths().Values);

            foreach (string path in paths)
            {
                // Each path has its own try, so a missing file, a load failure or a rejected key
                // logs one message and the loop moves on to the next path.
                try
                {
                    Assembly assembly = Assembly.LoadFrom(path);
                    // An assembly without a public key yields null, which is replaced by an empty
                    // array so SequenceEqual always has two arrays to compare.
                    byte[] publicKey = assembly.GetName().GetPublicKey() ?? new byte[0];
                    if (!publicKey.SequenceEqual(k_alvavikPublicKey))
                    {
                        AlvavikLogger.Write(Level.DebugToLog, "Skipping " + path + ": it is not signed with the Alvavik key.");
                        continue;
                    }

                    // Only public types are inspected; each concrete class implementing
                    // IDTExtensibility2 gets its own instance, so one assembly may add several
                    // add-ins.
                    foreach (Type type in assembly.GetExportedTypes())
                    {
                        if (type.IsClass && !type.IsAbstract && typeof(IDTExtensibility2).IsAssignableFrom(type))
                        {
                            ConnectTarget(type, application);
                        }
                    }
                }
                catch (Exception ex)
                {
                    AlvavikLogger.WriteException(Level.Exception, "Loading " + path + " failed", ex);
                }
            }

            // Marks loading as done even if every path failed, then fires the task-pane callback
            // at once if the factory arrived during loading.
            m_OnConnectionsCompleted = true;
            TryToHandleCTPFactoryAvailable();
        }

        /// <summary>
        /// The add-in fills the 19 slots of custom with its callbacks, in the order that
        /// ProcessOutlookCallbackHandlerDelegates reads them.
        /// </summary>
        void ConnectTarget(Type type, object application)
        {
            try
            {
                // Needs a public parameterless constructor; without one Activator throws and the
                // catch below logs it.
                IDTExtensibility2 target = (IDTExtensibility2)Activator.CreateInstance(type);
                // Slot 0 holds the task-pane factory callback and slots 1 to 18 hold the 18 ribbon
                // callbacks, in the order ProcessOutlookCallbackHandlerDelegates reads them; slots
                // left null are skipped.
                Array custom = new object[19];
                target.OnConnection(application, ext_ConnectMode.ext_cm_Startup, null, ref custom);
                ProcessOutlookCallbackHandlerDelegates(custom);
                // Added only after OnConnection and the delegate reading both succeed; an add-in
                // that throws in either step receives no later lifecycle calls, though delegates
                // read before the failure stay stored.
                m_targets.Add(target);
            }
            catch (Exception ex)
            {
                AlvavikLogger.WriteException(Level.Exception, "Connecting " + type.FullName + " failed", ex);
            }
        }

        /// <summary>
        /// Calls the member on every connected add-in. OnDisconnection is passed as host shutdown,
        /// because Connect has run OnBeginShutdown already.
        /// </summary>
        internal void InvokeExtensibilityMember(ExtensibilityInvokeTarget target)
        {
            foreach (IDTExtensibility2 addIn in m_targets)
            {
                try
                {
                    // A fresh empty array is passed to each add-in, so nothing one add-in writes
                    // through the ref parameter reaches the next.
                    Array custom = new object[0];
                    // A target value outside these four cases calls nothing and raises no error.
                    switch (target)
                    {
                        case ExtensibilityInvokeTarget.OnDisconnection:
                            addIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
                            break;
                        case ExtensibilityInvokeTarget.OnBeginShutdown:
                            addIn.OnBeginShutdown(ref custom);
                            break;
                        case ExtensibilityInvokeTarget.OnAddInsUpdate:
                            addIn.OnAddInsUpdate(ref custom);
                            break;
                        case ExtensibilityInvokeTarget.OnStartupComplete:
                            addIn.OnStartupComplete(ref custom);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged per add-in, so the remaining add-ins in m_targets
                    // are still called.
                    AlvavikLogger.WriteException(Level.Exception, target + " failed for " + addIn.GetType().FullName, ex);
                }
            }
        }

        // BEGIN marketplace

        internal string GetCustomUI(string ribbonID)
        {
            var customUI = string.Empty;

            // Outlook can ask for ribbon XML before Startup has connected the add-ins, while no
            // delegate is stored yet; an empty string is returned in that case.
            if (!this.m_OnConnectionsCompleted)
            {
                // It's also plausible that Outlook's cached RibbonXML from a previous session could be asked for.
                AlvavikLogger.Write(Level.DebugToLog, "Asked to return Ribbon XML by Outlook before connections are completed.");
                return customUI;
            }

            // DynamicInvoke is not guarded here, so any exception thrown by the add-in's callback
            // reaches the caller wrapped in a TargetInvocationException; the same holds for every
            // forwarding method below.
            if (this.m_getCustomUIDelegate != null)
            {
                // Call to OutlookAddin.Ribbon.cs::GetCustomUI()
                customUI = (string)m_getCustomUIDelegate.DynamicInvoke(new object[] { ribbonID });
            }

            return customUI;
        }

        internal void OnRibbonXMLLoaded(MsoRibbonExtensibilityInterop.IRibbonUI ribbonUIInst)
        {
            if (this.m_onLoadDelegate != null)
            {
                // Call to OutlookAddin.Ribbon.cs::OnRibbonXMLLoaded()
                m_onLoadDelegate.DynamicInvoke(new object[] { ribbonUIInst });
            }
        }

        internal string GetTextFromControl(MsoRibbonExtensibilityInterop.IRibbonControl control)
        {
            // An empty string is the result when no add-in supplied this callback; the text, size,
            // label, content, item label, screentip, supertip and keytip getters all follow this
            // pattern.
            string value = string.Empty;

            if (this.m_getTextFromControlDelegate != null)
            {
                // Call to OutlookAddin.Ribbon.cs::GetTextFromControl()
                value = (string)m_getTextFromControlDelegate.DynamicInvoke(new object[] { control });
            }

            return value;
        }

        internal string GetSizeFromControl(MsoRibbonExtensibilityInterop.IRibbonControl control)
        {
            string value = string.Empty;

            if (this.m_getSizeFromControlDelegate != null)
            {
                // Call to OutlookAddin.Ribbon.cs::GetSizeFromControl()
                value = (string)m_getSizeFromControlDelegate.DynamicInvoke(new object[] { control });
            }

            return value;
        }

        internal string GetLabelFromControl(MsoRibbonExtensibilityInterop.IRibbonControl control)
        {
            string value = string.Empty;

            if (this.m_getLabelFromControlDelegate != null)
            {
                // Call to OutlookAddin.Ribbon.cs::GetLabelFromControl()
                value = (string)m_getLabelFromControlDelegate.DynamicInvoke(new object[] { control });
            }

            return value;
        }

        internal string GetContentFromControl(MsoRibbonExtensibilityInterop.IRibbonControl control)
        {
            string value = string.Empty;

            if (this.m_getContentFromControlDelegate != null)
            {
                value = (string)m_getContentFromControlDelegate.DynamicInvoke(new object[] { control });
            }

            return value;
        }

        internal object GetImageFromControl(MsoRibbonExtensibilityInterop.IRibbonControl control)
        {
            // When no image callback is stored, a new plain object is returned rather than null.
            object img = new object();

            if (this.m_getImageFromControlDelegate != null)
            {
                // Call to OutlookAddin.Ribbon.cs::GetImageFromControl()
                img = m_getImageFromControlDelegate.DynamicInvoke(new object[] { control });
            }

            return img;
        }

        internal int GetItemCountFromControl(MsoRibbonExtensibilityInterop.IRibbonControl control)
        {
            // With no callback stored, Outlook is told the control has zero items.
            int count = 0;

            if (this.m_getItemCountFromControlDelegate != null)
            {
                // Call to OutlookAddin.Ribbon.cs::GetItemCountFromControl()
                count = (int)m_getItemCountFromControlDelegate.DynamicInvoke(new object[] { control });
            }

            return count;
        }

        internal string GetItemLabelFromControl(MsoRibbonExtensibilityInterop.IRibbonControl control, int index)
        {
            string value = string.Empty;

            if (this.m_getItemLabelFromControlDelegate != null)
            {
                // Call to OutlookAddin.Ribbon.cs::GetItemLabelFromControl()
                value = (string)m_getItemLabelFromControlDelegate.DynamicInvoke(new object[] { control, index });
            }

            return value;
        }

        internal object GetItemImageFromControl(MsoRibbonExtensibilityInterop.IRibbonControl control, int index)
        {
            object img = new object();

            if (this.m_getItemImageFromControlDelegate != null)
            {
                // Call to OutlookAddin.Ribbon.cs::GetItemImageFromControl()
                img = m_getItemImageFromControlDelegate.DynamicInvoke(new object[] { control, index });
            }

            return img;
        }

        internal void OnControlChange(MsoRibbonExtensibilityInterop.IRibbonControl control, string text)
        {
            if (this.m_onControlChangeDelegate != null)
            {
                // Passes the control and its new text to the add-in; nothing happens when no
                // callback is stored.
                m_onControlChangeDelegate.DynamicInvoke(new object[] { control, text });
            }
        }

        internal void OnControlAction(MsoRibbonExtensibilityInterop.IRibbonControl control)
        {
            if (this.m_onControlActionDelegate != null)
            {
                m_onControlActionDelegate.DynamicInvoke(new object[] { control });
            }
        }

        internal int GetSelectedItemIndexFromControl(MsoRibbonExtensibilityInterop.IRibbonControl control)
        {
            // Zero is reported as the selected index when no callback is stored.
            int index = 0;

            if (this.m_getSelectedItemIndexFromControlDelegate != null)
            {
                // Call to OutlookAddin.Ribbon.cs::GetSelectedItemIndexFromControl()
                index = (int)m_getSelectedItemIndexFromControlDelegate.DynamicInvoke(new object[] { control });
            }

            return index;
        }

        internal bool GetEnabledFromControl(MsoRibbonExtensibilityInterop.IRibbonControl control)
        {
            // Controls default to enabled here and to visible in the next method, so a control
            // with no stored callback is shown and usable.
            bool isEnabled = true;

            if (this.m_getEnabledFromControlDelegate != null)
            {
                isEnabled = (bool)m_getEnabledFromControlDelegate.DynamicInvoke(new object[] { control });
            }
            return isEnabled;
        }

        internal bool GetVisibleFromControl(MsoRibbonExtensibilityInterop.IRibbonControl control)
        {
            bool isVisible = true;

            if (this.m_getVisibleFromControlDelegate != null)
            {
                // Call to OutlookAddin.Ribbon.cs::GetVisibleFromControl()
                isVisible = (bool)m_getVisibleFromControlDelegate.DynamicInvoke(new object[] { control });
            }
            return isVisible;
        }

        internal string GetScreentipFromControl(MsoRibbonExtensibilityInterop.IRibbonControl control)
        {
            string value = string.Empty;

            if (this.m_getScreentipFromControlDelegate != null)
            {
                // Call to OutlookAddin.Ribbon.cs::GetScreentipFromControl()
                value = (string)m_getScreentipFromControlDelegate.DynamicInvoke(new object[] { control });
            }

            return value;
        }

        internal string GetSupertipFromControl(MsoRibbonExtensibilityInterop.IRibbonControl control)
        {
            string value = string.Empty;

            if (this.m_getSupertipFromControlDelegate != null)
            {
                // Call to OutlookAddin.Ribbon.cs::GetSupertipFromControl()
                value = (string)m_getSupertipFromControlDelegate.DynamicInvoke(new object[] { control });
            }

            return value;
        }

        internal string GetKeytipFromControl(MsoRibbonExtensibilityInterop.IRibbonControl control)
        {
            string value = string.Empty;

            if (this.m_getKeytipFromControlDelegate != null)
            {
                // Call to OutlookAddin.Ribbon.cs::GetKeytipFromControl()
                value = (string)m_getKeytipFromControlDelegate.DynamicInvoke(new object[] { control });
            }

            return value;
        }

        internal void CTPFactoryAvailable(MsoCustomTaskPaneInterop.ICTPFactory CTPFactoryInst)
        {
            // OutlookCTP.cs: CTPFactoryAvailable() will call to here to store the CTPFactoryInst pointer.
            this.m_CTPFactoryInst = CTPFactoryInst;
            // Handles a factory that arrives after Startup has finished; a factory that arrives
            // earlier is delivered by Startup's own call. A second call after Startup delivers the
            // new factory again.
            TryToHandleCTPFactoryAvailable();
        }

        // END marketplace

        void TryToHandleCTPFactoryAvailable()
        {
            // Called from both Startup and CTPFactoryAvailable, so the callback fires on whichever
            // of the two calls comes second; if no add-in filled slot 0, the null-conditional call
            // does nothing.
            if (m_OnConnectionsCompleted && null != m_CTPFactoryInst)
            {
                // The above check is important: the CTPFactory can be returned before the OnCompleted event
                // occurs.
                //
                // Call to OutlookAddin.cs::CTPFactoryAvailable();
                this.m_CtpFactoryAvailableDelegate?.Invoke(this.m_CTPFactoryInst);
            }
        }
        // BEGIN marketplace
        void ProcessOutlookCallbackHandlerDelegates(Array outlookCallbackHandlerDelegateArray)
        {
            // The order of delegate setting is consistent
            // with OutlookCallbackHandlerDelegateID enum defined in OutlookInterface.cs
            Object oneDelegate = outlookCallbackHandlerDelegateArray.GetValue(0);
            // A non-null slot 0 that is not an Action<object> makes this cast throw, which
            // ConnectTarget catches and logs.
            if (null != oneDelegate)
                m_CtpFactoryAvailableDelegate += (Action<object>)oneDelegate;

            Delegate getDelegate = null;
            int index = 1;

            // Slots 1 to 18 each map to one field. A non-null value replaces what an earlier
            // add-in stored, so if two add-ins fill slot 4, the one connected later answers
            // GetSizeFromControl; a null slot leaves the earlier value in place. If an add-in
            // replaced custom with an array shorter than 19, GetValue throws once index passes its
            // end.
            getDelegate = (Delegate)outlookCallbackHandlerDelegateArray.GetValue(index++);
            if (getDelegate != null)
                this.m_getCustomUIDelegate = getDelegate;

            getDelegate = (Delegate)outlookCallbackHandlerDelegateArray.GetValue(index++);
            if (getDelegate != null)
                this.m_onLoadDelegate = getDelegate;

            getDelegate = (Delegate)outlookCallbackHandlerDelegateArray.GetValue(index++);
            if (getDelegate != null)
                this.m_getTextFromControlDelegate = getDelegate;

            getDelegate = (Delegate)outlookCallbackHandlerDelegateArray.GetValue(index++);
            if (getDelegate != null)
                this.m_getSizeFromControlDelegate = getDelegate;

            getDelegate = (Delegate)outlookCallbackHandlerDelegateArray.GetValue(index++);
            if (getDelegate != null)
                this.m_getLabelFromControlDelegate = getDelegate;

            getDelegate = (Delegate)outlookCallbackHandlerDelegateArray.GetValue(index++);
            if (getDelegate != null)
                this.m_getContentFromControlDelegate = getDelegate;

            getDelegate = (Delegate)outlookCallbackHandlerDelegateArray.GetValue(index++);
            if (getDelegate != null)
                this.m_getImageFromControlDelegate = getDelegate;

            getDelegate = (Delegate)outlookCallbackHandlerDelegateArray.GetValue(index++);
            if (getDelegate != null)
                this.m_getItemCountFromControlDelegate = getDelegate;

            getDelegate = (Delegate)outlookCallbackHandlerDelegateArray.GetValue(index++);
            if (getDelegate != null)
                this.m_getItemLabelFromControlDelegate = getDelegate;

            getDelegate = (Delegate)outlookCallbackHandlerDelegateArray.GetValue(index++);
            if (getDelegate != null)
                this.m_getItemImageFromControlDelegate = getDelegate;

            getDelegate = (Delegate)outlookCallbackHandlerDelegateArray.GetValue(index++);
            if (getDelegate != null)
                this.m_onControlActionDelegate = getDelegate;

            getDelegate = (Delegate)outlookCallbackHandlerDelegateArray.GetValue(index++);
            if (getDelegate != null)
                this.m_onControlChangeDelegate = getDelegate;

            getDelegate = (Delegate)outlookCallbackHandlerDelegateArray.GetValue(index++);
            if (getDelegate != null)
                this.m_getSelectedItemIndexFromControlDelegate = getDelegate;

            getDelegate = (Delegate)outlookCallbackHandlerDelegateArray.GetValue(index++);
            if (getDelegate != null)
                this.m_getEnabledFromControlDelegate = getDelegate;

            getDelegate = (Delegate)outlookCallbackHandlerDelegateArray.GetValue(index++);
            if (getDelegate != null)
                this.m_getVisibleFromControlDelegate = getDelegate;

            getDelegate = (Delegate)outlookCallbackHandlerDelegateArray.GetValue(index++);
            if (getDelegate != null)
                this.m_getScreentipFromControlDelegate = getDelegate;

            getDelegate = (Delegate)outlookCallbackHandlerDelegateArray.GetValue(index++);
            if (getDelegate != null)
                this.m_getSupertipFromControlDelegate = getDelegate;

            getDelegate = (Delegate)outlookCallbackHandlerDelegateArray.GetValue(index++);
            // Slot 18 is the last one read; any slots beyond it are ignored.
            if (getDelegate != null)
                this.m_getKeytipFromControlDelegate = getDelegate;
        }
        // END marketplace

        // Run and RunOnce are defined in AlvavikInstaller.wxs and written to the registry at install time.
        Dictionary<string, string> GetRunPaths()
        {
            // Includes the local machine hive, so add-ins registered there load alongside per-user
            // ones.
            return GetRegValues(k_registryPathRun, true);
        }

        // Run and RunOnce are defined in AlvavikInstaller.wxs and written to the registry at install time.
        Dictionary<string, string> GetRunOncePaths()
        {
            // Current user only, matching DeleteRunOnceKey, which removes the key from that hive
            // alone.
            return GetRegValues(k_registryPathRunOnce, false);
        }

        // Out of process defintion is defined in AlvavikInstaller.wxs and written to the registry at install time.
        internal Dictionary<string, string> GetOutOfProcess()
        {
            return GetRegValues(k_settings, true);
        }

        Dictionary<string, string> GetRegValues(string keyPath, bool includeLocalMachine)
        {
            Dictionary<string, string> pathDict = new Dictionary<string, string>();

            RegistryKey[] regRoots;
            // The current user hive is listed first, so when both hives hold a value of the same
            // name, the current user's path is kept; for example, a value named X under both Run
            // keys loads only the current user's path.
            if (false == includeLocalMachine)
            {
                regRoots = new RegistryKey[] { Registry.CurrentUser };
            }
            else
            {
                regRoots = new RegistryKey[] { Registry.CurrentUser, Registry.LocalMachine };
            }
            foreach (RegistryKey root in regRoots)
            {
                try
                {
                    using (RegistryKey subKey = root.OpenSubKey(keyPath))
                    {
                        if (subKey != null)
                        {
                            foreach (string valueName in subKey.GetValueNames())
                            {
                                // Values that are not strings, such as DWORD entries, become null
                                // through the as cast and are skipped.
                                var value = subKey.GetValue(valueName) as string;

                                if (null != value)
                                {
                                    // ALVAVIK-3611: Addressing bugs based on crash logs.
                                    if (false == pathDict.ContainsKey(valueName))
                                        pathDict.Add(valueName, value);
                                }
                            }
                        }
                    }
                }
                catch (System.Security.SecurityException safe)
                {
                    // Only SecurityException is caught, and it is caught per hive, so a denied
                    // current-user key still lets the machine key be read; other exceptions reach
                    // the caller.
                    AlvavikLogger.WriteException(Level.Exception, "GetRegValues() Security Exception -- don't throw to caller, we may have keys we need.", safe);
                }
            }

            return pathDict;
        }

        void DeleteRunOnceKey()
        {
            try
            {
                // Removes the key and any subkeys under it; every exception, including the one for
                // a key that does not exist, is swallowed so Startup continues.
                Registry.CurrentUser.DeleteSubKeyTree(k_registryPathRunOnce);
            }
            catch
            {
            }
        }

        static void CleanResiliencyItems()
        {
            try
            {
                // Each listed Office version key is opened for writing under the current user; a
                // version whose key is absent returns null and is passed over.
                foreach (string officePath in new string[] { @"Software\\Microsoft\\Office\\10.0", @"Software\\Microsoft\\Office\\11.0", @"Software\\Microsoft\\Office\\12.0" })
                {
                    RegistryKey officeRcRoot = Registry.CurrentUser.OpenSubKey(officePath, true);
                    // The false argument to DeleteSubKey below means a missing StartupItems key is
                    // not treated as an error.
                    if (officeRcRoot != null)
                    {
                        // ALVAVIK-4924: Don't try to remove the blocked items. We and until recently, other add-ins rely on their ConnectExecuted() to fail/crash.
                        // ALVAVIK-5375:I was premature in the above. Outlook 2010 internally is now preventing the Alvavik connect process after
                        // a certain number of startups -- but only when Alvavik is disabled at a given startup. Clean this up to reenable the Alvavik shell.
                        officeRcRoot.DeleteSubKey(@"Outlook\\Resiliency\\StartupItems", false);
                        officeRcRoot.Close();
                    }
                }
            }
            catch (Exception e) // A generic exception is called for here due to documentation.
            {
                // Any exception ends the whole loop, so versions after the failing one are not
                // cleaned, but Startup still goes on to load add-ins.
                AlvavikLogger.WriteException(Level.Exception, "Cleaning resiliancy items", e);
            }
        }
    }
}
