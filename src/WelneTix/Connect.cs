/*
 * Acts as the COM entry point of an Office host add-in: it receives host callbacks and forwards
 * them to the ConnectLogic.Instance singleton. These callbacks cover the IDTExtensibility2
 * lifecycle, ribbon UI requests and control events, and the arrival of the custom task pane
 * factory. The constructor reads a group policy flag and an out-of-process setting once, and
 * AllowConnectionToRestOfAlvavik combines them to decide whether the lifecycle methods,
 * GetCustomUI and CTPFactoryAvailable forward at all. The lifecycle methods log and swallow their
 * own exceptions. The ribbon UI and task pane factory handed in by the host are kept, so
 * GetRibbonUI and GetCtpFactory can return them later.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Extensibility;
using Microsoft.Win32;

using MsoCustomTaskPaneInterop;
using MsoRibbonExtensibilityInterop;

using SelleTra;


namespace WelneTix
{
/// <summary>
/// The fixed GUID and ProgId are the COM identity under which this class is registered and created,
/// so changing either one changes that identity. AutoDispatch exposes a late-bound IDispatch class
/// interface.
/// </summary>
[Guid("B6211B35-9A18-40F2-84E2-0F55CA99D6F9"),
ClassInterface(ClassInterfaceType.AutoDispatch),
ProgId("WelneTix.Connect")]

    public class Connect : IDTExtensibility2, ICustomTaskPaneConsumer, IRibbonExtensibility, IAlvavikConnect
	{
        /// <summary>
        /// This is compared with lower-cased keys from GetOutOfProcess, so the setting name matches
        /// regardless of case.
        /// </summary>
        private const string k_outOfProcess = "outofprocess";

        // Custom Task Pane integration
        private ICTPFactory m_ctpFactory = null;

        // Ribbon API integration
        private IRibbonUI m_ribbonUI = null;

        /// <summary>
        /// If the group policy read throws, m_alvavikEnabledByGroupPolicy keeps its default of true
        /// and m_outOfProcess is forced to false, so forwarding stays allowed.
        /// </summary>
        private bool m_outOfProcess = false;
        private bool m_alvavikEnabledByGroupPolicy = true;

        public Connect()
        {
            try
            {
                // check group policy registry settings
                m_alvavikEnabledByGroupPolicy = GroupPolicy.GroupPolicyPreferences.AlvavikEnabled();

                Dictionary<string, string> outOfProcess = ConnectLogic.Instance.GetOutOfProcess();
                foreach (KeyValuePair<string, string> keyvalue in outOfProcess)
                {
                    if (keyvalue.Key.ToLower() == Connect.k_outOfProcess)
                    {
                        // Any value other than "false" in any casing, including an empty one,
                        // turns the mode on. For example, "False" gives false and "yes" gives
                        // true. Once the mode is on the loop stops, so a later key with different
                        // casing cannot turn it off again. A null value throws and ends up as
                        // false.
                        m_outOfProcess = keyvalue.Value.ToLower() != "false";
                        if (m_outOfProcess)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_outOfProcess = false;
                AlvavikLogger.WriteException(Level.Exception, "Exception checking for out of process mode: ", ex);
            }
        }

        #region IDTExtensibility2 Members

        public void OnConnection2([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(CustomApplicationMarshaler))] object Application, 
            bool ConnectModeIsStartup)
        {
            try
            {
                AlvavikLogger.Write(Level.DebugToLog, "OnConnection2");

                if (!AllowConnectionToRestOfAlvavik())
                    return;
                
                // Startup receives the host Application object after CustomApplicationMarshaler
                // has converted it, and it runs before any other lifecycle step is forwarded.
                ConnectLogic.Instance.Startup(Application);

                // When the connection is not part of host startup, OnStartupComplete is called
                // here directly with an empty array. This way ConnectLogic still gets its
                // startup-complete step after Startup.
                if (!ConnectModeIsStartup)
                {
                    Array custom = new object[0];
                    OnStartupComplete(ref custom);
                }
            }
            catch (Exception ex)
            {
                AlvavikLogger.WriteException(Level.Exception, "WelneTix: OnConnection2 failed", ex);
            }
        }

        public void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref System.Array custom)
        {
            // DO NOT USE THIS...
            // For IDTExtensibility2, OnConnection2 will be called, which will automatically convert the callback to this from 
            // back-compatibility reasons.
        }

        /// <summary>
        /// For any removal other than host shutdown, this runs OnBeginShutdown first, so
        /// ConnectLogic sees begin-shutdown before OnDisconnection.
        /// </summary>
        public void OnDisconnection(ext_DisconnectMode RemoveMode, ref System.Array custom)
        {
            try
            {
                AlvavikLogger.Write(Level.DebugToLog, "OnDisconnection");

                if (!AllowConnectionToRestOfAlvavik())
                    return;

                if (ext_DisconnectMode.ext_dm_HostShutdown != RemoveMode) //if it's ext_dm_HostShutdown, they've already called OnBeginShutdown
                {
                    OnBeginShutdown(ref custom);
                }

                ConnectLogic.Instance.InvokeExtensibilityMember(ExtensibilityInvokeTarget.OnDisconnection);
            }
            catch (Exception ex)
            {
                AlvavikLogger.WriteException(Level.Exception, "WelneTix: OnDisconnection failed", ex);
            }
        }

        public void OnAddInsUpdate(ref System.Array custom)
        {
            try
            {
                AlvavikLogger.Write(Level.DebugToLog, "OnAddinsUpdate");

                if (!AllowConnectionToRestOfAlvavik())
                    return;

                ConnectLogic.Instance.InvokeExtensibilityMember(ExtensibilityInvokeTarget.OnAddInsUpdate);
            }
            catch (Exception ex)
            {
                AlvavikLogger.WriteException(Level.Exception, "WelneTix: OnAddInsUpdate failed", ex);
            }
        }

        public void OnStartupComplete(ref System.Array custom)
        {
            try
            {
                AlvavikLogger.Write(Level.DebugToLog, "OnStartupComplete");

                if (!AllowConnectionToRestOfAlvavik())
                    return;

                ConnectLogic.Instance.InvokeExtensibilityMember(ExtensibilityInvokeTarget.OnStartupComplete);
            }
            catch (Exception ex)
            {
                AlvavikLogger.WriteException(Level.Exception, "WelneTix: OnStartupComplete failed", ex);
            }
        }

        public void OnBeginShutdown(ref System.Array custom)
        {
            try
            {
                AlvavikLogger.Write(Level.DebugToLog, "OnBeginShutdown");

                if (!AllowConnectionToRestOfAlvavik())
                    return;

                ConnectLogic.Instance.InvokeExtensibilityMember(ExtensibilityInvokeTarget.OnBeginShutdown);
            }
            catch (Exception ex)
            {
                AlvavikLogger.WriteException(Level.Exception, "WelneTix: OnBeginShutdown failed", ex);
            }
        }

        #endregion IDTExtensibility2 Members

        #region IRibbonExtensibility Members

        /// <summary>
        /// Returns an empty string, meaning no custom ribbon XML, when forwarding is not allowed or
        /// when ConnectLogic throws.
        /// </summary>
        public string GetCustomUI(string ribbonID)
        {
            string customUI = string.Empty;
            try
            {
                if (AllowConnectionToRestOfAlvavik())
                {
                    customUI = ConnectLogic.Instance.GetCustomUI(ribbonID);
                }
            }
            catch (Exception ex)
            {
                AlvavikLogger.WriteException(Level.Exception, "WelneTix: GetCustomUI failed", ex);
            }
            return customUI;
        }

        /// <summary>
        /// The ribbon UI is stored before forwarding, so GetRibbonUI still returns it if
        /// OnRibbonXMLLoaded throws. This path does not consult AllowConnectionToRestOfAlvavik.
        /// </summary>
        public void OnLoad(IRibbonUI ribbonUI)
        {
            try
            {
                m_ribbonUI = ribbonUI;
                ConnectLogic.Instance.OnRibbonXMLLoaded(ribbonUI);
            }
            catch (Exception ex)
            {
                AlvavikLogger.WriteException(Level.Exception, "WelneTix: OnLoad failed", ex);
            }
        }

        /// <summary>
        /// Returns null until OnLoad has run.
        /// </summary>
        public object GetRibbonUI()
        {
            return m_ribbonUI;
        }

        /// <summary>
        /// This callback and each of the control callbacks below it, through GetKeytipFromControl,
        /// pass straight to ConnectLogic with no permission check and no try/catch. Anything
        /// ConnectLogic throws therefore reaches the ribbon caller.
        /// </summary>
        public string GetTextFromControl(IRibbonControl control)
        {
            return ConnectLogic.Instance.GetTextFromControl(control);
        }

        public string GetSizeFromControl(IRibbonControl control)
        {
            return ConnectLogic.Instance.GetSizeFromControl(control);
        }

        public string GetLabelFromControl(IRibbonControl control)
        {
            return ConnectLogic.Instance.GetLabelFromControl(control);
        }

        public string GetContentFromControl(IRibbonControl control)
        {
            return ConnectLogic.Instance.GetContentFromControl(control);
        }

        public object GetImageFromControl(IRibbonControl control)
        {
            return ConnectLogic.Instance.GetImageFromControl(control);
        }

        public int GetItemCountFromControl(IRibbonControl control)
        {
            return ConnectLogic.Instance.GetItemCountFromControl(control);
        }

        public string GetItemLabelFromControl(IRibbonControl control, int index)
        {
            return ConnectLogic.Instance.GetItemLabelFromControl(control, index);
        }

        public object GetItemImageFromControl(IRibbonControl control, int index)
        {
            return ConnectLogic.Instance.GetItemImageFromControl(control, index);
        }

        public void OnControlAction(IRibbonControl control)
        {
            ConnectLogic.Instance.OnControlAction(control);
        }

        public void OnControlChange(IRibbonControl control, string text)
        {
            ConnectLogic.Instance.OnControlChange(control, text);
        }

        public int GetSelectedItemIndexFromControl(IRibbonControl control)
        {
            return ConnectLogic.Instance.GetSelectedItemIndexFromControl(control);
        }

        public bool GetEnabledFromControl(IRibbonControl control)
        {
            return ConnectLogic.Instance.GetEnabledFromControl(control);
        }

        public bool GetVisibleFromControl(IRibbonControl control)
        {
            return ConnectLogic.Instance.GetVisibleFromControl(control);
        }

        public string GetScreentipFromControl(IRibbonControl control)
        {
            return ConnectLogic.Instance.GetScreentipFromControl(control);
        }

        public string GetSupertipFromControl(IRibbonControl control)
        {
            return ConnectLogic.Instance.GetSupertipFromControl(control);
        }

        public string GetKeytipFromControl(IRibbonControl control)
        {
            return ConnectLogic.Instance.GetKeytipFromControl(control);
        }
        
        #endregion IRibbonExtensibility Members

        #region ICustomTaskPaneConsumer Members
        /// <summary>
        /// The factory is kept even when forwarding is not allowed, so GetCtpFactory still returns
        /// it.
        /// </summary>
        public void CTPFactoryAvailable(ICTPFactory CTPFactoryInst)
        {
            m_ctpFactory = CTPFactoryInst;
            if (AllowConnectionToRestOfAlvavik())
            {
                ConnectLogic.Instance.CTPFactoryAvailable(m_ctpFactory);
            }
        }
        #endregion ICustomTaskPaneConsumer Members

        /// <summary>
        /// Returns null until CTPFactoryAvailable has run.
        /// </summary>
        public object GetCtpFactory()
        {
            return m_ctpFactory;
        }

        /// <summary>
        /// Both flags are assigned only in the constructor, so the result stays the same for the
        /// whole life of this instance. Forwarding happens only when group policy enables it and
        /// out-of-process mode is off.
        /// </summary>
        private bool AllowConnectionToRestOfAlvavik()
        {
            return m_alvavikEnabledByGroupPolicy &&
                   !m_outOfProcess;
        }
    }
}
