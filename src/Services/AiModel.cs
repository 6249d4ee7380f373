/*
 * Loads a manifest of model files with pinned SHA-256 hashes and sizes. It then downloads or
 * copies those files into a folder named after the manifest version, and lazily builds an ONNX
 * inference session wrapped in an AiDetector. DownloadAsync verifies every file in memory before
 * writing any of them. Detector builds and caches the session under a lock. Remove and Dispose
 * clear that cache under the same lock, so the next access reloads the model or returns null.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using BravoVel.Desktop.Core;

namespace BravoVel.Desktop.Services;

public sealed class AiModel : IDisposable
{
    public sealed record FileSpec(string Name, string Sha256, long Size);
    public sealed record Manifest(string Version, string BaseUrl, IReadOnlyList<FileSpec> Files);

    /// <summary>Reads the shipped, hash-pinned model manifest.</summary>
    public static Manifest LoadManifest(string? path = null)
    {
        path ??= Path.Combine(AppContext.BaseDirectory, "rules", "ai-model.json");
        var j = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        // Only names listed under platforms.windows are kept. Each one must have a sha256 and size
        // entry under files, or the null-forgiving lookups throw.
        var files = j["platforms"]!["windows"]!.AsArray()
            .Select(n => n!.GetValue<string>()).ToList()
            .Select(n => new FileSpec(n, j["files"]![n]!["sha256"]!.GetValue<string>(), j["files"]![n]!["size"]!.GetValue<long>()))
            .ToList();
        return new Manifest(j["version"]!.GetValue<string>(), j["baseUrl"]!.GetValue<string>(), files);
    }

    public Manifest Spec { get; }
    public string Dir { get; }
    private InferenceSession? _session;
    private AiDetector? _detector;
    private readonly object _lock = new();

    public AiModel(Manifest spec, string? baseDir = null)
    {
        Spec = spec;
        // The version folder sits under baseDir, or SettingsStore.Dir/models, so each manifest
        // version keeps its files apart from other versions.
        Dir = Path.Combine(baseDir ?? Path.Combine(SettingsStore.Dir, "models"), spec.Version);
    }

    public long TotalSize => Spec.Files.Sum(f => f.Size);
    /// <summary>
    /// The first file ending in ".onnx" is taken as the model; First throws if the manifest has
    /// none.
    /// </summary>
    public string ModelPath => Path.Combine(Dir, Spec.Files.First(f => f.Name.EndsWith(".onnx")).Name);
    public string VocabPath => Path.Combine(Dir, "vocab.txt");

    /// <summary>
    /// Checks existence and exact size only, not hashes. Detector re-hashes the model file before
    /// loading it.
    /// </summary>
    public bool Installed =>
        Spec.Files.All(f => File.Exists(Path.Combine(Dir, f.Name)) && new FileInfo(Path.Combine(Dir, f.Name)).Length == f.Size);

    public static string Sha256Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>Fetches and verifies every file before anything is swapped in.</summary>
    public async Task DownloadAsync(string? baseUrl, IProgress<(long Done, long Total)>? progress, CancellationToken ct = default)
    {
        var bu = (string.IsNullOrWhiteSpace(baseUrl) ? Spec.BaseUrl : baseUrl).TrimEnd('/') + "/";
        var host = new Uri(bu).Host;
        OpsLog.Info("egress", new { destination = "aiModel", host, payload = "GET " + string.Join(", ", Spec.Files.Select(f => f.Name)) + " (no user data)" });
        // These hosts are allowed only while the download runs and are disallowed again in
        // finally, even when a file fails.
        var hosts = new[] { host, "objects.githubusercontent.com", "release-assets.githubusercontent.com" };
        foreach (var h in hosts) NetworkGuard.AllowHost(h, "ai-model-download");
        try
        {
            using var http = NetworkGuard.CreateHttpClient(TimeSpan.FromMinutes(10));
            var got = new Dictionary<string, byte[]>();
            long done = 0;
            foreach (var f in Spec.Files)
            {
                using var resp = await http.GetAsync(bu + f.Name, HttpCompletionOption.ResponseHeadersRead, ct);
                resp.EnsureSuccessStatusCode();
                await using var s = await resp.Content.ReadAsStreamAsync(ct);
                // The buffer is sized from the manifest, and each read is capped at 80 KiB and at
                // the bytes still expected, so it never writes past f.Size.
                var buf = new byte[f.Size];
                int n = 0, r;
                while ((r = await s.ReadAsync(buf.AsMemory(n, (int)Math.Min(80 * 1024, f.Size - n)), ct)) > 0)
                {
                    // Progress is cumulative across files: bytes of finished files plus this
                    // file's bytes so far, against TotalSize.
                    n += r; progress?.Report((done + n, TotalSize));
                    // Once the buffer is full, one extra byte is read so an oversized response
                    // throws instead of being silently truncated.
                    if (n == f.Size && s.ReadByte() != -1) throw new InvalidDataException($"{f.Name} is larger than expected");
                    if (n == f.Size) break;
                }
                if (n != f.Size) throw new InvalidDataException($"{f.Name}: size mismatch");
                if (Sha256Hex(buf) != f.Sha256) throw new InvalidDataException($"{f.Name}: SHA-256 mismatch");
                got[f.Name] = buf;
                done += n;
            }
            // Writing starts only after every file has passed. Each file goes to a .tmp name and
            // is then moved over the final name with overwrite.
            Directory.CreateDirectory(Dir);
            foreach (var (name, bytes) in got)
            {
                var tmp = Path.Combine(Dir, name + ".tmp");
                File.WriteAllBytes(tmp, bytes);
                File.Move(tmp, Path.Combine(Dir, name), true);
            }
            OpsLog.Info("ai.model-installed", new { version = Spec.Version, size = TotalSize });
        }
        finally { foreach (var h in hosts) NetworkGuard.DisallowHost(h); }
    }

    /// <summary>Installs from local files after verifying them against the same pinned hashes.</summary>
    public void InstallFrom(string folder)
    {
        Directory.CreateDirectory(Dir);
        foreach (var f in Spec.Files)
        {
            // Each file is written as soon as it passes, so a mismatch on a later file throws
            // after earlier files have already been copied.
            var bytes = File.ReadAllBytes(Path.Combine(folder, f.Name));
            if (bytes.Length != f.Size || Sha256Hex(bytes) != f.Sha256)
                throw new InvalidDataException(f.Name + ": does not match the pinned model");
            File.WriteAllBytes(Path.Combine(Dir, f.Name), bytes);
        }
    }

    public void Remove()
    {
        // Clearing the session inside the lock keeps Detector from handing out a disposed session.
        // A failed delete is logged, not thrown.
        lock (_lock) { _session?.Dispose(); _session = null; _detector = null; }
        try
        {
            if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
        }
        catch (Exception e) { OpsLog.Error("ai.remove-failed", e); }
        OpsLog.Info("ai.model-removed", new { Spec.Version });
    }

    public AiDetector? Detector
    {
        get
        {
            lock (_lock)
            {
                // A cached detector is returned without rechecking the files on disk.
                if (_detector != null) return _detector;
                if (!Installed) return null;
                try
                {
                    var bytes = File.ReadAllBytes(ModelPath);
                    if (Sha256Hex(bytes) != Spec.Files.First(f => f.Name.EndsWith(".onnx")).Sha256)
                    {
                        OpsLog.Warn("ai.model-corrupt", new { });
                        return null;   // never run a model that doesn't match the pinned hash
                    }
                    // Threads are half the processor count, clamped to 1–4. For example, 12 cores
                    // gives 6, clamped to 4; 2 cores gives 1.
                    using var opts = new SessionOptions { IntraOpNumThreads = Math.Clamp(Environment.ProcessorCount / 2, 1, 4), GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL };
                    _session = new InferenceSession(bytes, opts);
                    // The lambda captures this local session, so it keeps running against the
                    // session it was built with rather than reading the field later.
                    var s = _session;
                    _detector = new AiDetector(File.ReadAllText(VocabPath), ids => Run(s, ids));
                    return _detector;
                }
                catch (Exception e) { _session?.Dispose(); _session = null; OpsLog.Error("ai.load-failed", e); return null; }
            }
        }
    }

    public static float[] Run(InferenceSession s, long[] ids)
    {
        // A batch of one with sequence length ids.Length. The mask is all ones, so every token is
        // attended.
        var shape = new[] { 1, ids.Length };
        var mask = new long[ids.Length]; Array.Fill(mask, 1);
        using var res = s.Run(new[]
        {
            NamedOnnxValue.CreateFromTensor("input_ids", new DenseTensor<long>(ids, shape)),
            NamedOnnxValue.CreateFromTensor("attention_mask", new DenseTensor<long>(mask, shape)),
        });
        // Only the first output is read, flattened into a single float array.
        return res.First().AsEnumerable<float>().ToArray();
    }

    /// <summary>
    /// Clears the session and detector under the same lock as Detector, so a later Detector access
    /// rebuilds them if the files are still installed.
    /// </summary>
    public void Dispose() { lock (_lock) { _session?.Dispose(); _session = null; _detector = null; } }
}
