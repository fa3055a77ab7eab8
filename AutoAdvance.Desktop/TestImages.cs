using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace AutoAdvance.Desktop;
/// <summary>
/// Synthetic inputs for the self-test modes: deterministic ramps, no scanner and no patient data.
/// </summary>
internal static class TestImages
{
    internal static string Generate(string folder)
    {
        Directory.CreateDirectory(folder);
        // The names sort in import order: the smoke test expects the 16-bit image in slot 1 and a
        // fifth image to land in overflow behind its four positions. Existing files are
        // overwritten, so generating twice into one folder gives the same five inputs.
        Save(new PngBitmapEncoder(), Path.Combine(folder, "01_gray8.png"), Ramp(640, 480, PixelFormats.Gray8));
        Save(new TiffBitmapEncoder(), Path.Combine(folder, "02_gray16.tif"), Ramp(1200, 900, PixelFormats.Gray16));
        Save(new PngBitmapEncoder(), Path.Combine(folder, "03_rgb24.png"), Ramp(640, 480, PixelFormats.Rgb24));
        // A BMP in BGR order is what a native TWAIN transfer leaves on disk.
        Save(new BmpBitmapEncoder(), Path.Combine(folder, "04_bgr24.bmp"), Ramp(480, 640, PixelFormats.Bgr24));
        // Odd dimensions give rows whose length is not a multiple of four.
        Save(new TiffBitmapEncoder(), Path.Combine(folder, "05_gray8_odd.tif"), Ramp(641, 481, PixelFormats.Gray8));
        return folder;
    }

    /// <summary>
    /// Checks the Memory wire byte for byte against rasters built here by hand, on odd widths so
    /// every row carries padding. Throws on the first difference.
    /// </summary>
    internal static void TransferFixtures()
    {
        string folder = Path.Combine(Paths.Data, "transfer-fixtures-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // Both extremes, both sides of the byte boundary, 12-bit full scale and the top bit. Row 1
        // holds them reversed, so a bottom-up raster cannot match.
        ushort[] samples = [0, 1, 255, 256, 4095, 32768, 65535];
        byte[] gray16 = samples.Concat(samples.Reverse()).SelectMany(v => new[] { (byte)v, (byte)(v >> 8) }).ToArray();
        Wire(Path.Combine(folder, "gray16.tif"), new TiffBitmapEncoder(), PixelFormats.Gray16, 7, 2, 16, gray16);
        Wire(Path.Combine(folder, "gray8.png"), new PngBitmapEncoder(), PixelFormats.Gray8, 3, 2, 8, [0, 128, 255, 1, 2, 3]);
        // The PNG may decode as BGR; the wire must still carry R, G, B in that order.
        Wire(Path.Combine(folder, "rgb24.png"), new PngBitmapEncoder(), PixelFormats.Rgb24, 3, 2, 24, [255, 0, 0, 0, 255, 0, 0, 0, 255, 1, 2, 3, 4, 5, 6, 7, 8, 9]);
    }

    static void Wire(string path, BitmapEncoder encoder, PixelFormat format, int width, int height, int depth, byte[] pixels)
    {
        int row = width * depth / 8, stride = (row + 3) / 4 * 4;
        Save(encoder, path, BitmapSource.Create(width, height, 96, 96, format, null, pixels, row));
        string original = MainWindow.Hash(path);
        byte[] wire = BrokerConnection.MemoryRaster(path);
        // A 24-byte little-endian header ("AAM2", width, height, depth, stride, size), then the
        // rows top-down, each padded with zeros to a whole DWORD.
        var expected = new byte[24 + stride * height];
        int[] header = [0x324D4141, width, height, depth, stride, stride * height];
        for (int i = 0; i < header.Length; i++) BinaryPrimitives.WriteInt32LittleEndian(expected.AsSpan(i * 4), header[i]);
        for (int y = 0; y < height; y++) Array.Copy(pixels, y * row, expected, 24 + y * stride, row);
        if (!wire.AsSpan().SequenceEqual(expected)) throw new Exception("Memory wire differs from the expected raster: " + Path.GetFileName(path));
        if (MainWindow.Hash(path) != original) throw new Exception("Memory transfer changed the original: " + Path.GetFileName(path));
    }

    /// <summary>
    /// A diagonal ramp over the full sample range: black top left, white bottom right, so a
    /// flipped, cropped or depth-reduced image shows.
    /// </summary>
    static BitmapSource Ramp(int width, int height, PixelFormat format)
    {
        int bytes = format.BitsPerPixel / 8, stride = width * bytes, max = bytes == 2 ? 65535 : 255;
        var pixels = new byte[stride * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int value = (int)((long)(x + y) * max / (width + height - 2)), at = y * stride + x * bytes;
                if (bytes == 2) { pixels[at] = (byte)value; pixels[at + 1] = (byte)(value >> 8); }
                else if (bytes == 1) pixels[at] = (byte)value;
                // Colour channels run in different directions, so swapped channels show too.
                else { pixels[at] = (byte)value; pixels[at + 1] = (byte)(y * 255 / (height - 1)); pixels[at + 2] = (byte)(255 - value); }
            }
        return BitmapSource.Create(width, height, 96, 96, format, null, pixels, stride);
    }

    static void Save(BitmapEncoder encoder, string path, BitmapSource image)
    {
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
