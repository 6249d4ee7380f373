using System.Diagnostics;
using System.IO.Compression;
using System.Text;

namespace BravoVel.Desktop.Tests;

public class DetectionTests
{
    private const string AwsKey = "AKIAZ7VXQ3LMN4PR2TWD";
    private const string LabelId = "3f2a9c1e-5b7d-4e60-8a21-0c9d4b7e6f13";

    private static List<string> Ids(DetectionResult r) => r.Findings.Select(f => f.DetectorId).ToList();

    private static void Git(string dir, string args)
    {
        var p = Process.Start(new ProcessStartInfo("git", args) { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true })!;
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, "git " + args + ": " + p.StandardError.ReadToEnd());
    }

    /// <summary>A minimal .docx: the body paragraphs given (each a list of runs) and an optional sensitivity label.</summary>
    private static void WriteDocx(string path, string[][] paragraphs, string? labelName = null)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void entry(string name, string text)
        {
            using var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
            w.Write(text);
        }
        entry("[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"xml\" ContentType=\"application/xml\"/></Types>");
        entry("word/document.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
            + string.Concat(paragraphs.Select(p => "<w:p>" + string.Concat(p.Select(r => "<w:r><w:t>" + r + "</w:t></w:r>")) + "</w:p>"))
            + "</w:body></w:document>");
        if (labelName != null)
            entry("docProps/custom.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Properties xmlns=\"http://schemas.openxmlformats.org/officeDocument/2006/custom-properties\" xmlns:vt=\"http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes\">"
                + $"<property fmtid=\"{{D5CDD505-2E9C-101B-9397-08002B2CF9AE}}\" pid=\"2\" name=\"MSIP_Label_{LabelId}_Enabled\"><vt:lpwstr>true</vt:lpwstr></property>"
                + $"<property fmtid=\"{{D5CDD505-2E9C-101B-9397-08002B2CF9AE}}\" pid=\"3\" name=\"MSIP_Label_{LabelId}_Name\"><vt:lpwstr>{labelName}</vt:lpwstr></property>"
                + $"<property fmtid=\"{{D5CDD505-2E9C-101B-9397-08002B2CF9AE}}\" pid=\"4\" name=\"MSIP_Label_{LabelId}_Method\"><vt:lpwstr>Standard</vt:lpwstr></property>"
                + "</Properties>");
    }

    /// <summary>A zip package holding the given entries.</summary>
    private static void WriteZip(string path, params (string Name, string Text)[] entries)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
        {
            using var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
            w.Write(text);
        }
    }

    [Fact]
    public void RunStaged_blocks_a_staged_key_and_passes_a_clean_change()
    {
        using var dir = new TempDir();
        var repo = Path.Combine(dir.Path, "repo");
        Directory.CreateDirectory(repo);
        Git(repo, "init -q");
        var cwd = Directory.GetCurrentDirectory();
        var err = Console.Error;
        try
        {
            Directory.SetCurrentDirectory(repo);
            File.WriteAllText(Path.Combine(repo, "config.txt"), "region = eu-west-1\naws_key = " + AwsKey + "\n");
            Git(repo, "add config.txt");
            var output = new StringWriter();
            Console.SetError(output);
            Assert.Equal(1, CommitScanner.RunStaged());
            Assert.Contains("config.txt:2  AWS access key (High)  [REDACTED:AWS_ACCESS_KEY]", output.ToString());
            Assert.DoesNotContain(AwsKey, output.ToString());

            Git(repo, "rm -q --cached config.txt");
            File.WriteAllText(Path.Combine(repo, "readme.txt"), "Nothing secret here.\n");
            Git(repo, "add readme.txt");
            Assert.Equal(0, CommitScanner.RunStaged());

            // A diff tool that prints long warnings on stderr: the scan still finishes and blocks.
            File.WriteAllText(Path.Combine(dir.Path, "warn.sh"), "yes warning | head -c 200000 >&2\ncat \"$1\"\n");
            Directory.CreateDirectory(Path.Combine(repo, ".git", "info"));
            File.WriteAllText(Path.Combine(repo, ".git", "info", "attributes"), "*.txt diff=warn\n");
            Git(repo, "config diff.warn.textconv \"sh '" + Path.Combine(dir.Path, "warn.sh") + "'\"");
            Git(repo, "add config.txt");
            var run = Task.Run(CommitScanner.RunStaged);
            Assert.True(run.Wait(TimeSpan.FromSeconds(30)), "git diff stalled");
            Assert.Equal(1, run.Result);
        }
        finally
        {
            Console.SetError(err);
            Directory.SetCurrentDirectory(cwd);
        }
    }

    [Fact]
    public void Redact_rewrites_a_text_file_and_a_docx()
    {
        using var dir = new TempDir();
        var det = Detector.LoadDefault();
        var now = new DateTime(2025, 3, 4, 5, 6, 7);

        var txt = Path.Combine(dir.Path, "notes.txt");
        File.WriteAllText(txt, "Hello team,\nmail jane.doe@acme.io today\nkey=" + AwsKey + "\nthanks\n");
        var r = DocumentRedactor.Redact(txt, t => det.Scan(t, null), det, now);
        Assert.Equal(Path.Combine(dir.Path, "notes_redacted_20250304-050607.txt"), r.OutputPath);
        Assert.Equal(2, r.Count);
        Assert.Equal("Hello team,\nmail [REDACTED:EMAIL] today\nkey=[REDACTED:AWS_ACCESS_KEY]\nthanks\n", File.ReadAllText(r.OutputPath));

        // The card number is split across two runs, as Word often does.
        var docx = Path.Combine(dir.Path, "memo.docx");
        WriteDocx(docx, [["Card 4012 8888 ", "8888 1881 on file."], ["Nothing here."]], labelName: "Confidential");
        var d = DocumentRedactor.Redact(docx, t => det.Scan(t, null), det, now);
        Assert.Equal(1, d.Count);
        Assert.Equal("Confidential", Assert.Single(d.Labels).Name);
        Assert.Contains("Confidential", d.Note);
        var text = FileScanner.ExtractText(d.OutputPath);
        Assert.Equal("Card [REDACTED:CREDIT_CARD] on file.\nNothing here.\n\n", text);
        // The label travels with the copy.
        Assert.Single(SensitivityLabels.FromFile(d.OutputPath));

        Assert.Throws<InvalidOperationException>(() => DocumentRedactor.Redact(Path.Combine(dir.Path, "old.doc"), t => det.Scan(t), det));

        // Overlapping findings (record number [0,15), card [5,24)) leave no tail of the card.
        File.WriteAllText(txt, "MRN: 4012-8888-8888-1881");
        Assert.Equal("[REDACTED:MEDICAL_RECORD_NUMBER]", File.ReadAllText(DocumentRedactor.Redact(txt, t => det.Scan(t, null), det, now).OutputPath));
        WriteDocx(docx = Path.Combine(dir.Path, "mrn.docx"), [["MRN: 4012-", "8888-8888-1881"]]);
        Assert.Equal("[REDACTED:MEDICAL_RECORD_NUMBER]\n\n", FileScanner.ExtractText(DocumentRedactor.Redact(docx, t => det.Scan(t, null), det, now).OutputPath));

        // A sheet's numbers are scanned cell by cell (joined, these two read as a card); a comment is redacted.
        var xlsx = Path.Combine(dir.Path, "book.xlsx");
        WriteZip(xlsx, ("xl/worksheets/sheet1.xml", "<worksheet><sheetData><row r=\"1\"><c r=\"A1\"><v>40128888</v></c><c r=\"B1\"><v>88881881</v></c></row></sheetData></worksheet>"),
            ("xl/comments1.xml", "<comments><commentList><comment ref=\"A1\"><text><r><t>key " + AwsKey + "</t></r></text></comment></commentList></comments>"));
        using (var zip = ZipFile.OpenRead(DocumentRedactor.Redact(xlsx, t => det.Scan(t, null), det, now).OutputPath))
        {
            string part(string name) { using var rd = new StreamReader(zip.GetEntry(name)!.Open()); return rd.ReadToEnd(); }
            Assert.Contains("<v>40128888</v></c><c r=\"B1\"><v>88881881</v>", part("xl/worksheets/sheet1.xml"));
            Assert.Contains("<t>key [REDACTED:AWS_ACCESS_KEY]</t>", part("xl/comments1.xml"));
        }
    }

    [Fact]
    public void Scan_honours_configuration_filters_and_context()
    {
        using var dir = new TempDir();
        var det = Detector.LoadDefault();
        const string text = "Mail jane.doe@acme.io, key " + AwsKey + ", host 10.1.2.3, Project  Falcon ORD-99812 falconry.";

        var all = det.Scan(text);
        Assert.Equal(text, all.OriginalText);
        Assert.Equal(["email", "aws_access_key", "private_ip"], Ids(all));
        Assert.Equal(["aws_access_key"], Ids(det.Scan(text, null, Severity.High)));
        Assert.Equal(["email"], Ids(det.Scan(text, new HashSet<string> { "pii" })));
        Assert.Empty(det.Scan(text, null, Severity.Low, new HashSet<string> { "finance" }).Findings);

        // Pack filter: the BEC rule lives in the finance pack.
        const string bec = "Please use our updated bank details from today.";
        Assert.Contains("invoice_bank_change", Ids(det.Scan(bec)));
        Assert.DoesNotContain("invoice_bank_change", Ids(det.Scan(bec, null, Severity.Low, new HashSet<string> { "core" })));

        det.Configure([" EMAIL "], ["10.1.2"], [
            new CustomRule { Id = "order_id", Name = "Order", Pattern = @"ORD-\d{5}", Severity = "nope" },
            new CustomRule { Id = "broken", Pattern = "(" },
        ], ["project falcon", "falc"]);
        var configured = det.Scan(text);
        Assert.Equal(["aws_access_key", "company_term", "order_id"], Ids(configured));
        var term = configured.Findings.Single(f => f.DetectorId == "company_term");
        Assert.Equal(("confidential", "Project  Falcon"), (term.Category, text.Substring(term.Start, term.Length)));
        var custom = configured.Findings.Single(f => f.DetectorId == "order_id");
        Assert.Equal(("custom", Severity.High, "[REDACTED:ORDER_ID]"), (custom.Category, custom.Severity, custom.MaskedPreview));
        Assert.Equal(["order_id"], Ids(det.Scan(text, new HashSet<string> { "custom" })));

        // A rule that runs out of time is skipped and the result says it is incomplete.
        det.Configure(null, null, [new CustomRule { Id = "slow", Pattern = @"(x+x+)+y" }], null);
        var slow = det.Scan(text + " " + new string('x', 40));
        Assert.True(slow.Partial);
        Assert.DoesNotContain("slow", Ids(slow));
        Assert.Contains("aws_access_key", Ids(slow));

        // Each Configure replaces the last one.
        det.Configure(null, null, null, null);
        Assert.Equal(Ids(all), Ids(det.Scan(text)));

        // Context words near a phone number keep it at Medium; without them it drops to Low.
        Assert.Equal(Severity.Medium, det.Scan("Call me on 555-123-4567 tonight").Findings.Single().Severity);
        Assert.Equal(Severity.Low, det.Scan("Reference 555-123-4567 attached").Findings.Single().Severity);
    }

    [Fact]
    public void Mask_and_MaskValue()
    {
        Assert.Equal("[REDACTED:AWS_ACCESS_KEY]", Detector.MaskValue(AwsKey, "full", "aws_access_key"));
        Assert.Equal("**** **** **** 1881", Detector.MaskValue("4012 8888 8888 1881", "Partial", "credit_card"));
        Assert.Equal("[REDACTED:X]", Detector.MaskValue("ab-12", "partial", "x"));

        var det = Detector.LoadDefault();
        var r = det.Scan("card 4012 8888 8888 1881, mail jane@acme.io.");
        Assert.Equal("card **** **** **** 1881, mail [REDACTED:EMAIL].", det.Mask(r));
        Assert.DoesNotContain(r.Findings, f => f.MaskedPreview.Contains("8888"));
        // Overlapping findings (record number, card) leave no tail of the card.
        Assert.DoesNotContain("1881", det.Mask(det.Scan("MRN: 4012-8888-8888-1881", null)));
    }

    [Theory]
    [InlineData("credit_card", "card 4012 8888 8888 1881", "card 4012 8888 8888 1882")]
    [InlineData("iban", "IBAN GB82 WEST 1234 5698 7654 32", "IBAN GB82 WEST 1234 5698 7654 33")]
    [InlineData("us_routing_number", "routing 021000021", "routing 021000022")]
    [InlineData("nhs_number", "NHS 943 476 5919", "NHS 943 476 5918")]
    [InlineData("in_aadhaar", "Aadhaar 2345 6789 0124", "Aadhaar 2345 6789 0125")]
    public void Validators_reject_a_wrong_check_digit(string id, string good, string bad)
    {
        var det = Detector.LoadDefault();
        var found = det.Scan(good).Findings.Where(f => f.DetectorId == id).ToList();
        // Context words are present, so the rule keeps its own severity.
        Assert.True(found.Count == 1 && found[0].Severity == det.Rules.Detectors.Single(d => d.Id == id).Severity.Parse(), id + " in " + good);
        Assert.DoesNotContain(id, Ids(det.Scan(bad)));
    }

    [Theory]
    [InlineData("powershell -nop -w hidden -enc SQBFAFgAIAAoAE4AZQB3AC0ATwBiAGoA", ClipThreatKind.MaliciousCommand)]
    [InlineData("Hi, please note our updated bank details for invoice 4471.", ClipThreatKind.BecFraud)]
    [InlineData("see https://bit.ly/3xYz", ClipThreatKind.SuspiciousUrl)]
    [InlineData("sign in at https://paypa1.com/signin", ClipThreatKind.SuspiciousUrl)]
    [InlineData("download https://invoice.zip/a", ClipThreatKind.SuspiciousUrl)]
    [InlineData("https://xn--pypal-4ve.com/", ClipThreatKind.SuspiciousUrl)]
    [InlineData("https://www.paypal.com/signin at noon", ClipThreatKind.None)]
    public void ClipboardAnalyzer_names_each_threat(string text, ClipThreatKind kind)
    {
        var a = new ClipboardAnalyzer(RuleSet.LoadDefault());
        Assert.Equal(kind, a.Analyze(text, becEnabled: true).Kind);
        // Without the finance pack BEC wording is not a threat.
        if (kind == ClipThreatKind.BecFraud) Assert.Equal(ClipThreatKind.None, a.Analyze(text, becEnabled: false).Kind);
    }

    [Fact]
    public void DeviceControl_usb_and_print_verdicts()
    {
        var det = Detector.LoadDefault();
        var scan = det.Scan("key " + AwsKey + " and jane@acme.io");
        var none = Array.Empty<SensitivityLabel>();
        var usb = DeviceControl.DecideUsb(DeviceMode.Block, scan, none, Severity.High, newFile: true);
        Assert.Equal((DeviceAction.Block, 1), (usb.Action, usb.Findings.Count));
        Assert.Equal(DeviceAction.Warn, DeviceControl.DecideUsb(DeviceMode.Block, scan, none, Severity.High, newFile: false).Action);
        Assert.Same(DeviceVerdict.None, DeviceControl.DecideUsb(DeviceMode.Block, det.Scan("jane@acme.io"), none, Severity.High, true));

        var print = DeviceControl.DecidePrint(DeviceMode.Block, "WINWORD.EXE", ["winword"], false, new DetectionResult(), none, Severity.High);
        Assert.Equal((DeviceAction.Block, true, Severity.High), (print.Action, print.AppBlocked, print.MaxSeverity));
        Assert.Equal(DeviceAction.Log, DeviceControl.DecidePrint(DeviceMode.Monitor, "notepad", [], true, scan, none, Severity.High).Action);
    }

    [Fact]
    public void Sensitivity_labels_from_files()
    {
        using var dir = new TempDir();
        var docx = Path.Combine(dir.Path, "plan.docx");
        WriteDocx(docx, [["Quarterly plan"]], labelName: "Highly Confidential");
        var f = FileScanner.Scan(docx);
        Assert.Equal("Quarterly plan\n\n", f.Text);
        var label = Assert.Single(f.Labels);
        Assert.Equal((LabelId, "Highly Confidential", "Standard"), (label.Id, label.Name, label.Method));
        Assert.Single(SensitivityLabels.Protected(f.Labels, [" highly confidential "]));
        Assert.Single(SensitivityLabels.Protected(f.Labels, ["{" + LabelId.ToUpperInvariant() + "}"]));
        Assert.Empty(SensitivityLabels.Protected(f.Labels, SensitivityLabels.Effective(null, [" "])));
        Assert.Equal(["A", "b"], SensitivityLabels.Effective([" A", "a"], ["b", ""]));
        var finding = SensitivityLabels.ToFinding(label);
        Assert.Equal(("mip_label", "confidential", Severity.High), (finding.DetectorId, finding.Category, finding.Severity));
        Assert.Contains("Highly Confidential", finding.DetectorName);

        // A PDF carries the same keys in its Info dictionary.
        var pdf = Path.Combine(dir.Path, "plan.pdf");
        File.WriteAllText(pdf, $"%PDF-1.4\n1 0 obj\n<< /MSIP_Label_{LabelId}_Enabled (true) /MSIP_Label_{LabelId}_Name (Secret) >>\nendobj\n%%EOF\n", Encoding.Latin1);
        Assert.Equal("Secret", Assert.Single(SensitivityLabels.FromFile(pdf)).Name);

        // Never throws: a broken document or a missing file has no labels.
        var broken = Path.Combine(dir.Path, "broken.xlsx");
        File.WriteAllText(broken, "not a zip");
        Assert.Empty(SensitivityLabels.FromFile(broken));
        Assert.Empty(SensitivityLabels.FromFile(Path.Combine(dir.Path, "missing.pptx")));
    }
}
