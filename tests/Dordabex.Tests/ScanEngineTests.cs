using System.Diagnostics;
using Dordabex.Core;
using Dordabex.Engine;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace Dordabex.Tests;

/// <summary>The tests that start a scanner worker share its environment variables, so they run one at a time.</summary>
[CollectionDefinition("Scanner worker", DisableParallelization = true)]
public sealed class ScannerWorkerCollection;

[Collection("Scanner worker")]
public sealed class ScanEngineTests : IDisposable
{
    /// <summary>
    /// Device key handed straight to ScanAsync by the tests that skip ListSourcesAsync.
    /// </summary>
    internal const string StandInKey = "STANDIN|Стенд-сканер";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test writes under its own root.
    /// </summary>
    private readonly string root = Pages.Temporary();
    private readonly ScanEngine engine = new();

    public ScanEngineTests() => UseStandIn(Paper("paper", 3));

    public void Dispose()
    {
        engine.Dispose();
        // The recursive delete takes every sheet, PDF and document folder the test created.
        Directory.Delete(root, true);
    }

    /// <summary>Sheets of 600 × 800 px at 300 dpi, each a different shade.</summary>
    internal string Paper(string name, int sheets)
    {
        var folder = Directory.CreateDirectory(Path.Combine(root, name)).FullName;
        for (var i = 0; i < sheets; i++)
            Pages.Draw(Path.Combine(folder, $"{i}.png"), 600, 800, 300, (x, y) => x < 300 ? new((byte)(40 * i), 120, 200) : Pages.White);
        return folder;
    }

    /// <summary>
    /// The variables are read by the next worker that starts, so changing them between two scans
    /// changes the paper the second scan sees.
    /// </summary>
    internal static void UseStandIn(string paper)
    {
        Environment.SetEnvironmentVariable("DORDABEX_SCANNER_WORKER", Path.Combine(AppContext.BaseDirectory, "ScannerWorker"));
        Environment.SetEnvironmentVariable("STANDIN_SCANNER_PAPER", paper);
    }

    /// <summary>
    /// Exceptions and cancellation raised by the enumerator surface from this await.
    /// </summary>
    private static async Task<List<AcquiredPage>> All(IAsyncEnumerable<AcquiredPage> pages)
    {
        var list = new List<AcquiredPage>();
        await foreach (var page in pages) list.Add(page);
        return list;
    }

    [Fact]
    public async Task StandInScannerIsListedAndDeliversEveryPageAtTheRequestedDpi()
    {
        var catalog = await engine.ListSourcesAsync();
        Assert.Empty(catalog.Warnings);
        var device = Assert.Single(catalog.Sources);
        var caps = await engine.GetCapabilitiesAsync(device.Key);
        Assert.Equal((true, true, true), (caps.Flatbed, caps.Feeder, caps.Duplex));
        Assert.Contains(300, caps.Dpi);

        var settings = new ScanSettings { DeviceKey = device.Key, Source = ScanSource.AutomaticFeeder, Dpi = 150, Color = ScanColor.Gray };
        var pages = await All(engine.ScanAsync(settings, false, 0));
        Assert.Equal(3, pages.Count);
        // 600 × 800 px sheets at 300 dpi scanned at 150 dpi come back as 300 × 400 px, and the
        // feeder delivers all three sheets.
        Assert.All(pages, p => Assert.Equal((300, 400, 150.0, 150.0), (p.Width, p.Height, p.DpiX, p.DpiY)));
        using (var first = Pages.Read(pages[2]))
            Assert.True(first[10, 10].R == first[10, 10].G && first[10, 10].G == first[10, 10].B);
        // The flatbed delivers one page even though the paper folder holds three.
        Assert.Single(await All(engine.ScanAsync(settings with { Source = ScanSource.Flatbed }, false, 0)));
        var preview = Assert.Single(await All(engine.ScanAsync(settings with { Dpi = 300 }, true, 0)));
        // A preview ignores the requested 300 dpi: 600 px at 100 dpi gives 200 px.
        Assert.Equal((200, 100.0), (preview.Width, preview.DpiX));

        await Assert.ThrowsAsync<IOException>(() => engine.GetCapabilitiesAsync("TWAIN 64|Нет такого"));
    }

    [Fact]
    public async Task WithoutAReachableWorkerTheCatalogCarriesAWarning()
    {
        // A worker path that does not exist turns into a warning naming the path rather than an
        // exception from ListSourcesAsync.
        Environment.SetEnvironmentVariable("DORDABEX_SCANNER_WORKER", Path.Combine(root, "missing-worker"));
        var missing = await engine.ListSourcesAsync();
        Assert.Empty(missing.Sources);
        Assert.Contains("missing-worker", Assert.Single(missing.Warnings));

        // The real worker keeps its own Windows check and ends with code 1 here.
        Environment.SetEnvironmentVariable("DORDABEX_SCANNER_WORKER", Path.Combine(AppContext.BaseDirectory, "Dordabex.Scanning"));
        var windowsOnly = await engine.ListSourcesAsync();
        Assert.Empty(windowsOnly.Sources);
        Assert.Single(windowsOnly.Warnings);
        // The failure only shows once the sequence is enumerated, which All does.
        await Assert.ThrowsAsync<IOException>(async () => await All(engine.ScanAsync(new ScanSettings(), false, 0)));
    }

    [Fact]
    public async Task CancellingAScanStopsTheWorkerAfterThePagesReceived()
    {
        using var stop = new CancellationTokenSource();
        var received = new List<AcquiredPage>();
        var settings = new ScanSettings { DeviceKey = StandInKey, Source = ScanSource.AutomaticFeeder };
        var watch = Stopwatch.StartNew();
        // ThrowsAny accepts TaskCanceledException as well as OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(async () =>
        {
            await foreach (var page in engine.ScanAsync(settings, false, 0, stop.Token))
            {
                received.Add(page);
                // Cancelling right after the first page means the next MoveNext must throw.
                stop.Cancel();
            }
        });
        Assert.Single(received);
        Assert.True(File.Exists(received[0].Path));
        // Three sheets were available, yet one page arrives and its file is kept; finishing well
        // under five seconds shows the worker was stopped rather than left to run.
        Assert.True(watch.ElapsedMilliseconds < 5000);
    }

    [Fact]
    public async Task EditsTurnRecolourAndCropARealImage()
    {
        // Red on the left half, blue on the right, 40 × 20 px at 200 dpi.
        var path = Pages.Draw(Path.Combine(root, "halves.png"), 40, 20, 200, (x, _) => x < 20 ? Pages.Red : Pages.Blue);
        using (var left = Pages.Read(await engine.EditAsync(path, PageEdit.RotateLeft, null)))
            Assert.Equal((20, 40, Pages.Blue, Pages.Red), (left.Width, left.Height, left[10, 5], left[10, 35]));
        using (var right = Pages.Read(await engine.EditAsync(path, PageEdit.RotateRight, null)))
            Assert.Equal((Pages.Red, Pages.Blue), (right[10, 5], right[10, 35]));
        using (var turned = Pages.Read(await engine.EditAsync(path, PageEdit.Rotate180, null)))
            Assert.Equal((40, 20, Pages.Blue, Pages.Red), (turned.Width, turned.Height, turned[5, 10], turned[35, 10]));
        using (var gray = Pages.Read(await engine.EditAsync(path, PageEdit.Grayscale, null)))
            Assert.True(gray[5, 5].R == gray[5, 5].G && gray[5, 5].G == gray[5, 5].B && gray[5, 5].R is > 0 and < 255);
        using (var bw = Pages.Read(await engine.EditAsync(path, PageEdit.BlackWhite, null)))
            Assert.Equal((Pages.Black, Pages.Black), (bw[5, 5], bw[35, 5]));
        var crop = await engine.EditAsync(path, PageEdit.Crop, new CropArea(0.5, 0, 0.5, 0.5));
        // Read as fractions of the page, the area gives 20 × 10 px from the blue half, keeping the
        // source's 200 dpi.
        Assert.Equal((20, 10, 200.0), (crop.Width, crop.Height, crop.DpiX));
        using (var cropped = Pages.Read(crop))
            Assert.Equal(Pages.Blue, cropped[0, 0]);
        // Crop with no area is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => engine.EditAsync(path, PageEdit.Crop, null));
    }

    /// <summary>A page with known Russian and English words, rendered from a PDF by the importer; with a caption, also a picture with that caption under it.</summary>
    private async Task<AcquiredPage> TextPage(string? caption = null)
    {
        // The caption length goes into the file name, so the plain page (words.pdf) and the
        // captioned one (words17.pdf) do not overwrite each other.
        var pdf = Path.Combine(root, $"words{caption?.Length}.pdf");
        using (var document = new PdfDocument())
        {
            var page = document.AddPage();
            using var graphics = XGraphics.FromPdfPage(page);
            // Unicode encoding lets the Cyrillic line be written as real characters.
            var font = new XFont("DejaVu Sans", 28, XFontStyle.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode));
            graphics.DrawString("Сканирование документов", font, XBrushes.Black, 60, 120);
            graphics.DrawString("Invoice number 2026", font, XBrushes.Black, 60, 200);
            if (caption != null)
            {
                // A black box stands in for a picture; the caption's baseline at 580 sits just
                // below its bottom edge at 540.
                graphics.DrawRectangle(XBrushes.Black, 60, 300, 460, 240);
                graphics.DrawString(caption, font, XBrushes.Black, 60, 580);
            }
            document.Save(pdf);
        }
        // A one-page PDF must import as exactly one page.
        return Assert.Single(await All(engine.ImportAsync(pdf)));
    }

    [Fact]
    public async Task RecognitionReadsRussianAndEnglishWords()
    {
        var page = await TextPage();
        // The plus sign combines two languages in one pass.
        var text = await engine.RecognizeAsync(page.Path, "rus+eng");
        Assert.Contains("Сканирование документов", text);
        Assert.Contains("Invoice number 2026", text);
        // A language the engine does not offer is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => engine.RecognizeAsync(page.Path, "deu"));
        // The engine tags a caption's line apart from the body's; its words are read all the same.
        Assert.Contains("Figure 1. Scanner", await engine.RecognizeAsync((await TextPage("Figure 1. Scanner")).Path, "eng"));
    }

    [Fact]
    public async Task SearchablePdfCarriesTheRecognisedText()
    {
        var document = DocumentSession.Create(Path.Combine(root, "doc"));
        var page = await TextPage();
        var id = document.AddFromFile(page.Path, "Страница 1", page.Width, page.Height, page.DpiX, page.DpiY).Id;
        var output = Path.Combine(root, "searchable.pdf");
        // The page goes into the document first, because ExportAsync takes page ids rather than
        // files.
        await engine.ExportAsync(document, [id], output, new ScanSettings { SearchablePdf = true });
        // pdftotext, which must be on PATH, writes the PDF's text layer to standard output;
        // finding the words there shows the recognised text was embedded and not only the image.
        var text = Process.Start(new ProcessStartInfo("pdftotext", [output, "-"]) { RedirectStandardOutput = true })!.StandardOutput.ReadToEnd();
        Assert.Contains("Сканирование", text);
        Assert.Contains("Invoice", text);
    }

    [Fact]
    public async Task ManualDuplexInterleavesTheFrontsWithTheReversedBacks()
    {
        var document = DocumentSession.Create(Path.Combine(root, "duplex"));
        var saved = new List<Guid>();
        var settings = new ScanSettings { DeviceKey = StandInKey, Source = ScanSource.Feeder };
        // Each saved page's id is recorded in capture order: the three fronts first, then the
        // three backs as the worker delivered them.
        var done = await ManualDuplexCapture.RunAsync(document, token => engine.ScanAsync(settings, false, 0, token),
            (fronts, _) =>
            {
                Assert.Equal(3, fronts);
                // The first pass reports three fronts; switching the paper here makes the back
                // pass read a different folder.
                UseStandIn(Paper("backs", 3));
                return Task.FromResult<bool?>(true);
            },
            id => { saved.Add(id); return Task.CompletedTask; });
        Assert.True(done);
        // Backs come in reverse, so front 1 pairs with the last back saved (saved[5]) and front 3
        // with the first (saved[3]).
        Assert.Equal([saved[0], saved[5], saved[1], saved[4], saved[2], saved[3]], document.Pages.Select(p => p.Id));

        UseStandIn(Paper("too-few", 2));
        // Two fronts and then a single back leave too few backs, which ends in an IOException.
        var refused = await Assert.ThrowsAsync<IOException>(() => ManualDuplexCapture.RunAsync(document, token => engine.ScanAsync(settings, false, 0, token),
            (_, _) =>
            {
                UseStandIn(Paper("one-back", 1));
                return Task.FromResult<bool?>(false);
            }, _ => Task.CompletedTask));
        Assert.StartsWith("Оборотов меньше", refused.Message);
        // Six pages from the first run plus three from this one: pages scanned before the refusal
        // stay in the document.
        Assert.Equal(9, document.Pages.Count);
    }

    [Fact]
    public async Task TwoScannedSidesMakeOneA4SheetAndMarginsWithoutRoomAreRefused()
    {
        var document = DocumentSession.Create(Path.Combine(root, "identity"));
        var flatbed = new ScanSettings { DeviceKey = StandInKey, Source = ScanSource.Flatbed, Dpi = 300 };
        var sides = new List<string>();
        for (var side = 0; side < 2; side++)
            foreach (var page in await All(engine.ScanAsync(flatbed, false, 0)))
                sides.Add(document.GetCurrentPath(document.AddFromFile(page.Path, $"Сторона {side + 1}", page.Width, page.Height, page.DpiX, page.DpiY).Id));
        var sheet = await engine.ComposeSheetAsync(sides[0], sides[1], horizontal: false, reduceToFit: false, dpi: 200, marginMm: 10, gapMm: 10);
        var added = document.AddFromFile(sheet.Path, "Копия удостоверения", sheet.Width, sheet.Height, sheet.DpiX, sheet.DpiY);
        // A4 at 200 dpi is 210 / 25.4 × 200 ≈ 1653.5 → 1654 by 297 / 25.4 × 200 ≈ 2338.6 → 2339
        // px; three pages means the two sides plus the sheet.
        Assert.Equal((3, 1654, 2339, 200.0), (document.Pages.Count, added.PixelWidth, added.PixelHeight, added.DpiX));

        // Two 105 mm margins take up the whole 210 mm width, so even with reduceToFit on, no room
        // is left for the sides.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => engine.ComposeSheetAsync(sides[0], sides[1], false, true, 200, 105, 0));
        Assert.StartsWith("Заданные поля не оставляют места на странице А4.", refused.Message);
    }
}
