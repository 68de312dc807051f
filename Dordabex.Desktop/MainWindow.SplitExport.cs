/*
 * Splits the document's pages into files of N pages each, using the selected pages or every page
 * when none are selected. A modal dialog holds a NumericUpDown; each change re-plans the groups
 * with BatchPlan.FixedCount and lists the target file names from BatchExporter.PreviewFiles. The
 * confirm button is enabled only after a preview succeeds. After confirmation the groups are
 * re-planned with the chosen N and exported inside Run. Each produced file goes to
 * UploadSavedAsync, then the shared counter is advanced, settings are saved and the outcome is
 * shown in a message box.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Dordabex.Core;
using Dordabex.Engine;
using System.IO;
using System.Linq;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Uri = System.Uri;
using Avalonia.Media;
using Orientation = Avalonia.Layout.Orientation;
using TextBlock = Avalonia.Controls.TextBlock;
using Avalonia.Platform;
using Avalonia.Media.Imaging;

namespace Dordabex.Desktop;

public sealed partial class MainWindow : Window
{
    private async void ExportBatchByN_Click(object? sender, RoutedEventArgs e)
    {
        var pages = document.Pages;
        // Short-circuit order means RequirePro is only asked when there are pages to export.
        if (pages.Count == 0 || !await RequirePro(PremiumFeature.Split)) return;

        var pageIds = Selected();
        var selectedSet = new System.Collections.Generic.HashSet<Guid>(pageIds);
        // Filtering the document's list keeps document order, not selection order: with pages A,
        // B, C and C then A selected, the export order is A, C.
        var exportPages = selectedSet.Count > 0
            ? pages.Where(p => selectedSet.Contains(p.Id)).ToList()
            : pages.ToList();

        // Диалог: сколько листов в одном файле.
        var pagesPerDoc = new NumericUpDown
        {
            Minimum = 1,
            Maximum = Math.Min(exportPages.Count, 10000),
            Value = Math.Min(2, exportPages.Count),
            Width = 120
        };

        // Диалог подтверждения.
        int chosenN = 2;
        // Set only by the export button, so closing through Cancel or the window frame leaves it
        // false and the method returns after the dialog.
        bool dialogConfirmed = false;
        var errorText = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(0x9d, 0x2b, 0x2b)),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            IsVisible = false
        };
        var previewBox = new ListBox { MaxHeight = 220 };
        var exportInstant = DateTime.Now;
        var baseSettings = ReadSettings();
        var sourceSession = document;
        // Freezing the ids here means the previews and the final export work from the same page
        // set and order, even if the document changes while the dialog is open.
        var frozenPageIds = exportPages.Select(p => p.Id).ToArray();
        // A null or non-positive counter becomes 1, so a counter of 0 numbers the first file 1.
        var nextNumber = Math.Max(1, (int)(counter.Value ?? 1));
        // Pages with a blank name are listed as "Лист" in the preview lines.
        var pageNameMap = exportPages.ToDictionary(p => p.Id, p => string.IsNullOrWhiteSpace(p.Name) ? "Лист" : p.Name);

        var exportBtn = new Button { Content = "Создать файлы", Width = 160, IsEnabled = false };

        void RefreshPreview()
        {
            // A null value falls back to 2, and the result is clamped to 1..10000 to match the
            // dialog's own maximum.
            int n = (int)(pagesPerDoc.Value ?? 2);
            if (n < 1) n = 1;
            if (n > 10000) n = 10000;

            IReadOnlyList<BatchGroup> groups;
            // Only these exception types are shown inline; any other type propagates out of the
            // handler.
            try { groups = BatchPlan.FixedCount(frozenPageIds, n); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
            {
                errorText.Text = ex.Message;
                errorText.IsVisible = true;
                // Disabling the button on failure stops the user from confirming a plan that could
                // not be built or named.
                exportBtn.IsEnabled = false;
                previewBox.ItemsSource = Array.Empty<string>();
                return;
            }

            IReadOnlyList<string> paths;
            try
            {
                var numberedSettings = baseSettings with { NextNumber = (int)(counter.Value ?? 1) };
                paths = BatchExporter.PreviewFiles(sourceSession, groups, numberedSettings, exportInstant);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
            {
                errorText.Text = ex.Message;
                errorText.IsVisible = true;
                exportBtn.IsEnabled = false;
                previewBox.ItemsSource = Array.Empty<string>();
                return;
            }

            var lines = new System.Collections.Generic.List<string>(groups.Count);
            for (var i = 0; i < groups.Count; i++)
            {
                var g = groups[i];
                // Relies on PreviewFiles returning one path per group, in group order.
                var fileName = Path.GetFileName(paths[i]);
                // An id missing from the map is shown as its Guid text instead of failing the
                // preview.
                var pageNames = string.Join(", ", g.PageIds.Select(id => pageNameMap.TryGetValue(id, out var n) ? n : id.ToString()));
                lines.Add($"Группа {g.Number} · {fileName} ({g.PageIds.Count} стр.: {pageNames})");
            }
            errorText.Text = "";
            errorText.IsVisible = false;
            exportBtn.IsEnabled = true;
            previewBox.ItemsSource = lines;
        }

        // Kept in a variable so the Closed handler can detach the same delegate.
        EventHandler<NumericUpDownValueChangedEventArgs> onNChanged = (_, _) => RefreshPreview();
        pagesPerDoc.ValueChanged += onNChanged;

        var cancelBtn = new Button { Content = "Отмена", Width = 100 };

        Window? dialog = null;
        // The dialog variable is assigned before ShowDialog, and clicks can only arrive after
        // that, so it is non-null here.
        cancelBtn.Click += (_, _) => { dialog!.Close(false); };
        exportBtn.Click += (_, _) =>
        {
            chosenN = (int)(pagesPerDoc.Value ?? 2);
            dialogConfirmed = true;
            dialog!.Close(true);
        };

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancelBtn, exportBtn } };
        var panel = new StackPanel { Spacing = 12, Margin = new Thickness(8) };
        panel.Children.Add(new TextBlock { Text = $"Всего листов: {frozenPageIds.Length}", FontSize = 14, FontWeight = FontWeight.Bold });
        panel.Children.Add(new TextBlock { Text = "Листов в одном файле (2 — двойные разворотные справки):", FontSize = 12 });
        panel.Children.Add(pagesPerDoc);
        panel.Children.Add(errorText);
        panel.Children.Add(new TextBlock { Text = "Файлы, которые будут созданы:", FontSize = 12, Margin = new Thickness(0, 4, 0, 4) });
        panel.Children.Add(previewBox);
        panel.Children.Add(buttons);

        dialog = new Window
        {
            Title = "Экспорт по N листов",
            Content = panel,
            Width = 540,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false
        };

        // Dispose cleanup: unsubscribe RefreshPreview to avoid leak after dialog closes.
        dialog.Closed += (_, _) => pagesPerDoc.ValueChanged -= onNChanged;

        // Runs once up front so the list and the button state reflect the initial value before any
        // change event fires.
        RefreshPreview();
        await dialog.ShowDialog(this);
        if (!dialogConfirmed) return;
        if (chosenN < 1) chosenN = 1;
        if (chosenN > 10000) chosenN = 10000;

        var groups = BatchPlan.FixedCount(frozenPageIds, chosenN);

        var attemptTime = DateTime.Now;
        // The export numbers files from the counter value captured when the dialog opened.
        var attemptSettings = baseSettings with { NextNumber = nextNumber };
        BatchResult? result = null;
        string? runError = null;
        await Run("Экспортируем группы…", async ct =>
        {
            try
            {
                var progress = CreateOperationProgress();
                result = await BatchExporter.ExportAsync(engine, sourceSession, groups, attemptSettings, ct, progress, attemptTime);
                foreach (var file in result.Files) await UploadSavedAsync(file);
                if (result.Cancelled) ct.ThrowIfCancellationRequested();
                // Files already written are passed to UploadSavedAsync first; then cancellation or
                // an engine error becomes an exception, so Run sees the failure.
                if (result.Error != null) throw new IOException(result.Error);
            }
            catch (Exception ex)
            {
                // The message is kept for the alert below, and the exception is rethrown so Run
                // still handles it.
                runError = ex.Message;
                throw;
            }
        }, DiagnosticOperation.Export);
        // A null result means ExportAsync never returned, so the counter and settings are left
        // unchanged.
        if (result is null)
        {
            return;
        }

        // Продвигаем общий счётчик и сохраняем настройки для следующего скана.
        if (counter.Value is { } number && number < counter.Maximum)
            counter.Value = number + 1;
        // Any returned result advances the counter by one per batch, not per file, even when the
        // run ended with an error or a cancellation.
        lastSettings.Save("current", ReadSettings());

        if (runError != null)
        {
            await MessageBox.AlertAsync(this, runError);
            // The batch export button is re-enabled only while the document still has pages.
            batchExport.IsEnabled = document.Pages.Count > 0;
            return;
        }

        // Результат — именно это окно, не общий статус.
        var note = groups.Count + " файл(ов)";
        // Reports the planned group count: 5 pages with N = 2 give "3 файл(ов)".
        await MessageBox.AlertAsync(this, note);
        batchExport.IsEnabled = document.Pages.Count > 0;
    }
}
