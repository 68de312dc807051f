/*
 * Connects this window's buttons, form controls and background work to the current document
 * session. The settings controls are converted to and from ScanSettings. Long jobs such as device
 * discovery, preview, scanning and export run through Run, which allows only one at a time: it
 * uses the shared `operation` token source and refuses to start while `isDragging` is set. The
 * fields `document` and `capturedFiles` are always replaced as a pair, and the active session
 * folder is written to current.txt. Scan settings are saved under the key "current" before each
 * capture and restored from there by RestoreWorkspaceSettings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Dordabex.Core;
using Dordabex.Engine;

namespace Dordabex.Desktop;

public sealed partial class MainWindow
{
    /// <summary>
    /// The caption and the control are added as separate children, so the control also gets the
    /// label as its automation name; nothing else ties the caption to the control.
    /// </summary>
    private static void AddField(StackPanel panel, string label, Control control)
    {
        panel.Children.Add(new TextBlock
        {
            Text = label,
            Classes = { "caption" }
        });
        AutomationProperties.SetName(control, label);
        panel.Children.Add(control);
    }

    /// <summary>
    /// Synchronous actions go through Guard, so an exception from a click is logged and shown in
    /// the status line instead of leaving the event handler.
    /// </summary>
    private Button ActionButton(string text, Action action)
    {
        var button = new Button { Content = text, HorizontalAlignment = HorizontalAlignment.Stretch };
        button.Click += (_, _) => Guard(action);
        return button;
    }

    /// <summary>
    /// The handler is an async lambda on an event, so the try/catch inside it is the only place
    /// where a failure of the awaited task is caught before it leaves the handler.
    /// </summary>
    private Button ActionButton(string text, Func<Task> action)
    {
        var button = new Button { Content = text, HorizontalAlignment = HorizontalAlignment.Stretch };
        button.Click += async (_, _) =>
        {
            try { await action(); }
            catch (Exception error) { ShowError(error); }
        };
        return button;
    }

    private void Guard(Action action)
    {
        try { action(); }
        catch (Exception error) { ShowError(error); }
    }

    /// <summary>
    /// Every failure routed here is logged under DiagnosticOperation.Ui, whatever action raised it.
    /// Only the exception message reaches the status line.
    /// </summary>
    private void ShowError(Exception ex)
    {
        journal.Record(DiagnosticOperation.Ui, DiagnosticOutcome.Failed, error: ex);
        status.Text = "Ошибка: " + ex.Message;
    }

    /// <summary>
    /// Each new session gets its own directory under home/documents, named by a GUID in "N" format
    /// (32 hex digits, no hyphens), so sessions never share a folder.
    /// </summary>
    private DocumentSession NewSession()
    {
        var session = DocumentSession.Create(Path.Combine(home, "documents", Guid.NewGuid().ToString("N")));
        RememberSession(session);
        return session;
    }

    private void RememberSession(DocumentSession session)
    {
        var marker = Path.Combine(home, "current.txt");
        // The path is written to a temporary file first and then moved over current.txt with
        // overwrite. If the write fails partway, the previous marker is left whole instead of
        // truncated.
        var partial = marker + ".tmp";
        File.WriteAllText(partial, session.DirectoryPath);
        File.Move(partial, marker, overwrite: true);
    }

    /// <summary>
    /// When no device is selected, the key falls back to savedDevice. A device from restored
    /// settings is therefore kept even when it is missing from the current list.
    /// </summary>
    private ScanSettings ReadSettings()
    {
        var device = devices.SelectedItem as ScannerSource;
        // The scan source depends on two boxes. With feeder unchecked the result is Flatbed,
        // whatever duplex says; with feeder checked it is AutomaticDuplex or AutomaticFeeder,
        // depending on duplex. Color and Format are cast straight from combo indexes, so item
        // order must match the enum order. Empty numeric boxes fall back to 200 dpi, 210×297 mm,
        // number 1 and quality 90. The PDF options are kept only when format index 0 is selected,
        // and the language index must follow the same order as the mapping in ApplySettings.
        return new ScanSettings
        {
            DeviceKey = device?.Key ?? savedDevice,
            Source = feeder.IsChecked != true ? ScanSource.Flatbed : duplex.IsChecked == true ? ScanSource.AutomaticDuplex : ScanSource.AutomaticFeeder,
            Color = (ScanColor)color.SelectedIndex,
            Dpi = (int)(dpi.Value ?? 200),
            WidthMm = (double)(width.Value ?? 210),
            HeightMm = (double)(height.Value ?? 297),
            CaptureFullArea = fullArea.IsChecked == true,
            Brightness = (int)Math.Round(brightness.Value),
            Contrast = (int)Math.Round(contrast.Value),
            NativeUi = native.IsChecked == true,
            Deskew = deskew.IsChecked == true,
            SkipBlank = blank.IsChecked == true,
            FilenameTemplate = template.Text ?? "",
            OutputFolder = folder.Text ?? "",
            NextNumber = (int)(counter.Value ?? 1),
            Format = (ExportFormat)format.SelectedIndex,
            Quality = (int)(quality.Value ?? 90),
            SearchablePdf = format.SelectedIndex == 0 && searchable.IsChecked == true,
            CompressPdf = format.SelectedIndex == 0 && compressPdf.IsChecked == true,
            AutoSave = true,
            OcrLanguage = new[] { "rus", "eng", "rus+eng" }[language.SelectedIndex]
        };
    }

    private void RestoreWorkspaceSettings()
    {
        // Each step has its own Guard, so settings that fail to load or validate do not stop the
        // profile list from being filled.
        Guard(() =>
        {
            if (lastSettings.Load().TryGetValue("current", out var settings))
                ApplySettings(settings);
        });
        Guard(RefreshProfiles);
    }

    private void ApplySettings(ScanSettings s)
    {
        // Validation runs before any control is touched. Invalid stored settings therefore throw
        // without leaving the form half-applied.
        s.Validate();
        // The key is kept even when no listed device matches it. The selection then becomes null
        // and ReadSettings returns this saved key.
        savedDevice = s.DeviceKey;
        devices.SelectedItem = devices.ItemsSource is IEnumerable<ScannerSource> items ? items.FirstOrDefault(d => d.Key == s.DeviceKey) : null;
        // This is the inverse of the mapping in ReadSettings. For example, AutomaticDuplex checks
        // both feeder and duplex.
        feeder.IsChecked = s.Source != ScanSource.Flatbed;
        duplex.IsChecked = s.Source == ScanSource.AutomaticDuplex;
        color.SelectedIndex = (int)s.Color;
        dpi.Value = s.Dpi;
        width.Value = (decimal)s.WidthMm;
        height.Value = (decimal)s.HeightMm;
        brightness.Value = s.Brightness;
        contrast.Value = s.Contrast;
        native.IsChecked = s.NativeUi;
        deskew.IsChecked = s.Deskew;
        blank.IsChecked = s.SkipBlank;
        fullArea.IsChecked = s.CaptureFullArea;
        // Called after width, height and fullArea are set, so the hint reflects the restored
        // values.
        UpdatePaperHint();
        template.Text = s.FilenameTemplate;
        var savedOutput = s.OutputFolder;
        // An empty or whitespace folder is kept as it is. A folder that no longer exists is
        // replaced by the user's Documents folder, and a notice is put in the status line.
        if (!string.IsNullOrWhiteSpace(savedOutput) && !Directory.Exists(savedOutput))
        {
            savedOutput = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            status.Text = "Сохранённая папка недоступна. Для сохранения выбрана папка «Документы»; проверьте её перед сканированием.";
        }
        folder.Text = savedOutput;
        counter.Value = s.NextNumber;
        format.SelectedIndex = (int)s.Format;
        quality.Value = s.Quality;
        searchable.IsChecked = s.SearchablePdf;
        // Any language string other than "rus" or "eng" selects index 2, the combined entry.
        language.SelectedIndex = s.OcrLanguage == "rus" ? 0 : s.OcrLanguage == "eng" ? 1 : 2;
        compressPdf.IsChecked = s.CompressPdf;
    }

    /// <summary>
    /// Returns false without doing anything while another operation runs or a drag is in progress.
    /// Otherwise it blocks the work surface, enables cancel and reports whether the work finished
    /// without error or cancellation.
    /// </summary>
    private async Task<bool> Run(
        string message,
        Func<CancellationToken, Task> work,
        DiagnosticOperation kind = DiagnosticOperation.Ui)
    {
        if (operation is not null || isDragging) return false;
        operation = new CancellationTokenSource();
        var token = operation.Token;
        activeSurface.IsEnabled = false;
        cancel.IsEnabled = true;
        status.Text = message;
        operationProgress.Value = 0;
        operationProgress.IsIndeterminate = true;
        operationProgress.IsVisible = true;
        var timer = Stopwatch.StartNew();
        journal.Record(kind, DiagnosticOutcome.Started, document.Pages.Count);
        try
        {
            // The work runs on the thread pool. The code after the await resumes on the caller's
            // context, so the control updates below remain on the UI thread.
            await Task.Run(() => work(token), token);
            // Work that returns normally after cancel was requested is still treated as cancelled.
            token.ThrowIfCancellationRequested();
            journal.Record(kind, DiagnosticOutcome.Completed, document.Pages.Count,
                timer.ElapsedMilliseconds);
            status.Text = "Готово. Страниц: " + document.Pages.Count;
            return true;
        }
        catch (Exception ex)
        {
            // A CaptureSaveException is always reported as a failure with its message, even when
            // cancel was pressed. Any other exception counts as a cancellation when it is an
            // OperationCanceledException or the token was cancelled.
            var canceled = ex is not CaptureSaveException &&
                (ex is OperationCanceledException || token.IsCancellationRequested);
            journal.Record(kind,
                canceled ? DiagnosticOutcome.Cancelled : DiagnosticOutcome.Failed,
                document.Pages.Count,
                timer.ElapsedMilliseconds,
                canceled ? null : ex);
            status.Text = canceled ? "Операция остановлена. Полученные страницы сохранены." : "Ошибка: " + ex.Message;
            return false;
        }
        finally
        {
            // Clearing `operation` here is what lets the next Run, NewDocument or scan start. The
            // page list is refreshed whether the work succeeded, failed or was cancelled.
            operationProgress.IsIndeterminate = false;
            operationProgress.IsVisible = false;
            operation.Dispose();
            operation = null;
            activeSurface.IsEnabled = true;
            cancel.IsEnabled = false;
            RefreshPages();
        }
    }

    private async Task RefreshDevices()
    {
        // The current key is read before the list is replaced, so the same device can be selected
        // again afterwards.
        var key = ReadSettings().DeviceKey;
        ScannerCatalog? catalog = null;
        if (!await Run("Ищем установленные сканеры…",
                async token =>
                {
                    catalog = await engine.ListSourcesAsync(token);
                },
                DiagnosticOperation.Devices))
            return;

        if (catalog is null) return;
        devices.ItemsSource = catalog.Sources;
        // The previous device is selected again if it is still listed. Otherwise a lone source is
        // selected automatically; with zero or several sources, nothing is selected.
        devices.SelectedItem = catalog.Sources.FirstOrDefault(s => s.Key == key) ?? (catalog.Sources.Count == 1 ? catalog.Sources[0] : null);

        if (catalog.Warnings.Count > 0)
        {
            journal.Record(DiagnosticOperation.Devices, DiagnosticOutcome.Warning);
            status.Text = catalog.Sources.Count > 0
                ? "Некоторые источники недоступны. Можно сканировать через найденные устройства."
                : "Сканеры не найдены. Проверьте подключение и драйвер устройства.";
            // The individual warning texts follow the summary, separated by blank lines.
            status.Text += "\n\n" + string.Join("\n\n", catalog.Warnings);
        }
        else
        {
            status.Text = catalog.Sources.Count > 0
                ? "Сканеры готовы. Выберите устройство и начните сканирование."
                : "Сканеры не найдены. Проверьте подключение и обновите список устройств.";
        }
    }

    private async Task ShowStatusDetails(string title = "Подробности сообщения", string? details = null)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 760,
            Height = 440,
            MinWidth = 400,
            MinHeight = 240,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var text = new TextBox
        {
            Text = details ?? diagnosticDetails,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap
        };
        AutomationProperties.SetName(text, "Текст сообщения");
        // The text box fills the star row, and the close button sits in the auto-sized second row
        // below it.
        var layout = new Grid { RowDefinitions = new RowDefinitions("*,Auto"), Margin = new Thickness(16) };
        layout.Children.Add(text);
        var close = new Button
        {
            Content = "Закрыть",
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };
        close.Click += (_, _) => dialog.Close();
        Grid.SetRow(close, 1);
        layout.Children.Add(close);
        dialog.Content = layout;
        await dialog.ShowDialog(this);
    }

    private async Task PickFolder()
    {
        var result = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Папка сохранения",
            AllowMultiple = false
        });
        // A cancelled picker gives an empty list, and a non-local item gives a null path. In both
        // cases the folder text is left unchanged.
        var path = result.FirstOrDefault()?.TryGetLocalPath();
        if (path is not null) folder.Text = path;
    }

    private void RefreshProfiles()
    {
        // loadingProfile is true only while the list is rebuilt and its selection cleared. The
        // finally block resets it even when Load throws.
        loadingProfile = true;
        try
        {
            profile.ItemsSource = profiles.Load().Keys.ToArray();
            profile.SelectedIndex = -1;
        }
        finally { loadingProfile = false; }
    }

    private async Task SaveProfile()
    {
        if (!await RequirePro(PremiumFeature.Profiles)) return;
        // A missing name becomes an empty string, and that is used as the profile key as it is.
        var name = profileName.Text ?? "";
        var settings = ReadSettings();
        settings.Validate();
        // Confirmation is asked only when a profile with this name already exists. A new name is
        // saved at once.
        if (profiles.Load().ContainsKey(name) && !await Confirm(
            "Заменить профиль?", "Существующий профиль «" + name + "» будет заменён."))
            return;
        profiles.Save(name, settings);
        RefreshProfiles();
        status.Text = "Профиль сохранён.";
    }

    private async Task DeleteProfile()
    {
        if (!await RequirePro(PremiumFeature.Profiles))
            return;
        // Nothing happens unless a profile is selected and the user confirms the deletion.
        if (profile.SelectedItem is not string name || !await Confirm("Удалить профиль?", name))
            return;
        profiles.Delete(name);
        RefreshProfiles();
    }

    private void NewDocument()
    {
        // Uses the same busy check as Run. The old session's files are not touched; only the
        // fields are switched.
        if (operation is not null || isDragging) return;
        document = NewSession();
        capturedFiles = new CapturedFileStore(document);
        ClearPreview();
        RefreshPages();
        status.Text = "Новый документ. Предыдущие страницы и сохранённые файлы остаются на месте.";
    }

    private async Task OpenDocumentFolder()
    {
        if (operation is not null || isDragging) return;
        var results = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Папка документа с manifest.json",
            AllowMultiple = false
        });
        var path = results.FirstOrDefault()?.TryGetLocalPath();
        if (path is null) return;

        // The session and its file store are created, and the marker is written, before the fields
        // change. If any of these throws, the current document stays loaded.
        var opened = DocumentSession.Open(path);
        var files = new CapturedFileStore(opened);
        RememberSession(opened);
        document = opened;
        capturedFiles = files;
        ClearPreview();
        RefreshPages();
    }

    private async Task<bool> StartScan(bool preview)
    {
        // Only the operation check is made here. A drag in progress is caught later by Run, after
        // the settings have already been saved.
        if (operation is not null) return false;
        var settings = ReadSettings();
        settings.Validate();
        if (!preview && !await PrepareCapture(settings))
            return false;
        // Settings are stored even for a preview, so a restart restores what was last used.
        lastSettings.Save("current", settings);
        // A crop applies only to a real scan taken in preview-only mode. pw and ph copy the
        // preview size at this point, so the background capture does not read the fields later.
        var capture = !preview && previewOnly ? crop : null;
        var pw = previewWidth;
        var ph = previewHeight;
        if (capture is not null && settings.NativeUi)
            throw new ArgumentException(
                "Для захвата выделенной области отключите окно драйвера или снимите выделение.");
        // A crop selected on a preview only applies to the scanner and paper
        // geometry it was made with; require a new preview after a change.
        if (capture is not null && (
            previewSettings is null ||
            previewSettings.DeviceKey != settings.DeviceKey ||
            previewSettings.WidthMm != settings.WidthMm ||
            previewSettings.HeightMm != settings.HeightMm ||
            previewSettings.CaptureFullArea != settings.CaptureFullArea))
            throw new ArgumentException(
                "После смены сканера или размера листа получите новый предпросмотр.");
        // Passes the window's native handle, or IntPtr.Zero when there is none.
        var handle = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        var savedPages = 0;
        // savedPages is set inside the background lambda and read only after Run has returned.
        var success = await Run(
            preview ? "Получаем предпросмотр со стекла…" : "Сканируем. Каждый лист сохраняется в выбранную папку…",
            async token => savedPages = await CaptureAsync(settings, preview, capture, pw, ph, handle, token),
            preview
                ? DiagnosticOperation.Preview
                : DiagnosticOperation.Scan);
        if (success && !preview)
            status.Text = $"Сканирование завершено. Файлов в выбранной папке: {savedPages}. Можно сканировать дальше или собрать документ.";
        return success;
    }

    private async Task Import()
    {
        // importPickerOpen stops a second click from opening another picker while the first is
        // still open; finally resets it.
        if (operation is not null || isDragging || importPickerOpen || previewOnly) return;
        importPickerOpen = true;
        try
        {
            var results = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Добавить изображения, TIFF или PDF",
                AllowMultiple = true,
                FileTypeFilter = [new FilePickerFileType("Документы и изображения")
                {
                    Patterns = ["*.pdf", "*.tif", "*.tiff", "*.png", "*.jpg", "*.jpeg", "*.bmp"]
                }]
            });
            // Files without a local path are dropped by OfType<string>.
            await ImportFilesAsync(results.Select(f => f.TryGetLocalPath()).OfType<string>());
        }
        finally { importPickerOpen = false; }
    }

    private async Task Export()
    {
        var settings = ReadSettings();
        settings.Validate();
        // Pages are exported in document order. With exportSelection checked, only the selected
        // pages are exported, still in document order.
        var ids = document.Pages.Select(p => p.Id).ToArray();
        if (exportSelection.IsChecked == true) ids = Selected();
        if (ids.Length == 0) throw new ArgumentException("Добавьте или выберите страницы.");
        // A null requirement means no license check is needed for this export.
        if (LicensePolicy.ExportRequirement(settings, ids.Length) is { } requirement &&
            !await RequirePro(requirement))
            return;
        // The `is` pattern binds tighter than &&, so this branch covers only JPEG or PNG exports
        // of more than one page. These are written as separate files straight into OutputFolder,
        // with no save dialog.
        if (settings.Format is ExportFormat.Jpeg or ExportFormat.Png && ids.Length > 1)
        {
            var targets = ExportNames.Images(settings, ids.Length);
            if (!await Confirm("Сохранить страницы отдельными файлами?",
                $"Файлов: {targets.Count}\nПапка: {settings.OutputFolder}\nПервый: {Path.GetFileName(targets[0])}"))
                return;
            await Run("Сохраняем страницы…",
                token => Task.Run(async () =>
                {
                    // Each generated file is uploaded as soon as it is produced.
                    foreach (var file in document.Materialize(ids, settings, token, DateTime.Now)) await UploadSavedAsync(file);
                }, token),
                DiagnosticOperation.Export);
            return;
        }

        var startLocation = await StorageProvider.TryGetFolderFromPathAsync(settings.OutputFolder);
        var extension = Path.GetExtension(settings.NextFilename()).TrimStart('.');
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Сохранить документ",
            SuggestedFileName = settings.NextFilename(),
            SuggestedStartLocation = startLocation,
            DefaultExtension = extension,
            ShowOverwritePrompt = true,
            FileTypeChoices =
            [
                new FilePickerFileType(settings.Format.ToString()) { Patterns = ["*." + extension] }
            ]
        });
        var target = file?.TryGetLocalPath();
        if (target is null) return;
        // The overwrite flag is read after the picker's own overwrite prompt, so Materialize is
        // allowed to replace a file the user already confirmed.
        var overwrite = File.Exists(target);
        // The cleanup question is asked only for multi-page, non-image exports. A null answer
        // cancels the export, and false saves without cleanup.
        var cleanupChoice = ids.Length > 1 && settings.Format is not (ExportFormat.Jpeg or ExportFormat.Png)
            ? await ChooseAssemblyCleanup(ids, target)
            : false;
        if (cleanupChoice is null) return;
        CaptureCleanup? cleanup = null;
        var completed = await Run("Сохраняем документ…",
            token => Task.Run(async () =>
            {
                var saved = document.Materialize(ids, settings, target, overwrite, token, DateTime.Now);
                await UploadSavedAsync(saved.Path);
                // Raw sources are removed only after the file has been saved and uploaded.
                if (cleanupChoice == true) cleanup = document.RemoveRawSources(ids, saved, token);
            }, token),
            DiagnosticOperation.Export);
        // The summary is also shown when Run failed after cleanup had already run. The failure
        // text that Run put in the status line is then added at the end. The size is shown in KB
        // with no decimals; for example, 51,200 bytes shows as 50.
        if (completed || cleanup is not null)
        {
            var errorDetail = completed ? "" : "\n" + status.Text;
            status.Text =
                $"Сохранено: {Path.GetFileName(target)} · {new FileInfo(target).Length / 1024.0:N0} КБ · страниц: {ids.Length}." +
                (cleanup?.Deleted > 0 ? $" Отдельных файлов удалено: {cleanup.Deleted}." : "") +
                (cleanup?.Warnings.Count > 0 ? "\n" + string.Join("\n", cleanup.Warnings) : "") +
                errorDetail;
        }
    }

    /// <summary>
    /// The selected ids go into a set, and document.Pages is then filtered by that set. The result
    /// therefore follows document order, not the order of clicks: selecting page 3 and then page 1
    /// gives [1, 3]. A null selection gives an empty array.
    /// </summary>
    private Guid[] Selected() => pages.SelectedItems?.OfType<DocumentPage>().Select(p => p.Id).ToHashSet() is { } selected
        ? document.Pages.Where(p => selected.Contains(p.Id)).Select(p => p.Id).ToArray() : [];
}
