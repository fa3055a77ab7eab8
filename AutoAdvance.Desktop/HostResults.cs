/*
 * Records and audits synthetic host test sessions. When a batch ID is set in the environment,
 * Record writes a small JSON receipt for each capture session into a per-batch folder. Verify
 * later reads every receipt in that folder and requires an exact set of architecture, case and
 * round combinations. It then reopens each session's manifest, original images, delivery journal
 * and recovery marker, and compares them with counts derived from the case name. Any discrepancy
 * throws; otherwise one PASS line per session plus a summary is written to a diagnostics file.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using AutoAdvance.Core;
namespace AutoAdvance.Desktop;

internal static class HostResults
{
    /// <summary>
    /// Record writes one of these per session as JSON and Verify reads it back; SessionRoot is the
    /// session's folder.
    /// </summary>
    private sealed record Receipt(string CaseName, string Architecture, int Round, string SessionRoot);
    private static string BatchFolder(string batch)
    {
        // The pattern admits only "next-" plus two digit runs, so the value holds no separator or
        // dot and names a single folder directly under host-results.
        if (!Regex.IsMatch(batch, "^next-[0-9]+-[0-9]+$"))
        {
            throw new InvalidDataException("Invalid synthetic batch ID.");
        }
        return Path.Combine(Paths.Data, "host-results", batch);
    }
    internal static void Record(CaptureSession session)
    {
        var batch = Environment.GetEnvironmentVariable("AUTOADVANCE_TEST_BATCH");
        // Without a batch ID nothing is written.
        if (string.IsNullOrEmpty(batch))
        {
            return;
        }
        var folder = BatchFolder(batch);
        Directory.CreateDirectory(folder);
        // A missing round defaults to 0, but a non-numeric one makes int.Parse throw; a missing
        // case or architecture becomes an empty string, which matches none of the combinations
        // Verify requires.
        var receipt = new Receipt(
            Environment.GetEnvironmentVariable("AUTOADVANCE_TEST_CASE") ?? "",
            Environment.GetEnvironmentVariable("AUTOADVANCE_TEST_ARCH") ?? "",
            int.Parse(Environment.GetEnvironmentVariable("AUTOADVANCE_TEST_ROUND") ?? "0"),
            session.Root);
        // The file is named by the session Id in N format, so recording the same session again
        // overwrites its receipt instead of adding one.
        CaptureSession.AtomicJson(Path.Combine(folder, session.Id.ToString("N") + ".json"), receipt);
    }
    internal static void Verify(string batch)
    {
        var folder = BatchFolder(batch);
        var root = Path.GetFullPath(Paths.Data);
        var receipts = Directory.GetFiles(folder, "*.json").Select(p =>
            JsonSerializer.Deserialize<Receipt>(File.ReadAllText(p))!).ToArray();
        var modes = new[] { "batch", "one", "two", "reset", "partial", "event", "skip", "gray16", "memory-pointer", "memory-handle", "memory-event", "memory-min", "memory-large", "memory-one", "memory-partial", "memory-one-cancel", "memory-reset", "memory-skip", "memory-mismatch", "memory-negotiated" };
        // 48 = 2 architectures × (18 single-round modes + 2 three-round modes × 3); the loop below
        // requires each combination exactly once, so together they rule out extras, gaps and
        // duplicates.
        if (receipts.Length != 48)
        {
            throw new Exception($"Expected 48 synthetic sessions, found {receipts.Length}.");
        }
        foreach (var arch in new[] { "x86", "x64" })
        {
            foreach (var mode in modes)
            {
                var rounds = mode is "batch" or "memory-pointer" ? 3 : 1;
                for (var round = 0; round < rounds; round++)
                {
                    if (receipts.Count(r => r.Architecture == arch && r.CaseName == mode && r.Round == round) != 1)
                    {
                        throw new Exception("Missing/duplicate host receipt.");
                    }
                }
            }
        }
        var lines = new List<string>();
        var retained = 0;
        // Sorting by architecture, case, then round makes the report order independent of
        // directory listing order.
        foreach (var receipt in receipts.OrderBy(r => r.Architecture).ThenBy(r => r.CaseName).ThenBy(r => r.Round))
        {
            var sessionRoot = Path.GetFullPath(receipt.SessionRoot);
            // Appending the separator stops a sibling such as sessions-old from passing the prefix
            // test; the comparison ignores case.
            if (!sessionRoot.StartsWith(Path.Combine(root, "sessions") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Receipt outside synthetic sessions.");
            }
            var manifest = JsonSerializer.Deserialize<SessionManifest>(File.ReadAllText(CaptureSession.SafeFile(sessionRoot,"session.json")))!;
            // gray16 and memory-negotiated sessions hold one original, every other case four.
            var expectedPool = receipt.CaseName is "gray16" or "memory-negotiated" ? 1 : 4;
            if (manifest.Images.Count != expectedPool || manifest.Template != "SYNTHETIC HOST HARNESS")
            {
                throw new Exception("Synthetic pool missing originals.");
            }
            foreach (var image in manifest.Images)
            {
                using var stream = File.OpenRead(CaptureSession.SafeFile(sessionRoot,image.FileName));
                // ToHexString yields uppercase hex, so manifest hashes must be stored in uppercase
                // to match.
                if (Convert.ToHexString(SHA256.HashData(stream)) != image.Sha256)
                {
                    throw new Exception("Synthetic original SHA-256 changed.");
                }
                retained++;
            }
            var deliveryPath = Path.Combine(sessionRoot, "delivery.json");
            // These two cases must have been refused, leaving an error file and no delivery
            // journal, and they skip all journal checks.
            if (receipt.CaseName is "gray16" or "memory-mismatch")
            {
                if (File.Exists(deliveryPath) || !File.Exists(Path.Combine(sessionRoot, "delivery-error.json")))
                {
                    throw new Exception("Rejected queue was marked deliverable.");
                }
                lines.Add($"PASS {receipt.Architecture} {receipt.CaseName}: rejected before queue, {expectedPool} original(s) SHA-256 unchanged");
                continue;
            }
            // Later rounds acknowledge nothing; in round 0 the case fixes the count, e.g. two → 2,
            // memory-skip → 3, and batch, event or memory-pointer fall through to 4.
            var ack = receipt.Round > 0 ? 0
                : receipt.CaseName is "reset" or "skip" or "memory-reset" or "memory-partial" or "memory-one-cancel" ? 0
                : receipt.CaseName is "one" or "partial" or "memory-one" or "memory-negotiated" ? 1
                : receipt.CaseName == "two" ? 2 : receipt.CaseName == "memory-skip" ? 3 : 4;
            // skip drops all four images; memory-partial, memory-one-cancel and memory-skip drop
            // one; every other case drops none.
            var skip = receipt.Round > 0 ? 0 : receipt.CaseName == "skip" ? 4
                : receipt.CaseName is "memory-partial" or "memory-one-cancel" or "memory-skip" ? 1 : 0;
            using var delivery = JsonDocument.Parse(File.ReadAllText(deliveryPath));
            var journal = delivery.RootElement;
            var acknowledged = journal.GetProperty("acknowledged").EnumerateArray().Select(e => e.GetGuid()).ToArray();
            var skipped = journal.GetProperty("skipped").EnumerateArray().Select(e => e.GetGuid()).ToArray();
            var canonical = manifest.Images.OrderBy(i => i.Slot).Select(i => i.Id).ToArray();
            // memory-skip acknowledges the slots after the skipped one: with four images, ack=3
            // takes slots 2–4 while skipped holds slot 1.
            var expected = receipt.CaseName == "memory-skip" ? canonical.Skip(1).Take(ack) : canonical.Take(ack);
            // pending must equal pool minus ack, e.g. one: 4 − 1 = 3.
            if (journal.GetProperty("schema").GetInt32() != 2 || journal.GetProperty("expected").GetInt32() != expectedPool || journal.GetProperty("pending").GetInt32() != expectedPool - ack
                || !acknowledged.SequenceEqual(expected) || !skipped.SequenceEqual(canonical.Take(skip)))
            {
                throw new Exception($"Delivery journal mismatch: {receipt.Architecture} {receipt.CaseName}/{receipt.Round}.");
            }
            // Cases prefixed memory- must report the Memory mechanism, all others Native.
            if (journal.GetProperty("mechanism").GetString() != (receipt.CaseName.StartsWith("memory-") ? "Memory" : "Native"))
            {
                throw new Exception("Journal mechanism disagrees with host.");
            }
            if (journal.GetProperty("exportProtocol").GetInt32() != 1 || journal.GetProperty("images").GetArrayLength() != expectedPool)
            {
                throw new Exception("Missing frozen raster audit.");
            }
            // The marker reads closed exactly when every image was acknowledged and none skipped:
            // memory-negotiated round 0 (1 of 1, none skipped) must be closed, while partial (1 of
            // 4) must not.
            if (JsonSerializer.Deserialize<RecoveryMarker>(File.ReadAllText(Path.Combine(sessionRoot, "recovery.json")))!.State == "closed" != (ack == expectedPool && skip == 0))
            {
                throw new Exception("Recovery completion disagrees with all-ACK/no-skip proof.");
            }
            foreach (var audit in journal.GetProperty("images").EnumerateArray())
            {
                // Single throws if an audited Id is missing from the manifest or appears in it
                // twice.
                var image = manifest.Images.Single(i => i.Id == audit.GetProperty("Id").GetGuid());
                var history = JsonSerializer.Deserialize<ImageHistory>(audit.GetProperty("history").GetRawText())!;
                history.Validate(image.Id, image.Sha256);
                // pixel and raster need only be 64 characters, the length of a hex SHA-256; only
                // Sha256 is compared with the manifest.
                if (audit.GetProperty("Sha256").GetString() != image.Sha256 || audit.GetProperty("pixel").GetString()!.Length != 64 || audit.GetProperty("raster").GetString()!.Length != 64)
                {
                    throw new Exception("Invalid frozen hash audit.");
                }
                var variant = Environment.GetEnvironmentVariable("AUTOADVANCE_EDITS_VARIANT");
                // Only when a variant is set: the recorded variant must match it, history must
                // have two steps with the cursor at 2, and beforeCursor must be 2 for Current or 0
                // for Original.
                if (variant is "Original" or "Current")
                {
                    if (audit.GetProperty("variant").GetString() != variant || history.Steps.Length != 2 || history.Cursor != 2 || audit.GetProperty("beforeCursor").GetInt32() != (variant == "Current" ? 2 : 0))
                    {
                        throw new Exception("Output choice/history audit changed.");
                    }
                }
                // For each image the session is reopened through Recover, and selecting history
                // step 0 must throw InvalidOperationException; any other outcome fails the check.
                using var recovered = CaptureSession.Recover(sessionRoot);
                var denied = false;
                try { recovered.SelectHistory(image.Id, 0); } catch (InvalidOperationException) { denied = true; }
                if (!denied)
                {
                    throw new Exception("Prepared recovery allowed edit.");
                }
            }
            lines.Add($"PASS {receipt.Architecture} {receipt.CaseName}/{receipt.Round}: ACK={ack}, skipped={skip}, undispatched={expectedPool - ack}; originals SHA-256 unchanged");
        }
        lines.Add($"PASS {receipts.Length} synthetic sessions; {retained} originals retained; completed/skipped/reset/count-limited journals verified.");
        // The report is written only after every session has passed, because any failure throws
        // first.
        File.WriteAllLines(Path.Combine(Paths.Workspace, "diagnostics", "software-next-retention.txt"), lines);
    }
}
