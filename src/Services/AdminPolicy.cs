using System.Collections.Generic;
using System;
using System.Linq;
using Microsoft.Win32;

namespace BravoVel.Desktop.Services
{
    /// <summary>
    /// Admin-controlled settings read from
    /// HKLM/HKCU \ SOFTWARE \ Policies \ BravoVel. The values are configured
    /// at this Registry key (via Intune, GPO, RMM, or manually). Reading HKCU
    /// first then HKLM: HKLM takes priority if both contain the same key
    /// because it is a machine-wide policy.
    ///
    /// Supported keys (DWORD 1 / 0 for boolean):
    ///   ForceRedaction   — never release originals, not even after approval
    ///   LockSettings     — BravoVel settings cannot be saved in the UI
    ///   DisableOverride  — keep the decoy even if someone overrides PII
    ///   MonitoredApps    — REG_MULTI_SZ, process names the redactor is limited to
    ///   OfflineMode      — DWORD 1 = stop all network calls from BravoVel
    ///                      (model download, update check, system info).
    ///   EnabledPacks     — REG_MULTI_SZ, pack IDs to turn on for the seat.
    ///                      Overwrites user configuration when set (can be
    ///                      used so the classification system is always on).
    /// </summary>
    public sealed class AdminPolicy
    {
        /// <summary>
        /// The same subkey is opened under both HKCU and HKLM.
        /// </summary>
        private const string SubKey = "SOFTWARE\\Policies\\BravoVel";

        public bool ForceRedaction { get; private set; }
        public bool LockSettings { get; private set; }
        public bool DisableOverride { get; private set; }
        public string[]? MonitoredApps { get; private set; }
        public bool? OfflineMode { get; private set; }
        public string[]? EnabledPacks { get; private set; }
        public bool AlwaysOn { get; private set; }
        public string? AdminMessage { get; private set; }
        public string? MinimumSeverity { get; private set; }
        public bool? OutlookAddin { get; private set; }

        /// <summary>Ai detection policy: "off", "optional" (default), "on". Locks the user setting.</summary>
        public string AiDetection { get; private set; } = "optional";

        /// <summary>Admin-override for the AI threshold (0-1), if present.</summary>
        public double? AiThreshold { get; private set; }

        /// <summary>Admin-override for the model URL. HTTPS origin only.</summary>
        public string? AiModelUrl { get; private set; }

        // Media controls: maintained lists / USB / print / age
        public string[]? ProtectedLabels { get; private set; }
        public string? UsbMode { get; private set; }
        public string? PrintMode { get; private set; }
        public string[]? PrintBlockedApps { get; private set; }
        public string? AgeProtection { get; private set; }

        // Company name for sourcing the policy
        public string? ManagedBy { get; private set; }

        /// <summary>True if at least one policy key is set.</summary>
        public bool IsManaged => ForceRedaction
            || LockSettings
            || DisableOverride
            || (MonitoredApps is { Length: > 0 })
            || OfflineMode is not null
            || (EnabledPacks is { Length: > 0 })
            || AlwaysOn
            || (MinimumSeverity is not null)
            || (OutlookAddin is not null)
            || AiDetection != "optional"
            || (ProtectedLabels is { Length: > 0 })
            || (UsbMode is not null)
            || (PrintMode is not null)
            || (PrintBlockedApps is { Length: > 0 })
            || (AgeProtection is not null)
            || (ManagedBy is not null);

        /// <summary>Which policy keys are active — for display in the UI.</summary>
        public List<string> ActiveKeys()
        {
            var list = new List<string>();
            if (ForceRedaction) list.Add("ForceRedaction");
            if (LockSettings) list.Add("LockSettings");
            if (DisableOverride) list.Add("DisableOverride");
            if (MonitoredApps is { Length: > 0 }) list.Add("MonitoredApps");
            if (OfflineMode is not null) list.Add("OfflineMode");
            if (EnabledPacks is { Length: > 0 }) list.Add("EnabledPacks");
            if (AlwaysOn) list.Add("AlwaysOn");
            if (MinimumSeverity is not null) list.Add("MinimumSeverity");
            if (OutlookAddin is not null) list.Add("OutlookAddin");
            // Only a non-default mode is listed, so an explicitly configured "optional" does not
            // appear.
            if (AiDetection != "optional") list.Add("AiDetection");
            if (ProtectedLabels is { Length: > 0 }) list.Add("ProtectedLabels");
            if (UsbMode is not null) list.Add("UsbMode");
            if (PrintMode is not null) list.Add("PrintMode");
            if (PrintBlockedApps is { Length: > 0 }) list.Add("PrintBlockedApps");
            if (AgeProtection is not null) list.Add("AgeProtection");
            if (ManagedBy is not null) list.Add("Company");
            return list;
        }

        /// <summary>
        /// HKCU is read first and HKLM second, and each accepted value overwrites the last, so HKLM
        /// wins when both hives hold a valid value. A value that HKLM rejects (e.g. AiThreshold 20)
        /// leaves the HKCU value in place.
        /// </summary>
        public static AdminPolicy Read()
        {
            var p = new AdminPolicy();
            // HKCU first (per-user baseline), then HKLM override (machine).
            ReadFrom(Registry.CurrentUser, p);
            ReadFrom(Registry.LocalMachine, p);
            return p;
        }

        private static void ReadFrom(RegistryKey root, AdminPolicy p)
        {
            // Any failure while opening or reading this hive ends its read silently. Values
            // already applied from it stay, and the other hive is still read.
            try
            {
                using var k = root.OpenSubKey(SubKey);
                if (k is null) return;

                // DWORDs come back as int, and any nonzero value means true. An explicit 0 is
                // still recorded as set, so it stops Merge from taking the company value for that
                // key.
                if (k.GetValue("ForceRedaction") is int fr)
                    p.SetRegistry(nameof(ForceRedaction), () => p.ForceRedaction = fr != 0);
                if (k.GetValue("LockSettings") is int ls)
                    p.SetRegistry(nameof(LockSettings), () => p.LockSettings = ls != 0);
                if (k.GetValue("DisableOverride") is int dov)
                    p.SetRegistry(nameof(DisableOverride), () => p.DisableOverride = dov != 0);
                // Blank entries are dropped but the rest are not trimmed. A list of only blanks
                // yields an empty array that still counts as set, so Merge will not fall back to
                // the company list.
                if (k.GetValue("MonitoredApps") is string[] apps && apps.Length > 0)
                    p.SetRegistry(nameof(MonitoredApps), () => p.MonitoredApps =
                        apps.Where(a => !string.IsNullOrWhiteSpace(a)).ToArray());
                if (k.GetValue("OfflineMode") is int om)
                    p.SetRegistry(nameof(OfflineMode), () => p.OfflineMode = om != 0);
                if (k.GetValue("OutlookAddin") is int oa)
                    p.SetRegistry(nameof(OutlookAddin), () => p.OutlookAddin = oa != 0);
                // Matching uses the trimmed lowercase form and stores the same form, so " ON " is
                // kept as "on".
                if (k.GetValue("AiDetection") is string ai && !string.IsNullOrWhiteSpace(ai)
                    && (ai.Trim().ToLowerInvariant() is "off" or "optional" or "on"))
                    p.SetRegistry(nameof(AiDetection), () => p.AiDetection = ai.Trim().ToLowerInvariant());
                // The DWORD is a percentage from 30 to 99, and anything outside that is ignored.
                // Example: 75 becomes 0.75.
                if (k.GetValue("AiThreshold") is int at && at >= 30 && at <= 99)
                    p.SetRegistry(nameof(AiThreshold), () => p.AiThreshold = at / 100.0);
                if (k.GetValue("AiModelUrl") is string au
                    && au.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    p.SetRegistry(nameof(AiModelUrl), () => p.AiModelUrl = au.Trim());

                // Media controls
                if (k.GetValue("ProtectedLabels") is string[] labels && labels.Length > 0)
                    p.SetRegistry(nameof(ProtectedLabels), () => p.ProtectedLabels =
                        labels.Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim()).ToArray());
                if (k.GetValue("UsbMode") is string um && DeviceControl.IsMode(um))
                    p.SetRegistry(nameof(UsbMode), () => p.UsbMode = um.Trim().ToLowerInvariant());
                if (k.GetValue("PrintMode") is string pm && DeviceControl.IsMode(pm))
                    p.SetRegistry(nameof(PrintMode), () => p.PrintMode = pm.Trim().ToLowerInvariant());
                if (k.GetValue("PrintBlockedApps") is string[] pba && pba.Length > 0)
                    p.SetRegistry(nameof(PrintBlockedApps), () => p.PrintBlockedApps =
                        pba.Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim()).ToArray());
                if (k.GetValue("AgeProtection") is string age && IsAgeMode(age))
                    p.SetRegistry(nameof(AgeProtection), () => p.AgeProtection = age.Trim().ToLowerInvariant());

                // Entries are trimmed as well as filtered, unlike MonitoredApps.
                if (k.GetValue("EnabledPacks") is string[] packs && packs.Length > 0)
                    p.SetRegistry(nameof(EnabledPacks), () => p.EnabledPacks =
                        packs.Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim()).ToArray());
            }
            catch { }
        }
        /// <summary>
        /// The key name is recorded whatever value is assigned, including false or an empty array.
        /// Merge treats a recorded key as a seat-level override.
        /// </summary>
        private void SetRegistry(string key, Action set)
        {
            set();
            _registryKeys.Add(key);
        }

        /// <summary>Age-protection mode tokens accepted by policy AgeProtection.</summary>
        public static readonly string[] AgeModes = { "off", "u13", "13-15", "16-17" };
        /// <summary>
        /// Matching trims and ignores case, and null is never a mode. Example: " U13 " is accepted
        /// and stored as "u13".
        /// </summary>
        public static bool IsAgeMode(string? v) =>
            v is not null && AgeModes.Contains(v.Trim().ToLowerInvariant());

        /// <summary>Helper for tests: build a policy object without touching the registry.</summary>
        public static AdminPolicy FromValues(
            bool? forceRedaction = null,
            bool? lockSettings = null,
            bool? disableOverride = null,
            string[]? monitoredApps = null,
            bool? offlineMode = null,
            string[]? enabledPacks = null,
            string[]? protectedLabels = null,
            string? usbMode = null,
            string? printMode = null,
            string? ageProtection = null)
        {
            // Passing false or an empty string array still counts, and a bool counts as set even
            // when false. The arrays given are stored without copying.
            var p = new AdminPolicy();
            if (IsAgeMode(ageProtection))
                p.SetRegistry(nameof(AgeProtection), () => p.AgeProtection = ageProtection!.Trim().ToLowerInvariant());
            if (protectedLabels is { Length: > 0 })
                p.SetRegistry(nameof(ProtectedLabels), () => p.ProtectedLabels = protectedLabels);
            if (usbMode is not null && DeviceControl.IsMode(usbMode))
                p.SetRegistry(nameof(UsbMode), () => p.UsbMode = usbMode.ToLowerInvariant());
            if (printMode is not null && DeviceControl.IsMode(printMode))
                p.SetRegistry(nameof(PrintMode), () => p.PrintMode = printMode.ToLowerInvariant());
            if (forceRedaction is { } fr) p.SetRegistry(nameof(ForceRedaction), () => p.ForceRedaction = fr);
            if (lockSettings is { } ls) p.SetRegistry(nameof(LockSettings), () => p.LockSettings = ls);
            if (disableOverride is { } d) p.SetRegistry(nameof(DisableOverride), () => p.DisableOverride = d);
            if (monitoredApps is { Length: > 0 }) p.SetRegistry(nameof(MonitoredApps), () => p.MonitoredApps = monitoredApps);
            if (offlineMode is { } om) p.SetRegistry(nameof(OfflineMode), () => p.OfflineMode = om);
            if (enabledPacks is { Length: > 0 }) p.SetRegistry(nameof(EnabledPacks), () => p.EnabledPacks = enabledPacks);
            return p;
        }

        // ---------------- Layering: registry + company HKLM policy ---------------

        /// <summary>
        /// Merge the registry AdminPolicy with an optional company HKLM policy.
        /// Registry values win if set (admin who configured the per-seat registry
        /// explicitly overrode a company policy on that seat).
        /// </summary>
        public static AdminPolicy Merge(AdminPolicy registry, CompanyPolicy? company)
        {
            var merged = new AdminPolicy();
            // Starting from a full copy keeps registry-only values such as AiModelUrl, which the
            // company layer never touches.
            merged.CopyFrom(registry);

            // With no company policy the result is a plain copy. AlwaysOn, AdminMessage and
            // MinimumSeverity then keep their defaults, since ReadFrom never sets them.
            if (company is null)
                return merged;

            // Example: HKLM ForceRedaction = 0 and company ForceRedaction = true gives merged
            // false, because the registry key was recorded.
            if (!registry._registryKeys.Contains(nameof(ForceRedaction)))
                merged.ForceRedaction = company.ForceRedaction;
            if (!registry._registryKeys.Contains(nameof(LockSettings)))
                merged.LockSettings = company.LockSettings;
            if (!registry._registryKeys.Contains(nameof(DisableOverride)))
                merged.DisableOverride = company.DisableOverride;
            if (!registry._registryKeys.Contains(nameof(MonitoredApps))
                && company.MonitoredApps is { Length: > 0 })
                merged.MonitoredApps = company.MonitoredApps;
            // A null company OfflineMode leaves the seat value as it was, which may itself be
            // null.
            if (!registry._registryKeys.Contains(nameof(OfflineMode)))
            {
                if (company.OfflineMode is not null)
                    merged.OfflineMode = company.OfflineMode;
            }
            if (!registry._registryKeys.Contains(nameof(EnabledPacks)))
            {
                if (company.EnabledPacks is { Length: > 0 })
                    merged.EnabledPacks = company.EnabledPacks;
            }
            if (!registry._registryKeys.Contains(nameof(AiDetection)))
            {
                if (company.AiDetection is not null) merged.AiDetection = company.AiDetection;
            }
            if (!registry._registryKeys.Contains(nameof(AiThreshold)))
            {
                if (company.AiThreshold is not null) merged.AiThreshold = company.AiThreshold;
            }
            // Company ProtectedLabels always adds (never removes the base set) — the
            // built-in list is the floor, a company can only raise it.
            if (company.ProtectedLabels is { Length: > 0 })
                merged.ProtectedLabels = SensitivityLabels.Effective(merged.ProtectedLabels, company.ProtectedLabels).ToArray();
            // Company PrintBlockedApps is a union with the registry list — a company
            // can raise the blocklist but cannot remove locally-configured entries.
            if (company.PrintBlockedApps is { Length: > 0 })
                merged.PrintBlockedApps = (merged.PrintBlockedApps ?? Array.Empty<string>()).Concat(company.PrintBlockedApps)
                                          .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // For string-valued device / age settings, company only overrides when
            // the seat hasn't explicitly set the key in the registry. Maintained
            // lists (Labels / PrintBlocked) already ran the union above.
            if (!registry._registryKeys.Contains(nameof(UsbMode)) && company.UsbMode is not null)
                merged.UsbMode = company.UsbMode;
            if (!registry._registryKeys.Contains(nameof(PrintMode)) && company.PrintMode is not null)
                merged.PrintMode = company.PrintMode;
            if (!registry._registryKeys.Contains(nameof(AgeProtection)) && company.AgeProtection is not null)
                merged.AgeProtection = company.AgeProtection;

            // Always-on / admin text / severity only come from the company layer.
            // The individual per-seat registry path does not expose these.
            merged.AlwaysOn = company.AlwaysOn;
            // Once a company policy is given, these four always replace the copied values, even
            // with null. Whitespace-only text is stored as null.
            merged.AdminMessage = string.IsNullOrWhiteSpace(company.AdminMessage) ? null : company.AdminMessage.Trim();
            merged.MinimumSeverity = company.MinimumSeverity;
            // A non-null ManagedBy makes IsManaged true and appears in ActiveKeys as "Company".
            merged.ManagedBy = string.IsNullOrWhiteSpace(company.CompanyName) ? null : company.CompanyName;
            return merged;
        }

        /// <summary>Copy the policy properties + registry keys from another policy. Used by the merge.</summary>
        public void CopyFrom(AdminPolicy o)
        {
            ForceRedaction = o.ForceRedaction;
            LockSettings = o.LockSettings;
            DisableOverride = o.DisableOverride;
            // Arrays are copied so that later changes to one policy's lists do not show through in
            // the other.
            MonitoredApps = o.MonitoredApps?.ToArray();
            OfflineMode = o.OfflineMode;
            EnabledPacks = o.EnabledPacks?.ToArray();
            AlwaysOn = o.AlwaysOn;
            AdminMessage = o.AdminMessage;
            MinimumSeverity = o.MinimumSeverity;
            AiDetection = o.AiDetection;
            AiThreshold = o.AiThreshold;
            AiModelUrl = o.AiModelUrl;
            ProtectedLabels = o.ProtectedLabels?.ToArray();
            UsbMode = o.UsbMode;
            PrintMode = o.PrintMode;
            PrintBlockedApps = o.PrintBlockedApps?.ToArray();
            AgeProtection = o.AgeProtection;
            OutlookAddin = o.OutlookAddin;
            ManagedBy = o.ManagedBy;
            // The set is cleared first so a repeated copy does not keep keys from an earlier
            // source.
            _registryKeys.Clear();
            foreach (var rk in o._registryKeys) _registryKeys.Add(rk);
        }

        /// <summary>Per-copy list of which registry keys were set. Used by the merge.</summary>
        private readonly HashSet<string> _registryKeys = new(StringComparer.OrdinalIgnoreCase);
    }
}
