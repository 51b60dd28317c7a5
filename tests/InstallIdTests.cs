/*
 * Tests how XmidLookup picks and normalises the machine id and how XiidLookup reads install
 * values, using RegistryScope to set HKLM and HKCU values under the Alvavik key and restore them
 * afterwards. Each XMID test clears the lookup cache before reading and again after its scope
 * ends, so a cached id never leaks into another test. The XIID test has no reset, so its values
 * are read only once.
 */
namespace Tests;
using Microsoft.Win32;
using SelleTra;
using Xunit;

/// <summary>
/// XmidLookup and XiidLookup, the machine and install ids.
/// </summary>
public class InstallIdTests
{
    private const string k_alvavik = @"Software\Alvavik";
    private const string k_canonical = "0123456789ABCDEF0123456789ABCDEF";

    [Fact]
    public void CleanXmidCutsToThirtyTwoHexDigitsAndZeroFillsAShortId()
    {
        // Braces and dashes are dropped and lowercase hex is uppercased; the 36 digits left are
        // cut to 32, so the trailing FFFF is lost.
        Assert.Equal(k_canonical, XmidLookup.CleanXmid("{01234567-89ab-cdef-0123-456789abcdef-FFFF}", XmidFillMode.Zeros));
        Assert.Equal("12AB" + new string('0', 28), XmidLookup.CleanXmid("12ab", XmidFillMode.Zeros));
    }

    /// <summary>
    /// Rows cover HKLM winning over HKCU, a dashed HKCU id, a short HKLM id being zero-filled, and
    /// a short dashed HKCU id.
    /// </summary>
    [Theory]
    [InlineData(k_canonical, "FEDCBA9876543210FEDCBA9876543210", k_canonical)]
    [InlineData(null, "01234567-89ab-cdef-0123-456789abcdef", k_canonical)]
    [InlineData("ABCDEF12", "12345678", "ABCDEF12000000000000000000000000")]
    [InlineData(null, "1234-5678", "12345678000000000000000000000000")]
    public void XmidStringTakesHklmThenHkcuThenAZeroFilledPartialId(string machine, string user, string expected)
    {
        using (new RegistryScope().Set(Registry.LocalMachine, k_alvavik, "XMID", machine).Set(Registry.CurrentUser, k_alvavik, "XMID", user))
        {
            XmidLookup.ResetXmidCache();

            Assert.Equal(expected, XmidLookup.XmidString);
            // The dashed full-length HKCU value is expected to be rewritten in cleaned form; every
            // other row leaves HKCU as set.
            Assert.Equal(user == "01234567-89ab-cdef-0123-456789abcdef" ? k_canonical : user, Registry.CurrentUser.OpenSubKey(k_alvavik).GetValue("XMID"));
        }
        XmidLookup.ResetXmidCache();
    }

    [Fact]
    public void WithNoIdANewOneIsStoredInHkcuAndKept()
    {
        using (new RegistryScope().Set(Registry.LocalMachine, k_alvavik, "XMID", null).Set(Registry.CurrentUser, k_alvavik, "XMID", null))
        {
            XmidLookup.ResetXmidCache();
            string xmid = XmidLookup.XmidString;
            // Clearing the cache before the second read makes it come from HKCU, showing the new
            // id was stored.
            XmidLookup.ResetXmidCache();

            Assert.Matches("^[0-9A-F]{32}$", xmid);
            Assert.Equal(xmid, Registry.CurrentUser.OpenSubKey(k_alvavik).GetValue("XMID"));
            Assert.Equal(xmid, XmidLookup.XmidString);
        }
        XmidLookup.ResetXmidCache();
    }

    [Fact]
    public void XiidLookupReadsTheThreeValuesFromHkcu()
    {
        // XiidLookup keeps the first non-empty read for the process, so only this test reads it.
        using (new RegistryScope().Set(Registry.CurrentUser, k_alvavik, "XIID", "xiid").Set(Registry.CurrentUser, k_alvavik, "TrackedXIID", "tracked").Set(Registry.CurrentUser, k_alvavik, "TrackedXIIDInstallTime", "2026-12-13"))
        {
            Assert.Equal("xiid", XiidLookup.Xiid);
            Assert.Equal("tracked", XiidLookup.TrackedXiid);
            Assert.Equal("2026-12-13", XiidLookup.TrackedXiidInstallTime);
        }
    }
}
