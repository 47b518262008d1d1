using DalleRio.Core;
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace DalleRio;

/// <summary>Shop-photo decoding for the local-first cashier. The stored file is untrusted disk data,
/// so a failure is ordinary control - the tile falls back to the letter, no error UI or logging.</summary>
internal static class ProductImages
{
    /// <summary>
    /// Returns null for null bytes or any decode failure the filter catches, so callers must handle
    /// a missing image. A maxEdge of zero or less decodes at full size.
    /// </summary>
    public static BitmapSource? Decode(byte[]? bytes, int maxEdge = 0)
    {
        if (bytes is null) return null;
        try
        {
            using var stream = new MemoryStream(bytes);
            // Scaled decode: products display in a few dozen device pixels, and decoding a
            // full-size frame would spend memory for nothing.
            if (maxEdge <= 0) return Load(stream);
            // Reads only the header to learn the dimensions before the real decode.
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation,
                BitmapCacheOption.None).Frames[0];
            bool wide = frame.PixelWidth >= frame.PixelHeight;
            // Never upscales: a 120×80 photo with maxEdge 200 keeps a long edge of 120.
            int longEdge = Math.Min(maxEdge, Math.Max(frame.PixelWidth, frame.PixelHeight));
            stream.Position = 0;
            // Only the long edge is set; WPF derives the other, so a 400×200 photo at maxEdge 100
            // decodes to 100×50.
            return Load(stream, wide ? longEdge : 0, wide ? 0 : longEdge);  // proportional: long edge = maxEdge
        }
        catch (Exception ex) when (ex is FileFormatException or NotSupportedException
            or ArgumentException or IOException) { return null; }
    }

    /// <summary>Reduces the chosen shop photo to a small JPEG. This bounds local
    /// storage and UI decode time while keeping the image visibly product-specific.</summary>
    public static byte[] Thumbnail(string file)
    {
        // The file size is checked before opening it, so an oversized file never reaches the
        // decoder.
        if (new FileInfo(file).Length > 25_000_000) throw new ShopException("اختار صورة حجمها أقل من 25 ميجابايت.");
        try
        {
            using FileStream source = File.OpenRead(file);
            // A decompression bomb declares enormous pixel dimensions: validate before decoding, or
            // the decoder itself spends the memory the machine cannot afford.
            BitmapFrame frame = BitmapDecoder.Create(source, BitmapCreateOptions.DelayCreation,
                BitmapCacheOption.None).Frames[0];
            // A limit of 80 million pixels, computed in long so that width times height cannot
            // overflow int.
            if (frame.PixelWidth <= 0 || frame.PixelHeight <= 0 ||
                (long)frame.PixelWidth * frame.PixelHeight > 80_000_000)
                throw new ShopException("اختار صورة بأبعاد أصغر.");
            bool wide = frame.PixelWidth >= frame.PixelHeight;  // proportional shrink along the long edge
            source.Position = 0;
            // Long edge capped at 256 pixels, with the short edge kept proportional.
            var image = Load(source, wide ? Math.Min(frame.PixelWidth, 256) : 0, wide ? 0 : Math.Min(frame.PixelHeight, 256));
            var encoder = new JpegBitmapEncoder { QualityLevel = 83 };
            encoder.Frames.Add(BitmapFrame.Create(image));
            using var memory = new MemoryStream();
            encoder.Save(memory);
            return memory.ToArray();
        }
        catch (Exception ex) when (ex is FileFormatException or NotSupportedException or ArgumentException)
        { throw new ShopException("الصورة غير صالحة. اختار ملف JPEG أو PNG."); }
    }

    private static BitmapImage Load(Stream stream, int width = 0, int height = 0)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.StreamSource = stream;
        bitmap.CacheOption = BitmapCacheOption.OnLoad;  // bytes read eagerly: stream may close after this method
        bitmap.DecodePixelWidth = width;
        bitmap.DecodePixelHeight = height;
        bitmap.EndInit();
        bitmap.Freeze();                                // required for use across the dispatcher thread
        return bitmap;
    }
}
