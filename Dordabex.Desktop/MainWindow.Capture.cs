using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Threading;
using Dordabex.Core;
using Dordabex.Engine;

namespace Dordabex.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Each sheet is saved at once as a one-page file; compression and searchable text apply only
    /// to the assembled document, so only the sheet's format can need Pro.
    /// </summary>
    private static ScanSettings SheetSettings(ScanSettings settings) => settings with { SearchablePdf = false, CompressPdf = false };

    private async Task<bool> PrepareCapture(ScanSettings settings)
    {
        if (LicensePolicy.ExportRequirement(SheetSettings(settings), 1) is { } feature && !await RequirePro(feature)) return false;
        CheckCaptureDestination(settings);
        return true;
    }

    private void CheckCaptureDestination(ScanSettings settings)
    {
        settings.Validate();
        if (string.IsNullOrWhiteSpace(settings.OutputFolder) || !Directory.Exists(settings.OutputFolder))
            throw new DirectoryNotFoundException("Выберите существующую папку сохранения.");
        if (File.Exists(Path.Combine(settings.OutputFolder, settings.NextFilename())))
            throw new IOException($"Файл {settings.NextFilename()} уже есть в папке сохранения. Измените шаблон или следующий номер.");
    }

    /// <summary>
    /// A preview puts the first sheet into the preview pane and adds nothing. A scan adds each page,
    /// crops it to the selection made on a preview, straightens it when asked and saves it at once.
    /// Returns the number of sheets saved.
    /// </summary>
    private async Task<int> CaptureAsync(ScanSettings settings, bool preview, CropArea? capture, double pw, double ph, nint handle, CancellationToken token)
    {
        if (preview)
        {
            await foreach (var sheet in engine.ScanAsync(settings, true, handle, token))
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ShowBitmap(LoadThumbnail(sheet.Path), $"Предпросмотр · {sheet.Width} × {sheet.Height} px · {sheet.DpiX:F0} dpi");
                    previewOnly = true;
                    previewSettings = settings;
                });
                return 0;
            }
            throw new IOException("Сканер не вернул предпросмотр. Проверьте, что лист лежит на стекле.");
        }
        var saved = 0;
        await foreach (var sheet in engine.ScanAsync(settings, false, handle, token))
        {
            var page = document.AddFromFile(sheet.Path, $"Лист {document.Pages.Count + 1}", sheet.Width, sheet.Height, sheet.DpiX, sheet.DpiY);
            try
            {
                // Pages already received are finished even when the scan is stopped.
                if (capture is not null)
                    Replace(page.Id, await engine.EditAsync(document.GetCurrentPath(page.Id), PageEdit.Crop, Fraction(capture, pw, ph), CancellationToken.None));
                if (settings.Deskew) await StraightenPage(page.Id, CancellationToken.None);
            }
            finally
            {
                settings = settings with { NextNumber = await PersistCapturedPage(page.Id, settings) };
                saved++;
            }
        }
        if (saved == 0) throw new IOException("Сканер не вернул страницу. Проверьте сканер и повторите попытку.");
        return saved;
    }

    /// <summary>
    /// Writes the page into the output folder under the settings' next name in their format,
    /// records it in captured-files.json, advances the counter and returns the next number.
    /// </summary>
    private async Task<int> PersistCapturedPage(Guid id, ScanSettings settings)
    {
        var path = Path.Combine(settings.OutputFolder, settings.NextFilename());
        try
        {
            await engine.ExportAsync(document, [id], path, SheetSettings(settings));
            capturedFiles.Record([id], path, settings.NextNumber);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new CaptureSaveException($"Страница получена, но не сохранена в папку: {ex.Message}", ex);
        }
        var next = Math.Min(settings.NextNumber + 1, 999_999_999);
        await Dispatcher.UIThread.InvokeAsync(() => counter.Value = next);
        await UploadSavedAsync(path);
        return next;
    }

    private async Task ShowCapabilities()
    {
        if (devices.SelectedItem is not ScannerSource device) throw new ArgumentException("Выберите сканер в списке или обновите список сканеров.");
        ScannerCapabilities? caps = null;
        if (!await Run("Запрашиваем возможности сканера…", async token => caps = await engine.GetCapabilitiesAsync(device.Key, token), DiagnosticOperation.Devices) || caps is null) return;
        (capabilities, capabilitiesKey) = (caps, device.Key);
        await ApplyCapabilities();
        await MessageBox.AlertAsync(this, $"{device.Name}\nПланшет: {TriState(caps.Flatbed)}\nАвтоподатчик: {TriState(caps.Feeder)}\nДве стороны: {TriState(caps.Duplex)}\n" +
            $"Разрешение, dpi: {(caps.Dpi.Count > 0 ? string.Join(", ", caps.Dpi) : TriState(null))}");
    }

    /// <summary>Enables the feeder and both sides as far as the selected scanner supports them.</summary>
    private async Task ApplyCapabilities()
    {
        if (devices.SelectedItem is ScannerSource device && capabilitiesKey != device.Key && operation is null)
        {
            capabilitiesKey = device.Key;
            try { capabilities = await engine.GetCapabilitiesAsync(device.Key); }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                capabilities = null;
                journal.Record(DiagnosticOperation.Devices, DiagnosticOutcome.Warning, error: ex);
            }
        }
        feeder.IsEnabled = capabilities?.Feeder != false;
        if (!feeder.IsEnabled) feeder.IsChecked = false;
        duplex.IsEnabled = feeder.IsChecked == true && capabilities?.Duplex != false;
        if (!duplex.IsEnabled) duplex.IsChecked = false;
        RefreshDeviceCapabilityHint();
    }

    private void RefreshDeviceCapabilityHint()
    {
        capabilityInfo.Text = capabilities is not { } caps
            ? "Возможности определяет драйвер сканера."
            : $"Планшет: {TriState(caps.Flatbed)} · автоподатчик: {TriState(caps.Feeder)} · две стороны: {TriState(caps.Duplex)}";
        UpdatePaperHint();
    }

    private void UpdateFolderButton()
    {
        var path = folder.Text ?? "";
        folderTextBlock.Text = string.IsNullOrWhiteSpace(path) ? "Выберите папку" : Path.GetFileName(Path.TrimEndingDirectorySeparator(path)) is { Length: > 0 } name ? name : path;
        ToolTip.SetTip(folderButton, string.IsNullOrWhiteSpace(path) ? "Папка сохранения не выбрана" : path);
        UpdateSavingPreview();
    }

    /// <summary>The name of the next saved file, or what keeps the settings from saving.</summary>
    private void UpdateSavingPreview()
    {
        try
        {
            var settings = ReadSettings();
            settings.Validate();
            savingPreview.Text = "Следующий файл: " + settings.NextFilename();
        }
        catch (ArgumentException ex)
        {
            savingPreview.Text = ex.Message;
        }
        ToolTip.SetTip(savingPreview, savingPreview.Text);
    }

    private void InsertOrSelectToken(string token) => InsertOrSelect(token, new Regex(Regex.Escape(token)));

    private void InsertOrSelectCounter() => InsertOrSelect("<###>", new Regex("<#+>"));

    /// <summary>Selects the token when the template has it, else inserts it at the caret.</summary>
    private void InsertOrSelect(string token, Regex present)
    {
        var text = template.Text ?? "";
        var match = present.Match(text);
        if (!match.Success)
        {
            var at = Math.Clamp(template.CaretIndex, 0, text.Length);
            template.Text = text.Insert(at, token);
            match = present.Match(template.Text, at);
        }
        template.Focus();
        (template.SelectionStart, template.SelectionEnd) = (match.Index, match.Index + match.Length);
    }
}
