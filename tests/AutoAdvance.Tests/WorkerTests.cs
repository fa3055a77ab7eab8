/*
 * End-to-end tests that start the built worker as a separate process under a virtual display and
 * read its standard output as one JSON event per line. Each test makes a temp folder whose
 * sub-folders are scanner sources and whose files there are the pages, built in memory as small
 * BMP and TIFF images. Run passes that folder through an environment variable and returns the exit
 * code with the parsed events. Complete and OfType pick out the final event and the events of one
 * type. The tests check enumeration, byte-exact page output with metadata sidecars, cancellation
 * by a stop file, and error outcomes.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace AutoAdvance.Tests;

// Runs the built worker (artifacts/worker-x64) under Mono and Xvfb against the NTwain stand-in, whose sources are the
// sub-folders of AUTOADVANCE_STUB_SOURCES and whose pages are the files in them.
public class WorkerTests : IDisposable
{
    /// <summary>
    /// Temp source folders made by Sources, removed recursively in Dispose.
    /// </summary>
    readonly List<string> _folders = [];

    public void Dispose() { foreach (var f in _folders) Directory.Delete(f, true); }

    static readonly string Worker = Path.Combine(Root(), "artifacts", "worker-x64", "AutoAdvance.Worker.exe");

    // From the test assembly's folder, or from this file's when the build output lies outside the repo.
    static string Root([CallerFilePath] string source = "")
    {
        foreach (var start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(source)! })
            for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "AutoAdvance.slnx"))) return d.FullName;
        throw new DirectoryNotFoundException("AutoAdvance.slnx");
    }

    static async Task<(int Code, List<JsonElement> Events)> Run(string sources, params string[] args)
    {
        var start = new ProcessStartInfo("xvfb-run") { RedirectStandardOutput = true, RedirectStandardError = true };
        // Its own auth file: without one, xvfb-run removes its temporary folder on exit and sometimes fails there
        // with code 5, hiding the worker's exit code.
        var auth = Path.Combine(Path.GetTempPath(), "aa-xauth-" + Guid.NewGuid().ToString("N"));
        // Every run also gets "--dsm modern" after the test's own arguments.
        foreach (var a in new[] { "-a", "-f", auth, "mono", Worker }.Concat(args).Concat(["--dsm", "modern"])) start.ArgumentList.Add(a);
        start.Environment["AUTOADVANCE_STUB_SOURCES"] = sources;
        using var p = Process.Start(start)!;
        try
        {
            // Standard error is drained and ignored so its pipe cannot fill and stall the worker.
            _ = p.StandardError.ReadToEndAsync();
            // WaitAsync throws after one minute, and the finally block then kills the worker's
            // process tree.
            var output = await p.StandardOutput.ReadToEndAsync().WaitAsync(TimeSpan.FromMinutes(1));
            await p.WaitForExitAsync();
            // Blank lines are dropped and every other line must parse as a JSON object, or the
            // test fails.
            return (p.ExitCode, output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonDocument.Parse(l).RootElement).ToList());
        }
        finally { if (!p.HasExited) p.Kill(true); File.Delete(auth); }
    }

    string Sources(params string[] names)
    {
        // Each call makes a new unique folder with one empty sub-folder per source name.
        var root = Directory.CreateTempSubdirectory("aa-worker-").FullName;
        _folders.Add(root);
        foreach (var n in names) Directory.CreateDirectory(Path.Combine(root, n));
        return root;
    }

    static JsonElement Complete(List<JsonElement> events)
    {
        // The last event must be "complete"; its data holds the outcome and, after acquisition,
        // the count.
        Assert.Equal("complete", events[^1].GetProperty("type").GetString());
        return events[^1].GetProperty("data");
    }

    static IEnumerable<JsonElement> OfType(List<JsonElement> events, string type) => events.Where(e => e.GetProperty("type").GetString() == type).Select(e => e.GetProperty("data"));

    // An 8-bit grey BMP at 300 dpi (11811 pixels per metre).
    static byte[] Bmp(int w, int h)
    {
        // BMP rows are padded to 4 bytes, e.g. w=20 stays 20 and w=5 becomes 8; pixels start after
        // the 14-byte file header, 40-byte info header and 256 four-byte palette entries.
        int row = (w + 3) & ~3, offset = 14 + 40 + 1024;
        using var m = new MemoryStream();
        using var o = new BinaryWriter(m);
        // File header: signature, file size, reserved zero, pixel data offset.
        o.Write("BM"u8); o.Write(offset + row * h); o.Write(0); o.Write(offset);
        o.Write(40); o.Write(w); o.Write(h); o.Write((short)1); o.Write((short)8);
        // No compression, image size, horizontal and vertical resolution, and zero colour counts
        // so the full palette applies.
        foreach (var v in new[] { 0, row * h, 11811, 11811, 0, 0 }) o.Write(v);
        // Palette entry i has blue, green and red all equal to i, a grey ramp from 0 to 255.
        for (var i = 0; i < 256; i++) o.Write(i * 0x010101);
        o.Write(new byte[row * h]);
        return m.ToArray();
    }

    // A 16-bit grey little-endian TIFF at 600 dpi: header, one IFD of 11 entries, two rationals, then the pixels.
    static byte[] Tif(int w, int h)
    {
        // Offset of the rationals: 8-byte header, 2-byte entry count, 11 entries of 12 bytes and
        // the 4-byte next-IFD offset, which is 146.
        const int rationals = 8 + 2 + 11 * 12 + 4;
        using var m = new MemoryStream();
        using var o = new BinaryWriter(m);
        o.Write("II"u8); o.Write((short)42); o.Write(8); o.Write((short)11);
        // Standard TIFF tags: size, 16 bits per sample, no compression, black-is-zero, strip
        // offset after the two 8-byte rationals, one sample, a single strip of w*h*2 bytes, and
        // the two resolution rationals.
        foreach (var (tag, type, value) in new[] { (256, 3, w), (257, 3, h), (258, 3, 16), (259, 3, 1), (262, 3, 1), (273, 4, rationals + 16), (277, 3, 1), (278, 3, h), (279, 4, w * h * 2), (282, 5, rationals), (283, 5, rationals + 8) })
        { o.Write((short)tag); o.Write((short)type); o.Write(1); o.Write(value); }
        // Next-IFD offset 0 ends the IFD list, followed by X and Y resolution of 600/1 each.
        o.Write(0); o.Write(600); o.Write(1); o.Write(600); o.Write(1);
        o.Write(new byte[w * h * 2]);
        return m.ToArray();
    }

    [Fact]
    public async Task Enumeration_lists_each_source_folder()
    {
        // Folders are created B then A, so the expected order shows the worker sorts the names.
        var (code, events) = await Run(Sources("Scanner B", "Scanner A"), "--enumerate");
        Assert.Equal(0, code);
        Assert.Equal(["Scanner A", "Scanner B"], OfType(events, "source").Select(s => s.GetProperty("name").GetString()));
        Assert.Equal("enumerated", Complete(events).GetProperty("outcome").GetString());
    }

    [Fact]
    public async Task Acquisition_writes_and_announces_each_page_unchanged()
    {
        var sources = Sources("Scanner");
        var pages = new[] { ("01.bmp", Bmp(20, 10), ".bmp", 20, 10, 8, "300"), ("02.tif", Tif(12, 7), ".tif", 12, 7, 16, "600") };
        foreach (var page in pages) File.WriteAllBytes(Path.Combine(sources, "Scanner", page.Item1), page.Item2);
        var outdir = Path.Combine(sources, "out");

        var (code, events) = await Run(sources, "--acquire", "--source", "Scanner", "--outdir", outdir);

        Assert.Equal(0, code);
        var images = OfType(events, "image").ToList();
        Assert.Equal(2, images.Count);
        // Events are matched with pages in order, so the worker must announce them in file order.
        foreach (var (image, (_, bytes, ext, width, height, bits, dpi)) in images.Zip(pages))
        {
            var path = image.GetProperty("path").GetString()!;
            Assert.Equal((outdir, ext), (Path.GetDirectoryName(path), Path.GetExtension(path)));
            Assert.Equal(bytes, File.ReadAllBytes(path));
            var meta = JsonDocument.Parse(File.ReadAllText(path + ".metadata.json")).RootElement;
            // The sidecar holds dpi as strings, and both pages are expected to report pixel type
            // "Gray".
            Assert.Equal((width, height, bits, "Gray", dpi, dpi), (meta.GetProperty("width").GetInt32(), meta.GetProperty("height").GetInt32(), meta.GetProperty("bitsPerPixel").GetInt32(), meta.GetProperty("pixelType").GetString(), meta.GetProperty("dpiX").GetString(), meta.GetProperty("dpiY").GetString()));
        }
        Assert.Equal(("success", 2), (Complete(events).GetProperty("outcome").GetString(), Complete(events).GetProperty("count").GetInt32()));
    }

    [Fact]
    public async Task Stop_request_in_the_out_folder_cancels_the_batch()
    {
        var sources = Sources("Scanner");
        File.WriteAllBytes(Path.Combine(sources, "Scanner", "01.bmp"), Bmp(4, 4));
        var outdir = Directory.CreateDirectory(Path.Combine(sources, "out")).FullName;
        // The stop file is present before the worker starts.
        File.WriteAllText(Path.Combine(outdir, "stop.request"), "");

        var (code, events) = await Run(sources, "--acquire", "--source", "Scanner", "--outdir", outdir);

        // Exit code 2 marks cancellation, and the only file left in the out folder is the stop
        // request itself, so no page was written.
        Assert.Equal(2, code);
        Assert.Equal("cancelled", Complete(events).GetProperty("outcome").GetString());
        Assert.Equal(["stop.request"], Directory.GetFiles(outdir).Select(Path.GetFileName));
    }

    [Fact]
    public async Task Refused_or_missing_source_and_timeout_out_of_range_end_in_error()
    {
        // The refused name exists as a source, so only the name rule can turn it away.
        var sources = Sources("AutoAdvance Broker", "Scanner");
        File.WriteAllBytes(Path.Combine(sources, "Scanner", "01.bmp"), Bmp(4, 4));
        // Each case gives a source, a timeout and a fragment the error message must contain; 4
        // falls below the 5..3600 range.
        var cases = new[] { ("AutoAdvance Broker", "900", "recursion refused"), ("Nowhere", "900", "Source introuvable"), ("Scanner", "4", "5..3600") };
        // One at a time: several xvfb-run started together here sometimes fail to open their display.
        foreach (var c in cases)
        {
            var (code, events) = await Run(sources, "--acquire", "--source", c.Item1, "--outdir", Path.Combine(sources, "out"), "--timeout-seconds", c.Item2);
            // Every case must end with exit code 1, no image events and an "error" outcome.
            Assert.True(code == 1, $"{c}: exit {code}");
            Assert.Contains(OfType(events, "error"), e => e.GetProperty("message").GetString()!.Contains(c.Item3));
            Assert.Empty(OfType(events, "image"));
            Assert.Equal("error", Complete(events).GetProperty("outcome").GetString());
        }
    }

    [Fact]
    public async Task Page_that_fails_to_transfer_ends_in_error()
    {
        var sources = Sources("Scanner");
        // Cut inside its header, so the scanner cannot read the page's image info and the transfer fails.
        File.WriteAllBytes(Path.Combine(sources, "Scanner", "01.bmp"), Bmp(4, 4)[..20]);

        var (code, events) = await Run(sources, "--acquire", "--source", "Scanner", "--outdir", Path.Combine(sources, "out"));

        Assert.Equal(1, code);
        // Exactly one error event is expected, and it names the transfer stage.
        Assert.Equal("TransferError", Assert.Single(OfType(events, "error")).GetProperty("stage").GetString());
        Assert.Equal("error", Complete(events).GetProperty("outcome").GetString());
    }
}
