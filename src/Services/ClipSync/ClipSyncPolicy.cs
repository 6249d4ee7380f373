/*
 * Decides whether clipboard sync is turned off by combining three checks: an offline-mode flag, a
 * registry policy value of zero under the machine or user hive, and a company settings list of
 * disabled feature names. Off evaluates them in that order and stops at the first that is true, so
 * the registry is read only when offline mode isn't set.
 */
using Microsoft.Win32;

namespace BravoVel.Desktop.Services.ClipSync;

public static class ClipSyncPolicy
{
    public static readonly string[] FeatureIds = { "clipboardSync", "clipboard_sync", "clipSync" };

    public static bool RegistryOff()
    {
        foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            try { using var k = hive.OpenSubKey(@"SOFTWARE\Policies\BravoVel"); if ((k?.GetValue("ClipboardSync") is int v) && v == 0) return true; } catch { }
        return false;
    }

    public static bool CompanyOff(System.Text.Json.Nodes.JsonObject? companySettings)
    {
        if (companySettings?["disabledFeatures"] is not System.Text.Json.Nodes.JsonArray arr) return false;
        foreach (var node in arr)
            if (node is System.Text.Json.Nodes.JsonValue jv && jv.TryGetValue<string>(out var s) && FeatureIds.Any(f => f.Equals(s?.Trim(), StringComparison.OrdinalIgnoreCase))) return true;
        return false;
    }

    public static bool Off(System.Text.Json.Nodes.JsonObject? companySettings, bool? policyOfflineMode) =>
        policyOfflineMode == true || RegistryOff() || CompanyOff(companySettings);
}
