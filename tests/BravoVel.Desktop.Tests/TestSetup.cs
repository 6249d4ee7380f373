// The code under test keeps static state (SettingsStore.DirOverride, caches), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BravoVel.Desktop.Tests;

/// <summary>Points SettingsStore at a fresh temporary folder for one test and removes it afterwards.</summary>
public sealed class TempDir : IDisposable
{
    private readonly string? _previous = SettingsStore.DirOverride;

    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "bravovel-test-" + Guid.NewGuid().ToString("N")[..10]);

    public TempDir()
    {
        Directory.CreateDirectory(Path);
        SettingsStore.DirOverride = Path;
        SharedIntegrity.Reset();
    }

    public void Dispose()
    {
        SettingsStore.DirOverride = _previous;
        SharedIntegrity.Reset();
        try { Directory.Delete(Path, true); } catch { }
    }
}
