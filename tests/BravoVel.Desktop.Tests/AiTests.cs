using System.Runtime.InteropServices;
using System.Text;

namespace BravoVel.Desktop.Tests;

public class AiTests
{
    /// <summary>
    /// The self-test's scripted-logits section (tokeniser parity on tests/ai, decode, merge with the
    /// regex scan, masking, filters, time budget, policy keys). The real model is not here, and the
    /// shipped manifest carries placeholder pins, so that one check must fail and no other.
    /// </summary>
    [Fact]
    public void SelfTestAi_passes_without_a_model()
    {
        using var dir = new TempDir();
        var failed = new List<string>();
        var ran = 0;
        SelfTestAi.Run(Detector.LoadDefault(), (name, ok, detail) => { ran++; if (!ok) failed.Add(name + ": " + detail); });
        Assert.True(ran > 5, "the scripted section did not run");
        Assert.Equal(["AI manifest pinned (rules/ai-model.json): "], failed);
    }

    [Fact]
    public void Merge_keeps_the_partial_flag_and_lets_regex_win()
    {
        var regex = new DetectionResult
        {
            OriginalText = "Ann at a@b.io", Partial = true,
            Findings = [new Finding("email", "pii", "Email address", Severity.Medium, 7, 6, "[REDACTED:EMAIL]", "full")],
        };
        var ai = new List<Finding>
        {
            new("ai_person_name", "pii", "Person name (AI)", Severity.Medium, 0, 3, "[REDACTED:AI_PERSON_NAME]", "full"),
            new("ai_org", "confidential", "Organisation", Severity.Medium, 7, 1, "[REDACTED:AI_ORG]", "full"),
        };
        var merged = AiDetector.Merge(regex, ai);
        Assert.True(merged.Partial);
        Assert.Equal(["ai_person_name", "email"], merged.Findings.Select(f => f.DetectorId));
    }

    // ---- a tiny ONNX token classifier, written as protobuf by hand ----------------------------

    private static byte[] Varint(ulong v)
    {
        var l = new List<byte>();
        do { var b = (byte)(v & 0x7F); v >>= 7; l.Add(v != 0 ? (byte)(b | 0x80) : b); } while (v != 0);
        return l.ToArray();
    }
    private static byte[] Int(int field, long v) => [.. Varint((ulong)field << 3), .. Varint((ulong)v)];
    private static byte[] Len(int field, byte[] data) => [.. Varint((ulong)field << 3 | 2), .. Varint((ulong)data.Length), .. data];
    private static byte[] Str(int field, string s) => Len(field, Encoding.UTF8.GetBytes(s));
    private static byte[] Msg(params byte[][] fields) => fields.SelectMany(f => f).ToArray();

    /// <summary>
    /// ModelProto with inputs input_ids and attention_mask (int64 [1,n]) and output logits
    /// (float [1,n,11]): logits = (ids · mask) ⊗ w + b. With the weights below, token id 5 scores
    /// B-PER and every lower id scores O.
    /// </summary>
    private static byte[] TinyNer()
    {
        var w = new float[11]; var b = new float[11];
        w[0] = -10; b[0] = 45; w[1] = 10; b[1] = -45;
        // TypeProto.Tensor { elem_type, shape { dim { dim_value | dim_param } } }
        byte[] valueInfo(string name, int elem, params object[] dims) => Msg(Str(1, name), Len(2, Len(1, Msg(Int(1, elem),
            Len(2, Msg(dims.Select(d => Len(1, d is string p ? Str(2, p) : Int(1, (int)d))).ToArray()))))));
        byte[] node(string op, string output, byte[]? attr, params string[] inputs) =>
            Msg([.. inputs.Select(i => Str(1, i)), Str(2, output), Str(4, op), .. attr is null ? [] : new[] { Len(5, attr) }]);
        byte[] toFloat = Msg(Str(1, "to"), Int(3, 1), Int(20, 2));
        byte[] tensor(string name, int type, byte[] raw, int n) => Msg(Int(1, n), Int(2, type), Str(8, name), Len(9, raw));
        var graph = Msg(
            Len(1, node("Cast", "x", toFloat, "input_ids")),
            Len(1, node("Cast", "m", toFloat, "attention_mask")),
            Len(1, node("Mul", "xm", null, "x", "m")),
            Len(1, node("Unsqueeze", "u", null, "xm", "axes")),
            Len(1, node("Mul", "uw", null, "u", "w")),
            Len(1, node("Add", "logits", null, "uw", "b")),
            Str(2, "tiny-ner"),
            Len(5, tensor("w", 1, MemoryMarshal.AsBytes(w.AsSpan()).ToArray(), 11)),
            Len(5, tensor("b", 1, MemoryMarshal.AsBytes(b.AsSpan()).ToArray(), 11)),
            Len(5, tensor("axes", 7, BitConverter.GetBytes(2L), 1)),
            Len(11, valueInfo("input_ids", 7, 1, "n")),
            Len(11, valueInfo("attention_mask", 7, 1, "n")),
            Len(12, valueInfo("logits", 1, 1, "n", 11)));
        return Msg(Int(1, 8), Len(7, graph), Len(8, Msg(Str(1, ""), Int(2, 13))));
    }

    [Fact]
    public void AiModel_installs_checks_hashes_loads_and_augments_a_scan()
    {
        using var dir = new TempDir();
        var src = Path.Combine(dir.Path, "download");
        Directory.CreateDirectory(src);
        var onnx = TinyNer();
        var vocab = Encoding.UTF8.GetBytes("[PAD]\n[UNK]\n[CLS]\n[SEP]\nhello\nalice\n");
        File.WriteAllBytes(Path.Combine(src, "tiny-ner.onnx"), onnx);
        File.WriteAllBytes(Path.Combine(src, "vocab.txt"), vocab);
        var spec = new AiModel.Manifest("t1", "https://127.0.0.1/unused/",
            [new("tiny-ner.onnx", AiModel.Sha256Hex(onnx), onnx.Length), new("vocab.txt", AiModel.Sha256Hex(vocab), vocab.Length)]);

        using var model = new AiModel(spec, Path.Combine(dir.Path, "models"));
        Assert.Null(model.Detector);
        model.InstallFrom(src);
        Assert.True(model.Installed);
        var e = Assert.Single(model.Detector!.Analyze("hello alice", 5000).Entities);
        Assert.Equal(("PER", 6, 11), (e.Type, e.Start, e.End));
        Assert.True(e.Score > 0.9);

        // The app's path: a regex scan augmented once the model has warmed.
        var store = new SettingsStore();
        store.Replace(new AppSettings { AiEnabled = true });
        var ai = new AiService(store, AdminPolicy.FromValues(), model);
        var regex = Detector.LoadDefault().Scan("hello alice, mail alice@acme.io");
        DetectionResult result = regex;
        Assert.True(SpinWait.SpinUntil(() => (result = ai.Augment(regex, new HashSet<string> { "pii" }, Severity.Low, "test", 5000, "unit")) != regex, 5000));
        Assert.Equal(["ai_person_name", "email"], result.Findings.Select(f => f.DetectorId));

        // A file that does not match its pin is refused on install, and an installed model altered
        // later is never run.
        var bad = (byte[])onnx.Clone();
        bad[^1] ^= 1;
        File.WriteAllBytes(Path.Combine(src, "tiny-ner.onnx"), bad);
        using var other = new AiModel(spec, Path.Combine(dir.Path, "other"));
        Assert.Throws<InvalidDataException>(() => other.InstallFrom(src));
        model.Dispose();
        File.WriteAllBytes(model.ModelPath, bad);
        Assert.True(model.Installed);
        Assert.Null(model.Detector);
    }
}
