/*
 * Drives the page list and the preview pane. The preview shows either a preview scan or the
 * selected page; a frame drawn on it becomes the crop for both scans and edits. Edits run on every
 * selected page through the engine and become undo steps in the document. Reordering, renaming,
 * removal, file import (also by drop), copying and sharing round out the list. The shared state is
 * the bitmap and crop, the previewOnly flag, which stops edits and imports, the previewVersion
 * counter, and the operation and dragging guards that every command checks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Dordabex.Core;
using Dordabex.Engine;

namespace Dordabex.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns the pane to its empty state and ends preview mode.
    /// </summary>
    private void ClearPreview()
    {
        // The image lets go of the bitmap before it is disposed.
        image.Source = null;
        bitmap?.Dispose();
        bitmap = null;
        emptyPreview.IsVisible = true;
        pageInfo.Text = "";
        previewOnly = false;
        previewSettings = null;
        crop = null;
        cropBorder.IsVisible = false;
    }

    /// <summary>
    /// Takes ownership of next and disposes the previous bitmap only after the image shows the new
    /// one. The crop frame is dropped because it belonged to the old picture.
    /// </summary>
    private void ShowBitmap(Bitmap next, string info)
    {
        image.Source = next;
        bitmap?.Dispose();
        bitmap = next;
        emptyPreview.IsVisible = false;
        pageInfo.Text = info;
        crop = null;
        cropBorder.IsVisible = false;
    }

    private void ShowPage(DocumentPage page)
    {
        ShowBitmap(LoadThumbnail(document.GetCurrentPath(page.Id)), $"{page.Name} · {page.PixelWidth} × {page.PixelHeight} px · {page.DpiX:F0} dpi");
        // Showing a page ends preview mode, which ShowBitmap alone leaves as it was.
        previewOnly = false;
        previewSettings = null;
    }

    /// <summary>
    /// Counts scheduled previews; only the latest may run.
    /// </summary>
    private int previewVersion;

    /// <summary>
    /// Shows the selected page, or nothing, once the current changes have settled. A preview scan
    /// on show stays until a page is chosen.
    /// </summary>
    private void SchedulePreview()
    {
        // Each call takes a new version. After three quick selection changes, three callbacks are
        // posted with versions 1, 2 and 3, and only version 3 shows anything.
        var version = ++previewVersion;
        Dispatcher.UIThread.Post(() =>
        {
            // A later call or CancelPreview makes the version stale; a preview scan on show also
            // stops it.
            if (version != previewVersion || previewOnly) return;
            Guard(() =>
            {
                if (pages.SelectedItem is DocumentPage page) ShowPage(page);
                else ClearPreview();
            });
        }, DispatcherPriority.Background);
    }

    /// <summary>Drops a scheduled preview that has not been shown yet.</summary>
    private Task CancelPreview()
    {
        // Bumping the version turns any posted preview into a no-op; there is nothing to wait for.
        previewVersion++;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Keeps the selection inside the picture, which the preview draws uniformly in its middle, and
    /// frames it.
    /// </summary>
    private void SelectCrop(Point start, Point end, Size size)
    {
        if (bitmap is null) return;
        // The picture is drawn at one scale that fits both sides. A 1000 × 2000 bitmap in a 500 ×
        // 500 pane gets scale 0.25 and is drawn 250 × 500, starting 125 from the left and 0 from
        // the top.
        var scale = Math.Min(size.Width / bitmap.Size.Width, size.Height / bitmap.Size.Height);
        double w = bitmap.Size.Width * scale, h = bitmap.Size.Height * scale, left = (size.Width - w) / 2, top = (size.Height - h) / 2;
        // The corners are ordered and clamped to the drawn picture, so a drag in any direction or
        // past its edge still gives a frame on it.
        double x1 = Math.Clamp(Math.Min(start.X, end.X), left, left + w), x2 = Math.Clamp(Math.Max(start.X, end.X), left, left + w);
        double y1 = Math.Clamp(Math.Min(start.Y, end.Y), top, top + h), y2 = Math.Clamp(Math.Max(start.Y, end.Y), top, top + h);
        // A frame under 4 pixels in either direction counts as a click: it is hidden and clears
        // the crop.
        cropBorder.IsVisible = x2 - x1 >= 4 && y2 - y1 >= 4;
        // The crop is measured from the picture's top-left corner, and the drawn size kept beside
        // it lets Fraction turn it into fractions.
        crop = cropBorder.IsVisible ? new CropArea(x1 - left, y1 - top, x2 - x1, y2 - y1) : null;
        (previewWidth, previewHeight) = (w, h);
        // The frame itself is placed in the pane's coordinates, offset included.
        Canvas.SetLeft(cropBorder, x1);
        Canvas.SetTop(cropBorder, y1);
        (cropBorder.Width, cropBorder.Height) = (x2 - x1, y2 - y1);
    }

    /// <summary>The selection as fractions of the picture, as the engine takes it.</summary>
    private static CropArea Fraction(CropArea area, double pictureWidth, double pictureHeight) =>
        new(area.X / pictureWidth, area.Y / pictureHeight, area.Width / pictureWidth, area.Height / pictureHeight);

    private void UpdateDocumentActions()
    {
        var selected = Selected().Length;
        // Page actions need at least one selected page.
        foreach (var action in pageActions) action.IsEnabled = selected > 0;
        undoAction.IsEnabled = document.CanUndo;
        redoAction.IsEnabled = document.CanRedo;
        // Export needs at least one page in the document.
        batchExport.IsEnabled = document.Pages.Count > 0;
        RefreshDocumentMetrics();
    }

    private void RefreshDocumentMetrics()
    {
        var selected = Selected().Length;
        pageCount.Text = document.Pages.Count == 0 ? "Нет страниц"
            : $"Страниц: {document.Pages.Count}" + (selected > 0 ? $" · выбрано: {selected}" : "");
    }

    private void RefreshDocumentSelectionSummary()
    {
        UpdateDocumentActions();
        UpdateExportSummary();
    }

    private void Change(Func<bool> step) => Guard(() =>
    {
        // Undo and redo are ignored while an operation runs or pages are dragged; a false step
        // means there was nothing to undo or redo.
        if (operation is not null || isDragging) return;
        if (step()) RefreshPages();
        else status.Text = "Нечего отменять или повторять.";
    });

    /// <summary>Runs one step on every selected page; each page that changes is one undo step.</summary>
    private async Task EditSelected(string message, Func<Guid, CancellationToken, Task<bool>> step)
    {
        // A preview scan on show is not a page, so edits are blocked until a page is shown.
        if (operation is not null || isDragging || previewOnly) return;
        var ids = Selected();
        if (ids.Length == 0) throw new ArgumentException("Выберите страницы в списке справа.");
        var changed = 0;
        // The status line is set only when Run reports success.
        if (await Run(message, async token =>
            {
                foreach (var id in ids)
                {
                    // Cancelling stops between pages; pages already changed keep their changes.
                    token.ThrowIfCancellationRequested();
                    if (await step(id, token)) changed++;
                }
            }, DiagnosticOperation.Edit))
            status.Text = $"Изменено страниц: {changed} из {ids.Length}. Исходники сохранены; Ctrl+Z — отменить.";
    }

    /// <summary>Makes the engine's new image the page's current one; false when there is none.</summary>
    private bool Replace(Guid id, AcquiredPage? result)
    {
        // A null result counts as no change, and the document is not touched.
        if (result is null) return false;
        document.ReplaceImage(id, result.Path, result.Width, result.Height, result.DpiX, result.DpiY);
        return true;
    }

    /// <summary>
    /// Whole-page edits pass no region.
    /// </summary>
    internal Task Edit(PageEdit edit) =>
        EditSelected("Обрабатываем страницы…", async (id, token) => Replace(id, await engine.EditAsync(document.GetCurrentPath(id), edit, null, token)));

    private Task Crop()
    {
        if (crop is not { } area) throw new ArgumentException("Выделите область на предпросмотре страницы.");
        // The fraction is taken once and applied to every selected page. A frame of 50, 0, 100,
        // 500 on a picture drawn 250 × 500 becomes 0.2, 0, 0.4, 1.
        var fraction = Fraction(area, previewWidth, previewHeight);
        return EditSelected("Обрезаем страницы…", async (id, token) => Replace(id, await engine.EditAsync(document.GetCurrentPath(id), PageEdit.Crop, fraction, token)));
    }

    private async Task<bool> StraightenPage(Guid id, CancellationToken token) =>
        Replace(id, await engine.StraightenAsync(document.GetCurrentPath(id), token));

    private Task StraightenSelected() => EditSelected("Выравниваем наклон…", StraightenPage);

    private Task AutoCropSelected() =>
        EditSelected("Убираем пустые поля…", async (id, token) => Replace(id, await engine.AutoCropAsync(document.GetCurrentPath(id), token)));

    /// <summary>The page's original scan becomes its current image again, in one undo step.</summary>
    private Task RestoreOriginal() => EditSelected("Восстанавливаем оригиналы…", async (id, token) =>
    {
        // First throws if the page has left the document.
        var page = document.Pages.First(p => p.Id == id);
        // A page already at its original image is reported as unchanged.
        if (page.CurrentFile == page.OriginalFile) return false;
        // Only the first page the original file yields is used; a file that yields none leaves the
        // page as it is.
        await foreach (var original in engine.ImportAsync(Path.Combine(document.DirectoryPath, page.OriginalFile), token))
            return Replace(id, original);
        return false;
    });

    /// <summary>
    /// Moves the selected pages one place as a block, in one undo step; the pages keep their order
    /// among themselves, and a block already at that end stays put.
    /// </summary>
    private void Move(int delta) => Guard(() =>
    {
        if (operation is not null || isDragging) return;
        var ids = Selected();
        if (ids.Length == 0) throw new ArgumentException("Выберите страницы в списке справа.");
        var order = document.Pages.Select(p => p.Id).ToList();
        // The block's ends are the positions of the first and last selected IDs. Moving up places
        // the block before the page just above it, so with A B C D and B C selected the order
        // becomes B C A D. Moving down places it before the page two places below its end, and
        // passes null when the page just below is the last one.
        var (first, last) = (order.IndexOf(ids[0]), order.IndexOf(ids[^1]));
        if (delta < 0 && first > 0) document.MoveBefore(ids, order[first - 1]);
        else if (delta > 0 && last < order.Count - 1) document.MoveBefore(ids, last + 2 < order.Count ? order[last + 2] : null);
        RefreshPages();
    });

    private async Task Rename()
    {
        // Only the focused page is renamed; the name is capped at 240 characters.
        if (operation is not null || isDragging || pages.SelectedItem is not DocumentPage page) return;
        var name = new TextBox { Text = page.Name, MaxLength = 240 };
        if (!await InputDialog("Название страницы", name)) return;
        document.Rename(page.Id, name.Text ?? "");
        RefreshPages(page.Id);
    }

    private async Task Remove()
    {
        if (operation is not null || isDragging) return;
        var ids = Selected();
        // A cancelled confirmation or an empty selection changes nothing.
        if (ids.Length == 0 || !await Confirm("Удалить страницы?", $"Страниц: {ids.Length}. Файлы в папке сохранения остаются; Ctrl+Z вернёт страницы.")) return;
        document.Remove(ids);
        // The removed pages may be the one on show, so the pane is cleared.
        ClearPreview();
        RefreshPages();
    }

    /// <summary>
    /// Adds every page of each file (an image, each frame of a TIFF, each page of a PDF) and saves
    /// each like a scanned sheet. Files that cannot be read are named in the status line.
    /// </summary>
    internal async Task ImportFilesAsync(IEnumerable<string> paths)
    {
        // The paths are read once, so a lazy sequence is not enumerated twice.
        var files = paths.ToArray();
        if (files.Length == 0 || operation is not null || previewOnly) return;
        var settings = ReadSettings();
        // Stops when the sheet format needs Pro and the user does not get it. PrepareCapture also
        // checks the settings, the output folder and that the next file name is free.
        if (!await PrepareCapture(settings)) return;
        var failed = new List<string>();
        var added = 0;
        if (!await Run("Добавляем файлы…", async token =>
            {
                foreach (var file in files)
                {
                    try
                    {
                        // An extension outside the list marks the file as unreadable without
                        // calling the engine.
                        if (!ImportExtensions.Contains(Path.GetExtension(file))) throw new InvalidDataException("Формат не поддерживается.");
                        // Pages are numbered per file, so they are named "name · 1", "name · 2"
                        // and so on.
                        var number = 0;
                        await foreach (var page in engine.ImportAsync(file, token))
                        {
                            var id = document.AddFromFile(page.Path, $"{Path.GetFileNameWithoutExtension(file)} · {++number}", page.Width, page.Height, page.DpiX, page.DpiY).Id;
                            // The counter is carried from page to page: with NextNumber 5, three
                            // pages save as 5, 6 and 7, and the next is 8.
                            settings = settings with { NextNumber = await PersistCapturedPage(id, settings) };
                            added++;
                        }
                    }
                    catch (Exception ex) when (ex is not (OperationCanceledException or CaptureSaveException))
                    {
                        // Only reading errors are collected here; a failed save or a cancellation
                        // ends the whole import.
                        failed.Add(Path.GetFileName(file));
                    }
                }
            }, DiagnosticOperation.Import))
            return;
        status.Text = $"Добавлено страниц: {added}." + (failed.Count > 0 ? $" Не удалось прочитать: {string.Join(", ", failed)}." : "");
    }

    /// <summary>
    /// Files dropped on the page list from outside are added as "Добавить файлы" adds them; the
    /// list's own drags carry pages and are left to the reordering handlers.
    /// </summary>
    private void ConfigureExternalDrop()
    {
        DragDrop.AddDragOverHandler(pages, (_, e) =>
        {
            // Drags carrying pages, or carrying no files, are left to other handlers. Files are
            // accepted as a copy only when no operation runs and no preview scan is on show.
            if (e.DataTransfer.Contains(PageDataFormat) || !e.DataTransfer.Contains(DataFormat.File)) return;
            e.DragEffects = operation is null && !previewOnly ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        });
        DragDrop.AddDropHandler(pages, async (_, e) =>
        {
            if (e.DataTransfer.Contains(PageDataFormat) || e.DataTransfer.TryGetFiles() is not { Length: > 0 } files) return;
            e.Handled = true;
            // Items without a local path are dropped. Errors are shown here because nothing awaits
            // this handler.
            try { await ImportFilesAsync(files.Select(f => f.TryGetLocalPath()).OfType<string>()); }
            catch (Exception ex) { ShowError(ex); }
        });
    }

    /// <summary>The pages' files as the system shares them: each page's saved copy, else its image.</summary>
    private async Task<IReadOnlyList<IStorageItem>> PrepareShareAsync(Guid[] ids, CancellationToken token)
    {
        var files = new List<IStorageItem>();
        foreach (var id in ids)
        {
            token.ThrowIfCancellationRequested();
            // Files the storage provider cannot resolve are left out of the list.
            if (await StorageProvider.TryGetFileFromPathAsync(ValidatePageFilePath(id)) is { } file) files.Add(file);
        }
        return files;
    }

    private IEnumerable<MenuItem> SharingMenuItems()
    {
        var copy = new MenuItem { Header = "Копировать изображение" };
        copy.Click += async (_, _) =>
        {
            try
            {
                if (pages.SelectedItem is not DocumentPage page || Clipboard is not { } clipboard) return;
                // The previous clipboard bitmap is disposed and the new one kept in a field while
                // the clipboard may still use it.
                clipboardBitmap?.Dispose();
                // Copies the page's current image, not its saved copy.
                clipboardBitmap = new Bitmap(document.GetCurrentPath(page.Id));
                await clipboard.SetBitmapAsync(clipboardBitmap);
                status.Text = "Изображение страницы скопировано.";
            }
            catch (Exception ex) { ShowError(ex); }
        };
        yield return copy;
    }
}
