// Stand-in for Outlook, the host program, which does not run here. It does Outlook's part and no
// more: it lists the Sidebar stand-in under HKCU Software\Alvavik\Run as the installer does,
// creates WelneTix.Connect, hands it a task-pane factory and its ribbon, calls every callback that
// the add-in's markup names by that name on Connect, clicks each button, types into each edit box,
// and shuts the add-in down.
namespace OutlookHost;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Extensibility;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using MsoCustomTaskPaneInterop;
using MsoRibbonExtensibilityInterop;
using WelneTix;

internal static class Program
{
    private static void Main(string[] args)
    {
        string ribbonID = args.Length > 0 ? args[0] : "Microsoft.Outlook.Explorer";
        string typed = args.Length > 1 ? args[1] : "hello";
        using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Alvavik\Run"))
        {
            run.SetValue("Sidebar", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sidebar.dll"));
        }

        Connect connect = new Connect();
        ((IAlvavikConnect)connect).OnConnection2(new ApplicationClass(), true);
        connect.CTPFactoryAvailable(new Factory());
        string markup = connect.GetCustomUI(ribbonID);
        RibbonUI ribbonUI = new RibbonUI();
        connect.OnLoad(ribbonUI);
        Array custom = new object[0];
        connect.OnStartupComplete(ref custom);

        Console.WriteLine("GetCustomUI(" + ribbonID + "): " + markup);
        List<XElement> controls = markup.Length == 0 ? new List<XElement>() : XElement.Parse(markup).Descendants().Where(e => e.Attribute("id") != null).ToList();
        controls.ForEach(control => Show(connect, control));
        foreach (XElement control in controls)
        {
            Call(connect, control, "onAction");
            Call(connect, control, "onChange", typed);
        }
        Console.WriteLine("Invalidated:");
        controls.Where(control => ribbonUI.Invalidated.Contains((string)control.Attribute("id"))).ToList().ForEach(control => Show(connect, control));

        connect.OnBeginShutdown(ref custom);
        connect.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
        Console.WriteLine("The add-in recorded: " + (Sidebar.OutlookAddin.Record.Count == 0 ? "nothing" : string.Join(", ", Sidebar.OutlookAddin.Record)));
    }

    private static void Show(Connect connect, XElement control)
    {
        Console.WriteLine(control.Name.LocalName + " " + control.Attribute("id").Value);
        int itemCount = (int?)Call(connect, control, "getItemCount") ?? 0;
        foreach (XAttribute attribute in control.Attributes().Where(a => a.Name.LocalName.StartsWith("get")))
        {
            bool perItem = attribute.Name.LocalName.StartsWith("getItem") && attribute.Name.LocalName != "getItemCount";
            int count = perItem ? itemCount : 1;
            for (int index = 0; index < count; index++)
            {
                object answer = perItem ? Call(connect, control, attribute.Name.LocalName, index) : Call(connect, control, attribute.Name.LocalName);
                Console.WriteLine("  " + attribute.Name.LocalName + (perItem ? "[" + index + "]" : "") + " = " + answer);
            }
        }
    }

    /// <summary>
    /// Calls the method that the markup names for the callback, as Outlook does through IDispatch.
    /// </summary>
    private static object Call(Connect connect, XElement control, string callback, params object[] rest)
    {
        string method = (string)control.Attribute(callback);
        if (method == null)
        {
            return null;
        }
        object[] arguments = new object[] { new Control((string)control.Attribute("id"), (string)control.Attribute("tag")) }.Concat(rest).ToArray();
        return typeof(Connect).InvokeMember(method, BindingFlags.InvokeMethod, null, connect, arguments);
    }
}

public class Control : IRibbonControl
{
    public Control(string id, string tag)
    {
        Id = id;
        Tag = tag;
    }

    public string Id { get; }

    /// <summary>
    /// Null here; in Office, Context is the window, an Explorer or Inspector in Outlook, that holds
    /// the control.
    /// </summary>
    public object Context => null;

    public string Tag { get; }
}

public class RibbonUI : IRibbonUI
{
    public List<string> Invalidated { get; } = new List<string>();

    /// <summary>
    /// Only records "*"; in Office, Invalidate has the ribbon call the get callbacks of all the
    /// add-in's controls again.
    /// </summary>
    public void Invalidate()
    {
        Invalidated.Add("*");
    }

    public void InvalidateControl(string ControlID)
    {
        Invalidated.Add(ControlID);
    }
}

public class Factory : ICTPFactory
{
    public List<Pane> Panes { get; } = new List<Pane>();

    /// <summary>
    /// CTPAxID and the parent window are only printed and no control is created; Office creates the
    /// ActiveX control that CTPAxID names inside the pane and returns it from ContentControl, which
    /// is null here.
    /// </summary>
    public CustomTaskPane CreateCTP(string CTPAxID, string CTPTitle, object CTPParentWindow)
    {
        Console.WriteLine("CreateCTP(" + CTPAxID + ", " + CTPTitle + ")");
        Panes.Add(new Pane(CTPTitle));
        return Panes[Panes.Count - 1];
    }
}

public class Pane : CustomTaskPane
{
    private bool m_visible;

    public Pane(string title)
    {
        Title = title;
    }

    public string Title { get; }

    public object Application => null;

    public object Window => null;

    public bool Visible
    {
        get { return m_visible; }
        set { m_visible = value; Console.WriteLine("Task pane " + Title + (value ? " shown" : " hidden")); }
    }

    public object ContentControl => null;

    public int Height { get; set; }

    public int Width { get; set; }

    public MsoCTPDockPosition DockPosition { get; set; }

    public MsoCTPDockPositionRestrict DockPositionRestrict { get; set; }

    /// <summary>
    /// Does nothing; in Office, Delete removes the task pane.
    /// </summary>
    public void Delete()
    {
    }
}
