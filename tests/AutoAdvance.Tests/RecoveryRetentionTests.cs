/*
 * Tests for RecoveryRetention, which trims a store of capture batches down to the fifty newest by
 * marker completion time. Each test builds real batches through CaptureSession in a throwaway temp
 * folder and shapes them by rewriting their recovery.json or delivery.json. It then runs retention
 * and checks what was counted, protected, deleted or left alone. SHA-256 snapshots of the kept
 * batches show that retention leaves their files unchanged. The cases cover dry runs, batches that
 * protect themselves, a locked store, a held session lease, a deletion that fails part way and a
 * run cancelled before it starts.
 */
using System.Security.Cryptography;
using System.Text.Json;
using AutoAdvance.Core;
namespace AutoAdvance.Tests;
public sealed class RecoveryRetentionTests : IDisposable
{
    /// <summary>
    /// A fresh GUID-named folder per test class instance, so tests never share batches or stores.
    /// </summary>
    readonly string _root = Path.Combine(Path.GetTempPath(), "retention-" + Guid.NewGuid().ToString("N"));
    readonly string _input;
    public RecoveryRetentionTests() { Directory.CreateDirectory(_root); _input = Path.Combine(_root, "synthetic.png"); File.WriteAllBytes(_input, [0, 100, 255]); }
    public void Dispose()
    {
        // Originals are left read-only (the failed-deletion test asserts this), so attributes are
        // reset before the recursive delete.
        foreach (var f in Directory.GetFiles(_root, "*", SearchOption.AllDirectories)) File.SetAttributes(f, FileAttributes.Normal);
        Directory.Delete(_root, true);
    }
    /// <summary>
    /// Each test makes its own store under the root, so directory counts in one test see only that
    /// test's batches.
    /// </summary>
    string Store(string name) { var s = Path.Combine(_root, name); Directory.CreateDirectory(s); return s; }
    // A batch as the program leaves it after a verified export: one original, marker closed.
    string Batch(string store)
    {
        using var session = new CaptureSession(store, "SYNTHETIC");
        session.AddFile(_input, new ImageMetadata(3, 1, 8, "Gray8", 96, 96), "SYNTHETIC");
        // The recovery operation is begun before export completion is verified, so the marker is
        // opened and then closed.
        session.BeginRecoveryOperation();
        session.VerifyExportCompletion();
        return session.Root;
    }
    static string MarkerPath(string batch) => Path.Combine(batch, "recovery.json");
    static RecoveryMarker Marker(string batch) => JsonSerializer.Deserialize<RecoveryMarker>(File.ReadAllText(MarkerPath(batch)))!;
    // The lock file is left out, as the program's own tree hash does.
    static Dictionary<string, string> Snapshot(string dir) => Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
        .Where(p => Path.GetFileName(p) != "session.lock").ToDictionary(p => p, p => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(p))));
    /// <summary>
    /// Total bytes of every file under the folder, compared with the plan's Bytes for the one
    /// expired batch.
    /// </summary>
    static long Size(string dir) => Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);

    [Fact]
    public void KeepsNewestFiftyByCompletionAndDryRunOnlyCounts()
    {
        var store = Store("s");
        // Fifty-one batches is exactly one over the limit.
        var batches = Enumerable.Range(0, 51).Select(_ => Batch(store)).ToList();
        // The newest batch is backdated, so completion order, not creation order, makes it the one over the limit.
        var old = batches[^1]; CaptureSession.AtomicJson(MarkerPath(old), Marker(old) with { Completed = DateTimeOffset.UtcNow.AddDays(-1) });
        // Hashes of the first fifty are taken before any run, so later changes by retention would
        // show.
        var survivors = batches.Take(50).ToDictionary(b => b, Snapshot);
        var retention = new RecoveryRetention(store);
        var dry = retention.Run(true);
        // The dry run sees all 51 batches, protects none, deletes nothing and reports exactly the
        // backdated batch's size.
        Assert.Equal((51, 0, 0, 0, Size(old)), (dry.Plan.Total, dry.Plan.Protected, dry.Deleted, dry.Errors, dry.Plan.Bytes));
        Assert.Equal([Marker(old).Id], dry.Plan.Expired);
        Assert.All(batches, b => Assert.True(Directory.Exists(b)));
        // A dry run must not even write the expiring marker that a real deletion starts with.
        Assert.False(File.Exists(Path.Combine(old, "recovery.expiring.json")));
        var run = retention.Run(false);
        Assert.Equal((1, 0), (run.Deleted, run.Errors));
        Assert.False(Directory.Exists(old));
        Assert.Equal(50, Directory.GetDirectories(store).Length);
        Assert.All(survivors, s => Assert.Equal(s.Value, Snapshot(s.Key)));
        // With 50 left nothing is over the limit, so a repeat run deletes nothing.
        Assert.Equal(0, retention.Run(false).Deleted);
    }

    [Fact]
    public void ProtectedBatchesAreKeptAndDoNotCountTowardTheLimit()
    {
        var store = Store("p");
        // The active session stays open for the whole test and counts as one of the protected
        // batches.
        using var active = new CaptureSession(store, "SYNTHETIC active");
        active.AddFile(_input, new ImageMetadata(3, 1, 8, "Gray8", 96, 96), "SYNTHETIC");
        // Each kind alters a finished batch in one way: a reopened marker, a missing marker, an
        // edited session, a pin, an extra file, a wrong id, a file path leaving the batch, a wrong
        // size, or a delivery that is pending or has no counts.
        string[] cases = ["untransferred", "legacy", "changed", "pinned", "foreign", "partial", "ready", "invalid-id", "traversal", "resized"];
        var held = new List<string> { active.Root };
        foreach (var kind in cases)
        {
            // Created before the plain batches, so each would be the first to go if it were eligible.
            var batch = Batch(store); held.Add(batch); var marker = Marker(batch);
            if (kind == "legacy") File.Delete(MarkerPath(batch));
            // A delete after a recovery rewrites session.json and leaves the marker closed.
            if (kind == "changed") using (var r = CaptureSession.Recover(batch)) r.Delete(r.Images[0].Id, false);
            if (kind == "pinned") CaptureSession.AtomicJson(MarkerPath(batch), marker with { Pinned = true });
            if (kind == "untransferred") CaptureSession.AtomicJson(MarkerPath(batch), marker with { State = "open", Completed = null });
            if (kind == "foreign") File.WriteAllText(Path.Combine(batch, "foreign-export.txt"), "SYNTHETIC foreign");
            if (kind == "invalid-id") CaptureSession.AtomicJson(MarkerPath(batch), marker with { Id = Guid.NewGuid() });
            if (kind == "traversal") CaptureSession.AtomicJson(MarkerPath(batch), marker with { Files = [new RecoveryFile("../../sentinel", 1, new string('A', 64))] });
            if (kind == "resized") CaptureSession.AtomicJson(MarkerPath(batch), marker with { Files = marker.Files.Select(f => f with { Bytes = f.Bytes + 1 }).ToArray() });
            if (kind == "partial") CaptureSession.AtomicJson(Path.Combine(batch, "delivery.json"), new { schema = 2, state = "host-progress", expected = 1, acknowledged = Array.Empty<Guid>(), skipped = new[] { Guid.NewGuid() }, pending = 1 });
            if (kind == "ready") CaptureSession.AtomicJson(Path.Combine(batch, "delivery.json"), new StateFile<string>("ready"));
        }
        // Protected batches are hashed here, before the delivered and plain batches exist, and
        // must come out unchanged.
        var snapshots = held.ToDictionary(b => b, Snapshot);
        // A fully acknowledged delivery does not protect: as the oldest plain batch it is the one to go.
        var delivered = Batch(store);
        CaptureSession.AtomicJson(Path.Combine(delivered, "delivery.json"), new { schema = 2, state = "ready", expected = 1, acknowledged = new[] { Guid.NewGuid() }, skipped = Array.Empty<Guid>(), pending = 0 });
        for (int i = 0; i < 50; i++) Batch(store);
        var result = new RecoveryRetention(store).Run(false);
        // Total 62 is 1 active plus 10 cases plus 1 delivered plus 50 plain; the 11 protected are
        // left out of the limit, so 51 compete for 50 places and only one goes.
        Assert.Equal((1, 0, 11, 62), (result.Deleted, result.Errors, result.Plan.Protected, result.Plan.Total));
        Assert.False(Directory.Exists(delivered));
        Assert.All(snapshots, s => Assert.Equal(s.Value, Snapshot(s.Key)));
    }

    [Fact]
    public void HeldStoreLockOrSessionLeaseStopsDeletion()
    {
        var store = Store("l");
        // The first batch created is the oldest by completion, so it is the single one over the
        // limit.
        var oldest = Batch(store);
        for (int i = 0; i < 50; i++) Batch(store);
        // A first run leaves the lock file in place, which the program's self-test opens.
        new RecoveryRetention(store).Run(true);
        // FileShare.None keeps retention from taking the lock itself, so the run must report
        // Locked and delete nothing.
        using (new FileStream(Path.Combine(store, "recovery-cleanup.lock"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            var locked = new RecoveryRetention(store).Run(false);
            Assert.True(locked.Locked); Assert.Equal(0, locked.Deleted);
        }
        // An open recovered session protects its batch; the other 50 fit the limit, so nothing is
        // deleted.
        using (CaptureSession.Recover(oldest))
        {
            var leased = new RecoveryRetention(store).Run(false);
            Assert.Equal((0, 1), (leased.Deleted, leased.Plan.Protected));
        }
        Assert.Equal(51, Directory.GetDirectories(store).Length);
    }

    [Fact]
    public void FailedDeletionLeavesExpiringMarkerAndALaterRunFinishes()
    {
        var store = Store("f");
        var oldest = Batch(store);
        for (int i = 0; i < 50; i++) Batch(store);
        // The batch's single original in its images folder, kept open below so its deletion fails.
        var original = Directory.GetFiles(Path.Combine(oldest, "images")).Single();
        Assert.True((File.GetAttributes(original) & FileAttributes.ReadOnly) != 0);
        using (new FileStream(original, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            var failed = new RecoveryRetention(store).Run(false);
            Assert.Equal((0, 1), (failed.Deleted, failed.Errors));
            // The expiring marker is written before deletion starts and stays when deletion fails.
            Assert.True(File.Exists(Path.Combine(oldest, "recovery.expiring.json")));
        }
        // A batch with an expiring marker can no longer be recovered, so it cannot be revived
        // before a later run finishes it.
        Assert.Throws<InvalidOperationException>(() => CaptureSession.Recover(oldest).Dispose());
        // With the handle closed the retry completes the half-done deletion, bringing the store
        // back to 50.
        var retry = new RecoveryRetention(store).Run(false);
        Assert.Equal((1, 0), (retry.Deleted, retry.Errors));
        Assert.False(Directory.Exists(oldest));
        Assert.Equal(50, Directory.GetDirectories(store).Length);
    }

    [Fact]
    public void CancelledRunDeletesNothing()
    {
        var store = Store("c");
        var oldest = Batch(store);
        for (int i = 0; i < 50; i++) Batch(store);
        // The token is cancelled before the run starts.
        using var cancel = new CancellationTokenSource(); cancel.Cancel();
        var result = new RecoveryRetention(store).Run(false, cancel.Token);
        // Planning still finds the one expired batch, but the cancelled run deletes nothing and
        // writes no expiring marker.
        Assert.Equal((0, 0, 1), (result.Deleted, result.Errors, result.Plan.Expired.Length));
        Assert.False(File.Exists(Path.Combine(oldest, "recovery.expiring.json")));
        Assert.Equal(51, Directory.GetDirectories(store).Length);
    }
}
