/*
 * Runs saving, splitting, print layout, draft cleanup, settings profiles and text export through
 * the program's classes, on documents built in a temporary root. Document creates a session under
 * root/documents and adds pages drawn as PNGs, 100 + i by 140 px with a red left half, so pages
 * differ by width. Each test gets its own root and ScanEngine, and Dispose disposes the engine
 * before removing the folder. Saved PDFs are checked by opening them with PdfSharpCore in import
 * mode and counting their pages.
 */
using System.Drawing;
using System.Text.RegularExpressions;
using Dordabex.Core;
using Dordabex.Desktop;
using Dordabex.Engine;
using PdfSharpCore.Pdf.IO;

namespace Dordabex.Tests;

/// <summary>Saving, splitting, printing geometry, drafts, profiles and text export, through the program's own classes.</summary>
public sealed class JobTests : IDisposable
{
    private readonly string root = Pages.Temporary();
    /// <summary>
    /// Used by the batch export, which runs its saves through the engine.
    /// </summary>
    private readonly ScanEngine engine = new();

    public void Dispose()
    {
        engine.Dispose();
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Creating a folder that already exists succeeds, so repeated calls with one name return the
    /// same full path; Document relies on this for root/documents.
    /// </summary>
    private string Folder(string name) => Directory.CreateDirectory(Path.Combine(root, name)).FullName;

    private DocumentSession Document(string name, int pages)
    {
        var document = DocumentSession.Create(Path.Combine(Folder("documents"), name));
        for (var i = 0; i < pages; i++)
        {
            var image = Pages.Draw(Path.Combine(root, $"page{i}.png"), 100 + i, 140, 100, (x, _) => x < 50 ? Pages.Red : Pages.White);
            document.AddFromFile(image, $"Лист {i + 1}", 100 + i, 140, 100, 100);
        }
        return document;
    }

    /// <summary>
    /// Import mode is enough to count pages and does not allow changing the file.
    /// </summary>
    private static int PdfPages(string path)
    {
        using var pdf = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        return pdf.PageCount;
    }

    [Fact]
    public void DocumentsOfSeveralPagesSaveAsOnePdfOneTiffOrNumberedImages()
    {
        var document = Document(Guid.NewGuid().ToString("N"), 3);
        var ids = document.Pages.Select(p => p.Id).ToArray();
        var output = Folder("out");
        var settings = new ScanSettings { OutputFolder = output, NextNumber = 7 };

        // An explicit file name uses no number: the result keeps NextNumber at 7.
        var pdf = document.Materialize(ids, settings, Path.Combine(output, "doc.pdf"), false, CancellationToken.None, DateTime.Now);
        Assert.Equal((Path.Combine(output, "doc.pdf"), 7), (pdf.Path, pdf.NextNumber));
        Assert.Equal(3, PdfPages(pdf.Path));
        // Saving again to an existing path throws instead of overwriting the first PDF.
        Assert.ThrowsAny<IOException>(() => document.Materialize(ids, settings, pdf.Path, false, CancellationToken.None, DateTime.Now));

        var tiff = document.Materialize(ids, settings with { Format = ExportFormat.Tiff }, Path.Combine(output, "doc.tiff"), false, CancellationToken.None, DateTime.Now);
        using (var frames = Pages.Read(tiff.Path))
            Assert.Equal(3, frames.Frames.Count);

        // Without a path each page becomes its own numbered image from the default template,
        // starting at 7.
        var images = document.Materialize(ids, settings with { Format = ExportFormat.Png }, CancellationToken.None, DateTime.Now);
        Assert.Equal(["Скан_007.png", "Скан_008.png", "Скан_009.png"], images.Select(Path.GetFileName));
        Assert.All(images, path => Assert.True(File.Exists(path)));
        // 1 PDF + 1 TIFF + 3 PNG = 5 files in the folder.
        Assert.Equal(5, Directory.GetFiles(output).Length);
    }

    [Fact]
    public void RawSourcesGoOnlyWhileTheyMatchTheirRecordAndTheSavedFileTakesTheirPlace()
    {
        var document = Document(Guid.NewGuid().ToString("N"), 3);
        var ids = document.Pages.Select(p => p.Id).ToArray();
        var output = Folder("out");
        var store = new CapturedFileStore(document);
        // Each page is copied as its own sheet and recorded with number i + 1 and the sheet's
        // current hash.
        var sheets = ids.Select((id, i) =>
        {
            var sheet = Path.Combine(output, $"Скан_{i + 1:000}.png");
            File.Copy(document.GetCurrentPath(id), sheet);
            store.Record([id], sheet, i + 1);
            return sheet;
        }).ToArray();
        // Appending to sheet 2 changes its content, so it no longer matches its record.
        File.AppendAllText(sheets[1], "changed after saving");
        // The lookup still returns a recorded sheet by page id.
        Assert.Equal(sheets[0], store.GetSavedPath(ids[0]));

        var saved = document.Materialize(ids, new ScanSettings { NextNumber = 4 }, Path.Combine(output, "Скан_004.pdf"), false, CancellationToken.None, DateTime.Now);
        // Only sheets whose files still match their record are deleted: sheets 1 and 3 go, sheet 2
        // is kept with one warning naming it.
        var cleanup = document.RemoveRawSources(ids, saved, CancellationToken.None);
        Assert.Equal((2, 1), (cleanup.Deleted, cleanup.Kept));
        Assert.Contains("Скан_002.png", Assert.Single(cleanup.Warnings));
        Assert.Equal([false, true, false], sheets.Select(File.Exists));
        var entries = store.Entries();
        Assert.Equal(ids.Order(), entries.Select(e => e.PageId).Order());
        // Every entry now points to the saved PDF, with its number 4 and its hash, in place of the
        // removed sheets.
        Assert.All(entries, e => Assert.Equal((saved.Path, 4, CapturedFileStore.Sha256(saved.Path)), (e.Path, e.Number, e.Sha256)));
    }

    [Fact]
    public async Task SplittingFivePagesByTwoWritesThreePdfsAndStopsAtACollisionKeepingTheFinishedOnes()
    {
        var document = Document(Guid.NewGuid().ToString("N"), 5);
        var ids = document.Pages.Select(p => p.Id).ToArray();
        var settings = new ScanSettings { OutputFolder = Folder("split"), FilenameTemplate = "Справка_<##>" };
        // Five pages in groups of two: 2, 2 and 1 pages.
        var groups = BatchPlan.FixedCount(ids, 2);
        var result = await BatchExporter.ExportAsync(engine, document, groups, settings);
        Assert.Equal((null, null, false), (result.FailedGroup, result.Error, result.Cancelled));
        // <##> pads the group number to two digits, starting from 01.
        Assert.Equal(["Справка_01.pdf", "Справка_02.pdf", "Справка_03.pdf"], result.Files.Select(Path.GetFileName));
        Assert.Equal([2, 2, 1], result.Files.Select(PdfPages));

        // A file that appears under the second name while the first one is being written.
        var again = settings with { OutputFolder = Folder("collision") };
        var collision = Path.Combine(again.OutputFolder, "Справка_02.pdf");
        var stopped = await BatchExporter.ExportAsync(engine, document, groups, again,
            progress: new Callback<DocumentProgress>(p => { if (p.Completed == 1) File.WriteAllText(collision, "someone else's"); }));
        // The batch stops at group 2 with an error saying the file already exists; it reports a
        // failure, not a cancellation.
        Assert.Equal((2, false), (stopped.FailedGroup, stopped.Cancelled));
        Assert.Contains("уже существует", stopped.Error);
        // The finished first file is kept; the foreign file is left untouched.
        Assert.Equal([Path.Combine(again.OutputFolder, "Справка_01.pdf")], stopped.Files);
        Assert.Equal("someone else's", File.ReadAllText(collision));
        // Previewing the same plan now throws, as its planned names are already taken.
        Assert.Throws<InvalidOperationException>(() => BatchExporter.PreviewFiles(document, groups, again, DateTime.Now));
    }

    [Fact]
    public void PrintLayoutFitsOrKeepsTheRealSizeAndRefusesAnOversizedPageAt100Percent()
    {
        // An A4 page at 300 dpi is 826.67 × 1169.33 hundredths of an inch.
        var a4 = new Size(2480, 3508);
        // A4 at 300 dpi is 2480 / 300 × 100 = 826.67 by 3508 / 300 × 100 = 1169.33 hundredths of
        // an inch.
        var fit = WindowsPrinting.LayoutRectangle(a4, 300, 300, new RectangleF(25, 25, 800, 1100), PrintScale.Fit);
        // Height is the limit: scale 1100 / 1169.33 ≈ 0.9407, so the width is 826.67 × 0.9407 ≈
        // 777.65 and the image is centred across: X = 25 + (800 − 777.65) / 2 ≈ 36.18.
        Assert.Equal((1100f, 25f), (MathF.Round(fit.Height, 2), fit.Y));
        Assert.Equal(777.65, fit.Width, 2);
        Assert.Equal(25 + (800 - fit.Width) / 2, fit.X, 3);
        // At actual size the page is centred in 850 × 1200: X = (850 − 826.67) / 2 = 11.67 and Y =
        // (1200 − 1169.33) / 2 = 15.33.
        var actual = WindowsPrinting.LayoutRectangle(a4, 300, 300, new RectangleF(0, 0, 850, 1200), PrintScale.ActualSize);
        Assert.Equal((826.67, 11.67, 15.33), (Math.Round(actual.Width, 2), Math.Round(actual.X, 2), Math.Round(actual.Y, 2)));
        // At 100% a page larger than the printable area throws rather than being cropped; a zero
        // resolution throws an ArgumentException.
        Assert.Throws<InvalidOperationException>(() => WindowsPrinting.LayoutRectangle(a4, 300, 300, new RectangleF(25, 25, 800, 1100), PrintScale.ActualSize));
        Assert.Throws<ArgumentException>(() => WindowsPrinting.LayoutRectangle(a4, 0, 300, new RectangleF(0, 0, 800, 1100), PrintScale.Fit));
        // 2000 × 1000 into 800 × 600: scale 0.4 gives 800 × 400, centred vertically at Y = (600 −
        // 400) / 2 = 100.
        Assert.Equal(new Rectangle(0, 100, 800, 400), WindowsPrinting.FitRectangle(new Size(2000, 1000), new Rectangle(0, 0, 800, 600)));
    }

    [Fact]
    public void OldDraftsMoveToRecoveryOnlyWhenSavedOrEmptyAndComeBack()
    {
        var documents = Folder("documents");
        var recovery = Path.Combine(root, "recovery");
        var empty = Document(Guid.NewGuid().ToString("N"), 0);
        var saved = Document(Guid.NewGuid().ToString("N"), 2);
        var sheet = Path.Combine(Folder("out"), "Скан_001.pdf");
        // The saved document has its pages written to a PDF and recorded in its capture record.
        saved.Materialize([.. saved.Pages.Select(p => p.Id)], new ScanSettings(), sheet, false, CancellationToken.None, DateTime.Now);
        new CapturedFileStore(saved).Record([.. saved.Pages.Select(p => p.Id)], sheet, 1);
        var unsaved = Document(Guid.NewGuid().ToString("N"), 1);
        var active = Document(Guid.NewGuid().ToString("N"), 0);
        foreach (var folder in new[] { empty, saved, unsaved, active }.Select(d => d.DirectoryPath))
            foreach (var file in Directory.GetFiles(folder))
                File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(file.EndsWith("captured-files.json") ? -30.9 : -31));

        // The active document is never offered, so three candidates remain out of four.
        var candidates = DraftCleanup.Preview(documents, active.DirectoryPath, DateTimeOffset.UtcNow);
        Assert.Equal(3, candidates.Count);
        Assert.True(candidates.Single(c => c.DirectoryPath == saved.DirectoryPath).CanArchive);
        var refused = candidates.Single(c => c.DirectoryPath == unsaved.DirectoryPath);
        Assert.False(refused.CanArchive);
        // The unsaved document cannot be archived, and its reason names captured-files.json.
        Assert.Contains("captured-files.json", refused.Reason);

        // Archive returns the moved location, which Restore takes below; archiving the unsaved one
        // throws.
        var moved = DraftCleanup.Archive(documents, recovery, active.DirectoryPath, saved.DirectoryPath, DateTimeOffset.UtcNow);
        Assert.Throws<InvalidOperationException>(() => DraftCleanup.Archive(documents, recovery, active.DirectoryPath, unsaved.DirectoryPath, DateTimeOffset.UtcNow));
        // ArchiveEmpty moves only the empty document, leaving the active and unsaved ones in
        // documents.
        Assert.Equal(1, DraftCleanup.ArchiveEmpty(documents, recovery, active.DirectoryPath));
        Assert.Equal(new[] { active.DirectoryPath, unsaved.DirectoryPath }.Order(StringComparer.Ordinal), Directory.GetDirectories(documents).Order(StringComparer.Ordinal));
        DraftCleanup.Restore(documents, recovery, moved);
        // After restoring, the saved document opens again with both of its pages.
        Assert.Equal(2, DocumentSession.Open(saved.DirectoryPath).Pages.Count);
    }

    [Fact]
    public void ProfilesStoreKeepsReplacesAndDeletesNamedSettings()
    {
        var path = Path.Combine(root, "profiles.json");
        var store = new SettingsStore(path);
        store.Save("Паспорт", new ScanSettings { Dpi = 300 });
        store.Save("Чеки", new ScanSettings { Color = ScanColor.Gray });
        // Saving under an existing name replaces that profile; a new store over the same file sees
        // 600, so the change reached disk.
        store.Save("Паспорт", new ScanSettings { Dpi = 600 });
        Assert.Equal(600, new SettingsStore(path).Load()["Паспорт"].Dpi);
        store.Delete("Чеки");
        Assert.Equal(["Паспорт"], store.Load().Keys);
        // A blank name is rejected with this message, and a profile with an invalid DPI of 5 is
        // also rejected.
        Assert.Equal("Введите название профиля длиной до 100 символов.", Assert.Throws<ArgumentException>(() => store.Save(" ", new ScanSettings())).Message);
        Assert.Throws<ArgumentException>(() => store.Save("Плохой", new ScanSettings { Dpi = 5 }));
        // Neither failed save added anything: one profile remains.
        Assert.Single(store.Load());
    }

    [Fact]
    public void RecognisedTextSavesAsUtf8TextAndAsRtfThatReadBackTheSame()
    {
        // The text holds braces, a backslash and non-ASCII letters, each of which RTF must escape.
        const string text = "Счёт № 42 {итог}\nInvoice \\ total: 1 500 ₽";
        var txt = Path.Combine(root, "Текст.txt");
        // The .txt output is read back with the default UTF-8 decoding and must equal the input
        // exactly.
        TextExport.Save(txt, text, true);
        Assert.Equal(text, File.ReadAllText(txt));
        var rtf = Path.Combine(root, "Текст.rtf");
        TextExport.Save(rtf, text, true);
        var raw = File.ReadAllText(rtf);
        Assert.StartsWith(@"{\rtf1", raw);
        // Every character in the RTF is ASCII, so non-ASCII text must be written as escapes.
        Assert.True(raw.All(c => c < 128));
        // The body runs from after the "\fs24 " control word up to, but not including, the closing
        // brace.
        var body = raw[raw.IndexOf(@"\fs24 ", StringComparison.Ordinal)..^1][@"\fs24 ".Length..];
        var read = Regex.Replace(body, @"\\u(-?\d+)\?|\\par\n|\\([\\{}])", m =>
            m.Groups[1].Success ? ((char)short.Parse(m.Groups[1].Value)).ToString() : m.Groups[2].Success ? m.Groups[2].Value : "\n");
        Assert.Equal(text, read);
        // With overwrite false an existing file throws an IOException.
        Assert.Throws<IOException>(() => TextExport.Save(rtf, text, false));
    }
}
