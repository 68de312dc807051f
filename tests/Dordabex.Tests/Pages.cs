/*
 * Builds PNG test pages pixel by pixel from a caller's colour function and stamps their resolution
 * in pixels per inch. It also reads images and their dpi back for assertions. Text lays a rotated
 * pattern of word-like dashes over Draw. Temporary gives a caller a fresh folder, and Callback
 * turns a lambda into an IProgress.
 */
using Dordabex.Engine;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata;
using SixLabors.ImageSharp.PixelFormats;

namespace Dordabex.Tests;

/// <summary>Draws test pages and reads image files back.</summary>
internal static class Pages
{
    /// <summary>
    /// Fills every row through ProcessPixelRows, calling pixel(x, y) once per pixel, then sets the
    /// dpi and saves in the format ImageSharp picks from the path's extension; returning the path
    /// lets calls be nested.
    /// </summary>
    public static string Draw(string path, int width, int height, double dpi, Func<int, int, Rgb24> pixel)
    {
        using var image = new Image<Rgb24>(width, height);
        image.ProcessPixelRows(rows =>
        {
            for (var y = 0; y < height; y++)
            {
                var row = rows.GetRowSpan(y);
                for (var x = 0; x < width; x++) row[x] = pixel(x, y);
            }
        });
        // The unit is set first so the resolution numbers below are read as dots per inch.
        image.Metadata.ResolutionUnits = PixelResolutionUnit.PixelsPerInch;
        image.Metadata.HorizontalResolution = image.Metadata.VerticalResolution = dpi;
        image.Save(path);
        return path;
    }

    public static readonly Rgb24 White = new(255, 255, 255), Black = new(0, 0, 0), Red = new(220, 30, 30), Blue = new(30, 30, 220);

    /// <summary>Lines of "words" 6 px high every 30 px, turned clockwise by the angle.</summary>
    public static string Text(string path, int width, int height, double angle) => Draw(path, width, height, 150, (x, y) =>
    {
        // Each pixel is rotated by the angle around the page centre to (u, v) on the upright page.
        // It is black only inside 120 px side and 150 px top and bottom margins, when v % 30 < 6
        // and u % 70 < 55: at angle 0, pixel (200, 183) has v % 30 = 3 but u % 70 = 60, so it
        // falls in a gap and stays white.
        var t = angle * Math.PI / 180;
        double dx = x - width / 2.0, dy = y - height / 2.0;
        double u = dx * Math.Cos(t) + dy * Math.Sin(t) + width / 2.0, v = -dx * Math.Sin(t) + dy * Math.Cos(t) + height / 2.0;
        var inText = u > 120 && u < width - 120 && v > 150 && v < height - 150;
        return inText && v % 30 < 6 && u % 70 < 55 ? Black : White;
    });

    public static Image<Rgb24> Read(string path) => Image.Load<Rgb24>(path);

    public static Image<Rgb24> Read(AcquiredPage page) => Read(page.Path);

    public static double Dpi(string path)
    {
        using var image = Image.Load(path);
        // Pixels per metre are multiplied by 0.0254 m per inch, so 11811 becomes 299.9994 and
        // rounds to 300; any other unit is returned as stored.
        return Math.Round(image.Metadata.ResolutionUnits == PixelResolutionUnit.PixelsPerMeter ? image.Metadata.HorizontalResolution * 0.0254 : image.Metadata.HorizontalResolution);
    }

    /// <summary>
    /// Each call makes a new, uniquely named folder under the system temp path.
    /// </summary>
    public static string Temporary() => Directory.CreateTempSubdirectory("dordabex-test-").FullName;
}

/// <summary>
/// Report runs the action at once on the reporting thread, with no synchronisation context in
/// between.
/// </summary>
internal sealed class Callback<T>(Action<T> action) : IProgress<T>
{
    public void Report(T value) => action(value);
}
