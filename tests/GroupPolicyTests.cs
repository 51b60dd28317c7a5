/*
 * Checks GroupPolicyPreferences and GroupPolicySecurity against values under
 * Software\Policies\Alvavik\Alvavik Sidebar in HKCU and HKLM. The policy key is tracked in both
 * hives, which also covers the subkey one test creates without Set, and Dispose undoes it all.
 * Licence-gated results are tested only where no signed licence is needed: policies coming back
 * unchanged, Initialize, ValidateMachine, and the private FillAlvavikPolicies called by
 * reflection.
 */
namespace Tests;
using System;
using System.Collections.Generic;
using System.Reflection;
using GroupPolicy;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// The licence check stays in force: no test makes a signed licence. What lies behind the check
/// is reached from behind it.
/// </summary>
public class GroupPolicyTests : IDisposable
{
    private const string k_sidebar = @"Software\Policies\Alvavik\Alvavik Sidebar";
    private const string k_preferences = k_sidebar + @"\Preferences";
    private const string k_licensing = k_sidebar + @"\Licensing";

    private readonly RegistryScope m_registry = new RegistryScope().Track(Registry.CurrentUser, k_sidebar).Track(Registry.LocalMachine, k_sidebar);

    public void Dispose()
    {
        m_registry.Dispose();
    }

    [Fact]
    public void EverySwitchReadsItsOwnPolicyValue()
    {
        // Each per-user switch is set to the DWORD 0 in HKCU.
        foreach (string name in new[] { "alvavik_on", "ceip_on", "linked_in_on", "facebook_on", "ldap_on", "skype_on", "yahoo_on", "statistics_on", "funfacts_on", "web_search_on", "phone_home_on", "data_files_dir", "bottom_web_search_on" })
        {
            m_registry.Set(Registry.CurrentUser, k_preferences, name, 0);
        }
        // auto_updates_on goes to HKLM, the only hive that AutoUpdatesEnabled reads, as the next
        // test confirms.
        m_registry.Set(Registry.LocalMachine, k_preferences, "auto_updates_on", 0);

        Assert.False(GroupPolicyPreferences.AlvavikEnabled());
        Assert.False(GroupPolicyPreferences.AutoUpdatesEnabled());
        Assert.False(GroupPolicyPreferences.CeipEnabled(true));
        Assert.False(GroupPolicyPreferences.LinkedInEnabled());
        Assert.False(GroupPolicyPreferences.FacebookEnabled(true));
        Assert.False(GroupPolicyPreferences.LDAPEnabled(true));
        Assert.False(GroupPolicyPreferences.SkypeEnabled(true));
        Assert.False(GroupPolicyPreferences.YahooEnabled(true));
        Assert.False(GroupPolicyPreferences.StatisticsEnabled());
        Assert.False(GroupPolicyPreferences.FunFactsEnabled());
        Assert.False(GroupPolicyPreferences.WebSearchEnabled(true));
        Assert.False(GroupPolicyPreferences.PhoneHomeEnabled());
        Assert.False(GroupPolicyPreferences.DataFilesDirEnabled());
        Assert.False(GroupPolicyPreferences.BottomSearchBarEnabled());
        // With data_files_dir set to the DWORD 0, GetDataFilesDir answers an empty string.
        Assert.Equal(string.Empty, GroupPolicyPreferences.GetDataFilesDir());
    }

    [Theory]
    [InlineData(0, 1, false)]
    [InlineData(null, 0, false)]
    [InlineData(2, 0, false)]
    [InlineData("0", null, true)]
    public void HklmWinsOverHkcuAndAnythingButZeroOrOneIsNotConfigured(object machine, object user, bool expected)
    {
        // HKLM 0 beats HKCU 1. A missing, out-of-range (2) or string ("0") HKLM value falls
        // through to HKCU, and when HKCU has nothing either, the argument true comes back.
        m_registry.Set(Registry.LocalMachine, k_preferences, "skype_on", machine).Set(Registry.CurrentUser, k_preferences, "skype_on", user);

        Assert.Equal(expected, GroupPolicyPreferences.SkypeEnabled(true));
    }

    [Fact]
    public void AutoUpdatesReadsHklmOnly()
    {
        m_registry.Set(Registry.CurrentUser, k_preferences, "auto_updates_on", 0);

        // HKCU 0 is ignored, so the switch stays on.
        Assert.True(GroupPolicyPreferences.AutoUpdatesEnabled());
    }

    [Theory]
    [InlineData("/srv/machine", "/srv/user", "/srv/machine")]
    [InlineData("", "/srv/user", "/srv/user")]
    public void GetDataFilesDirReadsTheStringFromHklmThenHkcu(string machine, string user, string expected)
    {
        // An empty HKLM string falls through to HKCU.
        m_registry.Set(Registry.LocalMachine, k_preferences, "data_files_dir", machine).Set(Registry.CurrentUser, k_preferences, "data_files_dir", user);

        Assert.Equal(expected, GroupPolicyPreferences.GetDataFilesDir());
    }

    [Theory]
    [InlineData(null)]
    [InlineData("<License><Hash>AAAA</Hash></License>")]
    public void WithoutASignedLicenceThePoliciesComeBackUnchanged(string licence)
    {
        // web_search 0 under the policy key would appear in the result if the gate opened, so the
        // check is that the same dictionary comes back holding only its given entry.
        m_registry.Set(Registry.CurrentUser, k_licensing, "license_xml", licence).Set(Registry.CurrentUser, k_sidebar, "web_search", 0);
        Dictionary<string, object> policies = new Dictionary<string, object> { { "given", 1 } };
        GroupPolicySecurity security = new GroupPolicySecurity();

        Assert.Same(policies, GroupPolicyPreferences.GetRegistryPolices(policies));
        Assert.Equal(new Dictionary<string, object> { { "given", 1 } }, policies);
        // Initialize succeeds whenever license_xml is present, even with a hash that does not
        // verify, but ValidLicenseKey fails in both cases.
        Assert.Equal(licence != null, security.Initialize());
        Assert.False(security.ValidLicenseKey());
    }

    [Theory]
    [InlineData("<License><IPv4><StartAddress>0.0.0.0</StartAddress><EndAddress>255.255.255.255</EndAddress></IPv4></License>", true)]
    [InlineData("<License><IPv4><StartAddress>255.255.255.255</StartAddress><EndAddress>255.255.255.255</EndAddress></IPv4></License>", false)]
    [InlineData("<License><IPv4><StartAddress>0.0.0.0</StartAddress></IPv4></License>", false)]
    [InlineData("<License><SmtpDomain><Domain>example.com</Domain></SmtpDomain></License>", true)]
    [InlineData("<License></License>", true)]
    public void ValidateMachineChecksEachSectionOfTheLicence(string licence, bool expected)
    {
        m_registry.Set(Registry.CurrentUser, k_licensing, "license_xml", licence);
        GroupPolicySecurity security = new GroupPolicySecurity();

        Assert.True(security.Initialize());
        Assert.Equal(expected, security.ValidateMachine());
    }

    [Fact]
    public void ThePolicyTreeNestsSubkeysUnderNormalisedNamesWithHklmOverHkcu()
    {
        // The HKLM 0 must win over the HKCU 1, and names containing spaces come back lower-cased
        // with underscores.
        m_registry.Set(Registry.CurrentUser, k_sidebar, "Web Search", 1).Set(Registry.LocalMachine, k_sidebar, "Web Search", 0);
        m_registry.Set(Registry.CurrentUser, k_sidebar + @"\Feature Drivers", "Max Items", "5");
        // A subkey with no values adds no entry, which is why the count is two.
        Registry.CurrentUser.CreateSubKey(k_sidebar + @"\Empty Key").Close();
        MethodInfo fill = typeof(GroupPolicyPreferences).GetMethod("FillAlvavikPolicies", BindingFlags.NonPublic | BindingFlags.Static);
        Dictionary<string, object> policies = new Dictionary<string, object>();

        // As GetRegistryPolices does behind the licence check.
        fill.Invoke(null, new object[] { Registry.CurrentUser, k_sidebar, policies, 0 });
        // HKCU is filled first and HKLM second into the shared dictionary, so HKLM's values
        // overwrite HKCU's.
        fill.Invoke(null, new object[] { Registry.LocalMachine, k_sidebar, policies, 0 });

        Assert.Equal(2, policies.Count);
        Assert.Equal(0, policies["web_search"]);
        Assert.Equal(new Dictionary<string, object> { { "max_items", "5" } }, policies["feature_drivers"]);
    }
}
