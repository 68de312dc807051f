/*
 * Provides the tool and recovery actions of the main window: text recognition across pages, saving
 * or copying that text, printing, exporting pages, rebuilding the page list and a dialog for draft
 * sessions. Recognition and export both read the shared document and call into the engine and
 * export helpers, reporting through the window's operation progress. The recovery dialog routes
 * every action through one local guard flag, so only one action runs at a time and the dialog
 * cannot close while it runs.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Dordabex.Core;
using Dordabex.Engine;

namespace Dordabex.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Pages are handled in the given order and cancellation is checked before each one. When an
    /// area is set, each page is cropped first, and only the cropped path is recognized. For three
    /// pages, progress goes 0/3, 1/3, 2/3, 3/3 and the texts are joined with a blank line between
    /// them; an empty array reports 0/0 and returns an empty string.
    /// </summary>
    private async System.Threading.Tasks.Task<string> Ocr(Guid[] ids, CropArea? area, string lang, System.Threading.CancellationToken ct)
    {
        var progress = CreateOperationProgress();
        var results = new System.Collections.Generic.List<string>();
        progress.Report(new DocumentProgress("Распознаём страницу", 0, ids.Length));
        foreach (var id in ids)
        {
            ct.ThrowIfCancellationRequested();
            var path = document.GetCurrentPath(id);
            if (area is not null)
                path = (await engine.EditAsync(path, PageEdit.Crop, area, ct)).Path;
            results.Add(await engine.RecognizeAsync(path, lang, ct));
            progress.Report(new DocumentProgress("Распознано страниц", results.Count, ids.Length));
        }
        return string.Join("\n\n", results);
    }

    private async System.Threading.Tasks.Task SaveText(Window dialog, TextBox editor, TextBlock statusLabel, string extension)
    {
        try
        {
            // The extension is lowercased so that "RTF" matches the check below and gets the RTF
            // label and pattern.
            extension = extension.ToLowerInvariant();
            var file = await dialog.StorageProvider.SaveFilePickerAsync(new()
            {
                SuggestedFileName = $"Текст.{extension}", DefaultExtension = extension, ShowOverwritePrompt = true,
                FileTypeChoices = [new(extension == "rtf" ? "Документ RTF" : "Текстовый документ") { Patterns = [$"*.{extension}"] }]
            });
            // A cancelled picker gives null, and a file with no local path is skipped; in both
            // cases nothing is written and the status stays as it was.
            if (file?.TryGetLocalPath() is { } path)
            {
                TextExport.Save(path, editor.Text ?? "", true);
                statusLabel.Text = $"Файл сохранён: {Path.GetFileName(path)}";
            }
        }
        catch (Exception error)
        {
            // Failures are shown both in the dialog's own status line and through the window's
            // error display.
            statusLabel.Text = $"Ошибка сохранения: {error.Message}";
            ShowError(error);
        }
    }

    private async System.Threading.Tasks.Task CopyText(Window dialog, TextBox editor)
    {
        // If the dialog has no clipboard, nothing happens; a null editor text is copied as an
        // empty string.
        if (dialog.Clipboard is { } clipboard)
            await clipboard.SetTextAsync(editor.Text ?? "");
    }

    private async System.Threading.Tasks.Task PrintPages(string[] paths, string name, short count, bool wide, PrintScale scale, System.Threading.CancellationToken ct) =>
        await System.Threading.Tasks.Task.Run(() => WindowsPrinting.Print(paths, name, count, wide, ct, scale), ct);

    private async System.Threading.Tasks.Task<CaptureCleanup> Save(Guid[] ids, string target, ScanSettings settings, bool overwrite, bool? cleanupChoice, Window dialog, System.Threading.CancellationToken ct)
    {
        // PNG, JPEG and BMP take exactly one page; PDF and TIFF take any number.
        if (settings.Format is not (ExportFormat.Pdf or ExportFormat.Tiff) && ids.Length != 1)
            throw new ArgumentException("Выберите одну страницу для PNG/JPEG/BMP или сохраните весь документ в PDF/TIFF.");
        // Callers must pass a cleanup choice here, because a null value throws at the Value
        // access.
        var cleanup = await SaveExportAsync(document, ids, target, settings, ct, overwrite, cleanupChoice!.Value);
        // The dialog is closed with a true result only after the export finishes; if the export
        // throws, the dialog stays open.
        await Dispatcher.UIThread.InvokeAsync(() => dialog.Close(true));
        return cleanup;
    }

    private async System.Threading.Tasks.Task SaveSeparateFiles(Guid[] ids, System.Collections.Generic.IReadOnlyList<string> targets, ScanSettings settings, Window dialog, System.Threading.CancellationToken ct)
    {
        // Ids and targets are paired by index, so targets needs at least as many entries as ids.
        // Pages are saved one after another, and the first failure stops the rest and leaves the
        // dialog open.
        for (int i = 0; i < ids.Length; i++)
        {
            await SaveExportAsync(document, [ids[i]], targets[i], settings, ct, false, false);
        }
        await Dispatcher.UIThread.InvokeAsync(() => dialog.Close(true));
    }

    private void RefreshPages(Guid? id = null)
    {
        // The selected ids are captured before the reset, because rebinding the list clears its
        // selection.
        var selected = pages.SelectedItems!.OfType<DocumentPage>().Select(p => p.Id).ToArray();
        // The selection events of the reset only refresh the summary; the preview is scheduled
        // once at the end, and a preview scan on show stays.
        suppressSelectionEvents = true;
        try
        {
            // Setting the source to null first forces a full rebind even when the same collection
            // instance is assigned again.
            pages.ItemsSource = null; pages.ItemsSource = document.Pages;
            if (id is null)
                foreach (var page in document.Pages.Where(p => selected.Contains(p.Id) && (pages.SelectedItem as DocumentPage)?.Id != p.Id))
                    pages.SelectedItems!.Add(page);
            else if (document.Pages.FirstOrDefault(p => p.Id == id) is { } selectedPage)
                pages.SelectedItem = selectedPage;
        }
        finally { suppressSelectionEvents = false; }
        SchedulePreview();
        Title = "Листовод.Сканер — " + Path.GetFileName(document.DirectoryPath);
        // The selected index is zero-based. With index 0 of 3 pages, the label shows "Страница 1 из 3".
        index.Text = document.Pages.Count == 0 ? "Нет страниц" : $"Страница {Math.Max(0, pages.SelectedIndex) + 1} из {document.Pages.Count}";
        RefreshDocumentSelectionSummary();
    }

    private static string DraftName(DraftCandidate candidate)
    {
        var completeness = candidate.CanArchive ? "Полный архив" : "Неполный архив";
        var time = candidate.ModifiedAt.ToLocalTime().ToString("g");
        // The byte count is shown in mebibytes with one decimal: 5,242,880 bytes gives 5.0 МБ.
        var size = $"{candidate.Bytes / 1_048_576.0:N1} МБ";
        var reason = candidate.Reason is null ? "" : $", {candidate.Reason}";
        return $"{candidate.Name} — {completeness}, {size}{reason}, {time}";
    }

    public System.Threading.Tasks.Task Recovery(string root, string? recovery, string active)
    {
        // While this flag is set, the dialog refuses to close and any new action is ignored.
        bool editing = false;
        var dialog = new Window { Title="Сессии: «Листовод.Сканер»", Width=760, Height=520, WindowStartupLocation=WindowStartupLocation.CenterOwner, CanResize=true };
        var feedback = new TextBlock { TextWrapping=Avalonia.Media.TextWrapping.Wrap };
        // Each call rebuilds the candidate list using the current UTC time.
        System.Func<System.Collections.Generic.IReadOnlyList<DraftCandidate>> preview = () => DraftCleanup.Preview(root, active, DateTimeOffset.UtcNow);
        var list = new ListBox { SelectionMode=SelectionMode.Multiple };
        var actions = new WrapPanel { ItemSpacing=8 };
        dialog.Closing += (_, e) => { if (editing) e.Cancel = true; };
        async System.Threading.Tasks.Task Edit(System.Func<System.Threading.Tasks.Task> work)
        {
            if (editing) return;
            // The buttons and the list are disabled for the duration of the work and re-enabled in
            // finally, even after an error.
            editing = true; actions.IsEnabled = false; list.IsEnabled = false;
            try { await work(); }
            catch (Exception error) { feedback.Text=error.Message; }
            finally { editing = false; actions.IsEnabled=true; list.IsEnabled=true; }
        }
        async System.Threading.Tasks.Task RefreshDrafts()
        {
            var drafts = await System.Threading.Tasks.Task.Run(preview);
            // Each entry pairs the draft directory with its display text.
            list.ItemsSource = drafts.Select(x=>new { Id=x.DirectoryPath, Name=DraftName(x) });
            feedback.Text = drafts.Any(x=>!x.CanArchive)
                ? "Пустые документы отмечены в подсказке. Они не удаляются автоматически."
                : "Выберите сессию и нажмите «Восстановить». Восстановление копирует архив рядом с текущим файлом, не заменяя его.";
        }
        // The first load starts without being awaited; the guard keeps the buttons disabled until
        // it completes.
        _ = Edit(RefreshDrafts);
        var archive = new Button { Content = "Убрать пустые"};
        var restore = new Button { Content="Восстановить", IsEnabled=false };
        var close = new Button { Content="Закрыть", IsCancel=true };
        close.Click += (_,_) => dialog.Close();
        async System.Threading.Tasks.Task RestoreSelected()
        {
            try { await RestoreDraft(root, recovery, dialog); }
            catch (Exception error) { feedback.Text = error.Message; }
        }
        archive.Click += (_,_) => Edit(async () => {
            // If the user declines, the action returns with no change, and the guard still
            // re-enables the controls.
            if (!await Confirm("Убрать пустые документы?", "В восстановление попадут только неактивные сессии, содержащие один пустой манифест. RAW, изображения, журнал сохранения и чужие файлы остаются.", dialog)) return;
            try {
                var count = await System.Threading.Tasks.Task.Run(() => DraftCleanup.ArchiveEmpty(root, recovery, active)); feedback.Text=$"Пустых документов перенесено: {count}.";
            } catch (Exception error) { feedback.Text=error.Message; }
        });
        restore.Click += (_,_) => Edit(RestoreSelected);
        actions.Children.AddRange([archive, restore, close]);
        var panel = new DockPanel { Margin=new Avalonia.Thickness(16), LastChildFill=true };
        // Docked children stack in the order they are added, so the actions sit at the very
        // bottom, the feedback sits above them, and the list fills the rest.
        DockPanel.SetDock(actions, Avalonia.Controls.Dock.Bottom); DockPanel.SetDock(feedback, Avalonia.Controls.Dock.Bottom);
        panel.Children.Add(actions); panel.Children.Add(feedback); panel.Children.Add(list);
        dialog.Content = panel;
        bool hasSelection = false;
        // Restore is enabled only while something is selected, and the button is changed only when
        // that state flips.
        list.SelectionChanged += (_,_) => {
            bool now = list.SelectedItem is not null;
            if (hasSelection!=now) { restore.IsEnabled=now; hasSelection=now;}
        };
        // The returned task completes when the dialog closes.
        return dialog.ShowDialog(this);
    }
}
