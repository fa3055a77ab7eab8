/*
 * Exercises CaptureSession against a real temporary folder: each test builds a session store under
 * its own root, feeds it a three-byte raw raster, and checks both the in-memory state and the JSON
 * files the session writes (session.json, recovery.json, delivery.json). The static helpers read
 * those files straight from disk and hash files with SHA-256, so assertions compare persisted
 * bytes rather than the session's own view. The tests cover slot filling, organize undo and redo,
 * edit histories rendered through ImageProcessor, export, and recovery, including its refusal of
 * tampered or frozen batches. They also cover atomic writes, duplicate capture events, guards, and
 * the recovery marker's open and closed cycle.
 */
using System.Security.Cryptography;
using System.Text.Json;
using AutoAdvance.Core;
namespace AutoAdvance.Tests;
public sealed class CaptureSessionTests : IDisposable
{
    /// <summary>
    /// Matches the raster the constructor writes: 3 by 1 pixels of Gray8, so each of the three
    /// bytes is one pixel.
    /// </summary>
    static readonly ImageMetadata Gray = new(3, 1, 8, "Gray8", 96, 96);
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own random root, and
    /// Dispose removes it afterwards.
    /// </summary>
    readonly string _root = Path.Combine(Path.GetTempPath(), "session-" + Guid.NewGuid().ToString("N"));
    readonly string _input, _store;
    public CaptureSessionTests()
    {
        Directory.CreateDirectory(_root); _store = Path.Combine(_root, "sessions");
        // A raw 3x1 Gray8 raster: the store never decodes, so the file's bytes are its pixels.
        _input = Path.Combine(_root, "synthetic.raw"); File.WriteAllBytes(_input, [0, 100, 255]);
    }
    public void Dispose()
    {
        // Stored copies are made read-only (the first test checks this), and a recursive delete
        // fails on read-only files on Windows, so the attributes are cleared first.
        foreach (var f in Directory.GetFiles(_root, "*", SearchOption.AllDirectories)) File.SetAttributes(f, FileAttributes.Normal);
        Directory.Delete(_root, true);
    }
    /// <summary>
    /// Upper-case hex SHA-256 of a file's bytes, the same form as an image's Sha256, as the
    /// equality checks below show.
    /// </summary>
    static string Hash(string file) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)));
    /// <summary>
    /// Reads the manifest from disk rather than through the session, so an assertion sees only what
    /// was persisted.
    /// </summary>
    static SessionManifest OnDisk(string root) => JsonSerializer.Deserialize<SessionManifest>(File.ReadAllText(Path.Combine(root, "session.json")))!;
    static RecoveryMarker Marker(string root) => JsonSerializer.Deserialize<RecoveryMarker>(File.ReadAllText(Path.Combine(root, "recovery.json")))!;
    static ImageOperation Op(string kind, double value) => ImageOperation.Create(kind, value);

    [Fact]
    public void AddFileStoresAReadOnlyCopyAndRecordsIt()
    {
        using var s = new CaptureSession(_store, "4 positions");
        var image = s.AddFile(_input, Gray, "Import");
        var copy = CaptureSession.SafeFile(s.Root, image.FileName);
        // The first import lands in slot 0, NextSlot moves on to 1, and the recorded hash is the
        // source file's.
        Assert.Equal((0, 1, Hash(_input)), (image.Slot, s.NextSlot, image.Sha256));
        Assert.NotEqual(0, (int)(File.GetAttributes(copy) & FileAttributes.ReadOnly));
        Assert.Equal(File.ReadAllBytes(_input), File.ReadAllBytes(copy));
        var disk = OnDisk(s.Root);
        Assert.Equal((s.Id, "4 positions"), (disk.SessionId, disk.Template));
        Assert.Equal(image, disk.Images.Single());
        // A fresh image has an empty edit history with its cursor at 0.
        Assert.Equal((0, 0), (s.History(image.Id).Steps.Length, s.History(image.Id).Cursor));
        // After an import, the recovery marker reads open.
        Assert.Equal("open", Marker(s.Root).State);
    }

    [Fact]
    public void AddFileFillsTemplateByOrderThenOverflowWithDistinctIds()
    {
        // Bitewings has four template positions, slots 0 to 3: the overflow checks below treat
        // slot 4 and up as outside the template.
        var template = DentalTemplates.Bitewings();
        using var s = new CaptureSession(_store, template);
        s.Target(2);
        var first = s.AddFile(_input, Gray, "Import");
        // Target takes the slot's Order, not its place in the array.
        Assert.Equal(template.Slots.Single(x => x.Order == 2).Id, first.SlotId);
        Assert.Equal(3, s.NextSlot);
        // Fill-order trace: 3 comes next after the targeted 2, then the empty 0 and 1, and only
        // with all four filled do 4 and 5 go past the template.
        var rest = Enumerable.Range(0, 5).Select(_ => s.AddFile(_input, Gray, "Import")).ToList();
        // Capture wraps round to the empty template positions before going past the template.
        Assert.Equal([3, 0, 1, 4, 5], rest.Select(i => i.Slot));
        Assert.True(s.IsTemplateFull);
        // Overflow slots get their own ids, distinct from each other and from every template slot
        // id.
        Assert.Equal(6, s.Images.Select(i => i.SlotId).Distinct().Count());
        Assert.DoesNotContain(s.Images.Where(i => i.Slot >= 4), i => template.Slots.Any(t => t.Id == i.SlotId));
        // OrganizationSlot(n) must report the same SlotId as the image at slot n, whether template
        // or overflow.
        Assert.All(s.Images, i => Assert.Equal(s.OrganizationSlot(i.Slot).SlotId, i.SlotId));
        // Deleting the targeted image frees slot 2, the only empty position, and NextSlot drops
        // back to it.
        s.Delete(first.Id, true);
        Assert.Equal(2, s.NextSlot);
        var retake = s.AddFile(_input, Gray, "Retake");
        // The retake reuses both the slot index and that slot's template SlotId.
        Assert.Equal((2, first.SlotId), (retake.Slot, retake.SlotId));
        // The deleted image's stored file stays on disk.
        Assert.True(File.Exists(CaptureSession.SafeFile(s.Root, first.FileName)));
        Assert.Throws<InvalidDataException>(() => s.Target(10000));
        Assert.Throws<InvalidDataException>(() => s.Target(0));
        // With images in place, SetTemplate is refused.
        Assert.Throws<InvalidOperationException>(() => s.SetTemplate(DentalTemplates.TwoBitewings()));
    }

    [Fact]
    public void OrganizeMovesSwapsAndDeletesWithExactUndoAndRedo()
    {
        using var s = new CaptureSession(_store, DentalTemplates.Bitewings());
        // a goes to slot 0 and b to slot 1; a gets one committed edit, so its history cursor can
        // be checked against organize undo.
        var a = s.AddFile(_input, Gray, "Import"); var b = s.AddFile(_input, Gray, "Import");
        s.CommitEdits(a.Id, [Op("brightness", 20)]);
        // Moving into the empty slot 3 relocates a and gives it that slot's SlotId.
        s.MoveOrSwap(s.Id, a.Id, s.OrganizationSlot(0), s.OrganizationSlot(3));
        Assert.Equal((3, s.OrganizationSlot(3).SlotId), (s.Images.Single(i => i.Id == a.Id).Slot, s.Images.Single(i => i.Id == a.Id).SlotId));
        // Moving b onto the occupied slot 3 swaps the two: a takes b's old slot 1.
        s.MoveOrSwap(s.Id, b.Id, s.OrganizationSlot(1), s.OrganizationSlot(3));
        Assert.Equal((1, 3), (s.Images.Single(i => i.Id == a.Id).Slot, s.Images.Single(i => i.Id == b.Id).Slot));
        // Moving a's history cursor is not an organize step: the first Undo reverts the swap, and
        // the cursor stays where SelectHistory put it.
        s.SelectHistory(a.Id, 0);
        Assert.Equal(b.Id, s.Undo());
        Assert.Equal(0, s.History(a.Id).Cursor);
        // The second Undo reverts the first move, leaving both records equal to those AddFile
        // returned.
        Assert.Equal(a.Id, s.Undo());
        Assert.Equal([a, b], s.Images);
        // Redo re-applies the move, leaving one step to undo and the swap still to redo.
        Assert.Equal(a.Id, s.Redo());
        Assert.Equal((1, true, true), (s.UndoCount, s.CanUndo, s.CanRedo));
        s.Undo();
        s.SelectHistory(a.Id, 1);
        // Deleting is a new organize action, so it clears the redo stack, and the deleted image's
        // history leaves the manifest at once.
        s.Delete(a.Id, false);
        Assert.False(s.CanRedo);
        Assert.Equal([b.Id], OnDisk(s.Root).ImageHistories!.Select(h => h.ImageId));
        // Undoing the delete brings back the same record and the history cursor it had when
        // deleted, 1.
        Assert.Equal(a.Id, s.Undo());
        Assert.Equal(a, s.Images.Single(i => i.Id == a.Id));
        Assert.Equal(1, s.History(a.Id).Cursor);
        // A stale source or another session's id is refused without a change.
        Assert.Throws<InvalidOperationException>(() => s.MoveOrSwap(s.Id, a.Id, s.OrganizationSlot(1), s.OrganizationSlot(2)));
        Assert.Throws<InvalidOperationException>(() => s.MoveOrSwap(Guid.NewGuid(), a.Id, s.OrganizationSlot(0), s.OrganizationSlot(2)));
    }

    [Fact]
    public void EditHistoryDrivesTheProcessorFromTheStoredOriginal()
    {
        using var s = new CaptureSession(_store, "SYNTHETIC");
        var image = s.AddFile(_input, Gray, "Import");
        var steps = new[] { Op("brightness", 20), Op("contrast", -50) };
        s.CommitEdits(image.Id, steps);
        // Overwriting the caller's array after the commit must not reach the session: the renders
        // below still use brightness 20.
        steps[0] = Op("brightness", 99);
        var original = File.ReadAllBytes(CaptureSession.SafeFile(s.Root, image.FileName));
        // Process takes the stored bytes, width 3, height 1, a row stride of 3 bytes and the
        // format, and applies the history up to its cursor.
        byte[] Render() => ImageProcessor.Process(original, 3, 1, 3, "Gray8", s.History(image.Id));
        // Brightness 20 adds 51, then contrast -50 halves the distance to mid-grey.
        Assert.Equal([89, 139, 191], Render());
        // Cursor 1 renders only the first step, while both steps stay stored.
        s.SelectHistory(image.Id, 1);
        Assert.Equal([51, 151, 255], Render());
        Assert.Equal(2, s.History(image.Id).Steps.Length);
        // Committing under the cursor needs an explicit branch, which replaces only the forward steps.
        Assert.Throws<InvalidOperationException>(() => s.CommitEdits(image.Id, [Op("sharpness", 10)]));
        // With the branch flag, the step after the cursor (contrast) is dropped, and sharpness
        // follows brightness.
        s.CommitEdits(image.Id, [Op("sharpness", 10)], true);
        Assert.Equal(["brightness", "sharpness"], s.History(image.Id).Steps.Select(o => o.Kind));
        // An enhancement snapshot replaces the steps with a single layer starting at index 0,
        // which renders the same as brightness 20 alone.
        s.SetEnhancement(image.Id, new EnhancementSnapshot(new EnhancementSettings(20)));
        Assert.Equal((1, 0), (s.History(image.Id).Steps.Length, s.History(image.Id).ParameterLayerStart));
        Assert.Equal([51, 151, 255], Render());
        // No edit touches the stored original; its hash still matches the import.
        Assert.Equal(image.Sha256, Hash(CaptureSession.SafeFile(s.Root, image.FileName)));
        // Brightness 101 is outside the accepted range and is refused.
        Assert.Throws<InvalidDataException>(() => s.CommitEdits(image.Id, [Op("brightness", 101)]));
    }

    [Fact]
    public void ExportCopiesOriginalsInSlotOrderWithAManifest()
    {
        using var s = new CaptureSession(_store, "SYNTHETIC");
        // Three imports fill slots 0, 1 and 2.
        var images = Enumerable.Range(0, 3).Select(_ => s.AddFile(_input, Gray, "Import")).ToArray();
        // Moving images[0] onto the occupied slot 2 swaps it with images[2].
        s.MoveOrSwap(s.Id, images[0].Id, s.OrganizationSlot(0), s.OrganizationSlot(2));
        // Export returns the folder it wrote, here one that did not exist before.
        var folder = s.Export(Path.Combine(_root, "exports", "new"));
        var manifest = JsonSerializer.Deserialize<SessionManifest>(File.ReadAllText(Path.Combine(folder, "manifest.json")))!;
        // The manifest lists images by slot, so the swap puts images[2] first and images[0] last.
        Assert.Equal([images[2].Id, images[1].Id, images[0].Id], manifest.Images.Select(i => i.Id));
        Assert.Equal([0, 1, 2], manifest.Images.Select(i => i.Slot));
        // Each exported file hashes to the Sha256 recorded at import, so the originals are copied
        // byte for byte.
        Assert.All(manifest.Images, i => Assert.Equal(i.Sha256, Hash(CaptureSession.SafeFile(folder, i.FileName))));
    }

    [Fact]
    public void RecoverRestoresStateAndHoldsTheBatchExclusively()
    {
        string root; PoolImage image;
        using (var s = new CaptureSession(_store, DentalTemplates.Bitewings()))
        {
            // The fourth argument names the capture event, which the duplicate-event test keys on.
            root = s.Root; image = s.AddFile(_input, Gray, "Import", "cycle/1");
            s.CommitEdits(image.Id, [Op("brightness", 20)]);
            s.SetOutputVariant("Current");
            // Disposing inside the using block disposes the session twice, and the second call
            // must be harmless; disposal also lets Recover open the batch below.
            s.Dispose();
        }
        using (var r = CaptureSession.Recover(root))
        {
            // Recovery restores the image record, NextSlot, the chosen output variant and the edit
            // cursor.
            Assert.Equal((image, 1, "Current", 1), (r.Images.Single(), r.NextSlot, r.OutputVariant, r.History(image.Id).Cursor));
            Assert.Equal("builtin-bw4", r.TemplateSnapshot!.Id);
            // While r holds the batch, a second Recover on the same root fails with IOException.
            Assert.Throws<IOException>(() => CaptureSession.Recover(root));
        }
        // Recovery writes nothing: the manifest and marker bytes stay as they were.
        var before = Directory.GetFiles(root, "*.json").ToDictionary(f => f, Hash);
        // The output variant is already Current here, so RecoverCurrent has nothing to migrate;
        // the delivery-journal test shows it writing when it does.
        using (CaptureSession.RecoverCurrent(root)) { }
        Assert.All(before, f => Assert.Equal(f.Value, Hash(f.Key)));
    }

    [Fact]
    public void SafeFileKeepsPathsInsideTheirRoot()
    {
        var inside = CaptureSession.SafeFile(_root, "images/a.png");
        // A name with a forward slash resolves to the same path as combining its parts under the
        // root.
        Assert.Equal(Path.Combine(_root, "images", "a.png"), inside);
        Assert.Throws<InvalidDataException>(() => CaptureSession.SafeFile(_root, "../escape.png"));
        // A sibling whose name merely starts with the root's name is outside it.
        Assert.Throws<InvalidDataException>(() => CaptureSession.SafeFile(_root, "../" + Path.GetFileName(_root) + "-old/x"));
        // "." resolves to the root itself, which is refused as a file.
        Assert.Throws<InvalidDataException>(() => CaptureSession.SafeFile(_root, "."));
    }

    [Fact]
    public void DuplicateEventReturnsTheFirstImageAndADeletedOneStaysSpent()
    {
        string root;
        // The name's surrounding spaces are part of the source's identity.
        var source = new TwainSource(" Exact ", "x86", "legacy");
        var preset = new CapturePreset(source, Guid.NewGuid(), [Op("brightness", 20)]);
        using (var s = new CaptureSession(_store, "SYNTHETIC"))
        {
            root = s.Root;
            var first = s.AddFile(_input, Gray, "TWAIN", "cycle/1", null, preset, source);
            // Replaying the same event returns the first record and stores no second file.
            var again = s.AddFile(_input, Gray, "TWAIN", "cycle/1", null, preset, source);
            Assert.Equal(first, again);
            Assert.Single(Directory.GetFiles(Path.Combine(root, "images")));
            // The preset is applied once, as provenance-tagged steps with the cursor past them.
            Assert.Equal((1, 1, preset.Version), (s.History(first.Id).Steps.Length, s.History(first.Id).Cursor, s.History(first.Id).CapturePresetVersion));
            // The capturing source differs from the preset's source only by the trimmed name, and
            // the add is refused.
            Assert.ThrowsAny<Exception>(() => s.AddFile(_input, Gray, "TWAIN", "cycle/2", null, preset, source with { Name = "Exact" }));
            s.Delete(first.Id, false);
            // Once its image is deleted, the event id stays used: a later add with it is refused,
            // even from a different origin.
            Assert.Throws<InvalidDataException>(() => s.AddFile(_input, Gray, "Late", "cycle/1"));
        }
        using var r = CaptureSession.Recover(root);
        // The spent id survives recovery, so it is persisted with the session.
        Assert.Throws<InvalidDataException>(() => r.AddFile(_input, Gray, "Replay", "cycle/1"));
    }

    [Fact]
    public void FailedAtomicWriteKeepsTheOldFileAndThePool()
    {
        var file = Path.Combine(_root, "settings.json");
        // Writes default settings to set up a known old file.
        CaptureSession.AtomicJson(file, new BrokerSettings());
        var before = File.ReadAllBytes(file);
        // The value fails part-way through serialising, after a valid first property.
        Assert.ThrowsAny<Exception>(() => CaptureSession.AtomicJson(file, new { Language = "fr", Value = double.NaN }));
        // The failed write leaves the old bytes in place.
        Assert.Equal(before, File.ReadAllBytes(file));
        using var s = new CaptureSession(_store, "SYNTHETIC");
        var kept = s.AddFile(_input, Gray, "Import");
        var manifest = Path.Combine(s.Root, "session.json"); var saved = File.ReadAllBytes(manifest);
        // A directory in the manifest's place makes the rename fail, as a locked file does on Windows.
        File.Delete(manifest); Directory.CreateDirectory(manifest);
        // Both a new image and an edit need the manifest rewritten, so both fail.
        Assert.Throws<IOException>(() => s.AddFile(_input, Gray, "Fault"));
        Assert.Throws<IOException>(() => s.CommitEdits(kept.Id, [Op("brightness", 5)]));
        // A failed persist leaves memory as it was: no new image and no new step.
        Assert.Equal([kept], s.Images);
        Assert.Empty(s.History(kept.Id).Steps);
        // No temporary file is left behind.
        Assert.Empty(Directory.GetFiles(s.Root, "*.tmp"));
        Directory.Delete(manifest); File.WriteAllBytes(manifest, saved);
        Assert.True(File.Exists(CaptureSession.SafeFile(s.Root, kept.FileName)));
        // Once the manifest is restored, the session works again, and the failed add did not use
        // slot 1.
        Assert.Equal(1, s.AddFile(_input, Gray, "Import").Slot);
    }

    [Fact]
    public void RecoverRefusesTamperedManifestsAndExpiringBatches()
    {
        string root; SessionManifest good;
        using (var s = new CaptureSession(_store, DentalTemplates.Bitewings()))
        {
            // Leaving this block disposes the session, so the Recover calls below can open the
            // batch.
            s.AddFile(_input, Gray, "Import"); root = s.Root; good = s.Manifest();
        }
        var image = good.Images[0];
        var manifest = Path.Combine(root, "session.json");
        // Each variant breaks one check: a SlotId that disagrees with the template, a file path
        // leaving the root, a history for an unknown image, a history whose hash is not the
        // image's, a cursor past an empty step list, an unknown schema version, and an
        // OutputVariant that is refused.
        SessionManifest[] tampered = [good with { Images = [image with { SlotId = "tampered" }] }, good with { Images = [image with { FileName = "../outside.raw" }] },
            good with { ImageHistories = [new ImageHistory(Guid.NewGuid(), image.Sha256, [], 0)] }, good with { ImageHistories = [new ImageHistory(image.Id, new string('0', 64), [], 0)] },
            good with { ImageHistories = [new ImageHistory(image.Id, image.Sha256, [], 1)] }, good with { SchemaVersion = 99 }, good with { OutputVariant = "Edited" }];
        foreach (var bad in tampered)
        {
            // Each broken manifest is written in place of session.json.
            CaptureSession.AtomicJson(manifest, bad);
            Assert.ThrowsAny<InvalidDataException>(() => CaptureSession.Recover(root));
        }
        // A manifest from before edit recipes opens with neutral histories and is not rewritten.
        CaptureSession.AtomicJson(manifest, good with { SchemaVersion = 2, ImageHistories = null });
        var legacy = File.ReadAllBytes(manifest);
        using (var r = CaptureSession.Recover(root)) Assert.Equal(0, r.History(image.Id).Cursor);
        Assert.Equal(legacy, File.ReadAllBytes(manifest));
        // A recovery.expiring.json holding only an empty object is enough to block recovery.
        File.WriteAllText(Path.Combine(root, "recovery.expiring.json"), "{}");
        Assert.Throws<InvalidOperationException>(() => CaptureSession.Recover(root));
    }

    [Fact]
    public void DeliveryJournalFreezesTheBatch()
    {
        string root; PoolImage image;
        using (var s = new CaptureSession(_store, "SYNTHETIC"))
        {
            root = s.Root; image = s.AddFile(_input, Gray, "Import");
            s.CommitEdits(image.Id, [Op("brightness", 20)]);
            Assert.True(s.OrganizationAllowed);
            // Writing delivery.json without any call on the session freezes it at once.
            CaptureSession.AtomicJson(Path.Combine(root, "delivery.json"), new StateFile<string>("ready"));
            Assert.True(s.Frozen); Assert.False(s.OrganizationAllowed);
            // A frozen batch refuses even a move of the history cursor.
            Assert.Throws<InvalidOperationException>(() => s.SelectHistory(image.Id, 0));
        }
        // A frozen batch keeps its Original output; RecoverCurrent migrates only open batches.
        using (var r = CaptureSession.RecoverCurrent(root)) Assert.Equal(("Original", true), (r.OutputVariant, r.Frozen));
        // Nothing was rewritten: the manifest still holds Original.
        Assert.Equal("Original", OnDisk(root).OutputVariant);
        File.Delete(Path.Combine(root, "delivery.json"));
        // With the journal gone, the batch is open again, and RecoverCurrent switches it to
        // Current and persists that.
        using (var r = CaptureSession.RecoverCurrent(root)) Assert.Equal("Current", r.OutputVariant);
        Assert.Equal("Current", OnDisk(root).OutputVariant);
    }

    [Fact]
    public void PreparationAndCaptureGuardsBlockOnlyWhatTheyMust()
    {
        using var s = new CaptureSession(_store, "SYNTHETIC");
        var image = s.AddFile(_input, Gray, "Import");
        // Two output preparations are held at once; edits stay blocked while either one is still
        // undisposed.
        var guard = s.PrepareOutput(); var other = s.PrepareOutput();
        // A guard disposed twice gives back only its own count, so the other one still refuses edits.
        guard.Dispose(); guard.Dispose();
        Assert.Throws<InvalidOperationException>(() => s.CommitEdits(image.Id, [Op("brightness", 1)]));
        other.Dispose();
        s.SetOrganizationBusy(true);
        Assert.ThrowsAny<Exception>(() => s.SelectHistory(image.Id, 0));
        // Busy organization blocks history moves and reports organizing as not allowed.
        Assert.False(s.OrganizationAllowed);
        // The capture loop runs busy and still adds its images.
        s.AddFile(_input, Gray, "Capture");
        s.SetOrganizationBusy(false);
        s.CommitEdits(image.Id, [Op("brightness", 1)]);
        // Only the bytes the recipe was made for may carry it.
        var original = CaptureSession.SafeFile(s.Root, image.FileName);
        // The read-only attribute must be cleared before the stored copy can be overwritten.
        File.SetAttributes(original, FileAttributes.Normal); File.WriteAllBytes(original, [1, 2, 3]);
        // The bytes no longer match the image's recorded hash, so the commit is refused even as a
        // branch.
        Assert.Throws<InvalidDataException>(() => s.CommitEdits(image.Id, [Op("brightness", 2)], true));
    }

    [Fact]
    public void RecoveryMarkerClosesOnlyAfterACompletedNonEmptyOperation()
    {
        using (var empty = new CaptureSession(_store, "SYNTHETIC"))
        {
            // With no images, beginning and verifying an operation leaves the marker open.
            empty.BeginRecoveryOperation(); empty.VerifyExportCompletion();
            Assert.Equal("open", Marker(empty.Root).State);
        }
        // Not in a using block: the session is disposed explicitly, twice, at the end.
        var s = new CaptureSession(_store, "SYNTHETIC");
        var image = s.AddFile(_input, Gray, "Import");
        s.BeginRecoveryOperation();
        s.VerifyExportCompletion();
        var closed = Marker(s.Root);
        // A closed marker names the session, is not pinned and records a completion time.
        Assert.Equal(("closed", s.Id, false), (closed.State, closed.Id, closed.Pinned));
        Assert.NotNull(closed.Completed);
        // The marker also holds the manifest's hash and lists each image file with its size, 3
        // bytes, and its hash.
        Assert.Equal(Hash(Path.Combine(s.Root, "session.json")), closed.ManifestHash);
        Assert.Equal([new RecoveryFile(image.FileName, 3, image.Sha256)], closed.Files);
        // A second verification while already closed keeps the first completion time.
        s.VerifyHostCompletion();
        Assert.Equal(closed.Completed, Marker(s.Root).Completed);
        // A new operation reopens the marker and clears that time.
        s.BeginRecoveryOperation();
        Assert.Equal("open", Marker(s.Root).State); Assert.Null(Marker(s.Root).Completed);
        // The lease runs the verification and reports true.
        Assert.True(s.TryWithDeliveryLease(s.VerifyHostCompletion));
        Assert.Equal("closed", Marker(s.Root).State);
        s.Dispose(); s.Dispose();
        // After disposal, the lease is not granted: it returns false rather than surfacing the
        // action's exception.
        Assert.False(s.TryWithDeliveryLease(() => throw new InvalidOperationException()));
    }
}
