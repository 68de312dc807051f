/*
 * Drives the desktop main window headlessly through its buttons and named controls, then checks
 * what it writes to its data folder. The constructor points XDG_DATA_HOME at a fresh temporary
 * folder, so the window's data lands under root/data/Dordabex, which Home mirrors, and Dispose
 * deletes it all. OnWindow runs its work on the shared headless session's dispatcher with a newly
 * shown MainWindow and closes the window afterwards, so each call starts the window afresh over
 * the same data folder. Find, Button, Named and Status locate controls by walking the window's
 * logical tree. Click raises the Click routed event directly instead of simulating pointer input.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Dordabex.Engine;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Dordabex.Core;
using Dordabex.Desktop;

namespace Dordabex.Tests;

/// <summary>
/// Builds the real App on the headless platform; the static Session starts once, when the class is
/// first used, and every test dispatches its window work onto it.
/// </summary>
public sealed class TestApp
{
    /// <summary>
    /// HeadlessUnitTestSession.StartNew is handed typeof(TestApp) and builds the application
    /// through this static method.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>One Avalonia session for the whole test run.</summary>
    public static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(TestApp));
}

/// <summary>
/// The program's window, started as App starts it, with its data folder in a temporary folder
/// (XDG_DATA_HOME), so these tests share the process environment with the scanner tests.
/// </summary>
[Collection("Scanner worker")]
public sealed class DesktopTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own empty root and no
    /// test sees another's documents or settings.
    /// </summary>
    private readonly string root = Pages.Temporary();
    private string Home => Path.Combine(root, "data", "Dordabex");

    /// <summary>
    /// This is set in the constructor so it is in place before any window starts; the "Scanner
    /// worker" collection keeps these tests from running at the same time as other tests in that
    /// collection, which share the process environment.
    /// </summary>
    public DesktopTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));

    /// <summary>
    /// Deletes recursively; any window has already been closed by OnWindow's finally.
    /// </summary>
    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// When open is not null it goes to the MainWindow constructor as a document folder to open at
    /// start. The finally closes the window even if the work throws, so a failure does not leave it
    /// open on the shared session.
    /// </summary>
    private static Task<T> OnWindow<T>(Func<MainWindow, Task<T>> work, string? open = null) => TestApp.Session.Dispatch(async () =>
    {
        var window = new MainWindow(open);
        window.Show();
        try { return await work(window); }
        finally { window.Close(); }
    }, CancellationToken.None);

    /// <summary>
    /// First throws when nothing matches, so a missing control fails the test at that point rather
    /// than returning null.
    /// </summary>
    private static T Find<T>(Window window, Func<T, bool> match) where T : Control =>
        window.GetLogicalDescendants().OfType<T>().First(match);

    /// <summary>
    /// A button matches either by its automation name or by plain string content, so both icon
    /// buttons and text buttons can be found by one label.
    /// </summary>
    private static Button Button(Window window, string name) => Find<Button>(window, b => AutomationProperties.GetName(b) == name || b.Content as string == name);

    /// <summary>
    /// RaiseEvent runs the Click handlers synchronously on the dispatcher thread; an async handler
    /// only runs up to its first await before Click returns.
    /// </summary>
    private static void Click(Window window, string name) => Button(window, name).RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    /// <summary>The status line: the footer's text, beside its "Стоп" button.</summary>
    private static string Status(Window window) =>
        Find<Grid>(window, g => g.Children.OfType<Button>().Any(b => b.Content as string == "Стоп")).Children.OfType<TextBlock>().First().Text ?? "";

    [Fact]
    public async Task WindowStartsWithItsWorkspaceAndThePageList()
    {
        // With no open argument the window starts on an empty workspace; the badge button is
        // looked up by its own text, which the assertion below also checks.
        var (pageList, badge, status) = await OnWindow(window => Task.FromResult((
            Find<ListBox>(window, _ => true),
            Button(window, "Pro · 300 ₽").Content as string,
            Status(window))));
        Assert.Equal(0, pageList.ItemCount);
        Assert.Equal("Pro · 300 ₽", badge);
        Assert.DoesNotContain("Ошибка", status);
        // current.txt holds the folder of the open document, so a fresh start must already have
        // created a document with a manifest.json inside it.
        Assert.True(File.Exists(File.ReadAllText(Path.Combine(Home, "current.txt")) + "/manifest.json"));
    }

    /// <summary>
    /// Unlike Button, this matches only the automation name, so it works for text boxes, combo
    /// boxes and numeric inputs.
    /// </summary>
    private static T Named<T>(Window window, string name) where T : Control => Find<T>(window, c => AutomationProperties.GetName(c) == name);

    /// <summary>
    /// Reopens the document from the folder named in current.txt, so checks see what reached disk,
    /// not what the window holds in memory.
    /// </summary>
    private DocumentSession Current() => DocumentSession.Open(File.ReadAllText(Path.Combine(Home, "current.txt")));

    [Fact]
    public async Task ClosingKeepsTheSettingsAndTheThemeAndReopeningRestoresThem()
    {
        // The first window only changes the two controls and closes; nothing explicitly saves, so
        // the values must be persisted by the window itself before or on closing.
        await OnWindow(window =>
        {
            Named<TextBox>(window, "Шаблон имени файла").Text = "Договор_<####>";
            Named<ComboBox>(window, "Тема оформления").SelectedIndex = 2;
            return Task.FromResult(0);
        });
        // A second window over the same data folder reads the values back, showing that reopening
        // restores them.
        var (template, theme) = await OnWindow(window => Task.FromResult((Named<TextBox>(window, "Шаблон имени файла").Text, Named<ComboBox>(window, "Тема оформления").SelectedIndex)));
        Assert.Equal(("Договор_<####>", 2), (template, theme));
        // settings.json keeps the window's settings under the key "current", the same key the
        // import test writes to.
        Assert.Equal("Договор_<####>", new SettingsStore(Path.Combine(Home, "settings.json")).Load()["current"].FilenameTemplate);
    }

    [Fact]
    public async Task OpenOptionOpensThatDocumentAndAnUnverifiedLicenceKeepsTheFreeVersion()
    {
        var folder = Path.Combine(root, Guid.NewGuid().ToString("N"));
        var document = DocumentSession.Create(folder);
        // Prepares a document with one page in its own folder before any window opens, so the
        // window must load it through the open option.
        document.AddFromFile(Pages.Draw(Path.Combine(root, "page.png"), 20, 30, 100, (_, _) => Pages.White), "Договор", 20, 30, 100, 100);
        Directory.CreateDirectory(Home);
        // A licence file the program cannot confirm: the status reports it while the badge stays
        // the free version's button.
        File.WriteAllText(Path.Combine(Home, "license.txt"), "LV1.bm90IGEga2V5.c2lnbmF0dXJl");
        var (count, badge, status) = await OnWindow(window => Task.FromResult((Find<ListBox>(window, _ => true).ItemCount, Button(window, "Pro · 300 ₽").Content as string, Status(window))), folder);
        Assert.Equal((1, "Pro · 300 ₽"), (count, badge));
        Assert.StartsWith("Ключ не подтверждён", status);
        // Opening through the option records the full path of that folder in current.txt, even
        // though it lies outside the data folder.
        Assert.Equal(Path.GetFullPath(folder), File.ReadAllText(Path.Combine(Home, "current.txt")));
    }

    [Fact]
    public async Task ImportedFilesAddEveryPageAndSaveEachAsANumberedSheet()
    {
        var output = Directory.CreateDirectory(Path.Combine(root, "out")).FullName;
        Directory.CreateDirectory(Home);
        // Output settings written before the window starts: PNG sheets, a three-digit template and
        // numbering from 5.
        new SettingsStore(Path.Combine(Home, "settings.json")).Save("current", new ScanSettings { OutputFolder = output, Format = ExportFormat.Png, FilenameTemplate = "Лист_<###>", NextNumber = 5 });
        var png = Pages.Draw(Path.Combine(root, "one.png"), 60, 80, 100, (_, _) => Pages.Red);
        var tiff = Path.Combine(root, "two.tiff");
        // A two-frame TIFF: the blue image is the first frame and a copy of a red image's root
        // frame is added as the second.
        using (var frames = new Image<Rgb24>(60, 80, Pages.Blue))
        {
            frames.Frames.AddFrame(new Image<Rgb24>(60, 80, Pages.Red).Frames.RootFrame);
            frames.Save(tiff);
        }
        var pdf = Path.Combine(root, "two.pdf");
        using (var document = new PdfDocument())
        {
            // Two PDF pages, each with a black square, so the PDF contributes two pages.
            for (var i = 0; i < 2; i++) XGraphics.FromPdfPage(document.AddPage()).DrawRectangle(XBrushes.Black, 50, 50, 100, 100);
            document.Save(pdf);
        }
        var notes = Path.Combine(root, "notes.txt");
        // A file that cannot be read as an image: the import must skip it and name it, not stop.
        File.WriteAllText(notes, "not an image");

        var (status, next) = await OnWindow(async window =>
        {
            await window.ImportFilesAsync([png, tiff, pdf, notes]);
            return (Status(window), Named<NumericUpDown>(window, "Следующий №").Value);
        });
        // Pages: 1 from the PNG + 2 from the TIFF + 2 from the PDF = 5; notes.txt is reported by
        // its file name.
        Assert.Equal("Добавлено страниц: 5. Не удалось прочитать: notes.txt.", status);
        // Each saved sheet takes one number, so numbering moves from 5 to 5 + 5 = 10.
        Assert.Equal(10, next);
        var pages = Current().Pages;
        Assert.Equal(5, pages.Count);
        var entries = new CapturedFileStore(Current()).Entries();
        // The <###> part is padded to three digits, so the five sheets are Лист_005.png through
        // Лист_009.png, in import order.
        Assert.Equal(Enumerable.Range(5, 5).Select(n => Path.Combine(output, $"Лист_{n:000}.png")), entries.Select(e => e.Path));
        // The capture record lists the sheets in the same order as the document's pages, one entry
        // per page.
        Assert.Equal(pages.Select(p => p.Id), entries.Select(e => e.PageId));
        // Each entry's stored hash matches the file on disk, so the record was written after each
        // sheet was saved.
        Assert.All(entries, e => Assert.Equal(CapturedFileStore.Sha256(e.Path), e.Sha256));
        Assert.Equal([5, 6, 7, 8, 9], entries.Select(e => e.Number));
    }

    [Fact]
    public async Task TheSaveSummaryCountsThePagesOfTheOpenDocument()
    {
        var folder = Path.Combine(root, Guid.NewGuid().ToString("N"));
        var document = DocumentSession.Create(folder);
        for (var i = 0; i < 3; i++)
            document.AddFromFile(Pages.Draw(Path.Combine(root, $"{i}.png"), 20, 30, 100, (_, _) => Pages.White), $"Лист {i}", 20, 30, 100, 100);
        var summaries = await OnWindow(window =>
        {
            // The summary is found by its text pattern, not by name; a second lookup is made after
            // the click because the text may change.
            string Summary() => Find<TextBlock>(window, t => t.Text?.Contains(" · страниц: ") == true).Text!;
            var opened = Summary();
            // Clearing the page list must update the summary at once: from 3 pages to 0.
            Click(window, "Сбросить список страниц");
            return Task.FromResult((opened, Summary()));
        }, folder);
        Assert.Equal(("Один PDF · страниц: 3", "Один PDF · страниц: 0"), summaries);
    }

    /// <summary>The dialog of that title that the window has open, once it shows.</summary>
    private static async Task<Window> Dialog(Window owner, string title)
    {
        // Dialogs open asynchronously, so this polls up to 500 times with a 10 ms delay, about
        // five seconds; the delay sits in the loop increment, so it runs only after a failed
        // check.
        for (var i = 0; i < 500; i++, await Task.Delay(10))
            if (owner.OwnedWindows.FirstOrDefault(w => w.Title == title) is { } dialog) return dialog;
        throw new TimeoutException(title);
    }

    [Fact]
    public async Task RemovingEmptyDraftsClosesTheDraftsDialogAndFindingNoneKeepsItOpen()
    {
        // Two document folders with 32-character names, as Guid "N" ids have, each created with no
        // pages; their files are backdated 31 days and the first run expects both to be moved.
        foreach (var id in new[] { "a", "b" })
            foreach (var file in Directory.GetFiles(DocumentSession.Create(Path.Combine(Home, "documents", id + new string('0', 31))).DirectoryPath))
                File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-31));
        var results = await OnWindow(async window =>
        {
            var seen = new List<(bool, string?)>();
            // Two rounds through the same dialogs: the first finds both empty documents, the
            // second finds none left.
            for (var run = 0; run < 2; run++)
            {
                Click(window, "Открыть");
                Click(await Dialog(window, "Последние документы"), "Черновики…");
                var drafts = await Dialog(window, "Черновики и восстановление");
                // The feedback line is the text block in row 2 of the drafts dialog's grid; it is
                // kept so its change can be awaited.
                var feedback = Find<TextBlock>(drafts, t => Grid.GetRow(t) == 2);
                var before = feedback.Text;
                Click(drafts, "Убрать пустые");
                // Removal asks for confirmation in a separate dialog before anything moves.
                Click(await Dialog(window, "Убрать пустые документы?"), "Продолжить");
                // Waits up to about five seconds for the feedback text to change, since the
                // removal finishes asynchronously.
                for (var i = 0; i < 500 && feedback.Text == before; i++) await Task.Delay(10);
                seen.Add((drafts.IsVisible, feedback.Text));
                // Only the second round leaves the dialog open; closing it keeps a stale owned
                // window from being found by the next lookup.
                if (drafts.IsVisible) drafts.Close();
            }
            return seen;
        });
        Assert.Equal([(false, "Перенесено пустых документов: 2."), (true, "Пустых документов не найдено.")], results);
        // The moved documents end up as two folders under recovery, beside documents in the data
        // folder.
        Assert.Equal(2, Directory.GetDirectories(Path.Combine(Home, "recovery")).Length);
    }

    [Fact]
    public async Task RefreshingTheScannersListsAndSelectsTheFoundOne()
    {
        // Prepares the scanner backend under root through the scanner tests' helper, whose key is
        // the device expected below.
        ScanEngineTests.UseStandIn(root);
        var (device, status) = await OnWindow(async window =>
        {
            Click(window, "Настройки сканера");
            Click(await Dialog(window, "Настройки сканера"), "Обновить список сканеров");
            // The scan for devices runs in the background; the status line starting with "Сканеры"
            // marks it as finished, with up to about ten seconds allowed.
            for (var i = 0; i < 1000 && !Status(window).StartsWith("Сканеры"); i++) await Task.Delay(10);
            // The device list is taken as the first combo box with an item template; its selected
            // ScannerSource gives the key.
            return ((Find<ComboBox>(window, c => c.ItemTemplate is not null).SelectedItem as ScannerSource)?.Key, Status(window));
        });
        Assert.Equal((ScanEngineTests.StandInKey, "Сканеры готовы. Выберите устройство и начните сканирование."), (device, status));
    }

    [Fact]
    public async Task ThePreviewZoomsInAndBackOutButNotBelowTheFit()
    {
        var widths = await OnWindow(window =>
        {
            // The zoomed control is the Grid inside the preview's ScrollViewer; its Width is read
            // after each click.
            var preview = (Control)Find<ScrollViewer>(window, v => v.Content is Grid).Content!;
            var seen = new List<double>();
            foreach (var button in new[] { "Увеличить масштаб", "Увеличить масштаб", "Уменьшить масштаб", "Уменьшить масштаб", "Уменьшить масштаб" })
            {
                Click(window, button);
                seen.Add(preview.Width);
            }
            return Task.FromResult(seen);
        });
        // The last width is the fit width, since the third zoom-out cannot go below it.
        var fit = widths[^1];
        // Each step multiplies or divides by 1.5: fit → 1.5 → 2.25 → 1.5 → fit, and a further
        // zoom-out stays at fit.
        Assert.Equal([1.5 * fit, 2.25 * fit, 1.5 * fit, fit, fit], widths);
    }

    [Fact]
    public async Task AnEditChangesTheSelectedPageAndUndoAndRedoSwapItBack()
    {
        var folder = Path.Combine(root, Guid.NewGuid().ToString("N"));
        // A 40 × 20 landscape page, so a quarter turn shows up as swapped dimensions.
        DocumentSession.Create(folder).AddFromFile(Pages.Draw(Path.Combine(root, "wide.png"), 40, 20, 100, (_, _) => Pages.Red), "Лист 1", 40, 20, 100, 100);
        var sizes = await OnWindow(async window =>
        {
            // Edits act on the selected page, so one page must be selected first.
            Find<ListBox>(window, _ => true).SelectedIndex = 0;
            var seen = new List<(int, int)>();
            // Reads the size from the document on disk after each step; the is var pattern always
            // matches and only names the page.
            void Note() => seen.Add(Current().Pages[0] is var p ? (p.PixelWidth, p.PixelHeight) : default);
            await window.Edit(PageEdit.RotateRight);
            Note();
            Click(window, "Отменить");
            Note();
            Click(window, "Повторить");
            Note();
            return seen;
        }, folder);
        // Rotation swaps 40 × 20 into 20 × 40, undo puts it back and redo swaps it again.
        Assert.Equal([(20, 40), (40, 20), (20, 40)], sizes);
    }

    [Fact]
    public async Task SelectedPagesMoveAsABlockInOneUndoStepAndStayPutAtTheEdge()
    {
        var folder = Path.Combine(root, Guid.NewGuid().ToString("N"));
        var document = DocumentSession.Create(folder);
        foreach (var name in new[] { "a", "b", "c", "d" })
            document.AddFromFile(Pages.Draw(Path.Combine(root, name + ".png"), 20, 30, 100, (_, _) => Pages.White), name, 20, 30, 100, 100);
        var orders = await OnWindow(window =>
        {
            var list = Find<ListBox>(window, _ => true);
            // Pages a and b are selected together, so they move as one block.
            list.SelectedItems!.Add(list.Items[0]);
            list.SelectedItems.Add(list.Items[1]);
            var seen = new List<string>();
            void Press(string name)
            {
                Click(window, name);
                // Each step records the saved page order, plus "+" when Undo is enabled, that is,
                // when the history holds a step.
                seen.Add(string.Concat(Current().Pages.Select(p => p.Name)) + (Button(window, "Отменить").IsEnabled ? "+" : ""));
            }
            // The block already starts at the top, so moving up changes nothing and records no
            // undo step: "abcd" without "+".
            Press("Переместить выше");
            // Moving down takes a and b past c in one step: "cabd" with an undo step.
            Press("Переместить ниже");
            // One undo restores "abcd" and leaves Undo disabled, so the block move was recorded as
            // a single step.
            Press("Отменить");
            return Task.FromResult(seen);
        }, folder);
        Assert.Equal(["abcd", "cabd+", "abcd"], orders);
    }
}
