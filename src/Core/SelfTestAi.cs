/*
 * Runs the AI-detection part of the self-test and reports each result through the caller's check
 * callback as a name, a pass flag and a detail string. It first checks the pinned manifest, then
 * needs the fixtures found by RepoFile. Detectors built over stub logit functions compare
 * tokenizer output with a fixture and exercise decoding, regex merging, masking, option filtering
 * and the time budget without any model. The policy keys for AI detection are checked next. The
 * real model runs last, and only when a model folder holds the ONNX file: it is installed into a
 * throwaway temp folder, scored against a corpus and timed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;

namespace BravoVel.Desktop.Core;

/// <summary>
/// Enhanced AI detection checks for the in-binary SelfTest.
///
/// Two layers: the tokenizer/decoder pipeline runs always (synthetic logits,
/// golden file); the real model runs only when present (staged from
/// `dist/ai-model-v1`, or `BRAVOVEL_AI_MODEL_DIR` points anywhere).
/// </summary>
public static class SelfTestAi
{
    /// <summary>Resolves a test fixture by walking up from the app folder to
    /// the repo root.</summary>
    private static string? RepoFile(params string[] rel)
    {
        // Climbs from the app folder through every parent up to the root and returns the first
        // existing file or directory at the relative path, or null if none is found.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            // Path.Combine takes a single array here, so the current directory is put in front of
            // the relative parts.
            var p = Path.Combine(new[] { d.FullName }.Concat(rel).ToArray());
            if (File.Exists(p) || Directory.Exists(p)) return p;
        }
        return null;
    }

    /// <summary>
    /// Checks run in a fixed order, and each early return skips every section after it, so the
    /// real-model section also depends on the tokenizer fixtures being found.
    /// </summary>
    public static void Run(Detector det, Action<string, bool, string> check)
    {
        Console.WriteLine();
        Console.WriteLine("-- enhanced AI detection --");

        // --- Manifest pinned ---------------------------------------------
        var man = Services.AiModel.LoadManifest();
        // The manifest must list exactly two files, each with a 64-character hash (SHA-256 in hex)
        // and a size over 1000 bytes, and its base URL must start with the expected release
        // prefix.
        check("AI manifest pinned (rules/ai-model.json)", man.Files.Count == 2 &&
              man.Files.All(f => f.Sha256.Length == 64 && f.Size > 1000) &&
              man.BaseUrl.StartsWith("https://github.com/seldebex/bravovel-releases/"), "");

        // --- Tokenizer vs HuggingFace BERT -------------------------------
        var vocabPath = RepoFile("tests", "ai", "vocab.txt");
        var fixturePath = RepoFile("tests", "ai", "tokenizer-fixture.json");
        // Without both fixtures, Run prints a SKIP line and no later check runs.
        if (vocabPath == null || fixturePath == null)
        {
            Console.WriteLine("SKIP  tokenizer parity (tests/ai not found)");
            return;
        }
        var vocab = File.ReadAllText(vocabPath);
        // The logit function returns an empty array because this detector is only used for
        // Tokenize, which needs the vocabulary and never the model output.
        var silent = new AiDetector(vocab, _ => Array.Empty<float>());
        var cases = JsonNode.Parse(File.ReadAllText(fixturePath))!["cases"]!.AsArray()!;
        int mismatches = 0; string firstBad = "";
        foreach (var c in cases)
        {
            var text = c!["text"]!.GetValue<string>();
            var want = c["ids"]!.AsArray()!.Select(n => n!.GetValue<int>()).ToList();
            // Each offset in the fixture is a two-element array of start and end.
            var wantOff = c["offsets"]!.AsArray()!.Select(n => (n![0]!.GetValue<int>(), n[1]!.GetValue<int>())).ToList();
            var (ids, offsets) = silent.Tokenize(text);
            // Ids and offsets must both match, and only the first failing text is kept for the
            // report.
            if (!ids.SequenceEqual(want) || !offsets.SequenceEqual(wantOff))
            {
                mismatches++;
                if (firstBad == "") firstBad = text;
            }
        }
        check($"tokenizer matches HF BERT tokenizer ({cases.Count} cases)", mismatches == 0, firstBad);

        // --- Decoding, merging, filtering (scripted logits) ---------------
        var seeds = new (string v, string t)[] { ("priya", "PER"), ("raman", "PER"), ("kestrel", "ORG"), ("analytics", "ORG"),
            ("diabetes", "MED"), ("type", "MED"), ("1", "MED"),
            ("742", "ADDR"), ("evergreen", "ADDR"), ("terrace", "ADDR"),
            ("springfield", "LOC"), ("il", "LOC"), ("62704", "LOC") };
        // Maps every word-piece id of each seed word to its tag so that ScriptedLogits can label
        // tokens without a model; when two seeds share an id, the later seed's tag wins.
        var idTag = new Dictionary<int, string>();
        foreach (var (v, t) in seeds)
            foreach (var id in silent.Tokenize(v).Item1) idTag[id] = t;
        int L = AiDetector.Labels.Length;

        // Builds a flat tokens-by-labels array with 8 on one label per token and 0 elsewhere. An
        // untagged token gets O, a token with the same tag as the previous one gets I-, and any
        // other tagged token gets B-. Example: "priya" then "raman" are both PER, so they become
        // B-PER then I-PER and decode as one entity.
        float[] ScriptedLogits(long[] ids)
        {
            var arr = new float[ids.Length * L];
            string? prev = null;
            for (int i = 0; i < ids.Length; i++)
            {
                idTag.TryGetValue((int)ids[i], out var tag);
                var lab = tag == null ? "O" : (prev == tag ? "I-" : "B-") + tag;
                prev = tag;
                arr[i * L + Array.IndexOf(AiDetector.Labels, lab)] = 8;
            }
            return arr;
        }

        // Word pieces merge into one entity.
        var scripted = new AiDetector(vocab, ScriptedLogits);
        var sample = "Priya Raman of Kestrel Analytics lives at 742 Evergreen Terrace, Springfield, IL 62704 and has type 1 diabetes. Springfield is nice.";
        // The second argument is the time budget, the same argument that is set to 50 in the
        // budget test below.
        var decoded = scripted.Analyze(sample, 1000);
        // Each entity is rendered as Type:covered text and the entities are joined with " | ", so
        // the expected string also pins their order and exact spans.
        var descr = string.Join(" | ", decoded.Entities.Select(e => $"{e.Type}:{sample[e.Start..e.End]}"));
        // LOC next to ADDR is absorbed by the address, a standalone LOC is
        // dropped.
        check("decode: entities, ADDR absorbs city/state/zip, LOC alone dropped",
              descr == "PER:Priya Raman | ORG:Kestrel Analytics | ADDR:742 Evergreen Terrace, Springfield, IL 62704 | MED:type 1 diabetes", descr);

        // Merge with regex findings — no double count.
        var mixed = "Email priya@example.com to Priya Raman about type 1 diabetes at Kestrel Analytics.";
        // The regex scan supplies the email finding and the existing findings that the AI findings
        // are compared against.
        var detR = det.Scan(mixed);
        // The expected set contains no email id and no copy of a regex finding. Medical maps to
        // the phi category, and every score exceeds 0.9 because the scripted logits are sharply
        // peaked.
        var aiF = AiDetector.ToFindings(mixed, scripted.Analyze(mixed, 1000).Entities, new AiDetector.Options(), detR.Findings);
        check("AI findings: ids/categories, regex wins on overlap",
              aiF.Select(f => f.DetectorId).OrderBy(x => x).SequenceEqual(new[] { "ai_medical", "ai_org", "ai_person_name" }) &&
              aiF.First(f => f.DetectorId == "ai_medical").Category == "phi" &&
              aiF.All(f => f.Score > 0.9),
              string.Join(",", aiF.Select(f => f.DetectorId)));
        // The merged result is masked by the regex detector, and the AI medical finding must
        // appear with its own redaction tag.
        var merged = AiDetector.Merge(detR, aiF);
        var masked = det.Mask(merged);
        check("AI findings masked like any finding",
              !masked.Contains("diabetes") && !masked.Contains("Priya Raman") && masked.Contains("[REDACTED:AI_MEDICAL]"), masked);

        // Threshold and disabled-type filtering.
        check("threshold / disabled types / allowlist",
              AiDetector.ToFindings(mixed, scripted.Analyze(mixed, 1000).Entities, new AiDetector.Options { Threshold = 0.9999999 }, detR.Findings).Count == 0 &&
              !AiDetector.ToFindings(mixed, scripted.Analyze(mixed, 1000).Entities,
                  new AiDetector.Options { DisabledTypes = new HashSet<string> { "medical" } }, detR.Findings).Any(f => f.DetectorId == "ai_medical") &&
              !AiDetector.ToFindings(mixed, scripted.Analyze(mixed, 1000).Entities,
                  new AiDetector.Options { Allowlist = new[] { "kestrel" } }, detR.Findings).Any(f => f.DetectorId == "ai_org"), "");

        // --- Time budget: partial analysis, the result says so and keeps what it found
        var slow = new AiDetector(vocab, v => { Thread.Sleep(30); return ScriptedLogits(v); });
        // Every logit call sleeps 30 ms against a budget of 50, and the text repeats 400 times.
        // The check expects the result to be marked incomplete, with fewer tokens analysed than
        // the total, while keeping the entities already found.
        var budgeted = slow.Analyze(string.Concat(Enumerable.Repeat("Priya Raman. ", 400)), 50);
        check("time budget: partial analysis, entities kept",
              !budgeted.Complete && budgeted.Analysed < budgeted.Tokens && budgeted.Entities.Count > 0,
              $"{budgeted.Analysed}/{budgeted.Tokens} tokens in {budgeted.Ms} ms");

        // --- Company / admin policy keys ---
        var ai = Services.CompanyPolicy.Parse(new JsonObject { ["aiDetection"] = "on", ["aiThreshold"] = 0.80 }, "Acme");
        // Company values are merged over a default admin policy, and the check expects "on", the
        // 0.80 threshold and AiDetection listed among the active keys.
        var eff = Services.AdminPolicy.Merge(Services.AdminPolicy.FromValues(), ai);
        check("company aiDetection / aiThreshold applied",
              eff.AiDetection == "on" && eff.AiThreshold == 0.80 && eff.ActiveKeys().Contains("AiDetection"), "");
        // An unrecognised value such as "maybe" must leave AiDetection at "optional" after the
        // merge.
        check("invalid company aiDetection ignored",
              Services.AdminPolicy.Merge(Services.AdminPolicy.FromValues(),
                  Services.CompanyPolicy.Parse(new JsonObject { ["aiDetection"] = "maybe" }, "Acme")).AiDetection == "optional", "");

        // --- Real model (staged fixture) ---------------------------------
        var envDir = Environment.GetEnvironmentVariable("BRAVOVEL_AI_MODEL_DIR");
        // A non-empty environment variable takes precedence over the staged folder found under the
        // repo.
        var dir = !string.IsNullOrEmpty(envDir) ? envDir : RepoFile("dist", "ai-model-v1");
        if (dir == null || !File.Exists(Path.Combine(dir, "bravovel-ner-v1.onnx")))
        {
            Console.WriteLine("SKIP  real AI model (dist/ai-model-v1 not found)");
            return;
        }
        // Each run uses a unique temp folder, which the finally block removes whatever happens.
        var tmp = Path.Combine(Path.GetTempPath(), "vg-ai-selftest-" + Guid.NewGuid().ToString("N"));
        try
        {
            using var model = new Services.AiModel(man, tmp);
            // Try turns an exception from InstallFrom into a failed check instead of ending Run,
            // and Installed must also be true.
            check("model files match the pinned SHA-256", Try(() => model.InstallFrom(dir)) && model.Installed, "");
            var sw = Stopwatch.StartNew();
            // The stopwatch times the first access to Detector and reports it as the load time.
            var real = model.Detector;
            check("model loads (ONNX Runtime CPU)", real != null, $"{sw.ElapsedMilliseconds} ms");
            if (real == null) return;

            // Corpus against the real model.
            var corpus = JsonNode.Parse(File.ReadAllText(RepoFile("tests", "ai", "corpus.json")!))!["cases"]!.AsArray()!;
            int planted = 0, found = 0; var misses = new List<string>();
            foreach (var c in corpus)
            {
                var text = c!["text"]!.GetValue<string>();
                // Only entities scoring at or above the default threshold count as detections.
                var ents = real.Analyze(text, 5000).Entities.Where(e => e.Score >= AiDetector.DefaultThreshold).ToList();
                foreach (var exp in c["expect"]!.AsArray()!)
                {
                    planted++;
                    var value = exp!["value"]!.GetValue<string>();
                    var type = exp["type"]!.GetValue<string>();
                    var s = text.IndexOf(value); var e = s + value.Length;
                    // An expectation counts as found when any entity of the same type overlaps its
                    // span (end-exclusive bounds), even without an exact match.
                    if (ents.Any(x => x.Type == type && x.Start < e && s < x.End)) found++;
                    else misses.Add($"{type}:{value}");
                }
                // mustNot is optional; each entry also adds to planted and counts as found only
                // when no entity of any type overlaps it.
                foreach (var bad in (c["mustNot"] as JsonArray ?? new JsonArray()).Select(n => n!.GetValue<string>()))
                {
                    planted++;
                    var s = text.IndexOf(bad); var e = s + bad.Length;
                    if (!ents.Any(x => x.Start < e && s < x.End)) found++;
                    else misses.Add("false positive:" + bad);
                }
            }
            // Passes when found is at least 90% of planted: for example, 45 of 50 passes and 44 of
            // 50 fails.
            check($"shared corpus with the real model ≥ 90% ({found}/{planted})",
                  found >= planted * 0.9, string.Join("; ", misses));

            // Latency: short message within budget; long text is measured.
            var shortText = "Can you write a short note to my landlord? Tell him Priya Raman moved out on Friday.";
            // The long text is the first 12 corpus texts joined with spaces.
            var longText = string.Join(" ", corpus.Select(c => c!["text"]!.GetValue<string>()).Take(12));
            // This result is discarded so that one-time startup cost does not skew the timings.
            real.Analyze(shortText, 5000); // warm up
            // Sorting the timings puts the median at index Count/2 (10 of 20) and the maximum at
            // the last element.
            var shorts = Enumerable.Range(0, 20).Select(_ => real.Analyze(shortText, 5000).Ms).OrderBy(x => x).ToList();
            var longs = Enumerable.Range(0, 10).Select(_ => real.Analyze(longText, 5000).Ms).OrderBy(x => x).ToList();
            Console.WriteLine($"      latency: short {shortText.Length} chars p50 {shorts[shorts.Count / 2]} ms max {shorts[^1]} ms; " +
                              $"long {longText.Length} chars p50 {longs[longs.Count / 2]} ms max {longs[^1]} ms");
            // Only the short median is checked against the budget; the long timings are only
            // printed.
            check("short message within the 150 ms budget (median)", shorts[shorts.Count / 2] < 150, $"{shorts[shorts.Count / 2]} ms");
        }
        finally
        {
            // Errors while deleting the temp folder are ignored, so cleanup cannot fail the run.
            try { Directory.Delete(tmp, true); } catch { }
        }
    }

    /// <summary>
    /// Runs the action and returns true, or returns false if it throws, discarding the exception.
    /// </summary>
    private static bool Try(Action a)
    {
        try
        {
            a();
            return true;
        }
        catch
        {
            return false;
        }
    }
}
