namespace Tests;
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Extensibility;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using OutlookHost;
using Sidebar;
using WelneTix;
using Xunit;

/// <summary>
/// Drives Connect as Outlook does, with the Sidebar stand-in listed in the registry. Each test
/// starts a fresh ConnectLogic.Instance, so their order does not matter.
/// </summary>
public class ConnectTests : IDisposable
{
    private const string k_run = @"Software\Alvavik\Run";
    private const string k_runOnce = @"Software\Alvavik\RunOnce";
    /// <summary>
    /// The tests read OutlookAddin.Record from this assembly, so its path is the one listed for
    /// Connect to load.
    /// </summary>
    private static readonly string s_sidebarPath = typeof(OutlookAddin).Assembly.Location;
    /// <summary>
    /// The ids match the constants in OutlookAddin, whose callbacks answer by Id; the tags are the
    /// ones its markup gives.
    /// </summary>
    private static readonly Control s_button = new Control("AlvavikButton", "Clicks");
    private static readonly Control s_editBox = new Control("AlvavikEditBox", "Search");
    private static readonly Control s_dropDown = new Control("AlvavikDropDown", "History");

    private readonly RegistryScope m_registry = new RegistryScope();

    public ConnectTests()
    {
        m_registry.Set(Registry.CurrentUser, k_run, "Sidebar", s_sidebarPath);
    }

    public void Dispose()
    {
        m_registry.Dispose();
    }

    private static Connect NewConnect()
    {
        // ConnectLogic keeps its instance in a private static s_instance; setting it to null drops
        // the instance a previous test connected.
        typeof(Connect).Assembly.GetType("WelneTix.ConnectLogic").GetField("s_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        OutlookAddin.Record.Clear();
        return new Connect();
    }

    private static Connect Connected(bool startup = true)
    {
        Connect connect = NewConnect();
        connect.OnConnection2(new ApplicationClass(), startup);
        return connect;
    }

    [Theory]
    [InlineData(true, new[] { "OnConnection(ApplicationClass, ext_cm_Startup)" })]
    [InlineData(false, new[] { "OnConnection(ApplicationClass, ext_cm_Startup)", "OnStartupComplete" })]
    public void OnConnection2LoadsTheListedAddInAndCompletesStartupWhenLoadedLater(bool startup, string[] expected)
    {
        // With startup true Connect passes ext_cm_Startup and leaves OnStartupComplete to Outlook;
        // with false the add-in still gets ext_cm_Startup, and Connect then calls
        // OnStartupComplete itself.
        Connected(startup);

        Assert.Equal(expected, OutlookAddin.Record);
    }

    [Theory]
    [InlineData(@"Software\Policies\Alvavik\Alvavik Sidebar\Preferences", "alvavik_on", 0, false)]
    [InlineData(@"Software\Alvavik\Settings", "OutOfProcess", "true", false)]
    [InlineData(@"Software\Alvavik\Settings", "outofprocess", "False", true)]
    public void PolicyOrOutOfProcessDisablesTheAddIn(string path, string name, object value, bool enabled)
    {
        // Registry value names are case-insensitive, so the last case differs from the second only
        // by its value, and "False" leaves the add-in enabled.
        m_registry.Set(Registry.CurrentUser, path, name, value);

        Connect connect = Connected();

        // Disabled means both that no markup comes back and that no add-in was loaded.
        Assert.Equal(enabled, connect.GetCustomUI("Microsoft.Outlook.Explorer").Length > 0);
        Assert.Equal(enabled, OutlookAddin.Record.Count > 0);
    }

    [Fact]
    public void GetCustomUIAnswersTheAddInsMarkupOnceConnectedAndOnLoadHandsItTheRibbon()
    {
        Connect connect = NewConnect();
        // Before OnConnection2 nothing is loaded, and GetCustomUI answers an empty string rather
        // than null.
        Assert.Equal(string.Empty, connect.GetCustomUI("Microsoft.Outlook.Explorer"));

        connect.OnConnection2(new ApplicationClass(), true);
        RibbonUI ribbonUI = new RibbonUI();
        connect.OnLoad(ribbonUI);
        connect.OnControlAction(s_button);

        Assert.Contains("<button id=\"AlvavikButton\" tag=\"Clicks\"", connect.GetCustomUI("Microsoft.Outlook.Explorer"));
        Assert.Same(ribbonUI, connect.GetRibbonUI());
        // OnControlAction reaches the add-in, which invalidates the clicked button through the
        // ribbon that OnLoad handed it.
        Assert.Equal(new[] { "AlvavikButton" }, ribbonUI.Invalidated);
    }

    [Fact]
    public void ControlCallbacksReachTheAddInsHandlers()
    {
        Connect connect = Connected();
        connect.OnLoad(new RibbonUI());

        // After one click and two typed texts, the drop-down holds "first" and "second" with index
        // 1 selected, and the edit box shows the latest text.
        connect.OnControlAction(s_button);
        connect.OnControlChange(s_editBox, "first");
        connect.OnControlChange(s_editBox, "second");

        Assert.Equal("Clicks (1)", connect.GetLabelFromControl(s_button));
        Assert.Equal("large", connect.GetSizeFromControl(s_button));
        Assert.Equal("AlvavikButtonImage", connect.GetImageFromControl(s_button));
        Assert.Equal("Clicks (AlvavikButton)", connect.GetScreentipFromControl(s_button));
        Assert.Equal("Clicked 1 times", connect.GetSupertipFromControl(s_button));
        Assert.Equal("C", connect.GetKeytipFromControl(s_button));
        Assert.Equal("second", connect.GetTextFromControl(s_editBox));
        Assert.Contains("label=\"Search\"", connect.GetContentFromControl(s_editBox));
        Assert.Equal(2, connect.GetItemCountFromControl(s_dropDown));
        Assert.Equal("first", connect.GetItemLabelFromControl(s_dropDown, 0));
        Assert.Equal("AlvavikDropDownImage1", connect.GetItemImageFromControl(s_dropDown, 1));
        Assert.Equal(1, connect.GetSelectedItemIndexFromControl(s_dropDown));
        Assert.True(connect.GetEnabledFromControl(s_dropDown));
        // Only ids that start with Alvavik are visible.
        Assert.False(connect.GetVisibleFromControl(new Control("Other", "Other")));
    }

    [Fact]
    public void WithNoAddInTheCallbacksAnswerConnectLogicsDefaults()
    {
        // A null value takes the Sidebar entry away for this test, so Connect has no add-in to
        // load.
        m_registry.Set(Registry.CurrentUser, k_run, "Sidebar", null);
        Connect connect = Connected();

        connect.CTPFactoryAvailable(new Factory());
        connect.OnControlAction(s_button);

        Assert.Equal(string.Empty, connect.GetCustomUI("Microsoft.Outlook.Explorer"));
        Assert.Equal(string.Empty, connect.GetLabelFromControl(s_button));
        // Even with no add-in, the image callback answers something non-null.
        Assert.NotNull(connect.GetImageFromControl(s_button));
        Assert.Equal(0, connect.GetItemCountFromControl(s_dropDown));
        Assert.Equal(0, connect.GetSelectedItemIndexFromControl(s_dropDown));
        Assert.True(connect.GetEnabledFromControl(s_button));
        Assert.True(connect.GetVisibleFromControl(s_button));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TheTaskPaneFactoryReachesTheAddInBeforeOrAfterConnection(bool beforeConnection)
    {
        Connect connect = NewConnect();
        Factory factory = new Factory();
        if (beforeConnection)
        {
            connect.CTPFactoryAvailable(factory);
            // A factory that arrives before connection is held, and the pane appears once the
            // add-in connects.
            Assert.Empty(factory.Panes);
        }

        connect.OnConnection2(new ApplicationClass(), true);
        if (!beforeConnection)
        {
            connect.CTPFactoryAvailable(factory);
        }

        Assert.Same(factory, connect.GetCtpFactory());
        Pane pane = Assert.Single(factory.Panes);
        Assert.Equal("Alvavik", pane.Title);
        Assert.True(pane.Visible);
    }

    /// <summary>
    /// At host shutdown Outlook calls OnBeginShutdown itself; for any other disconnection Connect
    /// calls it first.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void LifecycleCallsReachEveryLoadedAddIn(bool hostShutdown)
    {
        // Listing the same assembly under RunOnce as well gives a second loaded add-in, so each
        // lifecycle call is recorded twice.
        m_registry.Set(Registry.CurrentUser, k_runOnce, "Sidebar", s_sidebarPath);
        Connect connect = Connected();
        // Clearing drops the two OnConnection entries, so only the calls below are compared.
        OutlookAddin.Record.Clear();
        Array custom = new object[0];

        connect.OnStartupComplete(ref custom);
        connect.OnAddInsUpdate(ref custom);
        if (hostShutdown)
        {
            connect.OnBeginShutdown(ref custom);
        }
        // A UserClosed disconnection still reaches the add-ins as ext_dm_HostShutdown after an
        // OnBeginShutdown, so both cases expect the same list.
        connect.OnDisconnection(hostShutdown ? ext_DisconnectMode.ext_dm_HostShutdown : ext_DisconnectMode.ext_dm_UserClosed, ref custom);

        Assert.Equal(new[] { "OnStartupComplete", "OnStartupComplete", "OnAddInsUpdate", "OnAddInsUpdate", "OnBeginShutdown", "OnBeginShutdown", "OnDisconnection(ext_dm_HostShutdown)", "OnDisconnection(ext_dm_HostShutdown)" }, OutlookAddin.Record);
    }

    [Fact]
    public void RunOnceEntriesLoadOnceAndTheirKeyIsDeleted()
    {
        m_registry.Set(Registry.CurrentUser, k_run, "Sidebar", null);
        m_registry.Set(Registry.CurrentUser, k_runOnce, "Sidebar", s_sidebarPath);

        Connected();
        Assert.Single(OutlookAddin.Record);
        // The RunOnce key is gone after the first load, so a second connection loads nothing.
        Assert.Null(Registry.CurrentUser.OpenSubKey(k_runOnce));

        Connected();
        Assert.Empty(OutlookAddin.Record);
    }

    [Fact]
    public void StartupRemovesOutlooksResiliencyStartupItems()
    {
        // One byte under Outlook's Resiliency StartupItems key is enough, because connecting
        // deletes the whole key.
        const string k_startupItems = @"Software\Microsoft\Office\12.0\Outlook\Resiliency\StartupItems";
        m_registry.Set(Registry.CurrentUser, k_startupItems, "blocked", new byte[] { 1 });

        Connected();

        Assert.Null(Registry.CurrentUser.OpenSubKey(k_startupItems));
    }

    [Fact]
    public void AListedPathThatDoesNotLoadIsSkippedAndTheOthersStillLoad()
    {
        m_registry.Set(Registry.CurrentUser, k_run, "Sidebar", "/nonexistent/Missing.dll");
        // A failing HKCU path does not stop the HKLM Run entry, so exactly one add-in connects.
        m_registry.Set(Registry.LocalMachine, k_run, "Sidebar from HKLM", s_sidebarPath);

        Connected();

        Assert.Single(OutlookAddin.Record);
    }

    /// <summary>
    /// The runtime gets the marshaler from GetInstance, as for OnConnection2's Application, and
    /// cleans up the native pointer after each call, also when the Application was null.
    /// </summary>
    [Fact]
    public void TheApplicationMarshalerPassesANullApplicationAndCleansUpAfterIt()
    {
        ICustomMarshaler marshaler = (ICustomMarshaler)typeof(Connect).Assembly.GetType("WelneTix.CustomApplicationMarshaler").GetMethod("GetInstance", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { null });

        IntPtr native = marshaler.MarshalManagedToNative(null);
        marshaler.CleanUpNativeData(native);

        // The pointer is read back after CleanUpNativeData, so the null round trip has to survive
        // cleanup.
        Assert.Null(marshaler.MarshalNativeToManaged(native));
    }
}
