/*
 * Checks an image file before import and returns its metadata along with a small preview. Files
 * that are missing, larger than 200 MiB, have more than one frame, or exceed 120 million pixels
 * are refused with an exception.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;
using AutoAdvance.Core;

namespace AutoAdvance.Desktop;
internal static class Images
{
    public static (ImageMetadata Metadata, BitmapSource Thumbnail) Inspect(string file)
    {
        var info = new FileInfo(file);
        if (!info.Exists || info.Length > 200L * 1024 * 1024) throw new IOException("Image trop volumineuse ou absente.");
        using var stream = File.OpenRead(file);
        // OnLoad reads all pixels while the stream is open, so the frame stays usable after the
        // using statement disposes the stream.
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count != 1) throw new NotSupportedException("TIFF multipage non pris en charge dans ce prototype. Aucun fichier n'a ete importe.");
        var frame = decoder.Frames[0];
        if ((long)frame.PixelWidth * frame.PixelHeight > 120_000_000) throw new IOException("Image de plus de 120 megapixels.");
        var metadata = new ImageMetadata(frame.PixelWidth, frame.PixelHeight, frame.Format.BitsPerPixel, frame.Format.ToString(), frame.DpiX, frame.DpiY);
        var thumbnail = EditedImages.Small(frame, 220);
        return (metadata, thumbnail);
    }
}
