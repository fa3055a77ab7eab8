using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AutoAdvance.Core;
namespace AutoAdvance.Desktop;
/// <summary>
/// The --negotiation-audit-test mode: which host parameters the broker accepts, and what each
/// synthetic input announces on either wire, checked without a host, a pipe or a scanner. It runs
/// before settings, language and theme are applied.
/// </summary>
internal static class NegotiationAuditTests
{
    internal static void Run()
    {
        var report = new List<string>();
        void Pass(bool ok, string name) { if (!ok) throw new Exception("Negotiation: " + name); report.Add("PASS " + name); }
        // Connect checks every parameter before it opens the pipe, so each malformed set fails
        // synchronously; one that got past the checks would wait for a host that never comes.
        string token = Guid.NewGuid().ToString("N"), pipe = "AutoAdvanceBeta-" + token;
        foreach (var (name, key, pid, mechanism, pixelType, bitDepth, what) in new[]
        {
            (pipe, token, 1u, "File", "Any", "Any", "mechanism File"),
            (pipe, token, 1u, "Native", "BW", "Any", "pixel type BW"),
            (pipe, token, 1u, "Memory", "Gray", "32", "bit depth 32"),
            (pipe, token, 1u, "Memory", "Any", "1", "bit depth 1"),
            ("AutoAdvanceBeta-" + Guid.NewGuid().ToString("N"), token, 1u, "Native", "Any", "Any", "pipe name of another token"),
            ("AutoAdvanceBeta-" + new string('z', 32), new string('z', 32), 1u, "Native", "Any", "Any", "token not hexadecimal"),
            (pipe, token, 0u, "Native", "Any", "Any", "host pid 0"),
        })
        {
            var refused = false;
            try { BrokerConnection.Connect(name, key, pid, mechanism, pixelType, bitDepth).GetAwaiter().GetResult().Dispose(); }
            catch (InvalidDataException) { refused = true; }
            Pass(refused, "refused before connecting: " + what);
        }
        // Send compares the host's pixel type and bit depth with the depth field of each raster
        // header (offset 12 on the Memory wire, 14 in a Native DIB): 24 is RGB, any other depth
        // Gray, and a mismatch refuses the batch with no conversion.
        string input = TestImages.Generate(Path.Combine(Paths.Data, "negotiation-audit-" + Guid.NewGuid().ToString("N")));
        foreach (var file in Directory.GetFiles(input).Order())
        {
            string name = Path.GetFileName(file);
            int bits = Images.Inspect(file).Metadata.BitsPerPixel;
            int memory = BinaryPrimitives.ReadInt32LittleEndian(BrokerConnection.MemoryRaster(file).AsSpan(12));
            Pass(memory == bits, $"Memory {name}: {bits}-bit input announced as {(memory == 24 ? "RGB" : "Gray")}/{memory}");
            int? native = null;
            try { native = BinaryPrimitives.ReadUInt16LittleEndian(BrokerConnection.NativeDib(file).AsSpan(14)); }
            catch (NotSupportedException) { }
            // A DIB has no 16-bit grey form, so Gray16 must be refused rather than reduced.
            Pass(bits == 16 ? native is null : native == bits, bits == 16 ? $"Native {name}: 16-bit input refused, the host must negotiate Memory" : $"Native {name}: {bits}-bit input announced as {(native == 24 ? "RGB" : "Gray")}/{native}");
        }
        // The worker is started only for an architecture and DSM pair the settings accept: the
        // x64 worker needs the modern DSM.
        foreach (var (architecture, dsm, accepted) in new[] { ("x86", "legacy", true), ("x86", "modern", true), ("x64", "modern", true), ("x64", "legacy", false) })
        {
            var valid = true;
            try { new BrokerSettings { WorkerArchitecture = architecture, Dsm = dsm }.Validate(); }
            catch (InvalidDataException) { valid = false; }
            Pass(valid == accepted, $"worker {architecture}/{dsm} {(accepted ? "accepted" : "refused")}");
        }
        report.Add("NOT TESTED: a real host pipe, acknowledgements, TWAIN capability negotiation with a device");
        File.WriteAllLines(Path.Combine(Paths.Data, "negotiation-audit.txt"), report);
    }
}
