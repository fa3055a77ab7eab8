/*
 * Renders pool images with their edit histories into frozen WPF bitmaps and exports them. Every
 * render entry point, including the interactive snapshot, waits on one shared one-slot semaphore,
 * which also guards a single cached result keyed by the file hash plus the serialized recipe.
 * RenderCore is the common path: it hashes the stored original, checks its decoded size and format
 * against the image metadata, then either returns an untouched copy or runs ImageProcessor over a
 * raw pixel copy. OriginalSnapshot keeps decoded pixels in memory, plus a downsampled copy for
 * fast previews, so repeated edits skip decoding. ExportCurrent copies originals, writes edited
 * TIFFs or unchanged bytes, and re-verifies output hashes from the written provenance.
 */
using AutoAdvance.Core;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AutoAdvance.Desktop;

internal static class EditedImages
{
    /// <summary>
    /// Holds the original's rows in two forms, the full raster and, for 1 to 3 byte pixels, a
    /// preview no larger than 768 on its long edge; both are reused by every later render through
    /// this snapshot.
    /// </summary>
    internal sealed class OriginalSnapshot
    {
        private readonly byte[] _pixels;
        private readonly byte[] _interactivePixels;
        private readonly int _stride;
        private readonly int _interactiveStride;
        private readonly int _interactiveWidth;
        private readonly int _interactiveHeight;
        private readonly PoolImage _image;
        internal BitmapSource Original { get; }
        internal OriginalSnapshot(BitmapSource original, PoolImage image)
        {
            Original = original; _image = image;
            // Bytes per row, rounded up to whole bytes: a 3000-pixel Bgr24 row is (3000*24+7)/8 =
            // 9000 bytes.
            _stride = (original.PixelWidth * original.Format.BitsPerPixel + 7) / 8;
            _pixels = new byte[checked(_stride * original.PixelHeight)];
            original.CopyPixels(_pixels, _stride, 0);
            // A bounded full-frame preview keeps cumulative effects spatially coherent while bounding memory.
            // Exact export remains the source of truth and recomputes the complete-frame assignments at full size.
            double s = Math.Min(1, 768.0 / Math.Max(original.PixelWidth, original.PixelHeight));
            // Example: a 3000x2000 original gives s = 768/3000 = 0.256 and a 768x512 preview;
            // Math.Max keeps very thin images at least one pixel wide or tall.
            _interactiveWidth = Math.Max(1, (int)(original.PixelWidth * s)); _interactiveHeight = Math.Max(1, (int)(original.PixelHeight * s));
            int bpp = original.Format.BitsPerPixel / 8;
            // The separate preview is built only when shrinking happens and each pixel is a whole
            // 1, 2 or 3 bytes; otherwise both fields alias the full buffer, so interactive and
            // exact renders see identical pixels.
            if (s == 1 || bpp is not (1 or 2 or 3)) { _interactiveWidth = original.PixelWidth; _interactiveHeight = original.PixelHeight; _interactiveStride = _stride; _interactivePixels = _pixels; return; }
            _interactiveStride = _interactiveWidth * bpp; _interactivePixels = new byte[_interactiveStride * _interactiveHeight];
            // Nearest-neighbour sampling with integer division: in the 3000x2000 case, preview
            // pixel (1,1) reads source row 1*2000/512 = 3 and column 1*3000/768 = 3, copying bpp
            // bytes into a tightly packed row.
            for (int y = 0; y < _interactiveHeight; y++) for (int x = 0; x < _interactiveWidth; x++) Buffer.BlockCopy(_pixels, y * original.PixelHeight / _interactiveHeight * _stride + x * original.PixelWidth / _interactiveWidth * bpp, _interactivePixels, y * _interactiveStride + x * bpp, bpp);
        }
        /// <summary>
        /// Returns Original untouched for a neutral history; otherwise hands the full or preview
        /// buffer already held in memory to ImageProcessor instead of decoding the file again.
        /// </summary>
        internal Task<BitmapSource> RenderAsync(ImageHistory history, bool exact, CancellationToken token) => Task.Run(async () =>
        {
            // Shares the static Gate with the file-based renders, so a snapshot render never
            // overlaps one of them.
            await Gate.WaitAsync(token); try
            {
            history.Validate(_image.Id, _image.Sha256); if (history.Neutral) return Original; int samplesPerPixel = Original.Format.BitsPerPixel == 24 ? 3 : 1;
            // The limit is checked against the full image metadata even for a preview render, so
            // an image too large to edit fails the same way at both sizes.
            if ((long)_image.Metadata.Width * _image.Metadata.Height * samplesPerPixel > ImageProcessor.MaxSamples) throw new NotSupportedException(L.T("EditSizeLimit"));
            // exact selects the full raster; otherwise the preview dimensions and its packed
            // stride are used.
            int w = exact ? Original.PixelWidth : _interactiveWidth, h = exact ? Original.PixelHeight : _interactiveHeight, stride = exact ? _stride : _interactiveStride;
            var pixels = ImageProcessor.Process(exact ? _pixels : _interactivePixels, w, h, stride, Original.Format.ToString(), history, token);
            var result = BitmapSource.Create(w, h, Original.DpiX, Original.DpiY, Original.Format, Original.Palette, pixels, stride);
            result.Freeze(); return result;
            } finally { Gate.Release(); }
        }, token);
    }
    /// <summary>
    /// One-slot semaphore serializing every render and the _key/_cached pair below; once acquired
    /// it is released in finally, including on cancellation or failure.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Single-entry cache of the last edited render; a neutral render returns before it is stored,
    /// so only processed results are reused.
    /// </summary>
    private static string? _key; private static BitmapSource? _cached;
    /// <summary>
    /// Decodes the original through RenderCore with an empty history; images over 24 million pixels
    /// are shrunk to 4096 on the long edge, so such a snapshot's exact renders use that reduced
    /// size.
    /// </summary>
    internal static Task<OriginalSnapshot> LoadOriginalAsync(string root, PoolImage image, CancellationToken token) => Task.Run(async () =>
    {
        await Gate.WaitAsync(token); try
        {
        var neutral = new ImageHistory(image.Id, image.Sha256, Array.Empty<ImageOperation>(), 0, 1);
        return new OriginalSnapshot(RenderCore(root, image, neutral, token, (long)image.Metadata.Width * image.Metadata.Height > 24_000_000 ? 4096 : 0), image);
        } finally { Gate.Release(); }
    }, token);
    /// <summary>
    /// Render and RenderAsync pass the result of recipe.Snapshot() rather than the history itself;
    /// the managed thread id is attached to failures to show which pool thread rendered.
    /// </summary>
    internal static Task<BitmapSource> RenderAsync(string root, PoolImage image, ImageHistory recipe, CancellationToken token = default) => Task.Run(async () =>
    {
        await Gate.WaitAsync(token);
        try { return RenderCore(root, image, recipe.Snapshot(), token); }
        catch (Exception x) { x.Data["RenderThread"] = Environment.CurrentManagedThreadId; throw; }
        finally { Gate.Release(); }
    }, token);
    /// <summary>
    /// Synchronous twin of RenderAsync; it blocks the calling thread on Gate until the slot is
    /// free.
    /// </summary>
    internal static BitmapSource Render(string root, PoolImage image, ImageHistory recipe, CancellationToken token = default)
    {
        Gate.Wait(token); try { return RenderCore(root, image, recipe.Snapshot(), token); } finally { Gate.Release(); }
    }
    /// <summary>
    /// For an edited recipe RenderCore ignores the neutral edge and renders at full size, then
    /// Small reduces it to 220 on the long edge; a neutral one is already reduced inside
    /// RenderCore, so Small only copies it again.
    /// </summary>
    internal static Task<BitmapSource> ThumbnailAsync(string root, PoolImage image, ImageHistory recipe, CancellationToken token = default) => Task.Run(async () =>
    {
        await Gate.WaitAsync(token);
        try { return Small(RenderCore(root, image, recipe, token, 220), 220); }
        catch (Exception x) { x.Data["RenderThread"] = Environment.CurrentManagedThreadId; throw; }
        finally { Gate.Release(); }
    }, token);
    /// <summary>
    /// Same size rule as LoadOriginalAsync: above 24 million pixels an unedited preview is capped
    /// at 4096 on the long edge.
    /// </summary>
    internal static Task<BitmapSource> PreviewAsync(string root, PoolImage image, ImageHistory recipe, CancellationToken token = default) =>
        Task.Run(async () => { await Gate.WaitAsync(token); try { return RenderCore(root, image, recipe, token, (long)image.Metadata.Width * image.Metadata.Height > 24_000_000 ? 4096 : 0); } catch (Exception x) { x.Data["RenderThread"] = Environment.CurrentManagedThreadId; throw; } finally { Gate.Release(); } }, token);

    /// <summary>
    /// Copies pixels and palette into a new frozen bitmap, so the result no longer depends on the
    /// source frame; 209,715,200 bytes is the 200 MiB cap named in the message.
    /// </summary>
    internal static BitmapSource Detach(BitmapSource frame)
    {
        int stride = checked((frame.PixelWidth * frame.Format.BitsPerPixel + 7) / 8);
        long bytes = (long)stride * frame.PixelHeight; if (bytes > 209_715_200L) throw new NotSupportedException("Detached raster exceeds 200 MiB; original retained.");
        byte[] pixels = new byte[(int)bytes]; frame.CopyPixels(pixels, stride, 0);
        var result = BitmapSource.Create(frame.PixelWidth, frame.PixelHeight, frame.DpiX, frame.DpiY, frame.Format, frame.Palette is null ? null : new BitmapPalette(frame.Palette.Colors.ToArray()), pixels, stride);
        result.Freeze(); return result;
    }
    /// <summary>
    /// Never enlarges, since s is capped at 1. Example: 4000x3000 with edge 220 gives s = 0.055,
    /// about 220x165, and Detach then makes that copy independent.
    /// </summary>
    internal static BitmapSource Small(BitmapSource frame, int edge)
    {
        double s = Math.Min(1, edge / (double)Math.Max(frame.PixelWidth, frame.PixelHeight)); return Detach(s == 1 ? frame : new TransformedBitmap(frame, new ScaleTransform(s,s)));
    }

    /// <summary>
    /// Shared render path, run only while holding Gate. The file is hashed before the cache lookup,
    /// so a changed file is rejected even when a cached result exists; the position is rewound
    /// afterwards for decoding.
    /// </summary>
    private static BitmapSource RenderCore(string root, PoolImage image, ImageHistory recipe, CancellationToken token, int neutralEdge = 0)
    {
        recipe.Validate(image.Id, image.Sha256); token.ThrowIfCancellationRequested();
        using var file = File.OpenRead(CaptureSession.SafeFile(root, image.FileName));
        if (file.Length == 0 || file.Length > 209_715_200L || Convert.ToHexString(SHA256.HashData(file)) != image.Sha256) throw new IOException("Original hash mismatch.");
        // The key combines the file hash and the serialized recipe, so a change to either misses
        // the cache.
        file.Position = 0; var key = image.Sha256 + JsonSerializer.Serialize(recipe);
        if (key == _key && _cached is not null) return _cached;
        int samplesPerPixel = image.Metadata.BitsPerPixel == 24 ? 3 : 1;
        if (!recipe.Neutral && (long)image.Metadata.Width * image.Metadata.Height * samplesPerPixel > ImageProcessor.MaxSamples) throw new NotSupportedException(L.T("EditSizeLimit"));
        var frame = BrokerConnection.DeliveryFrame(file);
        // The decoded frame must match the recorded width, height and bit depth before its pixels
        // are used.
        if (frame.PixelWidth != image.Metadata.Width || frame.PixelHeight != image.Metadata.Height || frame.Format.BitsPerPixel != image.Metadata.BitsPerPixel) throw new InvalidDataException("Original pixel metadata mismatch.");
        if ((long)frame.PixelWidth * frame.PixelHeight > 120_000_000) throw new NotSupportedException("Preview exceeds 120 MP; original retained.");
        // Unedited images skip the format check and the processor; they are copied or shrunk but
        // never cached.
        if (recipe.Neutral) { token.ThrowIfCancellationRequested(); return neutralEdge > 0 ? Small(frame, neutralEdge) : Detach(frame); }
        // Only 8 and 16-bit grey and 24-bit RGB or BGR are editable; the sample count below is 3
        // for the colour formats and 1 for grey.
        if (frame.Format != PixelFormats.Gray8 && frame.Format != PixelFormats.Gray16 && frame.Format != PixelFormats.Rgb24 && frame.Format != PixelFormats.Bgr24) throw new NotSupportedException(L.T("EditInvalid"));
        int frameSamplesPerPixel = frame.Format == PixelFormats.Rgb24 || frame.Format == PixelFormats.Bgr24 ? 3 : 1;
        if ((long)frame.PixelWidth * frame.PixelHeight * frameSamplesPerPixel > ImageProcessor.MaxSamples) throw new NotSupportedException(L.T("EditSizeLimit"));
        int stride = checked((frame.PixelWidth * frame.Format.BitsPerPixel + 7) / 8);
        var pixels = new byte[checked(stride * frame.PixelHeight)]; frame.CopyPixels(pixels, stride, 0);
        pixels = ImageProcessor.Process(pixels, frame.PixelWidth, frame.PixelHeight, stride, frame.Format.ToString(), recipe, token);
        var result = BitmapSource.Create(frame.PixelWidth, frame.PixelHeight, frame.DpiX, frame.DpiY, frame.Format, frame.Palette, pixels, stride);
        // The cache is updated only after a final cancellation check, so a cancelled render never
        // replaces the cached entry.
        result.Freeze(); token.ThrowIfCancellationRequested(); _key = key; _cached = result; return result;
    }
    /// <summary>
    /// Hex SHA-256 of the packed pixel rows, independent of how the file was encoded.
    /// </summary>
    internal static string PixelHash(BitmapSource frame){
        int stride = (frame.PixelWidth*frame.Format.BitsPerPixel+7)/8; var pixels=new byte[checked(stride*frame.PixelHeight)]; frame.CopyPixels(pixels,stride,0); return Convert.ToHexString(SHA256.HashData(pixels));
    }
    /// <summary>
    /// Each export goes into a fresh GUID-named folder, so earlier exports are not overwritten;
    /// images are written in slot order.
    /// </summary>
    internal static async Task<string> ExportCurrent(CaptureSession session,string parent,CancellationToken token=default){
        session.BeginRecoveryOperation();
        using var preparation=session.PrepareOutput();
        var manifest=session.Manifest();var ordered=manifest.Images.OrderBy(i=>i.Slot).ToArray();
        var dest=Path.Combine(Path.GetFullPath(parent),"AutoAdvance-current-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(dest);
        var originals=Path.Combine(dest,"originals");Directory.CreateDirectory(originals);
        var outputs=new List<object>();var copied=new List<PoolImage>();
        foreach(var image in ordered){
            token.ThrowIfCancellationRequested();
            // Single throws unless exactly one history exists for the image.
            var history=manifest.ImageHistories.Single(h=>h.ImageId==image.Id);
            // Originals are renamed to the image id plus their extension; File.Copy with false
            // refuses to overwrite, and the copy is re-hashed before use.
            var originalName=image.Id.ToString("N")+Path.GetExtension(image.FileName);
            File.Copy(CaptureSession.SafeFile(session.Root,image.FileName),Path.Combine(originals,originalName),false);
            using(var copiedStream=File.OpenRead(Path.Combine(originals,originalName))){
                if(Convert.ToHexString(SHA256.HashData(copiedStream))!=image.Sha256)throw new IOException("Original hash mismatch.");
            }
            copied.Add(image with { FileName = originalName });
            // Edited outputs are TIFFs named by one-based slot and id, so slot 0 gives
            // 001-<id>.tiff.
            BitmapSource frame; string name=$"{image.Slot+1:D3}-{image.Id:N}.tiff";
            if(history.Neutral){
                // Never decode and re-encode an unedited selection: keep bit-exact original bytes.
                name=$"{image.Slot+1:D3}-{image.Id:N}{Path.GetExtension(image.FileName)}";
                File.Copy(Path.Combine(originals,originalName),Path.Combine(dest,name));
            } else {
                frame=await RenderAsync(session.Root,image,history,token);
                await Task.Run(()=>{
                    token.ThrowIfCancellationRequested();
                    // Zip-compressed TIFF written with CreateNew, so an existing file is never
                    // replaced, and flushed to disk before its hash is taken.
                    var encoder = new TiffBitmapEncoder { Compression = TiffCompressOption.Zip };
                    encoder.Frames.Add(BitmapFrame.Create(frame));
                    using var stream = new FileStream(Path.Combine(dest, name), FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    encoder.Save(stream);
                    stream.Flush(true);
                }, token);
            }
            using var output=File.OpenRead(Path.Combine(dest,name));
            // The recorded hash comes from the bytes actually on disk, which the verification pass
            // below compares against.
            outputs.Add(new{ imageId=image.Id,source=image.Slot,originalSha256=image.Sha256,history,basis="Current",file=name,sha256=Convert.ToHexString(SHA256.HashData(output))});
        }
        token.ThrowIfCancellationRequested();
        // The copied manifest names the renamed originals, so the originals folder matches its own
        // files.
        CaptureSession.AtomicJson(Path.Combine(originals,"manifest.json"),manifest with{Images=copied});
        CaptureSession.AtomicJson(Path.Combine(dest,"provenance.json"),new{version=1,complete=true,basis="Current",images=outputs,note="Individual rasters; originals and histories are in originals. This is not TWAIN File transfer."});
        // Reads provenance back from disk and checks the completion flag, the record count against
        // the images exported, and every file's hash before the session is told the export
        // finished.
        await Task.Run(() => {
        using var completion=JsonDocument.Parse(File.ReadAllText(Path.Combine(dest,"provenance.json")));
        if(!completion.RootElement.GetProperty("complete").GetBoolean()||
            completion.RootElement.GetProperty("images").GetArrayLength()!=ordered.Length)
            throw new IOException("Incomplete export provenance.");
        foreach(var record in completion.RootElement.GetProperty("images").EnumerateArray()){
            token.ThrowIfCancellationRequested();
            using var file=File.OpenRead(CaptureSession.SafeFile(dest,record.GetProperty("file").GetString()!));
            if(Convert.ToHexString(SHA256.HashData(file))!=record.GetProperty("sha256").GetString())
                throw new IOException("Export verification failed.");
        }
        // Completion is reported to the session only when at least one image was exported.
        if(ordered.Length>0)session.VerifyExportCompletion();
        }, token);
        return dest;
    }
}
