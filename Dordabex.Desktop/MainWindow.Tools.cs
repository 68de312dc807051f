/*
 * Runs the text recognition, printing and copy commands. Recognize checks the state and the Pro
 * feature, runs OCR inside Run with a progress status, and then shows the text in an editable
 * modal dialog. Print collects the current image paths of the selected pages, or of all pages.
 * Copy scans and takes the pages added by that scan. Both then go through PrintDialog, which asks
 * for the printer and options before sending the pages with PrintPages under Run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Dordabex.Core;
using Dordabex.Engine;

namespace Dordabex.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>Recognises the selected pages, or the area selected on the page preview, and shows the text.</summary>
    private async Task Recognize()
    {
        // Ignored while another operation runs or a drag is in progress, so two operations never
        // overlap.
        if (operation is not null || isDragging) return;
        // The Pro check comes before the selection check, so a user without Pro is never asked to
        // select pages.
        if (!await RequirePro(PremiumFeature.Ocr)) return;
        var ids = Selected();
        if (ids.Length == 0) throw new ArgumentException("Выберите страницы для распознавания.");
        // A crop on the preview becomes fractions of the preview size; null means whole pages.
        var area = crop is { } selection && !previewOnly ? Fraction(selection, previewWidth, previewHeight) : null;
        // The language is read once, before the run, so changing the settings during OCR does not
        // affect it.
        var language = ReadSettings().OcrLanguage;
        var text = "";
        // The lambda assigns text. When Run reports failure or cancellation, no dialog opens.
        if (!await Run("Распознаём текст…", async token => text = await Ocr(ids, area, language, token), DiagnosticOperation.Ocr)) return;

        var dialog = new Window { Title = "Распознанный текст", Width = 720, Height = 560, MinWidth = 420, MinHeight = 300, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var editor = new TextBox { Text = text, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
        // An empty result gets a caption saying nothing was found; otherwise it notes that the
        // text can be edited.
        var feedback = Caption(text.Length == 0 ? "Текст не найден." : "Текст можно исправить перед сохранением.");
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = Spacing.S, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(ActionButton("Сохранить TXT…", () => SaveText(dialog, editor, feedback, "txt")));
        actions.Children.Add(ActionButton("Сохранить RTF…", () => SaveText(dialog, editor, feedback, "rtf")));
        actions.Children.Add(ActionButton("Копировать", () => CopyText(dialog, editor)));
        actions.Children.Add(ActionButton("Закрыть", () => dialog.Close()));
        var layout = new Grid { RowDefinitions = new("*,Auto,Auto"), RowSpacing = Spacing.S, Margin = new Thickness(16) };
        layout.Children.Add(editor);
        Grid.SetRow(feedback, 1);
        layout.Children.Add(feedback);
        Grid.SetRow(actions, 2);
        layout.Children.Add(actions);
        dialog.Content = layout;
        // Modal over the main window; the method ends only when the dialog closes.
        await dialog.ShowDialog(this);
    }

    /// <summary>Prints the selected pages, or all of them.</summary>
    private Task Print()
    {
        // With nothing selected, every page is printed, in document order.
        var ids = Selected() is { Length: > 0 } selected ? selected : document.Pages.Select(p => p.Id).ToArray();
        if (ids.Length == 0) throw new ArgumentException("Добавьте страницы для печати.");
        // GetCurrentPath gives each page's current image, so edits made to it are printed.
        return PrintDialog(ids.Select(document.GetCurrentPath).ToArray());
    }

    /// <summary>Scans with the current settings, saving the sheets as a scan does, then prints them.</summary>
    private async Task Copy()
    {
        // The count taken before the scan marks where the new pages start, since Skip(before)
        // takes pages appended after it.
        var before = document.Pages.Count;
        if (!await StartScan(false)) return;
        var scanned = document.Pages.Skip(before).Select(p => document.GetCurrentPath(p.Id)).ToArray();
        // A scan that added no pages opens no print dialog.
        if (scanned.Length > 0) await PrintDialog(scanned);
    }

    private async Task PrintDialog(string[] paths)
    {
        // Printing goes through the Windows print system; elsewhere the list stays empty and the
        // printing adapter says why.
        var printers = OperatingSystem.IsWindowsVersionAtLeast(10) ? WindowsPrinting.GetPrinters() : [];
        // With no printers, Pick selects -1, so name below ends up empty.
        var printer = Pick([.. printers]);
        var copies = Number(1, 1, 999);
        var orientation = Pick("Книжная", "Альбомная");
        var scale = Pick("Вписать в печатную область", "100%");
        var panel = new StackPanel { Spacing = Spacing.S };
        panel.Children.Add(Heading($"Страниц: {paths.Length}"));
        if (printers.Count == 0) panel.Children.Add(Caption("Принтеры не найдены. Печать доступна в Windows 10/11 с установленным принтером."));
        AddField(panel, "Принтер", printer);
        AddField(panel, "Копий (1–999)", copies);
        AddField(panel, "Ориентация", orientation);
        AddField(panel, "Масштаб", scale);
        if (!await InputDialog("Печать", panel)) return;
        var name = printer.SelectedItem as string ?? "";
        // The upper bound of 999 fits in a short, and an empty box counts as 1 copy.
        var count = (short)(copies.Value ?? 1);
        var landscape = orientation.SelectedIndex == 1;
        // Index 1 is the second scale item and prints at actual size; anything else fits the page
        // to the printable area.
        var mode = scale.SelectedIndex == 1 ? PrintScale.ActualSize : PrintScale.Fit;
        if (await Run("Печатаем…", token => PrintPages(paths, name, count, landscape, mode, token), DiagnosticOperation.Print))
            status.Text = $"Отправлено на печать: страниц {paths.Length}, копий {count}.";
    }
}
