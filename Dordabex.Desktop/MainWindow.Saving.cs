/*
 * Builds the save part of the side panel and carries a save through to the file.
 * BuildSaveParameters lays out the format picker, the next-number counter and the PDF options, and
 * BuildSaveActions lays out the summary, the save buttons and the button that opens the options
 * dialog. ChooseAssemblyCleanup returns a three-way answer: null cancels, and true or false
 * matches the cleanup flag that SaveExportAsync takes. SaveExportAsync writes the file off the UI
 * thread, hands its path to UploadSavedAsync, and only then removes raw sources.
 */
using Avalonia;
using Avalonia.Controls;
using Dordabex.Core;
using Dordabex.Engine;

namespace Dordabex.Desktop;

public sealed partial class MainWindow : Window
{
    private Control BuildSaveParameters()
    {
        var panel = new StackPanel { Spacing = 3, Margin = new Thickness(0, 6, 0, 0) };
        // Two columns: the format picker takes the rest of the width and the counter gets a fixed
        // 104.
        var row = new Grid { ColumnDefinitions = new("*,104"), ColumnSpacing = 6 };
        // This changes the shared format field, so the font size applies wherever that picker is
        // shown.
        format.FontSize = 12;
        row.Children.Add(Labeled("Формат файлов", format));
        var number = Labeled("Следующий №", counter);
        Grid.SetColumn(number, 1);
        row.Children.Add(number);
        panel.Children.Add(row);
        foreach (var option in new[] { searchable, compressPdf }) panel.Children.Add(option);
        return panel;
    }

    /// <summary>The save actions under the page list; the rarer save options open in a dialog.</summary>
    private Control BuildSaveActions(Control options)
    {
        var panel = new StackPanel { Spacing = 4 };
        exportSummary.Classes.Add("caption");
        panel.Children.Add(exportSummary);
        panel.Children.Add(exportSelection);
        var save = IconButton("Сохранить", "save", Export);
        save.Classes.Add("primary");
        panel.Children.Add(save);
        // batchExport is declared null! and only gets a value here, so it must not be touched
        // before this method runs.
        batchExport = new Button { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
        ConfigureIconButton(batchExport, "Экспорт по N листов · Pro", GetGeometries("pdf"), false);
        batchExport.Click += ExportBatchByN_Click;
        panel.Children.Add(batchExport);
        panel.Children.Add(IconButton("Параметры сохранения", "sliders", () => ShowOptions("Параметры сохранения", options, 420)));
        return panel;
    }

    /// <summary>
    /// Asks whether the sheets' separate saved files may go once they all stand in the new file:
    /// true deletes them, false keeps them, null cancels the save.
    /// </summary>
    private async Task<bool?> ChooseAssemblyCleanup(Guid[] ids, string target)
    {
        // Pages with no saved file give null and are dropped, and pages that share one saved file
        // count once. For example, three pages with two in a.pdf and one unsaved give 1.
        var separate = ids.Select(capturedFiles.GetSavedPath).OfType<string>().Distinct().Count();
        // With nothing to delete, the save goes ahead without asking, as if "keep" had been
        // chosen.
        if (separate == 0) return false;
        return await MessageBox.Ask<bool?>(this, "Отдельные файлы листов",
            Caption($"Страницы будут собраны в {Path.GetFileName(target)}. Удалить их отдельные файлы ({separate}) из папки сохранения? Удаляются только файлы, которые не менялись после сохранения."),
            ("Сохранить и удалить", true), ("Сохранить и оставить", false), ("Отмена", null));
    }

    private async Task<CaptureCleanup> SaveExportAsync(DocumentSession session, Guid[] ids, string target, ScanSettings settings, CancellationToken token, bool overwrite, bool cleanup)
    {
        // Materialize runs on the thread pool. Because the token also goes to Task.Run, a save
        // that is already cancelled never starts.
        var saved = await Task.Run(() => session.Materialize(ids, settings, target, overwrite, token, DateTime.Now), token);
        // The upload happens after the file exists and before any source is removed.
        await UploadSavedAsync(saved.Path);
        // Without cleanup, an empty result with zero counts stands in for "nothing removed".
        return cleanup ? session.RemoveRawSources(ids, saved, token) : new CaptureCleanup(0, 0, []);
    }
}
