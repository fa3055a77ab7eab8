/*
 * Tests the session's supporting pieces on their own: the built-in dental templates and their
 * validation, the template store on disk, broker settings loading and validation, capture presets,
 * the enhancement draft's undo model, ImageProcessor's arithmetic, and SourceSelection's discovery
 * and persistence. Files live under a per-test temporary root that Dispose removes. Recipe builds
 * an ImageHistory whose cursor sits after every step, so the processor applies all of them.
 */
using System.Text.Json;
using AutoAdvance.Core;
namespace AutoAdvance.Tests;
public sealed class CoreTests : IDisposable
{
    readonly string _root = Path.Combine(Path.GetTempPath(), "core-" + Guid.NewGuid().ToString("N"));
    public CoreTests() => Directory.CreateDirectory(_root);
    public void Dispose() => Directory.Delete(_root, true);
    static ImageHistory Recipe(params (string Kind, double Value)[] steps)
        => new(Guid.NewGuid(), new string('A', 64), steps.Select(s => ImageOperation.Create(s.Kind, s.Value)).ToArray(), steps.Length);

    [Fact]
    public void BuiltInTemplatesValidateInOperatorOrder()
    {
        var all = DentalTemplates.All();
        // All() lists the five built-ins in this order, and each one passes Validate and counts as
        // built-in.
        Assert.Equal(["builtin-bw4", "builtin-fmx18", "builtin-free", "builtin-bw2", "builtin-bw4-vertical"], all.Select(t => t.Id));
        Assert.All(all, t => { t.Validate(); Assert.True(DentalTemplates.IsBuiltIn(t.Id)); });
        var full = DentalTemplates.FullMouth();
        // The lower row runs right to left: its leftmost slot has the last order.
        Assert.Equal((18, 17), (full.Slots.Length, full.Slots.Single(s => s.Id == "lower-0").Order));
        // The third built-in is the free-form one.
        Assert.True(DentalTemplates.All()[2].Free);
    }

    [Fact]
    public void TemplateValidationRejectsEachBrokenRule()
    {
        var bw = DentalTemplates.Bitewings();
        // WithFirst swaps in a changed first slot and keeps the rest, so each case breaks exactly
        // one rule.
        DentalTemplate WithFirst(DentalSlot s) => bw with { Slots = bw.Slots.Select((x, i) => i == 0 ? s : x).ToArray() };
        // Cases in order: a path-like id, no slots, schema version 2, Free set on the fixed
        // layout, order 9, a duplicate slot id, tooth 19, an X of 900, a NaN width and an unknown
        // orientation.
        DentalTemplate[] bad = [bw with { Id = "../escape" }, bw with { Slots = [] }, bw with { SchemaVersion = 2 }, bw with { Free = true },
            WithFirst(bw.Slots[0] with { Order = 9 }), WithFirst(bw.Slots[0] with { Id = bw.Slots[1].Id }), WithFirst(bw.Slots[0] with { Teeth = [19] }),
            WithFirst(bw.Slots[0] with { X = 900 }), WithFirst(bw.Slots[0] with { Width = double.NaN }), WithFirst(bw.Slots[0] with { Orientation = "diagonal" })];
        Assert.All(bad, t => Assert.Throws<InvalidDataException>(t.Validate));
        Assert.True(DentalTemplate.ValidTooth(55) && !DentalTemplate.ValidTooth(56) && !DentalTemplate.ValidTooth(19));
    }

    [Fact]
    public void TemplateStoreSavesListsAndLoadsUserTemplates()
    {
        var store = new TemplateStore(Path.Combine(_root, "templates"));
        var copy = DentalTemplates.Bitewings().Duplicate("Custom");
        // Save returns the file path, which Load reads back.
        var saved = store.Save(copy);
        var loaded = store.Load(saved);
        Assert.Equal(copy.Id, loaded.Id);
        Assert.Equal(copy.Slots.SelectMany(s => s.Teeth), loaded.Slots.SelectMany(s => s.Teeth));
        // A file with a path-like id and no slots must not stop List.
        File.WriteAllText(Path.Combine(store.Root, "broken.json"), "{\"Id\":\"../bad\",\"Slots\":null}");
        var errors = new List<string>();
        // List returns only the good template and reports the bad file through the callback, with
        // the file name first.
        Assert.Equal([copy.Id], store.List(errors.Add).Select(t => t.Id));
        Assert.Single(errors, e => e.StartsWith("broken.json"));
        // Saving a built-in template is refused.
        Assert.Throws<InvalidOperationException>(() => store.Save(DentalTemplates.Bitewings()));
        // A file of 262,145 bytes, one past 256 KiB, is refused.
        var big = Path.Combine(_root, "big.json"); File.WriteAllText(big, new string(' ', 262145));
        Assert.Throws<InvalidDataException>(() => store.Load(big));
    }

    [Fact]
    public void BrokerSettingsLoadDefaultsRoundTripAndKeepUnknownFields()
    {
        var file = Path.Combine(_root, "settings.json");
        // A missing file yields the defaults.
        var defaults = BrokerSettings.Load(file);
        Assert.Equal(("en", "x86", "legacy", 3), (defaults.Language, defaults.WorkerArchitecture, defaults.Dsm, defaults.RelaunchSeconds));
        // PreferredSource keeps its spaces exactly as written.
        File.WriteAllText(file, "{\"PreferredSource\":\" Legacy  \",\"Language\":\"de\",\"future\":[1,2]}");
        var loaded = BrokerSettings.Load(file);
        // An unknown language falls back; an unknown field is carried through a save.
        Assert.Equal((" Legacy  ", "en"), (loaded.PreferredSource, loaded.Language));
        CaptureSession.AtomicJson(file, loaded);
        Assert.Equal([1, 2], BrokerSettings.Load(file).Extra!["future"].EnumerateArray().Select(e => e.GetInt32()));
        // The JSON literal null is refused rather than treated as defaults.
        File.WriteAllText(file, "null");
        Assert.Throws<InvalidDataException>(() => BrokerSettings.Load(file));
        // A settings file with a 65,536-character theme is refused.
        File.WriteAllText(file, "{\"Theme\":\"" + new string('x', 65536) + "\"}");
        Assert.Throws<InvalidDataException>(() => BrokerSettings.Load(file));
    }

    [Fact]
    public void BrokerSettingsValidationRefusesDriverCombinationsAndBounds()
    {
        // x64 workers cannot use the legacy DSM; the following lines cover an unknown DSM, a
        // relaunch delay of 31, a capture timeout of 29 and a null preset list.
        Assert.Throws<InvalidDataException>(() => new BrokerSettings { WorkerArchitecture = "x64", Dsm = "legacy" }.Validate());
        Assert.Throws<InvalidDataException>(() => new BrokerSettings { Dsm = "other" }.Validate());
        Assert.Throws<InvalidDataException>(() => new BrokerSettings { RelaunchSeconds = 31 }.Validate());
        Assert.Throws<InvalidDataException>(() => new BrokerSettings { CaptureTimeoutSeconds = 29 }.Validate());
        Assert.Throws<InvalidDataException>(() => new BrokerSettings { CapturePresets = null! }.Validate());
        // The size budget counts unknown fields too.
        var big = new BrokerSettings { Extra = new() { ["blob"] = JsonSerializer.SerializeToElement(new string('x', 65536)) } };
        Assert.Throws<InvalidDataException>(big.Validate);
        // A valid combination passes, and an unknown theme is not an error but is reset to dark.
        var ok = new BrokerSettings { WorkerArchitecture = "x64", Dsm = "modern", Theme = "neon" };
        ok.Validate();
        Assert.Equal("dark", ok.Theme);
    }

    [Fact]
    public void CapturePresetsMatchTheExactSourceAndApplyTaggedSteps()
    {
        var source = new TwainSource(" Exact ", "x86", "legacy");
        var preset = new CapturePreset(source, Guid.NewGuid(), [ImageOperation.Create("brightness", 20)]);
        var settings = new BrokerSettings { CapturePresets = [preset] };
        settings.Validate();
        // PresetFor matches the source name exactly, so the trimmed name finds nothing.
        Assert.Null(settings.PresetFor(source with { Name = "Exact" }));
        var found = settings.PresetFor(source)!;
        // PresetFor hands out a copy, so a caller cannot change the stored steps.
        found.Steps[0] = ImageOperation.Create("contrast", 5);
        Assert.Equal("brightness", settings.CapturePresets[0].Steps[0].Kind);
        // AppliedSteps tags each step with its provenance and preset version and gives it a new
        // Id, distinct from the preset's own.
        var applied = preset.AppliedSteps();
        Assert.Equal(("capture-preset", preset.Version), (applied[0].Provenance, applied[0].PresetVersion));
        Assert.NotEqual(preset.Steps[0].Id, applied[0].Id);
        var twin = new CapturePreset(source, Guid.NewGuid(), []);
        // Two presets for the same source are refused.
        Assert.Throws<InvalidDataException>(() => new BrokerSettings { CapturePresets = [preset, twin] }.Validate());
        Assert.Throws<InvalidDataException>(() => new CapturePreset(source with { Architecture = "arm" }, Guid.NewGuid(), []).Validate());
    }

    [Fact]
    public void EnhancementDraftUndoesAGestureInOneStepAndIsDirtyAgainstItsCommittedBaseline()
    {
        static EnhancementSnapshot Bright(double v) => new(new EnhancementSettings(v));
        // The draft starts at brightness 10, which is also its committed baseline, so it starts
        // clean.
        var draft = new EnhancementDraft(Bright(10));
        // A slider drag sets many values and is undone in one step.
        draft.BeginGesture(); draft.Set(Bright(20)); draft.Set(Bright(30)); draft.EndGesture();
        // One undo step covers the whole gesture, and 30 differs from the baseline 10.
        Assert.Equal((1, true), (draft.UndoCount, draft.Dirty));
        draft.Undo();
        // Undo returns to 10, clean again, with the gesture available to redo.
        Assert.Equal((Bright(10), false, true), (draft.Current, draft.Dirty, draft.CanRedo));
        // Committed makes 30 the new baseline, so the draft is clean at 30.
        draft.Redo(); draft.Committed();
        Assert.Equal((Bright(30), false), (draft.Current, draft.Dirty));
        // Revert is one more undoable step, away from the committed values.
        draft.Revert();
        // The undo count of 2 is the gesture plus the revert.
        Assert.Equal((EnhancementSnapshot.Original, true, 2), (draft.Current, draft.Dirty, draft.UndoCount));
    }

    [Fact]
    public void ImageProcessorKeepsStepOrderDepthAndPadding()
    {
        byte[] data = [20, 100, 250];
        // Brightness adds 51, 20% of 255: 20, 100, 250 become 71, 151, 255, with 301 clamped; then
        // contrast halves each distance to mid-grey, giving 99, 139, 191.
        Assert.Equal([99, 139, 191], ImageProcessor.Process(data, 3, 1, 3, "Gray8", Recipe(("brightness", 20), ("contrast", -50))));
        // In the reverse order, contrast gives 74, 114, 189 after rounding, and adding 51 gives
        // 125, 165, 240, so step order changes the result.
        Assert.Equal([125, 165, 240], ImageProcessor.Process(data, 3, 1, 3, "Gray8", Recipe(("contrast", -50), ("brightness", 20))));
        // Gray16 is little-endian at full depth: the median 2 pivots a gain of two.
        Assert.Equal([0, 0, 2, 0, 4, 0], ImageProcessor.Process([1, 0, 2, 0, 3, 0], 3, 1, 6, "Gray16", Recipe(("histogram", 50))));
        // Padding bytes past each row are copied unchanged.
        Assert.Equal([61, 71, 81, 77], ImageProcessor.Process([10, 20, 30, 77], 1, 1, 4, "Rgb24", Recipe(("brightness", 20))));
    }

    [Fact]
    public void ImageProcessorRefusesBadInput()
    {
        // Indexed8 is unsupported; the following cases are width 2 with a 1-byte buffer, a cursor
        // past the single step, an unknown operation, and a cancelled token.
        Assert.Throws<NotSupportedException>(() => ImageProcessor.Process([1], 1, 1, 1, "Indexed8", Recipe()));
        Assert.Throws<InvalidDataException>(() => ImageProcessor.Process([1], 2, 1, 1, "Gray8", Recipe()));
        Assert.Throws<InvalidDataException>(() => ImageProcessor.Process([1], 1, 1, 1, "Gray8", Recipe(("brightness", 1)) with { Cursor = 2 }));
        Assert.Throws<InvalidDataException>(() => ImageProcessor.Process([1], 1, 1, 1, "Gray8", Recipe(("unknown", 0))));
        // A width of 16,000,001 pixels is refused as unsupported, even with a buffer that matches
        // it.
        Assert.Throws<NotSupportedException>(() => ImageProcessor.Process(new byte[16000001], 16000001, 1, 16000001, "Gray8", Recipe(("brightness", 1))));
        Assert.ThrowsAny<OperationCanceledException>(() => ImageProcessor.Process([1], 1, 1, 1, "Gray8", Recipe(), new CancellationToken(true)));
    }

    [Fact]
    public async Task SourceSelectionFiltersDiscoveryAndPersistsOnlyRealChoices()
    {
        var file = Path.Combine(_root, "settings.json");
        var real = new TwainSource("  Synthetic  ", "x64", "modern");
        // The callback persists the settings whenever Choose records a choice.
        var selection = new SourceSelection(new BrokerSettings(), s => CaptureSession.AtomicJson(file, s));
        // Discovery returns three sources, and only the first reaches Available.
        await selection.Discover(() => Task.FromResult<IReadOnlyList<TwainSource>>([real, new("AutoAdvance Shim", "x86", "legacy"), new("ORTHOPHOS", "x86", "legacy")]));
        Assert.Equal([real], selection.Available);
        // Verified stays false here, with nothing chosen yet.
        Assert.False(selection.Verified);
        // A source that discovery did not return cannot be chosen.
        Assert.Throws<InvalidOperationException>(() => selection.Choose(new TwainSource("Other", "x86", "legacy")));
        // Choosing null after real switches to simulation, while the saved file still carries
        // real's untrimmed name, architecture and DSM.
        selection.Choose(real); selection.Choose(null);
        var saved = BrokerSettings.Load(file);
        Assert.Equal((real.Name, "x64", "modern"), (saved.PreferredSource, saved.WorkerArchitecture, saved.Dsm));
        Assert.True(selection.Simulation);
        var reopened = new SourceSelection(saved, s => CaptureSession.AtomicJson(file, s));
        // A reopened selection rebuilds Selected from the saved settings before any discovery.
        Assert.Equal(real, reopened.Selected);
        await reopened.Discover(() => Task.FromException<IReadOnlyList<TwainSource>>(new IOException("gone")));
        // A failed discovery keeps that selection but leaves it unverified, with the exception
        // message as Error.
        Assert.Equal((real, false, "gone"), (reopened.Selected, reopened.Verified, reopened.Error));
    }

    [Fact]
    public async Task SourceSelectionDropsStaleDiscoveryAndRestoresSettingsWhenPersistFails()
    {
        var a = new TwainSource("A", "x86", "legacy"); var b = new TwainSource("B", "x86", "legacy");
        var settings = new BrokerSettings();
        // Every persist fails, so rollback can be checked.
        var selection = new SourceSelection(settings, _ => throw new IOException("locked"));
        var stale = new TaskCompletionSource<IReadOnlyList<TwainSource>>();
        var old = selection.Discover(() => stale.Task);
        await selection.Discover(() => Task.FromResult<IReadOnlyList<TwainSource>>([b]));
        // The first discovery finishes last, and its late result is dropped in favour of the newer
        // one.
        stale.SetResult([a]); await old;
        Assert.Equal([b], selection.Available);
        // A failed save leaves both the settings and the selection as they were.
        Assert.Throws<IOException>(() => selection.Choose(b));
        // The settings are still the defaults: no source, x86 and legacy.
        Assert.Equal(("", "x86", "legacy"), (settings.PreferredSource, settings.WorkerArchitecture, settings.Dsm));
        Assert.Null(selection.Selected);
        var pending = new TaskCompletionSource<IReadOnlyList<TwainSource>>();
        var closing = selection.Discover(() => pending.Task);
        // Closing while a discovery is pending discards its result and ends Discovering.
        selection.Close(); pending.SetResult([a]); await closing;
        Assert.False(selection.Discovering);
        Assert.Equal([b], selection.Available);
    }
}
