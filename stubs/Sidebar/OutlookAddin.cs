// Stand-in for the rest of Alvavik: the add-in assembly that the installer lists under HKCU
// Software\Alvavik\Run and that WelneTix loads. It hands ConnectLogic its 19 callbacks and answers
// from what it is given: a ribbon group with a button, an edit box and a drop-down, the click
// count, the typed texts and a task pane. Its lifecycle calls go into Record.
namespace Sidebar;
using System;
using System.Collections.Generic;
using Extensibility;
using MsoCustomTaskPaneInterop;
using MsoRibbonExtensibilityInterop;

public class OutlookAddin : IDTExtensibility2
{
    private const string k_button = "AlvavikButton";
    private const string k_editBox = "AlvavikEditBox";
    private const string k_dropDown = "AlvavikDropDown";
    private const string k_callbacks = "getLabel=\"GetLabelFromControl\" getScreentip=\"GetScreentipFromControl\" getSupertip=\"GetSupertipFromControl\" getKeytip=\"GetKeytipFromControl\" getEnabled=\"GetEnabledFromControl\" getVisible=\"GetVisibleFromControl\"";

    private IRibbonUI m_ribbonUI;
    private int m_clicks;
    private string m_text = string.Empty;
    private readonly List<string> m_typed = new List<string>();

    /// <summary>
    /// What the lifecycle members got, in order, for the host and the tests to read.
    /// </summary>
    public static List<string> Record { get; } = new List<string>();

    public void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom)
    {
        Record.Add("OnConnection(" + Application.GetType().Name + ", " + ConnectMode + ")");
        Delegate[] callbacks =
        {
            new Action<object>(factory => ((ICTPFactory)factory).CreateCTP("Alvavik.Sidebar", "Alvavik", Type.Missing).Visible = true),
            new Func<string, string>(GetCustomUI),
            new Action<IRibbonUI>(ribbonUI => m_ribbonUI = ribbonUI),
            new Func<IRibbonControl, string>(control => control.Id == k_editBox ? m_text : string.Empty),
            new Func<IRibbonControl, string>(control => control.Id == k_button ? "large" : "normal"),
            new Func<IRibbonControl, string>(control => control.Id == k_button ? control.Tag + " (" + m_clicks + ")" : control.Tag),
            new Func<IRibbonControl, string>(control => "<menu xmlns=\"http://schemas.microsoft.com/office/2009/07/customui\"><button id=\"" + control.Id + "Item\" label=\"" + control.Tag + "\"/></menu>"),
            new Func<IRibbonControl, object>(control => control.Id + "Image"),
            new Func<IRibbonControl, int>(control => control.Id == k_dropDown ? m_typed.Count : 0),
            new Func<IRibbonControl, int, string>((control, index) => m_typed[index]),
            new Func<IRibbonControl, int, object>((control, index) => control.Id + "Image" + index),
            new Action<IRibbonControl>(OnControlAction),
            new Action<IRibbonControl, string>(OnControlChange),
            new Func<IRibbonControl, int>(control => control.Id == k_dropDown ? m_typed.Count - 1 : -1),
            new Func<IRibbonControl, bool>(control => control.Id != k_dropDown || m_typed.Count > 0),
            new Func<IRibbonControl, bool>(control => control.Id.StartsWith("Alvavik")),
            new Func<IRibbonControl, string>(control => control.Tag + " (" + control.Id + ")"),
            new Func<IRibbonControl, string>(control => control.Id == k_button ? "Clicked " + m_clicks + " times" : "Typed " + m_typed.Count + " texts"),
            new Func<IRibbonControl, string>(control => control.Tag.Substring(0, 1).ToUpperInvariant()),
        };
        Array.Copy(callbacks, custom, callbacks.Length);
    }

    private string GetCustomUI(string ribbonID)
    {
        string tab = ribbonID == "Microsoft.Outlook.Explorer" ? "TabMail" : "TabAddIns";
        return "<customUI xmlns=\"http://schemas.microsoft.com/office/2009/07/customui\" onLoad=\"OnLoad\"><ribbon><tabs><tab idMso=\"" + tab + "\">"
            + "<group id=\"AlvavikGroup\" tag=\"" + ribbonID + "\" " + k_callbacks + ">"
            + "<button id=\"" + k_button + "\" tag=\"Clicks\" getSize=\"GetSizeFromControl\" getImage=\"GetImageFromControl\" onAction=\"OnControlAction\" " + k_callbacks + "/>"
            + "<editBox id=\"" + k_editBox + "\" tag=\"Search\" getText=\"GetTextFromControl\" onChange=\"OnControlChange\" " + k_callbacks + "/>"
            + "<dropDown id=\"" + k_dropDown + "\" tag=\"History\" getItemCount=\"GetItemCountFromControl\" getItemLabel=\"GetItemLabelFromControl\" getItemImage=\"GetItemImageFromControl\" getSelectedItemIndex=\"GetSelectedItemIndexFromControl\" " + k_callbacks + "/>"
            + "</group></tab></tabs></ribbon></customUI>";
    }

    private void OnControlAction(IRibbonControl control)
    {
        m_clicks++;
        m_ribbonUI?.InvalidateControl(control.Id);
    }

    private void OnControlChange(IRibbonControl control, string text)
    {
        m_text = text;
        m_typed.Add(text);
        m_ribbonUI?.InvalidateControl(control.Id);
        m_ribbonUI?.InvalidateControl(k_dropDown);
    }

    public void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom)
    {
        Record.Add("OnDisconnection(" + RemoveMode + ")");
    }

    public void OnAddInsUpdate(ref Array custom)
    {
        Record.Add("OnAddInsUpdate");
    }

    public void OnStartupComplete(ref Array custom)
    {
        Record.Add("OnStartupComplete");
    }

    public void OnBeginShutdown(ref Array custom)
    {
        Record.Add("OnBeginShutdown");
    }
}
