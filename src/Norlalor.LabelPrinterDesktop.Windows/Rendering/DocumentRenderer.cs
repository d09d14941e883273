/*
 * Turns a rendered label image into a black-and-white PNG for printing. RenderContent decodes the
 * bytes into a Pixels grid and rotates it a quarter turn clockwise when its orientation differs
 * from the label's. It then converts each pixel to gray luminance, applies Atkinson dithering
 * against a black and white palette in place, and encodes the grid back to PNG. Alpha is carried
 * through unchanged at every step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Norlalor.LabelPrinterDesktop.Core.Common;
using Norlalor.LabelPrinterDesktop.Core.Rendering;

namespace Norlalor.LabelPrinterDesktop.Windows.Rendering;

/// <inheritdoc />
public class DocumentRenderer : IDocumentRenderer
{
    /// <summary>
    /// Quantization picks only from these two colors, so every output pixel is pure black or white
    /// in RGB.
    /// </summary>
    private static readonly Color[] BlackWhitePalette = [Color.Black, Color.White];

    /// <inheritdoc />
    public byte[] RenderContent(byte[] image, Millimeters width, Millimeters height)
    {
        var pixels = GetPixels(image);

        // A square counts as portrait on either side. For example, an 800×400 px screenshot is
        // landscape and a 50×100 mm label is portrait, so the image is rotated to 400×800.
        var needsRotating = IsLandscape(pixels.Width, pixels.Height) != IsLandscape(width, height);
        if (needsRotating)
        {
            pixels = RotateClockwise(pixels);
        }

        ConvertToGrayscale(pixels);
        ApplyAtkinsonDithering(pixels, BlackWhitePalette);

        return GetImage(pixels);
    }

    private static Pixels RotateClockwise(Pixels pixels)
    {
        // The result swaps width and height, and source (x, y) lands at (Height − 1 − y, x). For
        // example, in a 3×2 image the top-left pixel (0, 0) ends at (1, 0), the top-right corner
        // of the 2×3 result.
        var result = Pixels.Create(pixels.Height, pixels.Width);

        for (var y = 0; y < pixels.Height; y++)
        {
            for (var x = 0; x < pixels.Width; x++)
            {
                result[pixels.Height - y - 1, x] = pixels[x, y];
            }
        }

        return result;
    }

    private static void ConvertToGrayscale(Pixels pixels)
    {
        for (var y = 0; y < pixels.Height; y++)
        {
            for (var x = 0; x < pixels.Width; x++)
            {
                pixels[x, y] = ConvertToGrayscale(pixels[x, y]);
            }
        }
    }

    private static Color ConvertToGrayscale(Color pixel)
    {
        // human-eye-perceived luminance, ITU-R BT.709
        // https://en.wikipedia.org/wiki/Rec._709_luma_coefficients
        var luminance = (int)Math.Round((0.2126 * pixel.R) + (0.7152 * pixel.G) + (0.0722 * pixel.B));
        // The weights sum to 1, so the rounded value stays within 0–255. For example, pure red
        // (255, 0, 0) becomes gray 54.
        return Color.FromArgb(pixel.A, luminance, luminance, luminance);
    }

    /// <summary>
    /// https://en.wikipedia.org/wiki/Atkinson_dithering
    /// </summary>
    private static void ApplyAtkinsonDithering(Pixels pixels, IReadOnlyCollection<Color> palette)
    {
        // Pending error for each pixel is keyed by its coordinates. Keys that fall outside the
        // image are added but never read, so at the edges that share of the error is dropped.
        var errors = new Dictionary<(int X, int Y), QuantizationError>();

        for (var y = 0; y < pixels.Height; y++)
        {
            for (var x = 0; x < pixels.Width; x++)
            {
                // Error already pushed here by earlier pixels is added first and clamped to 0–255,
                // and the corrected value is then quantized.
                var altered = pixels[x, y] + errors.GetValueOrDefault((x, y));
                var quantized = Quantize(altered, palette);

                // Each of the six neighbours gets one eighth of the error, so only three quarters
                // of it spreads. For example, gray 100 becomes black and each neighbour gets
                // +12.5.
                var error = QuantizationError.From(altered, quantized) / 8;

                pixels[x, y] = quantized;

                // All targets lie to the right or below, so they are still unvisited in this
                // row-by-row scan and each error is complete before it is read.
                Accumulate(errors, (x + 1, y), error);
                Accumulate(errors, (x + 2, y), error);
                Accumulate(errors, (x - 1, y + 1), error);
                Accumulate(errors, (x, y + 1), error);
                Accumulate(errors, (x + 1, y + 1), error);
                Accumulate(errors, (x, y + 2), error);
            }
        }
    }

    private static void Accumulate(Dictionary<(int X, int Y), QuantizationError> errors, (int X, int Y) key, QuantizationError error)
    {
        errors[key] = errors.GetValueOrDefault(key) + error;
    }

    private static Color Quantize(Color pixel, IEnumerable<Color> palette)
    {
        // Picks the nearest palette color by squared RGB distance. For a gray value v, black wins
        // below 128 and white from 128 up, since 3v² < 3(255 − v)² only when v < 127.5.
        var closestQuantizedColor = palette.MinBy(quantized =>
        {
            return Math.Pow(quantized.R - pixel.R, 2) + Math.Pow(quantized.G - pixel.G, 2) + Math.Pow(quantized.B - pixel.B, 2);
        });

        return Color.FromArgb(pixel.A, closestQuantizedColor.R, closestQuantizedColor.G, closestQuantizedColor.B);
    }

    private static Pixels GetPixels(byte[] image)
    {
        // Bitmap decodes the encoded bytes, and GetPixel copies one pixel at a time into the grid.
        using var inputStream = new MemoryStream(image);
        using var bitmap = new Bitmap(inputStream);

        var pixels = Pixels.Create(width: bitmap.Width, height: bitmap.Height);
        for (var y = 0; y < bitmap.Height; y += 1)
        {
            for (var x = 0; x < bitmap.Width; x += 1)
            {
                pixels[x, y] = bitmap.GetPixel(x, y);
            }
        }

        return pixels;
    }

    private static byte[] GetImage(Pixels pixels)
    {
        // A new Bitmap of this size uses 32-bit ARGB, so the alpha values set below reach the PNG.
        using var result = new Bitmap(pixels.Width, pixels.Height);
        for (var y = 0; y < result.Height; y += 1)
        {
            for (var x = 0; x < result.Width; x += 1)
            {
                result.SetPixel(x, y, pixels[x, y]);
            }
        }

        using var outputStream = new MemoryStream();
        result.Save(outputStream, System.Drawing.Imaging.ImageFormat.Png);
        return outputStream.ToArray();
    }

    private static bool IsLandscape<T>(T width, T height) where T : IComparable<T>
    {
        return width.CompareTo(height) > 0;
    }

    /// <summary>
    /// Wraps a row-major [y, x] array behind an [x, y] indexer, so Width is dimension 1 and Height
    /// is dimension 0.
    /// </summary>
    private readonly record struct Pixels(Color[,] Data)
    {
        public int Width { get; } = Data.GetLength(1);

        public int Height { get; } = Data.GetLength(0);

        public Color this[int x, int y]
        {
            get => Data[y, x];
            set => Data[y, x] = value;
        }

        public static Pixels Create(int width, int height) => new(new Color[height, width]);
    }

    /// <summary>
    /// Holds the per-channel difference between a pixel before and after quantization as doubles,
    /// so the eighths are rounded only when added to a pixel.
    /// </summary>
    private readonly record struct QuantizationError(double R, double G, double B)
    {
        public static QuantizationError From(Color scanned, Color quantized)
        {
            return new(
                scanned.R - quantized.R,
                scanned.G - quantized.G,
                scanned.B - quantized.B
            );
        }

        public static QuantizationError operator +(QuantizationError left, QuantizationError right)
        {
            return new(left.R + right.R, left.G + right.G, left.B + right.B);
        }

        public static QuantizationError operator *(QuantizationError error, double numerator)
        {
            return new(error.R * numerator, error.G * numerator, error.B * numerator);
        }

        public static QuantizationError operator /(QuantizationError error, double denominator)
        {
            return new(error.R / denominator, error.G / denominator, error.B / denominator);
        }

        /// <summary>
        /// Each channel is rounded and clamped to 0–255, because Color.FromArgb rejects values
        /// outside that range, and alpha is kept.
        /// </summary>
        public static Color operator +(Color pixel, QuantizationError error)
        {
            return Color.FromArgb(pixel.A, Add(pixel.R, error.R), Add(pixel.G, error.G), Add(pixel.B, error.B));

            static int Add(byte pixelComponent, double errorComponent)
            {
                return Math.Clamp(pixelComponent + (int)Math.Round(errorComponent), 0, 255);
            }
        }
    }
}
