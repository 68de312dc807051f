/*
 * Builds the identity-copy workflow and the window's license handling. ComposeIdentity takes its
 * settings from a dialog. It then takes two sides either from two selected document pages or from
 * two flatbed scans run through a ScanPassContext. Both image paths go to a SheetCaptureContext,
 * which composes them onto one A4 sheet. The user previews that sheet, and if they accept it, a
 * ComposedAddContext adds it to the document. Once composition has set a page, its temporary file
 * is deleted on every later exit. The file also holds small control factories, the paper-size hint
 * and page-list tiles whose thumbnails live only while attached. LoadLicense verifies a stored key
 * against an embedded public key, and RequirePro uses the result to gate premium features.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Dordabex.Core;
using Dordabex.Engine;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dordabex.Desktop;

public sealed partial class MainWindow : Window
{
    private async Task ComposeIdentity()
    {
        // The command does nothing, with no message, while another operation runs, while a page is
        // being dragged, or in preview-only mode.
        if (operation is not null || isDragging || previewOnly) return;
        // Users without Pro see the license dialog first, and the workflow continues only if Pro
        // was activated inside it.
        if (!await RequirePro(PremiumFeature.Composition)) return;
        var selectedSet = Selected().ToHashSet();
        // The ids are taken in document order, not selection order, so the first side is whichever
        // selected page comes first in the page list.
        var preSelected = document.Pages.Where(p => selectedSet.Contains(p.Id)).Select(p => p.Id).ToArray();
        // The selected-pages option is enabled and preselected only when exactly two pages are
        // selected; otherwise the flatbed option is the default.
        bool hasTwo = preSelected.Length == 2;
        var rbSelected = new RadioButton { Content = "2 выбранные страницы из списка документа", GroupName = "IdentitySource", IsEnabled = hasTwo, IsChecked = hasTwo };
        RadioButton rbFlatbed = new() { Content = "Сканировать первую и вторую сторону по одному листу", GroupName = "IdentitySource", IsChecked = !hasTwo };
        var marginBox = Number(10, 0, 40);
        var gapBox = Number(10, 0, 40);
        var dpiCombo = Pick("100", "200", "300"); dpiCombo.SelectedIndex = 1;
        var horizontalBox = new CheckBox { Content = "Горизонтальное размещение (рядом)", IsChecked = false };
        var shrinkBox = new CheckBox { Content = "Уменьшить до листа, если не помещается (иначе 100% исходный размер)", IsChecked = false };
        // Auto-crop applies only to flatbed scans, so it starts disabled when the selected-pages
        // source is preselected.
        var autoCropBox = new CheckBox { Content = "Автообрезка пустых полей сканера для каждой стороны", IsChecked = true, IsEnabled = !hasTwo };

        // Both handlers compute the state from the flatbed button alone, so the result is the same
        // whichever button raised the event.
        rbSelected.IsCheckedChanged += (_, _) => autoCropBox.IsEnabled = rbFlatbed.IsChecked == true;
        rbFlatbed.IsCheckedChanged += (_, _) => autoCropBox.IsEnabled = rbFlatbed.IsChecked == true;

        var panel = new StackPanel { Spacing = 8, Margin = new Thickness(14) };
        panel.Children.Add(Heading("Копия удостоверения на одном листе А4"));
        panel.Children.Add(Caption("Источник сторон документа:"));
        panel.Children.Add(rbSelected);
        panel.Children.Add(rbFlatbed);
        AddField(panel, "Поля листа (мм, 0–40)", marginBox);
        AddField(panel, "Промежуток между сторонами (мм, 0–40)", gapBox);
        AddField(panel, "Разрешение листа (DPI)", dpiCombo);
        panel.Children.Add(horizontalBox);
        panel.Children.Add(shrinkBox);
        panel.Children.Add(autoCropBox);
        panel.Children.Add(Caption("Размер 1:1 вычисляется по DPI исходных страниц. Отдельные сканы останутся в документе и выбранной папке."));
        if (!await InputDialog("Копия удостоверения на листе А4", panel)) return;

        // An emptied numeric box falls back to 10 mm.
        double marginMm = (double)(marginBox.Value ?? 10), gapMm = (double)(gapBox.Value ?? 10);
        // Index 1 and any other unexpected index map to the default of 200 DPI.
        int targetDpi = dpiCombo.SelectedIndex switch { 0 => 100, 2 => 300, _ => 200 };
        bool isHorizontal = horizontalBox.IsChecked == true, reduceToFit = shrinkBox.IsChecked == true;
        // A checked but disabled auto-crop box is ignored unless the flatbed source is chosen.
        bool autoCropEnabled = autoCropBox.IsChecked == true && rbFlatbed.IsChecked == true;
        var capture = new SheetCaptureContext { owner = this, autoCropEnabled = autoCropEnabled, isHorizontal = isHorizontal, reduceToFit = reduceToFit, targetDpi = targetDpi, marginMm = marginMm, gapMm = gapMm };
        string firstPath, secondPath;
        if (rbSelected.IsChecked == true)
        {
            // The selection is read again here instead of reusing preSelected, and it must still
            // hold exactly two pages.
            var curSet = Selected().ToHashSet();
            var sel = document.Pages.Where(p => curSet.Contains(p.Id)).Select(p => p.Id).ToArray();
            if (sel.Length != 2) throw new ArgumentException("Для объединения выберите ровно 2 страницы в списке документа.");
            firstPath = document.GetCurrentPath(sel[0]); secondPath = document.GetCurrentPath(sel[1]);
        }
        else
        {
            // Scanning is forced to full-area flatbed capture with blank skipping off, so blank
            // detection cannot discard a sparse side.
            var scanSettings = ReadSettings() with { Source = ScanSource.Flatbed, CaptureFullArea = true, SkipBlank = false };
            scanSettings.Validate();
            if (!await PrepareCapture(scanSettings)) return;
            // The window's native handle is passed to the scan, or zero when no platform handle is
            // available.
            IntPtr handle = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
            if (!await Confirm("Сканирование первой стороны", "Положите первую сторону документа на стекло сканера и нажмите «Продолжить».")) return;
            // Each side is one flatbed scan, straightened, trimmed and saved as a sheet; the
            // second continues the numbering of the first.
            var pass = new ScanPassContext { scanSettings = scanSettings, handle = handle, capture = capture };
            var firstId = await pass.ScanAsync("Сканируем первую сторону…", true);
            // A null id ends the workflow before anything is composed; the same holds for the
            // second side.
            if (firstId is null) return;
            if (!await Confirm("Сканирование второй стороны", "Переверните документ на стекле сканера другой стороной и нажмите «Продолжить».")) return;
            var secondId = await pass.ScanAsync("Сканируем вторую сторону…", false);
            if (secondId is null) return;
            firstPath = document.GetCurrentPath(firstId.Value); secondPath = document.GetCurrentPath(secondId.Value);
        }
        (capture.firstPath, capture.secondPath) = (firstPath, secondPath);
        // If composition fails after producing a page, that temporary file is removed before
        // returning.
        if (!await Run("Размещаем две стороны на одном листе А4…", capture.ComposeAsync, DiagnosticOperation.Edit)) { if (capture.composedPage is not null) CleanupIdentityCache(capture.composedPage.Path); return; }
        AcquiredPage? composedPage = capture.composedPage;
        if (composedPage is null) return;

        var previewDialog = new Window { Title = "Предпросмотр — копия удостоверения на А4", Width = 740, Height = 620, MinWidth = 480, MinHeight = 360, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        Bitmap? previewBitmap = null;
        Image? previewImage = null;
        try
        {
            // The preview is decoded at 700 pixels wide, and the file stream is closed before the
            // image is shown.
            using (var stream = File.OpenRead(composedPage.Path))
                previewBitmap = Bitmap.DecodeToWidth(stream, 700, BitmapInterpolationMode.HighQuality);
            previewImage = new Image { Source = previewBitmap, Stretch = Stretch.Uniform };
            var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), Margin = new Thickness(16), RowSpacing = 10 };
            var infoPanel = new StackPanel { Spacing = 4 };
            infoPanel.Children.Add(Heading("Готовый лист А4")); infoPanel.Children.Add(Caption($"Разрешение: {composedPage.DpiX:F0} DPI · Размер: {composedPage.Width} × {composedPage.Height} пикселей"));
            layout.Children.Add(infoPanel);
            Grid.SetRow(previewImage, 1); layout.Children.Add(previewImage);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
            var addButton = ActionButton("Добавить в документ", () => previewDialog.Close(true)); addButton.IsDefault = true;
            var cancelButton = ActionButton("Отмена", () => previewDialog.Close(false)); cancelButton.IsCancel = true;
            actions.Children.Add(cancelButton); actions.Children.Add(addButton);
            Grid.SetRow(actions, 2); layout.Children.Add(actions);
            previewDialog.Content = layout;
            // Only the add button returns true; closing the window any other way yields false.
            if (await previewDialog.ShowDialog<bool>(this))
            {
                // Current scan settings are read and validated again, and PrepareCapture must
                // succeed before the sheet is added.
                var addSettings = ReadSettings();
                addSettings.Validate();
                if (!await PrepareCapture(addSettings)) return;
                await Run("Добавляем лист в документ…", new ComposedAddContext { addSettings = addSettings, capture = capture }.AddComposedAsync, DiagnosticOperation.Scan);
            }
        }
        finally
        {
            // The image source is cleared before the bitmap is disposed, and the composed file is
            // deleted whether or not the sheet was added.
            if (previewImage is not null) previewImage.Source = null;
            previewBitmap?.Dispose();
            CleanupIdentityCache(composedPage.Path);
        }
    }

    /// <summary>
    /// Only I/O and access errors are caught and journaled; any other exception reaches the caller.
    /// </summary>
    private void CleanupIdentityCache(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { journal.Record(DiagnosticOperation.Edit, DiagnosticOutcome.Failed, error: ex); }
    }

    /// <summary>
    /// The slider steps in whole units from -100 to 100, and 0 is its neutral position.
    /// </summary>
    private static Slider Adjustment() => new() { Minimum = -100, Maximum = 100, Value = 0, TickFrequency = 1, IsSnapToTickEnabled = true, SmallChange = 1, LargeChange = 10 };

    /// <summary>
    /// Priority of the hint: native mode shows the driver text. Feeder or partial-area mode shows
    /// the source plus the size, with A4 only for exactly 210×297. Otherwise the hint shows the
    /// full scanner area. For example, flatbed with width 100 and height 150 gives "Один лист · 100
    /// × 150 мм".
    /// </summary>
    private void UpdatePaperHint()
    {
        int targetWidth = 210, targetHeight = 297;
        string source = feeder.IsChecked == true ? duplex.IsChecked == true ? "Автоподатчик · обе стороны" : "Автоподатчик · одна сторона" : "Один лист";
        paperHint.Text = native.IsChecked == true ? "Область задаёт драйвер" : feeder.IsChecked == true || fullArea.IsChecked != true ? source + (width.Value == targetWidth && height.Value == targetHeight ? " · A4" : $" · {width.Value:0.#} × {height.Value:0.#} мм") : "Вся область сканера";
    }

    private Control PageTile(DocumentPage? page)
    {
        // A null page yields an empty placeholder block.
        if (page is null) return new TextBlock();
        var thumbnail = new Image { Width = 50, Height = 70, Stretch = Stretch.Uniform };
        Bitmap? thumbBitmap = null;
        // The thumbnail is decoded on each attach and disposed on detach, so only tiles in the
        // visual tree hold bitmaps. A load failure becomes a tooltip instead of an exception.
        thumbnail.AttachedToVisualTree += (_, _) => {
            try { using var stream = File.OpenRead(document.GetCurrentPath(page.Id)); thumbBitmap = Bitmap.DecodeToWidth(stream, 144, BitmapInterpolationMode.HighQuality); thumbnail.Source = thumbBitmap; }
            catch (Exception ex) { ToolTip.SetTip(thumbnail, "Не удалось загрузить миниатюру: " + ex.Message); }
        }; thumbnail.DetachedFromVisualTree += (_, _) => { thumbnail.Source = null; thumbBitmap?.Dispose(); thumbBitmap = null; };
        var metadata = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        metadata.Children.Add(new TextBlock { Text = page.Name, FontSize = 12, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        var pixels = Caption($"{page.PixelWidth} × {page.PixelHeight}\n{page.DpiX:F0} dpi"); pixels.FontSize = 11; metadata.Children.Add(pixels);
        // The transparent background makes the whole tile, not just its text and image, receive
        // pointer input.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Background = Brushes.Transparent };
        grid.Children.Add(new Border { Child = thumbnail, Background = Brushes.White, Padding = new Thickness(3), CornerRadius = new CornerRadius(3) });
        Grid.SetColumn(metadata, 1); grid.Children.Add(metadata);
        AutomationProperties.SetName(grid, page.Name); ToolTip.SetTip(grid, page.Name);
        // The indicator spans both columns and is excluded from hit-testing so it never intercepts
        // pointer events; its Tag is the only thing that identifies it.
        var indicator = new Border { Tag = "drop-indicator", IsHitTestVisible = false }; Grid.SetColumnSpan(indicator, 2); grid.Children.Add(indicator);
        AttachPageInteractions(grid, page);
        return grid;
    }

    private static TextBlock Caption(string text) => new() { Text = text, Classes = { "caption" }, TextWrapping = TextWrapping.Wrap };

    private static Border Panel(Control child) => new() { Child = child, Classes = { "panel" } };

    /// <summary>
    /// Pro means only that a verified license object is present.
    /// </summary>
    private bool IsPro => license is not null;
    private string LicensePath => Path.Combine(home, "license.txt");
    private void LoadLicense()
    {
        // The public key is loaded on every start, even when no license file exists.
        using var rsaStream = Avalonia.Platform.AssetLoader.Open(new Uri("avares://Dordabex/Assets/license-public.pem"));
        using var rsaReader = new StreamReader(rsaStream);
        licensePublicKey = rsaReader.ReadToEnd();
        if (File.Exists(LicensePath))
        {
            // Files larger than 8192 bytes are rejected with an exception before reading, which
            // also skips the badge update below.
            if (new FileInfo(LicensePath).Length > 8192) throw new InvalidDataException("Файл лицензии повреждён. Можно продолжать в бесплатной версии.");
            var key = File.ReadAllText(LicensePath).Trim();
            // A failed verification keeps the free version and only updates the status text.
            if (!LicenseKey.TryVerify(key, licensePublicKey, out license))
                status.Text = "Ключ не подтверждён. Доступна бесплатная версия; повторите активацию Pro.";
        }
        UpdateLicenseBadge();
    }
    private void UpdateLicenseBadge()
    {
        licenseButton.Content = IsPro ? "Сканцеляр Pro" : "Pro · 300 ₽";
        ToolTip.SetTip(licenseButton, IsPro ? "Бессрочная версия Pro активирована." : "Бесплатная версия. Все функции Pro — 300 ₽ одним платежом.");
    }
    /// <summary>
    /// The result is read again after the dialog, so activating Pro there lets the requested
    /// feature proceed at once.
    /// </summary>
    private async Task<bool> RequirePro(PremiumFeature feature)
    {
        if (IsPro) return true;
        await ShowLicense(feature);
        return IsPro;
    }
    /// <summary>
    /// Features without their own label fall back to a generic "Pro functions" name.
    /// </summary>
    private static string FeatureName(PremiumFeature feature) => feature switch
    {
        PremiumFeature.MultiPageDocument => "Многостраничный PDF и TIFF",
        PremiumFeature.ExtraFormats => "Дополнительные форматы изображений",
        PremiumFeature.Ocr => "Распознавание текста и PDF с поиском",
        PremiumFeature.PdfCompression => "Сжатие PDF",
        PremiumFeature.AutoSave => "Автоматическое сохранение",
        PremiumFeature.Profiles => "Профили сканирования",
        PremiumFeature.YandexDisk => "Сохранение на Яндекс Диск",
        PremiumFeature.Composition => "Две стороны на одном A4",
        PremiumFeature.Split => "Разделение пачки на PDF",
        _ => "Функции Pro"
    };
}
