/*
 * Remembers SHA-256 hashes of recently received clipboard text, so the same text seen again within
 * the time window counts as an echo. Entries are kept oldest first, expired ones are pruned under
 * a lock on every call, and at most 16 are held.
 */
namespace BravoVel.Desktop.Services.ClipSync;

public sealed class EchoGuard
{
    private readonly TimeSpan _window;
    private readonly Func<DateTime> _clock;
    private readonly LinkedList<(string Hash, DateTime At)> _recent = new();

    public EchoGuard(TimeSpan window, Func<DateTime>? clock = null) { _window = window; _clock = clock ?? (() => DateTime.UtcNow); }

    private static string Key(string text) => SyncCrypto.Hex(SyncCrypto.Sha256(System.Text.Encoding.UTF8.GetBytes(text)));

    public void NoteReceived(string text)
    {
        lock (_recent)
        {
            Prune();
            // Appending keeps the list in time order, which lets Prune stop at the first entry
            // still inside the window.
            _recent.AddLast((Key(text), _clock()));
            while (_recent.Count > 16) _recent.RemoveFirst();
        }
    }

    public bool IsEcho(string text)
    {
        lock (_recent)
        {
            Prune();
            var k = Key(text);
            return _recent.Any(r => r.Hash == k);
        }
    }

    /// <summary>
    /// Only removes from the front, so an entry becomes invisible once it is older than the window,
    /// measured against the injected clock.
    /// </summary>
    private void Prune()
    {
        var now = _clock();
        while (_recent.First is { } n && now - n.Value.At > _window) _recent.RemoveFirst();
    }
}
