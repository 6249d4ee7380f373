using System.Security.Cryptography;
using System.Text;

namespace BravoVel.Desktop.Services;

/// <summary>
/// File access for the state shared between the app, the native host and the extension: snapshot
/// reads, atomic writes and a lock that holds across processes.
/// </summary>
public static class SharedIo
{
    private static readonly UTF8Encoding Utf8 = new(false);

    public static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>The text exactly as stored, or null when the file or its folder is missing.</summary>
    public static string? ReadText(string path)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var r = new StreamReader(fs, Utf8);
                return r.ReadToEnd();
            }
            catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return null; }
            catch (IOException) when (attempt < 5) { Thread.Sleep(20); }
        }
    }

    /// <summary>The non-empty lines of a snapshot of the file; nothing when it is missing.</summary>
    public static IEnumerable<string> ReadLines(string path) =>
        (ReadText(path) ?? "").Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0);

    /// <summary>Runs body while holding a lock on this path that other processes respect too.</summary>
    public static T WithLock<T>(string path, Func<T> body)
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToLowerInvariant())))[..32];
        using var mutex = new Mutex(false, "BravoVel.Shared." + hash);
        try
        {
            if (!mutex.WaitOne(TimeSpan.FromSeconds(10))) throw new TimeoutException("Timed out waiting for " + Path.GetFileName(path));
        }
        catch (AbandonedMutexException) { }
        try { return body(); }
        finally { mutex.ReleaseMutex(); }
    }

    /// <summary>Writes a temporary file beside the target, then moves it over; creates the folder.</summary>
    public static void WriteAtomic(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write))
        {
            var bytes = Utf8.GetBytes(text);
            fs.Write(bytes);
            fs.Flush(true);
        }
        for (int attempt = 0; ; attempt++)
        {
            try { File.Move(tmp, path, overwrite: true); return; }
            catch (IOException) when (attempt < 5) { Thread.Sleep(20); }
            catch { try { File.Delete(tmp); } catch { } throw; }
        }
    }
}
