// Calls SelleTra and GroupPolicy as the rest of Alvavik does: the install ids, every policy switch,
// the licence-gated policies, and one log line and one logged exception.
namespace LibraryExample;
using System;
using System.Collections.Generic;
using GroupPolicy;
using SelleTra;

/// <summary>
/// Runs once with no arguments and no input; every value is printed through string concatenation,
/// so a null id or directory prints as an empty value instead of throwing.
/// </summary>
internal static class Program
{
    private static void Main()
    {
        Console.WriteLine("XmidString: " + XmidLookup.XmidString);
        Console.WriteLine("Xiid: " + XiidLookup.Xiid);
        Console.WriteLine("TrackedXiid: " + XiidLookup.TrackedXiid);
        Console.WriteLine("TrackedXiidInstallTime: " + XiidLookup.TrackedXiidInstallTime);

        // Switches called with true get that value back when neither hive holds a usable 0 or 1,
        // as GroupPolicyTests shows for SkypeEnabled with a string "0" in HKLM and nothing in
        // HKCU.
        Console.WriteLine("AlvavikEnabled: " + GroupPolicyPreferences.AlvavikEnabled());
        Console.WriteLine("AutoUpdatesEnabled: " + GroupPolicyPreferences.AutoUpdatesEnabled());
        Console.WriteLine("CeipEnabled: " + GroupPolicyPreferences.CeipEnabled(true));
        Console.WriteLine("LinkedInEnabled: " + GroupPolicyPreferences.LinkedInEnabled());
        Console.WriteLine("FacebookEnabled: " + GroupPolicyPreferences.FacebookEnabled(true));
        Console.WriteLine("LDAPEnabled: " + GroupPolicyPreferences.LDAPEnabled(true));
        Console.WriteLine("SkypeEnabled: " + GroupPolicyPreferences.SkypeEnabled(true));
        Console.WriteLine("YahooEnabled: " + GroupPolicyPreferences.YahooEnabled(true));
        Console.WriteLine("StatisticsEnabled: " + GroupPolicyPreferences.StatisticsEnabled());
        Console.WriteLine("FunFactsEnabled: " + GroupPolicyPreferences.FunFactsEnabled());
        Console.WriteLine("WebSearchEnabled: " + GroupPolicyPreferences.WebSearchEnabled(true));
        Console.WriteLine("PhoneHomeEnabled: " + GroupPolicyPreferences.PhoneHomeEnabled());
        Console.WriteLine("DataFilesDirEnabled: " + GroupPolicyPreferences.DataFilesDirEnabled());
        Console.WriteLine("BottomSearchBarEnabled: " + GroupPolicyPreferences.BottomSearchBarEnabled());
        Console.WriteLine("GetDataFilesDir: " + GroupPolicyPreferences.GetDataFilesDir());

        Dictionary<string, object> policies = GroupPolicyPreferences.GetRegistryPolices();
        Console.WriteLine("GetRegistryPolices: " + policies.Count + " entries");
        // Each value prints through its ToString, so a subkey, which the policy tree stores as a
        // nested dictionary, shows as the dictionary's type name rather than its contents.
        foreach (KeyValuePair<string, object> policy in policies)
        {
            Console.WriteLine("  " + policy.Key + " = " + policy.Value);
        }

        // The line goes to Alvavik.log in the folder that HKCU Software\Alvavik DataFiles names;
        // Level.DebugToLog reaches the file, where Level.Debug would not, as the logger tests
        // check.
        AlvavikLogger.Write(Level.DebugToLog, "LibraryExample ran");
        // The nested ArgumentException makes WriteException log its message too, as XML after the
        // outer one.
        AlvavikLogger.WriteException(Level.Exception, "LibraryExample", new InvalidOperationException("An example failure", new ArgumentException("Its cause")));
        Console.WriteLine("Wrote one line and one exception to Alvavik.log");
    }
}
