/*
 * Runs self-checks on the image edit pipeline and on the per-image edit history that a capture
 * session keeps, and stops with an exception at the first failed check. The first half feeds small
 * byte arrays to ImageProcessor.Process, most of them as one-row Gray8 images built by ProcessRow
 * and History, and compares the exact output bytes. The second half builds a CaptureSession on
 * generated test images and covers commits, cursor moves, undo, locked-manifest failures, capture
 * presets, recovery and legacy manifests. Checks share one session in a fixed order, so later
 * checks rely on the cursor and step state that earlier ones leave.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using AutoAdvance.Core;
namespace AutoAdvance.Desktop;
internal static class ImageEditsTests
{
    /// <summary>
    /// Only passing check names reach the report, because Pass throws on the first failure and the
    /// method ends there.
    /// </summary>
    internal static void Models()
    {
        var report = new List<string>();
        // The exception message carries the check name, so a failure shows which check broke. No
        // report is written for a failed run.
        void Pass(bool ok, string name) { if (!ok) throw new Exception("Edits: " + name); report.Add("PASS " + name); }
        // Any exception from the action counts as a pass here, whatever its type, so these checks
        // show only that the call was refused.
        void Throws(Action action, string name)
        {
            var didThrow = false;
            try { action(); }
            catch { didThrow = true; }
            Pass(didThrow, name);
        }
        // Both byte arrays go into the name as hex. The failure message and the PASS line in the
        // report therefore both record the exact bytes.
        void Expect(byte[] actual, byte[] expected, string name)
            => Pass(actual.SequenceEqual(expected), name + " expected=" + Convert.ToHexString(expected) + " actual=" + Convert.ToHexString(actual));

        var data = new byte[] { 0, 1, 63, 127, 128, 254, 255 };
        // With no steps, History sets the cursor to 0, so nothing is applied and the bytes must
        // come back unchanged.
        Expect(ProcessRow(data, Array.Empty<(string Kind, double Value)>()), data, "cursor zero identity");
        Expect(ProcessRow(data, new[] { ("brightness", 0d), ("contrast", 0d), ("histogram", 0d), ("sharpness", 0d) }), data, "all neutral exact identity");
        // The expected values show brightness 20 adding 51 (20% of 255). 0→51, 50→101, 200→251,
        // and 255 stays at 255 because the result is clamped at the top.
        Expect(ProcessRow(new byte[] { 0, 50, 200, 255 }, new[] { ("brightness", 20d) }), new byte[] { 51, 101, 251, 255 }, "signed brightness positive clamp");
        // Subtracting 51 clamps at zero: 0 and 50 become 0, 200→149 and 255→204.
        Expect(ProcessRow(new byte[] { 0, 50, 200, 255 }, new[] { ("brightness", -20d) }), new byte[] { 0, 0, 149, 204 }, "signed brightness negative clamp");
        // Contrast 50 doubles each value's distance from a fixed midpoint. Values this far below
        // the middle fall under zero and clamp to 0.
        Expect(ProcessRow(new byte[] { 10, 20, 30 }, new[] { ("contrast", 50d) }), new byte[] { 0, 0, 0 }, "fixed midpoint gain two");
        // Here the pivot is the row's median, 20. Doubling each distance from it gives
        // (10−20)·2+20=0, then 20 and 40.
        Expect(ProcessRow(new byte[] { 10, 20, 30 }, new[] { ("histogram", 50d) }), new byte[] { 0, 20, 40 }, "lower median gain two");
        // With four values the lower median, 20, is the pivot, not the mean of 20 and 30. 200 maps
        // to 180·2+20=380 and clamps to 255.
        Expect(ProcessRow(new byte[] { 10, 20, 30, 200 }, new[] { ("histogram", 50d) }), new byte[] { 0, 20, 40, 255 }, "even count lower median rule");
        Expect(ProcessRow(new byte[] { 33, 33, 33 }, new[] { ("histogram", 100d) }), new byte[] { 33, 33, 33 }, "constant median unchanged");
        Expect(ProcessRow(new byte[] { 80, 80, 80, 80, 80 }, new[] { ("sharpness", 100d) }), new byte[] { 80, 80, 80, 80, 80 }, "unsharp flat identity");
        // The expected values match a 1-4-6-4-1 weighted blur with the edge pixels repeated. At
        // the centre the blur is (64+256+768+256+64)/16=88, so 128+(128−88)=168. At index 0 the
        // blur is 68, so 64−4=60.
        Expect(ProcessRow(new byte[] { 64, 64, 128, 64, 64 }, new[] { ("sharpness", 100d) }), new byte[] { 60, 48, 168, 48, 60 }, "independent binomial impulse");
        Expect(ProcessRow(new byte[] { 0, 0, 255, 255, 255 }, new[] { ("sharpness", 100d) }), new byte[] { 0, 0, 255, 255, 255 }, "unsharp clamped edge");
        Expect(ProcessRow(new byte[] { 73 }, new[] { ("sharpness", 300d) }), new byte[] { 73 }, "one pixel edge clamp");
        // Brightness runs first: 20→71, 100→151, and 250 clamps to 255. Halving the distance from
        // the midpoint then gives 99, 139 and 191.
        Expect(ProcessRow(new byte[] { 20, 100, 250 }, new[] { ("brightness", 20d), ("contrast", -50d) }), new byte[] { 99, 139, 191 }, "noncommuting ordered stack");
        // In reverse order the contrast runs first: (20−128)/2+128=74, then 114 and 189. Adding 51
        // gives 125, 165 and 240. The different result shows that steps run in list order.
        Expect(ProcessRow(new byte[] { 20, 100, 250 }, new[] { ("contrast", -50d), ("brightness", 20d) }), new byte[] { 125, 165, 240 }, "reverse order independently expected");
        // Fourteen bytes hold seven 16-bit samples in pairs, covering zero, the maximum value and
        // mixed low and high bytes.
        var gray16 = new byte[] { 0, 0, 1, 0, 255, 0, 0, 1, 255, 15, 0, 128, 255, 255 };
        Expect(ImageProcessor.Process(gray16, 7, 1, 14, "Gray16", History()), gray16, "Gray16 endian/extrema neutral identity");
        // Read as little-endian pairs, the samples are 1, 2 and 3 with median 2. Gain two gives 0,
        // 2 and 4 at full 16-bit depth, with no reduction to 8 bits first.
        Expect(ImageProcessor.Process(new byte[] { 1, 0, 2, 0, 3, 0 }, 3, 1, 6, "Gray16", History(("histogram", 50d))), new byte[] { 0, 0, 2, 0, 4, 0 }, "Gray16 full-depth narrow median");
        // Width 1 with stride 4 leaves one padding byte per row (77 and 88). Only the three colour
        // bytes per row get +51.
        Expect(ImageProcessor.Process(new byte[] { 10, 20, 30, 77, 20, 30, 40, 88 }, 1, 2, 4, "Rgb24", History(("brightness", 20d))), new byte[] { 61, 71, 81, 77, 71, 81, 91, 88 }, "RGB channels and padding preserved");
        Expect(ImageProcessor.Process(new byte[] { 30, 20, 10, 77 }, 1, 1, 4, "Bgr24", History(("brightness", 20d))), new byte[] { 81, 71, 61, 77 }, "BGR channels and padding preserved");
        // One shared pivot of 29 fits all three channels (2·20−29=11, 2·30−29=31, 2·40−29=51). A
        // separate pivot per channel would leave a single pixel unchanged.
        Expect(ImageProcessor.Process(new byte[] { 20, 30, 40 }, 1, 1, 3, "Rgb24", History(("histogram", 50d))), new byte[] { 11, 31, 51 }, "RGB common luminance median pivot, not per-channel pivots");
        Expect(ProcessRow(new byte[3], new[] { ("histogram", 100d) }), new byte[3], "all black histogram");
        Expect(ProcessRow(new byte[] { 255, 255, 255 }, new[] { ("histogram", 100d) }), new byte[] { 255, 255, 255 }, "all white histogram");
        // A 3×5 flat image at the highest sharpness must stay flat, which checks the blur on both
        // axes at odd sizes.
        var odd = ImageProcessor.Process(Enumerable.Repeat((byte)40, 15).ToArray(), 3, 5, 3, "Gray8", History(("sharpness", 300d)));
        Pass(odd.All(v => v == 40), "odd dimensions finite separable smoothing");
        Throws(() => ImageProcessor.Process(new byte[] { 1 }, 1, 1, 1, "Indexed8", History()), "unsupported format fail closed");
        // Width 2 with stride 1 and only one byte cannot describe a valid image.
        Throws(() => ImageProcessor.Process(new byte[] { 1 }, 2, 1, 1, "Gray8", History()), "invalid dimensions");
        Throws(() => ProcessRow(new byte[] { 1 }, new[] { ("unknown", 0d) }), "unknown even neutral fails closed");
        Throws(() => ProcessRow(new byte[] { 1 }, new[] { ("brightness", double.NaN) }), "NaN rejected");
        Throws(() => ProcessRow(new byte[] { 1 }, new[] { ("contrast", double.PositiveInfinity) }), "Infinity rejected");
        Throws(() => ProcessRow(new byte[] { 1 }, new[] { ("brightness", 101d) }), "bound rejected");
        // 16,000,001 samples is one more than a round sixteen-million limit, and even a small
        // brightness step is refused.
        Throws(() => ImageProcessor.Process(new byte[16000001], 16000001, 1, 16000001, "Gray8", History(("brightness", 1d))), "sample budget explicit refusal");
        // The token is already cancelled, so the call is refused even though the empty history
        // would change nothing.
        Throws(() => ImageProcessor.Process(new byte[] { 1 }, 1, 1, 1, "Gray8", History(), new CancellationToken(true)), "cancel before neutral processing");
        var bad = History(("brightness", 1d));
        // The cursor is 2 but the history has only one step.
        void BadCursor() => ImageProcessor.Process(new byte[] { 1 }, 1, 1, 1, "Gray8", bad with { Cursor = 2 });
        void BadAlgorithm() => ImageProcessor.Process(new byte[] { 1 }, 1, 1, 1, "Gray8", bad with { Steps = new[] { bad.Steps[0] with { AlgorithmVersion = 99 } } });
        Throws(BadCursor, "bad cursor rejected");
        Throws(BadAlgorithm, "unknown algorithm rejected");

        // Each run gets its own folder under the data path, so runs never share session files.
        var root = Path.Combine(Paths.Data, "edits-core-" + Guid.NewGuid().ToString("N"));
        var files = Directory.GetFiles(TestImages.Generate(Path.Combine(root, "input"))).Order().ToArray();
        using var s = new CaptureSession(root, DentalTemplates.Bitewings());
        var image = s.AddFile(files[0], Images.Inspect(files[0]).Metadata, "Import", "one", null, null, null);
        s.AddFile(files[1], Images.Inspect(files[1]).Metadata, "Import", "two", null, null, null);
        var edits = new[] { ImageOperation.Create("brightness", 20d, "manual", null), ImageOperation.Create("contrast", -50d, "manual", null) };
        // The last argument is false, which commits without replacing any steps after the cursor.
        s.CommitEdits(image.Id, edits, false);
        // The caller's array changes after the commit, and the stored step must still hold 20.
        edits[0] = ImageOperation.Create("brightness", 99d, "manual", null);
        Pass(s.History(image.Id).Steps[0].Value == 20d, "commit input deep copied");
        // Writing into the returned array must not reach the session's stored history.
        s.History(image.Id).Steps[0] = edits[0];
        Pass(s.History(image.Id).Steps[0].Value == 20d, "returned snapshot deep copied");
        // Moving the cursor back keeps the later step so it can be redone.
        s.SelectHistory(image.Id, 1);
        Pass(s.History(image.Id).Steps.Length == 2 && s.History(image.Id).Cursor == 1, "prefix retains redo");
        // With the cursor behind the end, a commit that would drop the forward step is refused
        // unless the last argument is true.
        Throws(() => s.CommitEdits(image.Id, new[] { ImageOperation.Create("sharpness", 1d, "manual", null) }, false), "branch requires explicit confirmation");
        s.SelectHistory(image.Id, 2);
        Pass(s.History(image.Id).Steps.Length == 2, "click redo retained");
        // This gives undo an organization change to revert, and the check after it confirms undo
        // leaves the edit cursor where it was.
        s.MoveOrSwap(s.Id, image.Id, s.OrganizationSlot(0), s.OrganizationSlot(1));
        s.SelectHistory(image.Id, 0);
        s.Undo();
        Pass(s.History(image.Id).Cursor == 0 && s.History(image.Id).Steps.Length == 2, "organization undo never rewinds filters");
        s.SelectHistory(image.Id, 2);
        // Deleting and then undoing must restore the image with the same history and cursor 2.
        s.Delete(image.Id, false);
        s.Undo();
        Pass(s.History(image.Id).Cursor == 2, "delete undo restores identity history");
        // Both the serialized in-memory manifest and the disk text are captured here, to be
        // compared after the failed writes.
        var manifest = JsonSerializer.Serialize(s.Manifest());
        var disk = File.ReadAllText(Path.Combine(s.Root, "session.json"));
        // The open read-only handle allows only readers, so any attempt to write session.json
        // fails while this block runs.
        using (new FileStream(Path.Combine(s.Root, "session.json"), FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            Throws(() => s.SelectHistory(image.Id, 0), "cursor locked-manifest failure");
            Throws(() => s.CommitEdits(image.Id, new[] { ImageOperation.Create("sharpness", 10d, "manual", null) }, false), "commit locked-manifest failure");
            // After the failed writes the in-memory manifest must match its earlier form exactly,
            // with no half-applied change.
            Pass(JsonSerializer.Serialize(s.Manifest()) == manifest, "failed writes rollback complete metadata");
        }
        Pass(File.ReadAllText(Path.Combine(s.Root, "session.json")) == disk, "failed writes preserve disk");
        // While the busy flag is set, edit changes are refused. The flag is cleared again so the
        // later checks can run.
        s.SetOrganizationBusy(true);
        Throws(() => s.SelectHistory(image.Id, 0), "capture edit blocked");
        s.SetOrganizationBusy(false);
        // While the object returned by PrepareOutput is held, both edits and new captures are
        // refused. Disposing it lifts the block.
        using (s.PrepareOutput())
        {
            Throws(() => s.CommitEdits(image.Id, Array.Empty<ImageOperation>(), false), "preparation blocks edits");
            Throws(() => s.AddFile(files[0], image.Metadata, "Import", null, null, null, null), "preparation blocks captures");
        }
        // The name has leading and trailing spaces on purpose. The checks below expect lookups to
        // match the name exactly, without trimming.
        var source = new TwainSource(" Exact source ", "x86", "legacy");
        var preset = new CapturePreset(source, Guid.NewGuid(), new[] { ImageOperation.Create("brightness", 20d, "manual", null) }, null);
        var settings = new BrokerSettings { CapturePresets = new[] { preset } };
        settings.Validate();
        // Changing any one of the name, architecture or DSM field must stop the preset from
        // matching.
        Pass(settings.PresetFor(source with { Name = "Exact source" }) == null && settings.PresetFor(source with { Architecture = "x64" }) == null && settings.PresetFor(source with { Dsm = "modern" }) == null, "preset exact name arch DSM only");
        var captured = s.AddFile(files[0], image.Metadata, "TWAIN", "three", null, preset, source);
        // Adding the same file again returns the existing image and must not apply the preset step
        // a second time.
        var duplicate = s.AddFile(files[0], image.Metadata, "TWAIN", "three", null, preset, source);
        Pass(captured.Id == duplicate.Id && s.History(captured.Id).Steps.Length == 1 && s.History(captured.Id).Steps[0].PresetVersion == preset.Version, "default once duplicate provenance");
        var imported = s.AddFile(files[0], image.Metadata, "Import", null, null, null, null);
        // A file added by Import gets no preset steps, so its cursor stays 0.
        Pass(s.History(imported.Id).Cursor == 0, "import excluded");
        Pass(new BrokerSettings().CapturePresets.Length == 0, "default disabled");
        // Clearing the presets in settings must leave the step already recorded on the captured
        // image.
        settings.CapturePresets = Array.Empty<CapturePreset>();
        Pass(s.History(captured.Id).Cursor == 1, "default removal not retroactive");
        // The preset belongs to another source name, so this capture is refused.
        Throws(() => s.AddFile(files[0], image.Metadata, "TWAIN", "bad-source", null, preset, source with { Name = "Other" }), "wrong acquired source rejected");
        s.SetOutputVariant("Current");
        var sessionRoot = s.Root;
        var hash = image.Sha256;
        // The stored original file still hashes to its recorded SHA-256 after all the edit
        // activity. The history changes only metadata, never the original bytes.
        Pass(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(CaptureSession.SafeFile(s.Root, image.FileName)))) == hash, "original byte hash unchanged by history");
        s.Dispose();
        // Recovery reads the session back from its folder after disposal and must restore the
        // output variant, cursor 2 and an equal image record.
        using var recovered = CaptureSession.Recover(sessionRoot);
        Pass(recovered.OutputVariant == "Current" && recovered.History(image.Id).Cursor == 2 && recovered.Images.Single(i => i.Id == image.Id) == image, "recovery metadata identity history output exact");
        recovered.SelectHistory(image.Id, 1);
        // This time the last argument is true, so the step after the cursor is replaced and the
        // history stays at two steps.
        recovered.CommitEdits(image.Id, new[] { ImageOperation.Create("sharpness", 10d, "manual", null) }, true);
        Pass(recovered.History(image.Id).Steps.Length == 2 && recovered.History(image.Id).Steps[1].Kind == "sharpness", "explicit branch replaces only forward steps");
        // A delivery file in the partial state blocks both cursor changes and output-variant
        // changes.
        CaptureSession.AtomicJson(Path.Combine(sessionRoot, "delivery.json"), new { State = "partial" });
        Throws(() => recovered.SelectHistory(image.Id, 0), "partial delivery blocks cursor");
        Throws(() => recovered.SetOutputVariant("Original"), "partial delivery blocks output");
        // A manifest is rewritten with schema versions 1 to 3 and no histories, then reopened.
        // Each image must recover with an empty history, and session.json must not be rewritten.
        foreach (var version in new[] { 1, 2, 3 })
        {
            using var legacy = new CaptureSession(root, DentalTemplates.Bitewings());
            legacy.AddFile(files[0], image.Metadata, "Import", null, null, null, null);
            var legacyRoot = legacy.Root;
            var old = legacy.Manifest() with { SchemaVersion = version, ImageHistories = null };
            legacy.Dispose();
            CaptureSession.AtomicJson(Path.Combine(legacyRoot, "session.json"), old);
            var text = File.ReadAllText(Path.Combine(legacyRoot, "session.json"));
            using var reopened = CaptureSession.Recover(legacyRoot);
            Pass(reopened.History(reopened.Images[0].Id).Cursor == 0 && File.ReadAllText(Path.Combine(legacyRoot, "session.json")) == text, "v" + version + " recovery empty edits without rewrite");
        }
        using (var malicious = new CaptureSession(root, "Synthetic malicious metadata"))
        {
            var m = malicious.AddFile(files[0], image.Metadata, "Import", null, null, null, null);
            var original = malicious.Manifest();
            var folder = malicious.Root;
            malicious.Dispose();
            // Each entry breaks one rule: an unknown step kind, a wrong hash, an image id not in
            // the session, a cursor past the empty step list, and version 99.
            var histories = new[]
            {
                new ImageHistory(m.Id, m.Sha256, new[] { ImageOperation.Create("unknown", 0d, "manual", null) }, 0, 1, null, null),
                new ImageHistory(m.Id, new string('0', 64), Array.Empty<ImageOperation>(), 0, 1, null, null),
                new ImageHistory(Guid.NewGuid(), m.Sha256, Array.Empty<ImageOperation>(), 0, 1, null, null),
                new ImageHistory(m.Id, m.Sha256, Array.Empty<ImageOperation>(), 1, 1, null, null),
                new ImageHistory(m.Id, m.Sha256, Array.Empty<ImageOperation>(), 0, 99, null, null),
            };
            foreach (var history in histories)
            {
                // Each bad history is written alone into an otherwise valid manifest, and recovery
                // must refuse it.
                CaptureSession.AtomicJson(Path.Combine(folder, "session.json"), original with { ImageHistories = [history] });
                Throws(() => { using (CaptureSession.Recover(folder)) { } }, "malicious recovered recipe fails closed");
            }
            // The valid manifest is put back before the next recovery.
            CaptureSession.AtomicJson(Path.Combine(folder, "session.json"), original);
            using (var valid = CaptureSession.Recover(folder))
            {
                var originalFile = CaptureSession.SafeFile(folder, m.FileName);
                // The stored original is read-only, so its attributes are cleared before it is
                // overwritten and set back afterwards.
                File.SetAttributes(originalFile, FileAttributes.Normal);
                var bytes = File.ReadAllBytes(originalFile);
                File.WriteAllBytes(originalFile, new byte[] { 1, 2, 3 });
                // With the original bytes changed, a commit must fail the hash check. The real
                // bytes are then written back.
                Throws(() => valid.CommitEdits(m.Id, new[] { ImageOperation.Create("brightness", 5d, "manual", null) }, false), "invalid original hash blocks recipe commit");
                File.WriteAllBytes(originalFile, bytes);
                File.SetAttributes(originalFile, FileAttributes.ReadOnly);
            }
        }
        // Only PASS lines reach this file, because any failed check throws before this point.
        File.WriteAllLines(Path.Combine(Paths.Workspace, "diagnostics", "image-edits-core-tests.txt"), report);
    }
    /// <summary>
    /// The cursor is set to the step count, so every step applies. The hash is a fixed placeholder
    /// that ImageProcessor.Process accepts in the first-half checks.
    /// </summary>
    internal static ImageHistory History(params (string Kind, double Value)[] steps)
        => new(Guid.NewGuid(), new('A', 64), steps.Select(s => ImageOperation.Create(s.Kind, s.Value, "manual", null)).ToArray(), steps.Length, 1, null, null);
    /// <summary>
    /// The whole array becomes one Gray8 row, with width and stride both equal to its length and
    /// height 1.
    /// </summary>
    internal static byte[] ProcessRow(byte[] data, (string Kind, double Value)[] steps)
        => ImageProcessor.Process(data, data.Length, 1, data.Length, "Gray8", History(steps));
}
