/*
 * Provides page-file actions and the paper-background cleaning workflow for the main window.
 * Opening a page file or revealing it in a folder each return early while an operation or drag is
 * in progress. Otherwise they validate the path with ValidatePageFilePath and start a platform
 * launcher inside Guard. Background cleaning runs in two stages: a modal dialog previews
 * engine.CleanBackgroundAsync on the first selected page at a chosen strength, then Run applies
 * the confirmed strength to every selected page and replaces their images. Temporary result files
 * are deleted in both stages.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Collections;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Dordabex.Core;
using Dordabex.Engine;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using IO = System.IO;

namespace Dordabex.Desktop;

public sealed partial class MainWindow
{
    private void OpenPageFile(Guid id)
    {
        // Ignores the request while another operation runs or a drag is active, so no external
        // program starts mid-edit.
        if (operation is not null || isDragging) return;
        Guard(() =>
        {
            OpenWithSystem(ValidatePageFilePath(id, opening: true));
        });
    }

    /// <summary>Opens a file or an address in the program the system chooses for it.</summary>
    private static void OpenWithSystem(string path)
    {
        var info = new ProcessStartInfo();
        // Windows uses shell execution so the system picks the handler for the path. Other
        // platforms run their launcher directly, with the path as one ArgumentList entry, so
        // spaces in it need no quoting.
        if (OperatingSystem.IsWindows()) { info.FileName = path; info.UseShellExecute = true; }
        else if (OperatingSystem.IsMacOS()) { info.FileName = "open"; info.ArgumentList.Add(path); info.UseShellExecute = false; }
        else { info.FileName = "xdg-open"; info.ArgumentList.Add(path); info.UseShellExecute = false; }
        // The using only releases the Process object; it does not wait for the launched program to
        // exit.
        using var process = Process.Start(info);
    }

    private void ShowPageInFolder(Guid id)
    {
        if (operation is not null || isDragging) return;
        Guard(() =>
        {
            var path = ValidatePageFilePath(id, opening: false);
            var info = new ProcessStartInfo();
            if (OperatingSystem.IsWindows()) { info.FileName = "explorer.exe"; info.ArgumentList.Add("/select,"); info.ArgumentList.Add(path); info.UseShellExecute = false; }
            else if (OperatingSystem.IsMacOS()) { info.FileName = "open"; info.ArgumentList.Add("-R"); info.ArgumentList.Add(path); info.UseShellExecute = false; }
            else
            {
                // This branch opens the parent folder rather than selecting the file. When
                // GetDirectoryName returns null, as for a root path, it falls back to the
                // document's directory.
                var folder = IO.Path.GetDirectoryName(path) ?? document.DirectoryPath;
                info.FileName = "xdg-open"; info.ArgumentList.Add(folder); info.UseShellExecute = false;
            }
            using var process = Process.Start(info);
        });
    }

    private async Task CleanPaperSelected()
    {
        // Returns silently when busy or in preview-only mode, but an empty selection throws so the
        // caller gets a message.
        if (operation is not null || isDragging || previewOnly) return;
        var ids = Selected();
        if (ids.Length == 0) throw new ArgumentException("Выберите страницы для очистки фона.");
        var source = document.GetCurrentPath(ids[0]);
        // The before thumbnail lives until the method ends, after the finally below has detached
        // it from the image control.
        using var before = LoadThumbnail(source);
        Bitmap? after = null;
        string? previewPath = null;
        int? previewStrength = null;
        var dialog = new Window
        {
            Title = "Очистка фона бумаги",
            Width = 820,
            Height = 580,
            MinWidth = 530,
            MinHeight = 380,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var root = new Grid { Margin = new Thickness(16), RowDefinitions = new("Auto,*,Auto,Auto,Auto"), RowSpacing = 10 };
        root.Children.Add(Caption(
            $"Выбрано страниц: {ids.Length}. Сравнение показано для первой. Фильтр выключен до применения.\nСомнительные и цветные участки сохраняются. Проверьте бледкий текст, печати и фотографии."));
        var compare = new Grid { ColumnDefinitions = new("*,*"), ColumnSpacing = 12 };
        var beforePanel = new Grid { RowDefinitions = new("Auto,*") };
        beforePanel.Children.Add(Heading("До"));
        var beforeImage = new Image { Source = before, Stretch = Stretch.Uniform };
        Grid.SetRow(beforeImage, 1);
        beforePanel.Children.Add(beforeImage);
        compare.Children.Add(beforePanel);
        var afterPanel = new Grid { RowDefinitions = new("Auto,*") };
        afterPanel.Children.Add(Heading("После"));
        // The after pane shows the original until a preview exists.
        var afterImage = new Image { Source = before, Stretch = Stretch.Uniform };
        Grid.SetRow(afterImage, 1);
        afterPanel.Children.Add(afterImage);
        Grid.SetColumn(afterPanel, 1);
        compare.Children.Add(afterPanel);
        Grid.SetRow(compare, 1);
        root.Children.Add(compare);
        var strength = new Slider { Minimum = 0, Maximum = 100, Value = 40, TickFrequency = 1, IsSnapToTickEnabled = true };
        var row = new Grid { ColumnDefinitions = new("Auto,*,Auto"), ColumnSpacing = 12 };
        row.Children.Add(Caption("Осветление"));
        Grid.SetColumn(strength, 1);
        row.Children.Add(strength);
        var value = Caption("40% ");
        Grid.SetColumn(value, 2);
        row.Children.Add(value);
        Grid.SetRow(row, 2);
        root.Children.Add(row);
        var feedback = Caption("Нажмите «Показать результат». Исходник останется в документе.");
        Grid.SetRow(feedback, 3);
        root.Children.Add(feedback);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        // These locals are shared by the button, slider and Closing handlers. The working flag
        // blocks re-entry, and closeAfterStop records a close request made during a preview.
        var working = false;
        var closeAfterStop = false;
        CancellationTokenSource? previewCancellation = null;
        Button? show = null;
        // Closing with the rounded slider value makes that value the dialog result. Apply stays
        // disabled until a preview matches the current strength.
        var apply = ActionButton("Применить", () => dialog.Close((int)Math.Round(strength.Value))); apply.IsEnabled = false; apply.IsDefault = true;
        show = ActionButton("Показать результат", async () =>
        {
            // Locking the slider and buttons keeps the strength from changing while the engine
            // works on the level read below.
            if (working) return; working = true; closeAfterStop = false; show.IsEnabled = false; apply.IsEnabled = false; strength.IsEnabled = false;
            previewCancellation = new CancellationTokenSource();
            feedback.Text = "Обрабатываем первую страницу…";
            try
            {
                var level = (int)Math.Round(strength.Value);
                var result = await engine.CleanBackgroundAsync(source, level, previewCancellation.Token);
                // A cancellation that arrives after the engine has finished still discards its
                // output file and goes to the cancelled branch.
                if (previewCancellation.IsCancellationRequested)
                {
                    if (result is not null) System.IO.File.Delete(result.Path);
                    throw new OperationCanceledException(previewCancellation.Token);
                }
                // The old bitmap is detached before it is disposed, and the previous preview file
                // is deleted. previewStrength is recorded even when the result is null.
                afterImage.Source = before;
                after?.Dispose(); after = null;
                if (previewPath is not null) { System.IO.File.Delete(previewPath); previewPath = null; }
                previewStrength = level;
                // A null result means no change was found, so Apply stays disabled and no preview
                // file is kept.
                if (result is null)
                {
                    apply.IsEnabled = false;
                    feedback.Text = "Уверенный фон бумаги не найден или изменений нет. Страница сохранена целиком.";
                    return;
                }
                previewPath = result.Path;
                after = LoadThumbnail(result.Path);
                afterImage.Source = after;
                apply.IsEnabled = true;
                feedback.Text = $"Осветление {level}%. Применение создаст редакции для выбранных страниц; Ctrl+Z отменит правку.";
            }
            catch (OperationCanceledException)
            {
                apply.IsEnabled = false; feedback.Text = "Обработка остановлена. Исходник сохранён.";
            }
            catch (Exception error) { apply.IsEnabled = false; feedback.Text = error.Message; }
            finally
            {
                // If the window was asked to close during the preview, it closes here. By then
                // working is false, so the Closing handler lets the close through.
                working = false; show.IsEnabled = true; strength.IsEnabled = true; previewCancellation.Dispose(); previewCancellation = null;
                if (closeAfterStop) dialog.Close();
            }
        });
        strength.ValueChanged += (_, _) =>
        {
            value.Text = Math.Round(strength.Value) + "%";
            // At a preview of 40, moving the slider to 41 disables Apply, and returning to 40
            // enables it again. A null preview keeps it disabled.
            apply.IsEnabled = previewStrength == (int)Math.Round(strength.Value) && after is not null;
        };
        buttons.Children.Add(show); buttons.Children.Add(apply);
        var cancel = ActionButton("Отмена", () => dialog.Close()); cancel.IsCancel = true; buttons.Children.Add(cancel);
        // A close during a preview is vetoed and cancellation is requested instead. The real close
        // happens in the preview's finally.
        dialog.Closing += (_, e) =>
        {
            if (!working) return;
            e.Cancel = true; closeAfterStop = true; previewCancellation?.Cancel(); feedback.Text = "Останавливаем обработку…";
        };
        Grid.SetRow(buttons, 4);
        root.Children.Add(buttons);
        dialog.Content = root;
        int? selectedStrength;
        try
        {
            // Cancel and the window's close button call Close without a result, so ShowDialog
            // yields null.
            selectedStrength = await dialog.ShowDialog<int?>(this);
        }
        finally
        {
            // The preview file is deleted whatever the user chose. Applying reruns the engine on
            // every page instead of reusing the preview.
            beforeImage.Source = null;
            afterImage.Source = null;
            after?.Dispose();
            if (previewPath is not null) System.IO.File.Delete(previewPath);
        }
        if (selectedStrength is not { } confirmedStrength) return;
        var changed = 0;
        // The status line is set only when Run returns true.
        if (await Run("Осветляем фон бумаги…", async ct =>
        {
            var progress = CreateOperationProgress();
            for (var i = 0; i < ids.Length; i++)
            {
                ct.ThrowIfCancellationRequested();
                // Each page is read from its current path. A null result leaves that page
                // unchanged but still advances progress, so with 5 pages and 2 unchanged the
                // status reads 3 of 5.
                var result = await engine.CleanBackgroundAsync(document.GetCurrentPath(ids[i]), confirmedStrength, ct);
                if (result is not null)
                    try
                    {
                        // The finally deletes the engine's temporary file even when ReplaceImage
                        // throws.
                        document.ReplaceImage(ids[i], result.Path, result.Width, result.Height, result.DpiX, result.DpiY);
                        changed++;
                    }
                    finally { System.IO.File.Delete(result.Path); }
                progress.Report(new DocumentProgress("Обработано страниц", i + 1, ids.Length));
            }
        }, DiagnosticOperation.Edit))
            status.Text = $"Фон осветлён: {changed} из {ids.Length}. Исходники сохранены. Ctrl+Z — отменить.";
    }

    /// <summary>
    /// The reporter is bound to this window and to the operation current at the time of the call.
    /// </summary>
    private IProgress<DocumentProgress> CreateOperationProgress()
    {
        return new OperationReporter(this, operation);
    }
}
