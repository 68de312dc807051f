/*
 * Holds the main window's state and starts it. The fields hold the data folder and its stores, the
 * single scan engine, the open document, the preview and drag state, and the controls, most of
 * which are made by field initializers. The constructor lays out the data folder under local
 * application data, opens the start document through OpenAtStart, builds the workspace, and then
 * wires the handlers. BuildWorkspace has to come before the wiring because it sets the null!
 * fields such as preview. The small static factories (Pick, Number, Heading) give every picker and
 * number box the same defaults.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Dordabex.Core;
using Dordabex.Engine;

namespace Dordabex.Desktop;

public sealed partial class MainWindow : Window
{
    // The data folder, under the user's local application data.
    private readonly string home;
    /// <summary>
    /// Writes into the diagnostics subfolder of home and records startup at the end of the
    /// constructor.
    /// </summary>
    private readonly DiagnosticJournal journal;
    /// <summary>
    /// One engine for the whole window, so every scan and edit shares its temporary folder.
    /// </summary>
    private readonly ScanEngine engine = new();
    /// <summary>
    /// Both are the same store type on different files: settings.json for the last used settings,
    /// and profiles.json for named profiles.
    /// </summary>
    private readonly SettingsStore lastSettings, profiles;
    /// <summary>
    /// This is not readonly, so it can be replaced; capturedFiles is built from the document opened
    /// at start.
    /// </summary>
    private DocumentSession document;
    private CapturedFileStore capturedFiles;
    private LicenseInfo? license;
    private string licensePublicKey = "";

    // State of the running operation, the preview and the page list.
    private CancellationTokenSource? operation;
    /// <summary>
    /// Recognize returns early while isDragging is set, and when previewOnly is set it ignores the
    /// crop and recognises whole pages.
    /// </summary>
    private bool isDragging, previewOnly, loadingProfile, shorteningStatus, importPickerOpen, pageInteractionsConfigured, suppressSelectionEvents;
    private string savedDevice = "", diagnosticDetails = "";
    /// <summary>The selection on the preview, in its coordinates, over a picture previewWidth × previewHeight.</summary>
    private CropArea? crop;
    private Point? cropStart;
    private double previewWidth, previewHeight, zoom = 1;
    /// <summary>The settings of the preview scan that the preview shows.</summary>
    private ScanSettings? previewSettings;
    private Bitmap? bitmap, clipboardBitmap;
    /// <summary>
    /// Starts as an empty array, not null, so it can be read without a null check.
    /// </summary>
    private Guid[] dragIds = [];
    private PointerPressedEventArgs? dragTriggerArgs;
    private Point dragStartPoint;
    private DocumentPage? dragPage;
    private readonly Dictionary<Border, (IBrush?, Thickness)> activeIndicators = [];
    private ScannerCapabilities? capabilities;
    private string? capabilitiesKey;
    /// <summary>
    /// The page list allows multiple selection, so this gives one item from the selection. It is
    /// null when nothing is selected or the item is not a DocumentPage.
    /// </summary>
    private Guid? selectedId => (pages.SelectedItem as DocumentPage)?.Id;

    // Controls. The ones that BuildWorkspace makes are set there.
    private readonly ComboBox devices = new() { HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 30 },
        color = Pick("Цветное", "Оттенки серого", "Чёрно-белое"),
        format = Pick("PDF", "TIFF", "JPEG", "PNG", "BMP"),
        language = Pick("Русский", "Английский", "Русский и английский"),
        profile = new() { HorizontalAlignment = HorizontalAlignment.Stretch, PlaceholderText = "Не выбран" };
    /// <summary>
    /// duplex starts disabled and stays so until something enables it.
    /// </summary>
    private readonly CheckBox feeder = new(), duplex = new() { IsEnabled = false },
        fullArea = new() { Content = "Вся область сканера" }, native = new() { Content = "Окно драйвера сканера" },
        deskew = new(), blank = new() { Content = "Пропускать пустые страницы" },
        searchable = new() { Content = "PDF с поиском по тексту · Pro" }, compressPdf = new() { Content = "Сжать PDF · Pro" },
        exportSelection = new() { Content = "Только выбранные" };
    /// <summary>
    /// Each box allows whole steps of 1 between its bounds: dpi 200 in 50–1200, width and height
    /// 210 and 297 in 10–500, the counter 1 in 1–999,999,999, and quality 90 in 1–100.
    /// </summary>
    private readonly NumericUpDown dpi = Number(200, 50, 1200), width = Number(210, 10, 500), height = Number(297, 10, 500),
        counter = Number(1, 1, 999_999_999), quality = Number(90, 1, 100);
    private readonly Slider brightness = Adjustment(), contrast = Adjustment();
    /// <summary>
    /// The template starts as the default template of a new ScanSettings.
    /// </summary>
    private readonly TextBox template = new() { Text = new ScanSettings().FilenameTemplate }, folder = new(),
        profileName = new() { PlaceholderText = "Например, Паспорт" };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.NoWrap }, paperHint = new(), pageInfo = new(), index = new(),
        pageCount = new(), exportSummary = new() { TextWrapping = TextWrapping.Wrap }, savingPreview = new();
    /// <summary>
    /// With multiple selection, commands such as Print and Recognize can act on several pages at
    /// once.
    /// </summary>
    private readonly ListBox pages = new() { SelectionMode = SelectionMode.Multiple };
    private readonly Image image = new();
    /// <summary>
    /// Hidden until a selection is drawn. Because it is not hit-test visible, pointer events pass
    /// through to the preview beneath it.
    /// </summary>
    private readonly Border cropBorder = new() { BorderBrush = Brushes.DodgerBlue, BorderThickness = new Thickness(2), Background = new SolidColorBrush(Colors.DodgerBlue, 0.12), IsVisible = false, IsHitTestVisible = false };
    private readonly Canvas cropOverlay = new() { IsHitTestVisible = false };
    private readonly StackPanel emptyPreview = new() { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button licenseButton = new(), cancel = new() { Content = "Стоп", IsEnabled = false },
        statusDetails = new() { Content = "Подробнее", IsVisible = false };
    private readonly ProgressBar operationProgress = new() { Minimum = 0, Maximum = 100, Height = 3, MinHeight = 3, IsVisible = false };
    private readonly List<Button> pageActions = [];
    /// <summary>
    /// Assigned through BuildWorkspace's out parameter in the constructor.
    /// </summary>
    private Control activeSurface;
    /// <summary>
    /// These are all set inside BuildWorkspace; reading them before that gives a
    /// NullReferenceException.
    /// </summary>
    private StackPanel advanced = null!, profileFields = null!, colorTools = null!;
    private ComboBox dpiPicker = null!, themes = null!;
    private ThemePreferenceStore themeStore = null!;
    private ScrollViewer viewport = null!;
    private Grid preview = null!;
    private Button folderButton = null!, batchExport = null!, undoAction = null!, redoAction = null!;
    private TextBlock folderTextBlock = null!, capabilityInfo = null!;

    /// <summary>
    /// initialPath comes from the caller and goes to OpenAtStart, which prefers it over the
    /// remembered document.
    /// </summary>
    public MainWindow(string? initialPath)
    {
        // SpecialFolderOption.Create makes the local application data folder if it is missing, and
        // home is a subfolder within it.
        home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Dordabex");
        // CreateDirectory also creates home itself, because missing parent folders are created
        // too.
        Directory.CreateDirectory(Path.Combine(home, "documents"));
        journal = new DiagnosticJournal(Path.Combine(home, "diagnostics"));
        lastSettings = new SettingsStore(Path.Combine(home, "settings.json"));
        profiles = new SettingsStore(Path.Combine(home, "profiles.json"));
        string? problem = null;
        // This needs home to be set already. It fills problem instead of throwing when the
        // document cannot be opened.
        document = OpenAtStart(initialPath, ref problem);
        capturedFiles = new CapturedFileStore(document);
        Title = "Сканцеляр";
        Width = 1280; Height = 820; MinWidth = 1000; MinHeight = 620;
        // Uses the user's Documents folder, or the profile folder when the platform reports an
        // empty Documents path.
        folder.Text = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) is { Length: > 0 } documents ? documents : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        language.SelectedIndex = 2;
        counter.Classes.Add("export-number");
        // This must come before the handlers below, since it assigns preview and the other null!
        // fields they use.
        Content = BuildWorkspace(out activeSurface);

        Closing += WindowClosing;
        Closed += WindowClosed;
        status.PropertyChanged += ShortenStatus;
        statusDetails.Click += OpenStatusDetails;
        cancel.Click += Stop;
        profile.SelectionChanged += ProfileChanged;
        feeder.IsCheckedChanged += FeederChanged;
        fullArea.IsCheckedChanged += FullAreaChanged;
        native.IsCheckedChanged += PaperOptionChanged;
        duplex.IsCheckedChanged += PaperOptionChanged;
        preview.SizeChanged += PreviewLayoutChanged;
        devices.SelectionChanged += async (_, _) => await ApplyCapabilities();
        KeyDown += (_, e) =>
        {
            // Only Ctrl on its own counts, so Ctrl+Shift+Z or Alt+Ctrl+Z does nothing.
            if (e.KeyModifiers != KeyModifiers.Control) return;
            if (e.Key == Key.Z) Undo();
            else if (e.Key == Key.Y) Redo();
        };

        RestoreWorkspaceSettings();
        Guard(LoadLicense);
        Guard(UpdateCloudControls);
        RefreshPages();
        UpdatePaperHint();
        // Set after RefreshPages, so the open failure is the message left showing.
        if (problem is not null) status.Text = problem;
        // The startup record carries the page count of whichever document ended up open.
        journal.Record(DiagnosticOperation.Startup, DiagnosticOutcome.Completed, document.Pages.Count);
    }

    /// <summary>The folder given with --open, else the document named in current.txt, else a new one.</summary>
    private DocumentSession OpenAtStart(string? initialPath, ref string? problem)
    {
        // current.txt in home names the document to reopen.
        var marker = Path.Combine(home, "current.txt");
        // An explicit path wins. The marker's content is trimmed so that a trailing newline does
        // not break the path.
        var path = initialPath ?? (File.Exists(marker) ? File.ReadAllText(marker).Trim() : null);
        // A missing marker or an empty or blank one falls through to a new document.
        if (!string.IsNullOrEmpty(path))
        {
            try
            {
                var opened = DocumentSession.Open(path);
                RememberSession(opened);
                return opened;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or UnauthorizedAccessException or JsonException)
            {
                // The message is kept for the status line, and control falls through to
                // NewSession.
                problem = $"Не удалось открыть документ {path}: {ex.Message} Начат новый документ.";
            }
        }
        return NewSession();
    }

    private Task ShowDiagnostics() => ShowStatusDetails("Диагностика", journal.ReadSnapshot());

    private static TextBlock Heading(string text) => new() { Text = text, Classes = { "heading" }, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// The first item is preselected; an empty list gives -1, as PrintDialog gets when no printer
    /// is found.
    /// </summary>
    private static ComboBox Pick(params string[] items) => new() { ItemsSource = items, SelectedIndex = items.Length > 0 ? 0 : -1, HorizontalAlignment = HorizontalAlignment.Stretch };

    /// <summary>
    /// FormatString "0" shows whole numbers only, to match the step of 1.
    /// </summary>
    private static NumericUpDown Number(decimal value, decimal minimum, decimal maximum) =>
        new() { Value = value, Minimum = minimum, Maximum = maximum, Increment = 1, FormatString = "0", HorizontalAlignment = HorizontalAlignment.Stretch };

    /// <summary>
    /// Defaults to this window as the owner unless another window is given, so it can be shown over
    /// a dialog.
    /// </summary>
    private async Task<bool> Confirm(string title, string text, Window? owner = null) =>
        await MessageBox.Ask(owner ?? this, title, Caption(text), ("Продолжить", true), ("Отмена", false));

    private async Task<bool> InputDialog(string title, Control content) =>
        await MessageBox.Ask(this, title, content, ("OK", true), ("Отмена", false));

    /// <summary>Puts the icon on the button again, keeping its label.</summary>
    private static void UpdateIconButton(Button button, string[] geometries) =>
        ConfigureIconButton(button, AutomationProperties.GetName(button) is { Length: > 0 } label ? label : button.Content as string ?? "", geometries, false);
}
