/*
 * Checks the engine's image processing on pictures drawn with the Pages helpers: import with and
 * without compression, PDF export and its cancellation, skew detection and rotation, paper
 * background cleaning and two-sided sheet composition. Each test gets its own temporary root and a
 * NAPS2 ScanningContext whose file storage lives there. Dispose releases the context first, then
 * deletes the folder holding its storage. Results are checked by saving rendered images as PNG and
 * reading their pixels back with ImageSharp.
 */
using Dordabex.Engine;
using NAPS2.Images;
using NAPS2.ImportExport;
using NAPS2.Scan;
using NAPS2.Util;
using PdfSharpCore.Pdf.IO;

namespace Dordabex.Tests;

public sealed class ImagingTests : IDisposable
{
    private readonly string root = Pages.Temporary();
    private readonly ScanningContext context;

    /// <summary>
    /// File storage under root keeps every file the context writes inside the folder that Dispose
    /// removes.
    /// </summary>
    public ImagingTests() => context = new ScanningContext(new ImageContext()) { FileStorageManager = new FileStorageManager(root) };

    public void Dispose()
    {
        context.Dispose();
        Directory.Delete(root, true);
    }

    private string File(string name) => Path.Combine(root, name);

    [Fact]
    public async Task CompressionDownsamplesColourTo200DpiAndKeepsBlackAndWhite()
    {
        // 600 × 300 px at 300 dpi, red on the left half and blue on the right: colour content.
        var colour = Pages.Draw(File("colour.png"), 600, 300, 300, (x, y) => x < 300 ? Pages.Red : Pages.Blue);
        using (var page = await PdfPreparation.ImportAsync(context, colour, compress: true))
        using (var image = page.Render())
            Assert.Equal((400, 200, 200f), (image.Width, image.Height, MathF.Round(image.HorizontalResolution)));

        // A black column every 7th pixel on white: pure black-and-white content.
        var text = Pages.Draw(File("text.png"), 600, 300, 300, (x, y) => x % 7 == 0 ? Pages.Black : Pages.White);
        using (var page = await PdfPreparation.ImportAsync(context, text, compress: true))
        using (var image = page.Render())
            Assert.Equal((600, 300, 300f, ImagePixelFormat.BW1), (image.Width, image.Height, image.HorizontalResolution, image.UpdateLogicalPixelFormat()));

        // Compressed pages reach the PDF as JPEG: each must keep its own picture.
        var swapped = Pages.Draw(File("swapped.png"), 600, 300, 300, (x, y) => x < 300 ? Pages.Blue : Pages.Red);
        // The swapped page has the opposite colours, so if both pages came out with the same
        // picture the check below would see it.
        await BoundedPdfExporter.ExportAsync(context, [colour, swapped], File("compressed.pdf"), compress: true);
        var left = new List<bool>();
        // Reads the exported PDF back page by page through the same context.
        await foreach (var page in new ImageImporter(context).Import(File("compressed.pdf"), null, new ProgressHandler(null, default)))
        {
            using (page) using (var image = page.Render()) image.Save(File("rendered.png"), ImageFileFormat.Png);
            using var rendered = Pages.Read(File("rendered.png"));
            // A quarter of the width across and halfway down lies in the left half, red on the
            // first page and blue on the second.
            var pixel = rendered[rendered.Width / 4, rendered.Height / 2];
            left.Add(pixel.R > pixel.B);
        }
        Assert.Equal([true, false], left);
    }

    [Fact]
    public async Task PdfOfTwentyPagesHasEveryPageAtItsSizeAndACancelledOneIsDeleted()
    {
        // Twenty pages whose widths run from 100 to 119 px at 72 dpi, so each pixel is one point
        // and each page's width identifies it.
        var paths = Enumerable.Range(0, 20).Select(i => Pages.Draw(File($"p{i:00}.png"), 100 + i, 144, 72, (_, _) => Pages.White)).ToArray();
        var output = File("out.pdf");
        await BoundedPdfExporter.ExportAsync(context, paths, output, compress: false);
        using (var pdf = PdfReader.Open(output, PdfDocumentOpenMode.Import))
        {
            Assert.Equal(20, pdf.PageCount);
            // Page widths must come out as 100 to 119 points in order and every height as 144
            // points.
            Assert.Equal(Enumerable.Range(0, 20).Select(i => 100.0 + i), pdf.Pages.Cast<PdfSharpCore.Pdf.PdfPage>().Select(p => Math.Round(p.Width.Point)));
            Assert.All(pdf.Pages.Cast<PdfSharpCore.Pdf.PdfPage>(), p => Assert.Equal(144, Math.Round(p.Height.Point)));
        }

        using var stop = new CancellationTokenSource();
        var cancelled = File("cancelled.pdf");
        // Cancels once 18 pages are done, while the export is still in progress.
        var progress = new Callback<DocumentProgress>(p => { if (p.Completed == 18) stop.Cancel(); });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => BoundedPdfExporter.ExportAsync(context, paths, cancelled, false, null, stop.Token, progress));
        // A cancelled export leaves no file behind; out.pdf stays the only PDF in root.
        Assert.False(System.IO.File.Exists(cancelled));
        Assert.Single(Directory.GetFiles(root, "*.pdf"));
    }

    [Fact]
    public void StraightenerFindsTheSkewAndTurningItBackLeavesAStraightPage()
    {
        // A page of text drawn with a skew of 3, in the same units the angle is checked in below.
        using var skewed = context.ImageContext.Load(Pages.Text(File("skewed.png"), 1000, 1300, 3));
        var angle = PageStraightener.FindCorrectionAngle(skewed);
        Assert.NotNull(angle);
        // Only the size is checked, from 2.8 to 3.2, since the sign depends on which way the
        // correction turns.
        Assert.InRange(Math.Abs(angle.Value), 2.8, 3.2);
        using var straight = PageStraightener.RotateWithoutCropping(skewed, angle.Value);
        // After turning by the found angle no further correction is found, and a level page also
        // yields none.
        Assert.Null(PageStraightener.FindCorrectionAngle(straight));
        using var level = context.ImageContext.Load(Pages.Text(File("level.png"), 1000, 1300, 0));
        Assert.Null(PageStraightener.FindCorrectionAngle(level));
    }

    [Fact]
    public void RotatingWithoutCroppingKeepsEverySourcePixel()
    {
        // Dark blocks in the four corners: a rotation that cut the corners would lose their ink.
        using var page = context.ImageContext.Load(Pages.Draw(File("corners.png"), 400, 300, 200, (x, y) => (x < 40 || x >= 360) && (y < 40 || y >= 260) ? Pages.Black : Pages.White));
        // A 6-unit turn must enlarge the canvas on both axes instead of cutting the corners off.
        using var turned = PageStraightener.RotateWithoutCropping(page, 6);
        Assert.True(turned.Width > 400 && turned.Height > 300);
        Assert.Equal((200f, 200f), (turned.HorizontalResolution, turned.VerticalResolution));
        turned.Save(File("turned.png"), ImageFileFormat.Png);
        static double Ink(string path)
        {
            using var image = Pages.Read(path);
            double ink = 0;
            // Ink sums 255 minus the red channel over all pixels, so white counts nothing and
            // black counts 255 per pixel.
            image.ProcessPixelRows(rows => { for (var y = 0; y < rows.Height; y++) foreach (var p in rows.GetRowSpan(y)) ink += 255 - p.R; });
            return ink;
        }
        // The turned page must keep the corners' ink to within 3%, allowing for smoothing along
        // the rotated edges.
        Assert.InRange(Ink(File("turned.png")) / Ink(File("corners.png")), 0.97, 1.03);
    }

    [Fact]
    public void PaperCleanerLightensATintedPageAndLeavesAWhiteOne()
    {
        var grey = new SixLabors.ImageSharp.PixelFormats.Rgb24(228, 226, 222);
        using var tinted = context.ImageContext.Load(Pages.Draw(File("tinted.png"), 320, 320, 200, (x, y) => y % 40 < 4 && x > 40 && x < 280 ? Pages.Black : grey));
        using var cleaned = PaperBackgroundCleaner.Apply(tinted, 100);
        Assert.NotNull(cleaned);
        cleaned.Save(File("cleaned.png"), ImageFileFormat.Png);
        using (var result = Pages.Read(File("cleaned.png")))
        {
            // (160, 20) lies between lines (20 mod 40 = 20 ≥ 4) and must be lifted to near white;
            // (160, 1) lies on a line and stays dark.
            Assert.True(result[160, 20].R >= 250 && result[160, 20].B >= 250);
            Assert.True(result[160, 1].R < 60);
        }
        using var white = context.ImageContext.Load(Pages.Draw(File("white.png"), 320, 320, 200, (x, y) => y % 40 < 4 ? Pages.Black : Pages.White));
        // A page that is already white gives null: there is nothing to clean.
        Assert.Null(PaperBackgroundCleaner.Apply(white, 100));
    }

    [Fact]
    public void ComposerPlacesBothSidesOnA4AndRefusesWhatDoesNotFit()
    {
        // Two ID cards, 85.6 × 54 mm at 300 dpi: red above blue.
        using var front = context.ImageContext.Load(Pages.Draw(File("front.png"), 1011, 638, 300, (_, _) => Pages.Red));
        using var back = context.ImageContext.Load(Pages.Draw(File("back.png"), 1011, 638, 300, (_, _) => Pages.Blue));
        using var sheet = SheetComposer.Compose(front, back, dpi: 200, marginMm: 10, gapMm: 10);
        // An A4 sheet at 200 dpi: 210 / 25.4 × 200 = 1653.5 → 1654 px wide, 297 / 25.4 × 200 =
        // 2338.6 → 2339 px high.
        Assert.Equal((1654, 2339, 200f), (sheet.Width, sheet.Height, sheet.HorizontalResolution));
        sheet.Save(File("sheet.png"), ImageFileFormat.Png);
        using (var result = Pages.Read(File("sheet.png")))
        {
            // The block is 54 + 10 + 54 mm high, centred on 297 mm: the front's middle is at 116.5 mm
            // and the back's at 180.5 mm; both are centred across the page.
            static int Px(double mm) => (int)(mm / 25.4 * 200);
            // 827 px is the sheet's horizontal middle; the block of 118 mm starts at 89.5 mm, so
            // the front spans 89.5–143.5 mm and the back 153.5–207.5 mm.
            Assert.Equal(Pages.Red, result[827, Px(116.5)]);
            Assert.Equal(Pages.Blue, result[827, Px(180.5)]);
            // 148.5 mm is the middle of the 10 mm gap, left white.
            Assert.Equal(Pages.White, result[827, Px(148.5)]);
            // The cards start 62.2 mm from the left edge, so 5 mm in is still white margin.
            Assert.Equal(Pages.White, result[Px(5), Px(116.5)]);
        }

        // An A4-sized page at 100 dpi: two of them cannot fit on one sheet with margins, so
        // Compose throws.
        using var a4 = context.ImageContext.Load(Pages.Draw(File("a4.png"), 827, 1169, 100, (_, _) => Pages.Red));
        Assert.Throws<InvalidOperationException>(() => SheetComposer.Compose(a4, a4));
        // With reduceToFit both pages are scaled down; the default sheet is also 1654 px wide, the
        // width of A4 at 200 dpi.
        using var reduced = SheetComposer.Compose(a4, a4, reduceToFit: true);
        Assert.Equal(1654, reduced.Width);
    }
}
