using BravoVel.Desktop.Services;

namespace BravoVel.Desktop.UI;

/// <summary>Explicit-consent gate for the optional AI model download (version, size
/// and source shown in the prompt). Never downloads silently.</summary>
internal static class AiConsent
{
    /// <returns>true if the model is already installed or the user consented+downloaded.</returns>
    public static async Task<bool> ConfirmAndDownloadAsync(System.Windows.Window owner, UiContext ctx, AiModel m,
        Action<string> status)
    {
        if (m.Installed) return true;
        // The policy URL overrides the spec base URL; only the host is shown in the prompt.
        string host = new Uri(ctx.Policy.AiModelUrl ?? m.Spec.BaseUrl).Host;
        // Bytes to MiB with one decimal, e.g. 52,428,800 gives "50.0".
        var r = UiContext.Ask(owner, Loc.T("s.ai.consent", m.Spec.Version,
                (m.TotalSize / 1_048_576.0).ToString("0.0"), host),
            Loc.T("s.ai.title"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No);
        if (r != System.Windows.MessageBoxResult.Yes)
        {
            OpsLog.Info("ai.consent", new { given = false });
            return false;
        }
        // Consent is recorded before the download starts, so it is kept even if the download
        // fails.
        ctx.Commit(w => w.AiConsentUtc = DateTime.UtcNow);
        OpsLog.Info("ai.consent", new { given = true, host = "model download from " + host });
        try
        {
            var prog = new Progress<(long Done, long Total)>(p =>
                status(Loc.T("s.ai.downloading", (p.Done * 100 / Math.Max(1, p.Total)))));
            await m.DownloadAsync(ctx.Policy.AiModelUrl, prog);
            ctx.Ai?.Warm();
            // AI is enabled only after the download and warm-up succeed.
            ctx.Commit(w => w.AiEnabled = true);
            status(Loc.T("s.ai.installed", m.Spec.Version));
            return true;
        }
        catch (Exception ex)
        {
            OpsLog.Error("ai.download-failed", ex);
            UiContext.Ask(owner, Loc.T("s.ai.failed", ex.Message), Loc.T("s.ai.title"),
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning,
                System.Windows.MessageBoxResult.OK);
            status("");
            return false;
        }
    }
}
