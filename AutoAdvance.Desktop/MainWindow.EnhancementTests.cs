/*
 * Runs an end-to-end check of the image enhancement feature and records the results in a text
 * report. It first tests the EnhancementSnapshot and EnhancementDraft model in memory. Then it
 * builds a temporary capture session, a settings file and synthetic fixtures, and drives
 * AdjustmentWindow editors through saving, cancelling, locked files, right-button gestures, legacy
 * histories and streamed slider rendering. After that it sweeps MainWindow and the editor layout
 * across languages, themes and sizes. Last, it checks that recovery reproduces the persisted
 * history. The shared session is disposed in the finally block whichever way the run ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AutoAdvance.Core;

namespace AutoAdvance.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Each Require call pairs a condition with a label. Steps run in a fixed order because each
    /// stage reuses the session, items, settings file and draft state left by the stage before it.
    /// </summary>
    internal static async Task RunEnhancementTests()
    {
        // The report file name includes the process architecture, so runs under different
        // architectures write separate reports.
        string architecture = RuntimeInformation.ProcessArchitecture.ToString();
        reportPath = Path.Combine(Paths.Workspace, "diagnostics", "enhancement-tests-" + architecture + ".txt");
        report = [];
        // The history lists brightness, histogram and sharpness once each. The settings
        // constructor takes brightness, contrast, histogram and sharpness in that order, so the
        // missing contrast must come out as 0.
        var canonical = EnhancementSnapshot.FromHistory(ImageEditsTests.History(("brightness", 20), ("histogram", -50), ("sharpness", 75)));
        Require(canonical.Settings == new EnhancementSettings(20, 0, -50, 75) && !canonical.HasLegacy, "canonical extraction exact, absent contrast zero");
        // Each history breaks the canonical shape. The first repeats brightness, the second puts
        // contrast after sharpness, and the third puts brightness after histogram.
        foreach (var noncanonical in new[] { ImageEditsTests.History(("brightness", 20), ("brightness", -10)), ImageEditsTests.History(("sharpness", 75), ("contrast", 20)), ImageEditsTests.History(("histogram", 40), ("brightness", 5)) })
        {
            var snapshot = EnhancementSnapshot.FromHistory(noncanonical);
            // A history that cannot be mapped onto the four parameters is kept whole as a legacy
            // base, and the editable layer starts neutral.
            Require(snapshot.HasLegacy && snapshot.Settings == EnhancementSettings.Neutral, "noncanonical remains legacy with neutral layer");
            var raw = new byte[] { 20, 100, 250 };
            // A 3x1 Gray8 row with stride 3 is processed twice, once with the raw history and once
            // with the history rebuilt from the snapshot. The byte outputs must match exactly.
            Require(ImageProcessor.Process(raw, 3, 1, 3, "Gray8", noncanonical).SequenceEqual(ImageProcessor.Process(raw, 3, 1, 3, "Gray8", snapshot.ToHistory(noncanonical.ImageId, noncanonical.OriginalHash))), "legacy passthrough exact output");
            // Adding settings to a legacy snapshot, writing it as a history and parsing it back
            // must give an equal snapshot. This means the boundary between the legacy base and the
            // parameter layer survives the trip.
            Require(EnhancementSnapshot.FromHistory(snapshot.WithSettings(new EnhancementSettings(7, 8, 9, 10)).ToHistory(noncanonical.ImageId, noncanonical.OriginalHash)).Equals(snapshot.WithSettings(new EnhancementSettings(7, 8, 9, 10))), "legacy layer marker roundtrip exact");
        }
        // Each ExpectInvalid call gives a constructor call that lies outside the accepted range:
        // NaN, contrast above 100, or sharpness below 0.
        ExpectInvalid(() => new EnhancementSettings(double.NaN, 0, 0, 0), "NaN invalid");
        ExpectInvalid(() => new EnhancementSettings(0, 101, 0, 0), "contrast bound invalid");
        ExpectInvalid(() => new EnhancementSettings(0, 0, 0, -1), "negative sharpness invalid");
        var draft = new EnhancementDraft(canonical);
        draft.BeginGesture();
        // All 80 Set calls fall between BeginGesture and EndGesture, so they fold into one undo
        // entry whose final brightness is 79.
        for (int value = 0; value < 80; value++) draft.Set(canonical.WithSettings(new EnhancementSettings(value, 0, -50, 75)));
        draft.EndGesture();
        Require(draft.UndoCount == 1, "80 gesture changes are one Undo");
        draft.Undo(); Require(draft.Current.Equals(canonical), "Undo restores snapshot");
        draft.Redo(); Require(draft.Current.Settings.Brightness == 79, "Redo restores parameters");
        // Revert goes all the way to EnhancementSnapshot.Original, and the next Undo brings back
        // brightness 79, so Revert is itself an undoable step.
        draft.Revert(); Require(draft.Current.Equals(EnhancementSnapshot.Original), "Revert resets all");
        draft.Undo(); Require(draft.Current.Settings.Brightness == 79, "Revert undoable");
        // These 70 Set calls are outside any gesture, so each one adds an entry. The count is
        // checked against a cap of 50, and the last value set is brightness 69.
        for (int value = 0; value < 70; value++) draft.Set(new EnhancementSnapshot(new EnhancementSettings(value, 0, 0, 0)));
        Require(draft.UndoCount == 50, "history bound 50");
        draft.BeginGesture();
        draft.Set(new EnhancementSnapshot(new EnhancementSettings(-80, 0, 0, 0)));
        // CancelGesture drops the -80 change and returns to the value that was current when the
        // gesture began, which is 69.
        draft.CancelGesture();
        Require(draft.Current.Settings.Brightness == 69, "gesture cancel restores start");
        // A fresh GUID folder under Paths.Data keeps each run's files apart from earlier runs.
        string root = Path.Combine(Paths.Data, "enhancement-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        source = new TwainSource("SYNTHETIC enhancement source", "x86", "legacy");
        // The second source is a copy that differs only in Name. It is used to show that preset
        // edits affect only the exact matching source.
        var other = source with { Name = "Other synthetic" };
        var presetHistory = canonical.ToHistory(Guid.NewGuid(), new string('A', 64));
        // The source's capture preset reuses the canonical history's steps, so new captures from
        // this source start at brightness 20, histogram -50 and sharpness 75.
        preset = new CapturePreset(source, Guid.NewGuid(), presetHistory.Steps, 0);
        // The other source gets its own brightness 11 preset. The Extra entry stands for an
        // unknown settings key that every later save must carry through unchanged.
        var settings = new BrokerSettings { CapturePresets = [preset, new CapturePreset(other, Guid.NewGuid(), [ImageOperation.Create("brightness", 11, "manual")], 0)], Extra = new() { ["future-field"] = JsonSerializer.SerializeToElement("keep") } };
        string cfg = Path.Combine(root, "settings.json");
        CaptureSession.AtomicJson(cfg, settings);
        string fixtures = TestImages.Generate(Path.Combine(root, "fixtures"));
        string fixture = Path.Combine(fixtures, "02_gray16.tif");
        session = new(Path.Combine(root, "sessions"), DentalTemplates.Bitewings());
        try
        {
            var item = session.AddFile(fixture, Images.Inspect(fixture).Metadata, "TWAIN", "once", null, preset, source);
            // Adding the same file again with the same arguments must return the existing item and
            // must not apply the preset a second time.
            var same = session.AddFile(fixture, item.Metadata, "TWAIN", "once", null, preset, source);
            Require(same.Id == item.Id && session.History(item.Id).Steps.All(step => step.PresetVersion == preset.Version), "preset applies once and retains version provenance");
            // The source's default is swapped for a brightness 99 preset. This lets the editor
            // check show that it reads the image's stored snapshot, not the source's current
            // default.
            settings.CapturePresets = [new CapturePreset(source, Guid.NewGuid(), [ImageOperation.Create("brightness", 99, "manual")], 0), settings.CapturePresets[1]];
            CaptureSession.AtomicJson(cfg, settings);
            // The sixth constructor argument is false here. The read-only editor opened later
            // passes true in the same position.
            editor = new(session, item.Id, settings, cfg, source, false, null);
            editor.Show(); await Idle(editor);
            Require(editor.Sliders.Select(slider => slider.Value).SequenceEqual([20d, 0, -50, 75]) && !editor.Dirty, "initial controls use image snapshot not changed source default");
            string disk = File.ReadAllText(Path.Combine(session.Root, "session.json"));
            // Reset, Undo and Redo leave the draft neutral again, with history behind it.
            // Brightness is then typed as 12 and saved as the source default without committing
            // the image.
            Click(editor.ResetButton); Click(editor.UndoButton); Click(editor.RedoButton);
            editor.Values[0].Text = "12"; Click(editor.PresetButton);
            var loaded = BrokerSettings.Load(cfg);
            // The default save must write only brightness 12 for this source. It must keep the
            // other source's 11 and the unknown "future-field" value.
            Require(loaded.PresetFor(source)!.Steps.Single().Value == 12 && loaded.PresetFor(other)!.Steps.Single().Value == 11 && loaded.Extra["future-field"].GetString() == "keep", "Save default uses unsaved draft preserves other source and unknown settings");
            Guid defaultVersion = loaded.PresetFor(source)!.Version;
            string defaultBytes = File.ReadAllText(cfg);
            // Saving the same default a second time must leave both the file bytes and the preset
            // version as they were.
            Click(editor.PresetButton);
            Require(File.ReadAllText(cfg) == defaultBytes && BrokerSettings.Load(cfg).PresetFor(source)!.Version == defaultVersion, "repeated default saves idempotent version and bytes");
            Click(editor.CancelButton);
            // Cancel must discard every draft change, so the manifest must match the text captured
            // before any button was pressed.
            Require(File.ReadAllText(Path.Combine(session.Root, "session.json")) == disk, "Cancel after Revert Undo Redo leaves manifest byte-identical");
            Require(BrokerSettings.Load(cfg).PresetFor(source)!.Version == defaultVersion, "explicit default survives image Cancel");
            editor = new(session, item.Id, settings, cfg, source, false, null); editor.Show(); await Idle(editor);
            Require(editor.Sliders[0].Value == 20, "reopen saved image after default changed again");
            Click(editor.ResetButton); Click(editor.PresetButton);
            // A neutral draft saved as default removes this source's preset instead of storing an
            // empty one. The other source's preset must stay.
            Require(BrokerSettings.Load(cfg).PresetFor(source) == null && BrokerSettings.Load(cfg).PresetFor(other) != null, "neutral Revert plus Save default deactivates exact source only");
            Click(editor.CancelButton);
            // An explicitly empty preset is appended for the source. The next neutral save must
            // remove it as well.
            settings.CapturePresets = settings.CapturePresets.Append(new CapturePreset(source, Guid.NewGuid(), [], 0)).ToArray();
            CaptureSession.AtomicJson(cfg, settings);
            editor = new(session, item.Id, settings, cfg, source, false, null); editor.Show(); await Idle(editor);
            Click(editor.ResetButton); Click(editor.PresetButton);
            Require(BrokerSettings.Load(cfg).PresetFor(source) == null, "neutral save removes even an existing empty neutral preset");
            Click(editor.CancelButton);
            string noSourceDisk = File.ReadAllText(cfg);
            // The editor is opened with a null source. The preset button must then be disabled,
            // and the typed 17 must not reach the settings file.
            editor = new(session, item.Id, settings, cfg, null, false, null); editor.Show(); await Idle(editor);
            editor.Values[0].Text = "17"; Click(editor.PresetButton);
            Require(!editor.PresetButton.IsEnabled && File.ReadAllText(cfg) == noSourceDisk, "unknown source never substituted for default save");
            Click(editor.CancelButton);
            editor = new(session, item.Id, settings, cfg, source, false, null); editor.Show(); await Idle(editor);
            Click(editor.ResetButton); editor.Values[0].Text = "10";
            string model = JsonSerializer.Serialize(session.Manifest());
            // FileShare.Read lets others read the manifest but not open it for writing. A commit
            // that has to write session.json therefore fails while this stream is open.
            using (var locked = new FileStream(Path.Combine(session.Root, "session.json"), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                bool lockedCommit = await editor.Commit();
                Require(!lockedCommit, "locked final commit rejected");
                // After the failed commit, the in-memory manifest, the file on disk and the
                // unsaved draft must all be unchanged.
                Require(JsonSerializer.Serialize(session.Manifest()) == model && File.ReadAllText(Path.Combine(session.Root, "session.json")) == disk && editor.Dirty, "locked failure retains model disk and draft");
            }
            Require(await editor.Commit(), "exact final commit succeeds after unlock");
            // The commit replaces the image history with exactly one brightness 10 step rather
            // than adding to the old steps. It also keeps the preset version the image was
            // captured with.
            Require(session.History(item.Id).Steps.Length == 1 && session.History(item.Id).Steps[0].Value == 10 && session.History(item.Id).CapturePresetVersion == preset.Version && !editor.Dirty, "single replacement no accumulation");
            string committed = File.ReadAllText(Path.Combine(session.Root, "session.json"));
            // Committing again with no changes must not rewrite session.json.
            Require(await editor.Commit() && committed == File.ReadAllText(Path.Combine(session.Root, "session.json")), "unchanged commit no duplicate write");
            // FileShare.None blocks even reads of the original image. A commit with no changes
            // must still fail, because it checks that the original can be read.
            using (var lockedOriginal = new FileStream(CaptureSession.SafeFile(session.Root, item.FileName), FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Require(!await editor.Commit(), "unchanged Save still revalidates original read lease");
                Require(File.ReadAllText(Path.Combine(session.Root, "session.json")) == committed, "unchanged Save validation failure preserves manifest");
            }
            var expected = await EditedImages.RenderAsync(session.Root, item, session.History(item.Id));
            byte[] wire = BrokerConnection.MemoryRaster(expected);
            // Cursor = 0 renders the same image with none of its history applied, which gives the
            // unedited samples as a baseline.
            byte[] before = BrokerConnection.MemoryRaster(await EditedImages.RenderAsync(session.Root, item, session.History(item.Id) with { Cursor = 0 }));
            // From offset 24, every even index is read as a little-endian UInt16 up to the last
            // pair at wire.Length-2. Brightness 10 adds 0.1 of full scale, then clamps and rounds.
            // For example, 30000 plus 6553.5 is 36553.5, which rounds to 36554. 62000 goes past
            // 65535 and clamps to 65535.
            Require(Enumerable.Range(24, wire.Length - 25).Where(index => index % 2 == 0).All(index => BitConverter.ToUInt16(wire, index) == (ushort)Math.Round(Math.Min(1, BitConverter.ToUInt16(before, index) / 65535d + 0.1) * 65535, MidpointRounding.AwayFromZero)), "all Gray16 samples independently expected in Memory raster");
            Click(editor.CancelButton);
            // The SHA-256 of the stored original must still equal the hash recorded when the item
            // was added.
            Require(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(CaptureSession.SafeFile(session.Root, item.FileName)))) == item.Sha256, "original byte hash retained");

            // TestInputBoundary lets the RightPress, RightMove and RightRelease helpers drive the
            // editor's routed gesture handlers.
            editor = new(session, item.Id, settings, cfg, source, false, null) { TestInputBoundary = true };
            editor.Show(); await Idle(editor);
            RightPress(100, 100); RightMove(200, 100); RightRelease(200, 100);
            // The draft starts at the committed brightness 10. A 100-unit horizontal right drag
            // adds 30 to contrast only.
            Require(editor.Draft.Current.Settings == new EnhancementSettings(10, 30, 0, 0), "right horizontal contrast only");
            Require(editor.Draft.UndoCount == 1, "right gesture one Undo");
            Click(editor.UndoButton);
            RightPress(100, 100); RightMove(100, 0); RightRelease(100, 0);
            // A 100-unit upward drag adds 30 to brightness only, moving it from 10 to 40.
            Require(editor.Draft.Current.Settings == new EnhancementSettings(40, 0, 0, 0), "right upward brightness only");
            Click(editor.UndoButton);
            // At zoom 3 the expected result still uses 0.3 per unit of movement. The release at
            // (210,-10) is 110 right and 110 up from the press, giving 10+33 for brightness and 33
            // for contrast, so zoom does not scale the gesture.
            editor.Viewport.ChangeZoom(3, new(5, 5));
            RightPress(100, 100);
            // The moves stop at (200,0). The release point sets the final values, and the whole
            // drag must still make one undo entry.
            for (int index = 1; index <= 20; index++) { RightMove(100 + index * 5, 100 - index * 5); await Task.Delay(20); }
            RightRelease(210, -10);
            Require(editor.Draft.Current.Settings == new EnhancementSettings(43, 33, 0, 0) && editor.Draft.UndoCount == 1, "diagonal final release reliable and one Undo at zoom 3");
            Click(editor.UndoButton);
            // A move of ±9900 would go far beyond the range, so both brightness and contrast must
            // clamp at 100.
            RightPress(100, 100); RightMove(10000, -10000); RightRelease(10000, -10000);
            Require(editor.Draft.Current.Settings == new EnhancementSettings(100, 100, 0, 0), "gesture clamp bounds");
            Click(editor.UndoButton);
            int undos = editor.Draft.UndoCount;
            RightPress(0, 0); RightRelease(0, 0);
            Require(editor.Draft.UndoCount == undos, "no-motion drag creates no history");
            RightPress(0, 0); RightMove(10, 10);
            // Escape arrives as a PreviewKeyDown event. It must end the active gesture and restore
            // brightness 10 without closing the editor.
            editor.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(editor), 0, Key.Escape) { RoutedEvent = Keyboard.PreviewKeyDownEvent });
            Require(editor.IsVisible && editor.Draft.Current.Settings == new EnhancementSettings(10, 0, 0, 0), "Escape cancels active gesture first");
            RightPress(0, 0); RightMove(10, 10);
            // Losing mouse capture completes the gesture rather than cancelling it, leaving
            // exactly one undo entry.
            editor.Viewport.Surface.RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, 0) { RoutedEvent = Mouse.LostMouseCaptureEvent });
            Require(editor.Draft.UndoCount == 1, "lost capture completes single gesture");
            Click(editor.UndoButton);
            RightPress(0, 0); RightMove(10, 10);
            // Marking the session busy in the middle of a drag makes the editor read-only. The
            // next move must cancel the gesture and leave brightness 10.
            session.SetOrganizationBusy(true); RightMove(20, 20);
            Require(editor.Draft.Current.Settings == new EnhancementSettings(10, 0, 0, 0), "readonly transition cancels active gesture");
            session.SetOrganizationBusy(false);
            Click(editor.CancelButton);
            // This editor is opened read-only. A right drag must not make it dirty, and Commit
            // must report failure.
            editor = new(session, item.Id, settings, cfg, source, true, null) { TestInputBoundary = true };
            editor.Show(); await Idle(editor);
            RightPress(0, 0); RightMove(100, 100); RightRelease(100, 100);
            Require(!editor.Dirty && !(await editor.Commit()), "read-only routed right gesture and Save rejected");
            Click(editor.CancelButton);

            var legacyItem = session.AddFile(fixture, item.Metadata, "Synthetic legacy", null, null, null, null);
            // Contrast appears twice, so this history cannot be reduced to canonical parameters
            // and is kept as a legacy base of three steps.
            session.CommitEdits(legacyItem.Id, [ImageOperation.Create("contrast", -50, "manual"), ImageOperation.Create("brightness", 20, "manual"), ImageOperation.Create("contrast", 10, "manual")]);
            var legacyStart = session.History(legacyItem.Id);
            string legacyDisk = File.ReadAllText(Path.Combine(session.Root, "session.json"));
            var legacyExpected = await EditedImages.RenderAsync(session.Root, legacyItem, legacyStart);
            editor = new(session, legacyItem.Id, settings, cfg, source, false, null); editor.Show(); await Idle(editor);
            // A legacy image opens with every slider at 0. The preview must still match pixel for
            // pixel the render of the stored legacy history.
            Require(editor.Sliders.All(slider => slider.Value == 0) && editor.Draft.Current.HasLegacy && EditedImages.PixelHash((BitmapSource)editor.Preview.Source) == EditedImages.PixelHash(legacyExpected), "legacy UI neutral layer preserves original render");
            // The first Revert drops the legacy base as well as the parameter layer. Cancel
            // afterwards must leave the stored legacy history untouched on disk.
            Click(editor.ResetButton); await Idle(editor);
            Require(!editor.Draft.Current.HasLegacy && editor.Draft.Current.Settings == EnhancementSettings.Neutral, "first Revert clears entire legacy draft");
            Click(editor.CancelButton);
            Require(File.ReadAllText(Path.Combine(session.Root, "session.json")) == legacyDisk, "legacy Revert Cancel preserves old disk history");
            editor = new(session, legacyItem.Id, settings, cfg, source, false, null); editor.Show(); await Idle(editor);
            // The focus events frame the two text edits, so typing "1" and then "12" counts as one
            // undo entry.
            editor.Values[0].RaiseEvent(new KeyboardFocusChangedEventArgs(Keyboard.PrimaryDevice, 0, null, editor.Values[0]) { RoutedEvent = Keyboard.GotKeyboardFocusEvent });
            editor.Values[0].Text = "1"; editor.Values[0].Text = "12";
            editor.Values[0].RaiseEvent(new KeyboardFocusChangedEventArgs(Keyboard.PrimaryDevice, 0, editor.Values[0], null) { RoutedEvent = Keyboard.LostKeyboardFocusEvent });
            Require(editor.Draft.UndoCount == 1, "numeric focus edit groups one Undo");
            string beforeFailedDefault = File.ReadAllText(cfg);
            string presetBytes = JsonSerializer.Serialize(settings.CapturePresets);
            // With the settings file locked against writing, a default save must leave both the
            // file and the in-memory preset list unchanged.
            using (new FileStream(cfg, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Click(editor.PresetButton);
                Require(File.ReadAllText(cfg) == beforeFailedDefault && JsonSerializer.Serialize(settings.CapturePresets) == presetBytes, "locked default save preserves old settings and other entries");
            }
            // Contrast is left as invalid text before a right drag. The gesture must not overwrite
            // that text, and Commit must refuse while it stays invalid.
            editor.Values[1].Text = "invalid"; editor.TestInputBoundary = true;
            RightPress(0, 0); RightMove(100, 100); RightRelease(100, 100);
            Require(editor.Values[1].Text == "invalid", "right gesture cannot silently discard invalid numeric input");
            Require(!await editor.Commit() && File.ReadAllText(Path.Combine(session.Root, "session.json")) == legacyDisk, "invalid latest numeric input cannot save");
            // Contrast is set to 5 and the default is saved. This stores the legacy base plus
            // layer in the source preset that the next block reuses.
            editor.Values[1].Text = "5"; Click(editor.PresetButton);
            Require(await editor.Commit(), "legacy parameter layer final save");
            // ParameterLayerStart 3 marks the three legacy steps. The brightness 12 and contrast 5
            // layer follows them, making five steps in all.
            Require(session.History(legacyItem.Id).ParameterLayerStart == 3 && session.History(legacyItem.Id).Steps.Length == 5, "persisted legacy base plus canonical layer distinguishable");
            Click(editor.CancelButton);
            editor = new(session, legacyItem.Id, settings, cfg, source, false, null); editor.Show(); await Idle(editor);
            Require(editor.Sliders[0].Value == 12 && editor.Sliders[1].Value == 5 && editor.Draft.Current.HasLegacy && !editor.Dirty, "legacy parameterized reopen exact values");
            Click(editor.CancelButton);

            var sourcePreset = settings.PresetFor(source);
            // The source preset now holds the legacy base and layer. Adding the same file twice
            // must apply it once, giving the same five-step history.
            var presetItem = session.AddFile(fixture, item.Metadata, "TWAIN", "legacy-once", null, sourcePreset, source);
            var unchanged = session.AddFile(fixture, item.Metadata, "TWAIN", "legacy-once", null, sourcePreset, source);
            Require(unchanged.Id == presetItem.Id && session.History(presetItem.Id).ParameterLayerStart == 3 && session.History(presetItem.Id).Steps.Length == 5, "legacy preset layer applies once without doubled filtering");
            var rendered = await EditedImages.RenderAsync(session.Root, presetItem, session.History(presetItem.Id));
            string presetHash = EditedImages.PixelHash(rendered);
            var directLegacy = await EditedImages.RenderAsync(session.Root, legacyItem, session.History(legacyItem.Id));
            Require(presetHash == EditedImages.PixelHash(directLegacy), "legacy source preset exact rendered pixels");
            (int, int, bool)[] live = [(640, 480, false), (2048, 1536, true)];
            for (int n = 0; n < live.Length; n++)
            {
                var (width, height, sixteen) = live[n];
                int bytes = sixteen ? 2 : 1; int stride = width * bytes; byte[] pixels = new byte[stride * height];
                // The values follow index*37 modulo the depth range, so index 7 gives 259 % 256 =
                // 3 in Gray8. Gray16 samples are written low byte first.
                for (int index = 0; index < width * height; index++) { int value = index * 37 % (sixteen ? 65536 : 256); pixels[index * bytes] = (byte)value; if (sixteen) pixels[index * bytes + 1] = (byte)(value >> 8); }
                var bitmap = BitmapSource.Create(width, height, 96, 96, sixteen ? PixelFormats.Gray16 : PixelFormats.Gray8, null, pixels, stride);
                var encoder = new TiffBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
                string tiff = Path.Combine(root, "live-" + width + ".tif"); using (var output = File.Create(tiff)) encoder.Save(output);
                var depthItem = session.AddFile(tiff, Images.Inspect(tiff).Metadata, "Synthetic responsiveness", null, null, null, null);
                editor = new(session, depthItem.Id, settings, cfg, null, false, null);
                editor.Show(); await Idle(editor);
                int startFrames = editor.PresentedFrames;
                var hashes = new HashSet<string>(); var events = new List<object>(); var stopwatch = Stopwatch.StartNew();
                // DragStarted opens a slider gesture, so the 60 value changes from -30 to 29 that
                // follow are grouped.
                editor.Sliders[0].RaiseEvent(new DragStartedEventArgs(0, 0) { RoutedEvent = Thumb.DragStartedEvent });
                for (int step = 0; step < 60; step++)
                {
                    editor.Sliders[0].Value = -30 + step; await Task.Delay(25);
                    // Each time the loop wakes, it records the pixel hash of the presented preview
                    // together with the elapsed time, step, revision and width. This shows how
                    // many distinct frames actually appeared while the stream was running.
                    if (editor.Preview.Source is BitmapSource snapshot) { string hash = EditedImages.PixelHash(snapshot); hashes.Add(hash); events.Add(new { ms = stopwatch.ElapsedMilliseconds, slider = step, revision = editor.PresentedRevision, hash, width = snapshot.PixelWidth }); }
                }
                long streamMs = stopwatch.ElapsedMilliseconds; int during = editor.PresentedFrames - startFrames;
                // At least three new frames and three distinct hashes must appear during the
                // stream, not just after it ends.
                Require(during >= 3 && hashes.Count >= 3, "MULTIPLE distinct presented frames DURING continuous stream " + width);
                editor.Sliders[0].RaiseEvent(new DragCompletedEventArgs(0, 0, false) { RoutedEvent = Thumb.DragCompletedEvent });
                await Idle(editor); long settledMs = stopwatch.ElapsedMilliseconds;
                var expectedPixels = new byte[pixels.Length]; int limit = sixteen ? 65535 : 255;
                for (int index = 0; index < width * height; index++)
                {
                    int value = sixteen ? pixels[index * 2] | pixels[index * 2 + 1] << 8 : pixels[index];
                    // The last slider value is 29, so brightness adds 0.29 of full scale, then
                    // clamps and rounds. For example, Gray8 100 gives 100 + 73.95 = 173.95, which
                    // rounds to 174.
                    int brightened = (int)Math.Round(Math.Min(1, value / (double)limit + 0.29) * limit, MidpointRounding.AwayFromZero);
                    expectedPixels[index * bytes] = (byte)brightened;
                    if (sixteen) expectedPixels[index * 2 + 1] = (byte)(brightened >> 8);
                }
                string finalHash = EditedImages.PixelHash((BitmapSource)editor.Preview.Source);
                // After settling, the preview must be at full width, and its pixel hash must equal
                // the SHA-256 of the expected bytes computed here.
                Require(finalHash == Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(expectedPixels)) && ((BitmapSource)editor.Preview.Source).PixelWidth == width, "settled full-resolution final independent pixel hash " + width);
                Require(editor.Draft.UndoCount == 1, "continuous slider stream one gesture Undo");
                // While the sharpness 80 render is running, Original preview is switched on. The
                // preview must show the untouched pixels.
                editor.Sliders[3].Value = 80; editor.OriginalPreview.IsChecked = true;
                string neutralHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(pixels));
                await Idle(editor); Require(EditedImages.PixelHash((BitmapSource)editor.Preview.Source) == neutralHash, "Original remains bound while render completes " + width);
                editor.OriginalPreview.IsChecked = false; await Idle(editor);
                string sharpHash = EditedImages.PixelHash((BitmapSource)editor.Preview.Source);
                // The settled sharpened preview is compared with an EditedImages render of the
                // same draft history.
                directLegacy = await EditedImages.RenderAsync(session.Root, depthItem, editor.Draft.Current.ToHistory(depthItem.Id, depthItem.Sha256));
                Require(sharpHash == EditedImages.PixelHash(directLegacy), "sharpness full-resolution v1 reference " + width);
                report.Add($"PERFORMANCE {width}x{height} depth={bytes * 8} streamMs={streamMs} requests=60 presentedDuring={during} distinctDuring={hashes.Count} settledMs={settledMs} finalHash={finalHash}");
                // The report and the per-size event log are written on every pass, so partial
                // results remain if a later step stops the run.
                File.WriteAllLines(reportPath, report); CaptureSession.AtomicJson(Path.Combine(root, "events-" + width + ".json"), events);
                Click(editor.CancelButton);
            }
            session.SetOutputVariant("Current");
            // Exactly one exported TIFF must match the legacy item's id. Its raster must equal a
            // fresh full-depth render of that item's final history.
            string exported = Directory.GetFiles(await EditedImages.ExportCurrent(session, Path.Combine(root, "export")), $"*-{legacyItem.Id:N}.tiff").Single();
            Require(Enumerable.SequenceEqual(BrokerConnection.MemoryRaster(exported), BrokerConnection.MemoryRaster(await EditedImages.RenderAsync(session.Root, legacyItem, session.History(legacyItem.Id)))), "export Current uses true final legacy parameter layer at full depth");
            // Every imported original in the session must still match its recorded SHA-256 after
            // export.
            Require(session.Images.All(imported => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(Path.Combine(session.Root, imported.FileName)))) == imported.Sha256), "all original file hashes retained after final output");

            // The layout sweep covers 3 languages, 3 themes and 3 window sizes, making 27
            // combinations.
            foreach (var language in new[] { "fr", "en", "es" })
            foreach (var mode in new[] { "light", "dark", "system" })
            foreach (var size in new[] { (900, 600), (1000, 650), (1280, 800) })
            {
                L.Apply(language); Theme.Apply(mode);
                var window = new MainWindow(null, LoadLayoutSources, cfg, Path.Combine(root, "layout")) { Width = size.Item1, Height = size.Item2 };
                window.Show(); await Task.Delay(40);
                window.SourceBox.SelectedItem = source;
                window.AddImage(fixture, "Synthetic layout");
                await window.RefreshEditedThumbnails();
                window.Activate(); window.AcquireButton.Focus();
                await Task.Delay(30); window.UpdateLayout();
                Require(window.AcquireButton.IsKeyboardFocused, "actual synthetic Start keyboard focus");
                // Icon buttons must fit their path icon plus vertical padding. Text buttons
                // measure their glyph with FormattedText and must fit inside the inner border,
                // with a 0.1 tolerance.
                foreach (var button in new[] { window.AcquireButton, window.RedoButton, window.UndoButton, window.StopButton, window.ExportButton, window.ImportButton })
                    if (button.Content is System.Windows.Shapes.Path icon)
                        Require(icon.ActualWidth > 0 && icon.ActualHeight > 0 && button.ActualHeight >= icon.ActualHeight + button.Padding.Top + button.Padding.Bottom, "vector arrows fit compact toolbar");
                    else
                    {
                        var presenter = PreferencesTests.Visuals<ContentPresenter>(button).First();
                        var inner = PreferencesTests.Visuals<Border>(button).First();
                        var glyph = new FormattedText(button.Content!.ToString()!, CultureInfo.GetCultureInfo(language), FlowDirection.LeftToRight, new Typeface(button.FontFamily, button.FontStyle, button.FontWeight, button.FontStretch), button.FontSize, Brushes.Black, VisualTreeHelper.GetDpi(button).PixelsPerDip);
                        double innerHeight = inner.ActualHeight - inner.Padding.Top - inner.Padding.Bottom - inner.BorderThickness.Top - inner.BorderThickness.Bottom;
                        Require(presenter.RenderSize.Height + .1 >= glyph.Height && presenter.DesiredSize.Height <= innerHeight + .1 && glyph.Extent <= innerHeight + .1, "text glyph/ContentPresenter fits inner box " + button.Name + language + mode + size);
                    }
                // Giving the first image the canonical snapshot before opening the editor means
                // the editor's sliders are loaded with non-neutral values.
                window._session.SetEnhancement(window._session.Images[0].Id, canonical);
                window.Render(); window.OpenEditor();
                var dialog = window.OwnedWindows.OfType<AdjustmentWindow>().Single();
                dialog.Width = size.Item1; dialog.Height = size.Item2;
                await Idle(dialog);
                dialog.UpdateLayout();
                // The side panel may overflow by at most 1, every slider must be visible, and no
                // Expander or ListBox may appear.
                Require(dialog.SideScroll.ExtentHeight <= dialog.SideScroll.ViewportHeight + 1 && dialog.Sliders.All(slider => slider.IsVisible) && !PreferencesTests.Visuals<Expander>(dialog).Any() && !PreferencesTests.Visuals<ListBox>(dialog).Any(), "compact all controls no unwanted scroll " + language + mode + size);
                Require(dialog.Viewport.FitButton.Content is System.Windows.Shapes.Path && AutomationProperties.GetName(dialog.Viewport.FitButton) == L.T("EnhancementFit") && dialog.Viewport.FitButton.ActualHeight >= 28, "fit vector accessible hit target");
                // Only the French, light, 1000-wide combination saves screenshots and records the
                // observed DPI.
                if (language == "fr" && mode == "light" && size.Item1 == 1000)
                {
                    Screenshot(dialog, "enhancement-editor-fr-light-1000.png");
                    dialog.Close();
                    window.Activate(); window.AcquireButton.Focus();
                    await Task.Delay(30); window.UpdateLayout();
                    Require(window.AcquireButton.IsKeyboardFocused, "actual synthetic Start keyboard focus");
                    Screenshot(window, "enhancement-main-fr-light-focus-1000.png");
                    report.Add("OBSERVED DPI " + VisualTreeHelper.GetDpi(window).DpiScaleX);
                }
                else dialog.Close();
                window.Close();
            }
            // The root path and the legacy history are captured before disposal. Recover must then
            // rebuild an identical history, including the layer start and provenance.
            string sessionRoot = session.Root; var legacyBefore = session.History(legacyItem.Id); session.Dispose();
            using (var recovered = CaptureSession.Recover(sessionRoot)) Require(JsonSerializer.Serialize(recovered.History(legacyItem.Id)) == JsonSerializer.Serialize(legacyBefore), "recovery exact legacy layer and provenance");
            report.Add("NOT TESTED physical mouse/native capture, actual OS DPI changes, Schick, Romexis, installed DSM, hardware or clinical use. All fixtures/windows synthetic; test input boundary invokes real routed gesture handlers.");
            report.Add("EXIT=0");
            File.WriteAllLines(reportPath, report);
        }
        finally
        {
            // Disposes whichever session is current if any step throws before the normal disposal.
            session?.Dispose();
        }
    }
}
