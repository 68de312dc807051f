/*
 * Holds the main window's Pro licence dialog, the two-pass manual duplex scan, and the page list's
 * mouse, keyboard and drag-and-drop behaviour. A licence key is checked against the public key and
 * written to disk through a temporary file before the window's licence state is refreshed. A left
 * press on a tile records the pages to drag and where the press happened. A later pointer move
 * past a small threshold starts a drag. The drag carries both an in-app payload tied to the
 * current document and shared files for other applications. Drops are resolved into a MoveBefore
 * call on the document, and the blue drop markers are tracked in activeIndicators so the original
 * tile borders can be restored.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Dordabex.Core;
using Dordabex.Engine;
using System.Net.Http.Json;
using Avalonia.Platform.Storage;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Dordabex.Desktop;
public sealed partial class MainWindow : Avalonia.Controls.Window
{
    private async Task ShowLicense(PremiumFeature? requested = null)
    {
        var dialog = new Window { Title = "Сканцеляр Pro", Width = 570, Height = 560, MinWidth = 380, MinHeight = 350, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var c = new StackPanel { Spacing = 12, Margin = new Thickness(20) };
        c.Children.Add(new TextBlock { Text = IsPro ? "Pro активирован" : "Все функции · 300 ₽ навсегда", FontSize = 23, FontWeight = FontWeight.SemiBold });
        if (requested is not null) c.Children.Add(Caption($"{FeatureName(requested.Value)} доступны в Pro."));
        c.Children.Add(Caption("Бесплатно: сканирование, просмотр, поворот и обрезка. Каждый лист сразу сохраняется в PNG/JPEG или одностраничный PDF. Для отдельного экспорта выберите страницу справа и включите «Только выбранные»."));
        c.Children.Add(Caption("Pro: многостраничный PDF/TIFF, OCR, сжатие PDF, профили и Яндекс Диск. Один платёж, без подписки. После активации интернет для проверки лицензии не требуется."));
        var feedback = Caption(IsPro ? $"Лицензия: {license.Id:N}" : "В этой сборке ключ можно получить у автора. Онлайн-оплата ещё не подключена.");
        c.Children.Add(feedback);
        // The 8192-character cap matches the byte limit applied to key files opened below.
        var input = new TextBox { PlaceholderText = "Вставьте ключ LV1…", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 76, MaxLength = 8192 };
        AddField(c, "Ключ активации", input);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var open = new Button { Content = "Открыть файл ключа…" };
        open.Click += async (_, _) => {
            try {
                // Only a local path can be read, so a picked item with no local path ends the
                // handler without any message.
                var files = await dialog.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Файл лицензии Сканцеляра", AllowMultiple = false, FileTypeFilter = [new FilePickerFileType("Ключ Сканцеляра") { Patterns = ["*.dordabex-license", "*.txt"] }] });
                var path = files.FirstOrDefault()?.TryGetLocalPath();
                if (path is null) return;
                // The size is checked before reading, so an oversized file is refused without
                // being loaded; this and any read error land in the catch and show one generic
                // message.
                if (new FileInfo(path).Length > 8192) throw new InvalidDataException("Файл ключа слишком большой.");
                input.Text = (await File.ReadAllTextAsync(path)).Trim();
            } catch (Exception) {
                feedback.Text = "Не удалось прочитать ключ. Выберите файл лицензии, полученный от автора.";
            }
        };
        var save = new Button { Content = "Активировать Pro", Classes = { "primary" } };
        save.Click += (_, _) => {
            // The key is trimmed again here because it may have been typed or pasted rather than
            // loaded from a file.
            string key = (input.Text ?? "").Trim();
            // The key is verified before anything touches the disk, so a bad key leaves the saved
            // licence file and the current licence unchanged.
            if (!LicenseKey.TryVerify(key, licensePublicKey, out var value)) { feedback.Text = "Ключ не подходит или повреждён. Проверьте, что он скопирован полностью."; return; }
            try {
                string path = LicensePath;
                // A unique temporary name next to the target keeps concurrent or leftover
                // temporary files from colliding, and FileMode.CreateNew fails rather than
                // overwrite an existing file.
                string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try {
                    using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write))
                    {
                        var bytes = System.Text.Encoding.UTF8.GetBytes(key);
                        stream.Write(bytes);
                        // Flush(true) pushes the bytes to disk before the move, so the replaced
                        // licence file is never left half written.
                        stream.Flush(true);
                    }
                    // The overwriting move puts the new key in place in one step; if it throws,
                    // the finally block removes the temporary file.
                    File.Move(tmp, path, true);
                }
                finally { if (File.Exists(tmp)) File.Delete(tmp); }
                // The in-memory licence changes only after the file is saved, so a failed write
                // keeps the window in its previous state.
                license = value; UpdateLicenseBadge(); UpdateCloudControls();
                status.Text = "Сканцеляр Pro активирован. Все функции доступны.";
                dialog.Close();
            } catch (Exception) { feedback.Text = "Не удалось сохранить активацию. Проверьте доступ к папке приложения и повторите."; }
        };
        actions.Children.Add(open); actions.Children.Add(save); c.Children.Add(actions);
        var close = new Button { Content = "Закрыть", HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => dialog.Close();
        c.Children.Add(close); dialog.Content = new ScrollViewer { Content = c }; await dialog.ShowDialog(this);
    }
    private async Task ManualDuplex()
    {
        // A scan or other operation already in progress makes this a no-op.
        if (operation is not null) return;
        // The feeder is forced, and blank-page skipping is turned off, so every side is captured
        // and saved as the confirmation text promises.
        var settings = ReadSettings() with { Source = ScanSource.Feeder, SkipBlank = false };
        settings.Validate();
        if (!await PrepareCapture(settings)) return;
        if (!await Confirm("Две стороны — первый проход", "Положите листы в автоподатчик лицевыми сторонами в порядке чтения, например 1 → 2 → 3. После первого прохода переложите их оборотами по подсказке. Каждый лист сразу сохраняется отдельным файлом, включая пустые стороны. После двух проходов можно собрать документ кнопкой «Сохранить».")) return;
        // With no platform handle, zero is passed on to the capture.
        nint handle = TryGetPlatformHandle()?.Handle ?? nint.Zero;
        // CaptureManualDuplex runs both feeder passes through ManualDuplexCapture, saving every page as it
        // arrives, and interleaves fronts and backs once both passes are in.
        if (await Run("Сканируем лицевые стороны…", token => CaptureManualDuplex(settings, handle, token), DiagnosticOperation.Scan))
            status.Text = "Обе стороны соединены: лицо → оборот каждого листа. Отдельные файлы уже в папке. Можно собрать документ.";
    }

    private void ConfigurePageInteractions()
    {
        // The flag makes this safe to call more than once; the list-level handlers are attached
        // only on the first call.
        if (pageInteractionsConfigured) return;
        pageInteractionsConfigured = true;
        ConfigureExternalDrop();
        DragDrop.SetAllowDrop(pages, true);
        DragDrop.AddDragOverHandler(pages, HandlePagesDragOver);
        DragDrop.AddDragLeaveHandler(pages, HandlePagesDragLeave);
        DragDrop.AddDropHandler(pages, HandlePagesDrop);
        // Registered with handledEventsToo, so a release clears a pending drag even when a tile or
        // list item has already handled the event.
        pages.AddHandler(InputElement.PointerReleasedEvent, (_, _) => {
            dragTriggerArgs = null;
            dragPage = null;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        pages.AddHandler(InputElement.PointerMovedEvent, async (_, e) => {
            var page = dragPage;
            // A move does nothing unless a left press on a tile has armed a drag and no drag is
            // running.
            if (dragTriggerArgs is null || page is null || isDragging) return;
            if (!e.GetCurrentPoint(pages).Properties.IsLeftButtonPressed) return;
            var distance = e.GetPosition(pages) - dragStartPoint;
            // A drag starts once the pointer has moved 6 pixels or more on either axis; a move of
            // (4, 7) starts it, a move of (5, 5) does not.
            if (Math.Abs(distance.X) < 6 && Math.Abs(distance.Y) < 6) return;
            // Consume the trigger before yielding: any release during prepare/share must not
            // leave a stale pointer-release — or another pointer-move — able to call DoDragDrop.
            var trigger = dragTriggerArgs;
            dragTriggerArgs = null;
            dragPage = null;
            await StartDragAsync(trigger);
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        pages.KeyDown += (_, e) => {
            // Enter opens the selected page only with no modifier keys and no running operation.
            if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None && operation is null && selectedId is not null) {
                OpenPageFile(selectedId.Value);
                e.Handled = true;
            }
        };
    }

    private void AttachPageInteractions(Control tile, DocumentPage page)
    {
        DragDrop.SetAllowDrop(tile, true);
        // Each tile gets its own drop handlers; they capture the tile and page so a drop can work
        // out its position relative to this tile.
        DragDrop.AddDragOverHandler(tile, (_, e) => HandleTileDragOver(tile, page, e));
        DragDrop.AddDragLeaveHandler(tile, (_, _) => ClearDropIndicators());
        DragDrop.AddDropHandler(tile, (_, e) => HandleTileDrop(tile, page, e));

        tile.AddHandler(InputElement.PointerPressedEvent, (_, e) => {
            // A right click on a page outside the selection makes that page the only selected one,
            // so the context menu acts on what was clicked; a click inside the selection leaves it
            // as is.
            if (e.GetCurrentPoint(tile).Properties.IsRightButtonPressed) {
                if (!Selected().Contains(page.Id)) {
                    pages.SelectedItems?.Clear();
                    pages.SelectedItem = page;
                }
                return;
            }
            // Modified clicks (Shift, Ctrl) are left to the list's own selection handling and
            // never arm a drag.
            if (!e.GetCurrentPoint(tile).Properties.IsLeftButtonPressed || operation is not null || previewOnly || e.KeyModifiers != KeyModifiers.None) return;

            // Use ListBox's own selected pages for the whole gesture: dragging any selected
            // thumbnail moves all of them, while a click on an unselected one drags only it.
            var selected = Selected();
            // Selected() is read at press time, so the set of dragged pages is fixed before any
            // later selection change.
            dragIds = selected.Contains(page.Id) ? selected : [page.Id];
            dragTriggerArgs = e;
            dragStartPoint = e.GetPosition(pages);
            dragPage = page;
            // When several pages are selected, the press is marked handled and the list takes
            // focus, which keeps the multi-page selection for the drag.
            if (dragIds.Length > 1) {
                e.Handled = true;
                pages.Focus();
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);

        tile.DoubleTapped += (_, e) => { OpenPageFile(page.Id); e.Handled = true; };
        var menu = new ContextMenu();
        var open = new MenuItem { Header = "Открыть" };
        open.Click += (_, _) => OpenPageFile(page.Id);
        var show = new MenuItem { Header = "Показать в папке" };
        show.Click += (_, _) => ShowPageInFolder(page.Id);
        menu.Items.Add(open);
        menu.Items.Add(show);
        // Sharing entries are appended after Open and Show in folder on every tile menu.
        foreach (MenuItem item in SharingMenuItems()) menu.Items.Add(item);
        tile.ContextMenu = menu;
    }

    private async Task StartDragAsync(PointerPressedEventArgs trigger)
    {
        // The same conditions as TryGetValidPayload are checked again, because the drag starts
        // after an await-free but deferred pointer move.
        if (isDragging || operation is not null || previewOnly || document is null) return;
        isDragging = true;
        try
        {
            // The payload records the document instance itself, which TryGetValidPayload later
            // compares by reference.
            var payload = new PageDragPayload(document, dragIds);
            var data = new DataTransfer();
            data.Add(DataTransferItem.Create(PageDataFormat, payload));
            // File entries are added next to the page payload so other applications receive real
            // files, while this window moves pages using the payload.
            var sources = await PrepareShareAsync(payload.PageIds, CancellationToken.None);
            foreach (var source in sources) data.Add(DataTransferItem.CreateFile(source));
            await DragDrop.DoDragDropAsync(trigger, data, DragDropEffects.Copy | DragDropEffects.Move);
        }
        catch (Exception ex) { ShowError(ex); }
        finally
        {
            // Resetting isDragging in finally lets a later gesture start a new drag even if
            // preparing files or the drag itself threw.
            isDragging = false;
            ClearDropIndicators();
        }
    }

    private void HandleTileDragOver(Control tile, DocumentPage page, DragEventArgs e)
    {
        if (!TryGetValidPayload(e, out _))
        {
            e.DragEffects = DragDropEffects.None;
            ClearDropIndicators();
            return;
        }

        e.DragEffects = DragDropEffects.Move;
        ScrollPageDrag(e.GetPosition(pages).Y);
        var position = e.GetPosition(tile);
        // The tile is split at half its height: on a 200-pixel tile, Y = 80 means the drop goes
        // before the page and Y = 120 means after it.
        var before = position.Y < tile.Bounds.Height / 2;
        ShowIndicator(tile, before);
        // Marking the event handled keeps the list-level handler from clearing the indicator just
        // drawn.
        e.Handled = true;
    }

    private void HandleTileDrop(Control tile, DocumentPage page, DragEventArgs e)
    {
        ClearDropIndicators();
        if (!TryGetValidPayload(e, out var payload))
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }

        var position = e.GetPosition(tile);
        var before = position.Y < tile.Bounds.Height / 2;
        Guid? beforeId;
        if (before)
        {
            beforeId = page.Id;
        }
        else
        {
            // This local pages shadows the list field and holds the document's page order.
            var pages = document.Pages;
            var index = -1;
            for (var i = 0; i < pages.Count; i++)
            {
                if (pages[i].Id == page.Id) { index = i; break; }
            }
            // A drop after a page targets the next page, or null when the page is last or not
            // found. With pages A, B, C, the lower half of B gives C, and the lower half of C
            // gives null, the same value a drop on the empty list area passes.
            beforeId = index < 0 || index + 1 >= pages.Count ? null : pages[index + 1].Id;
        }

        ExecuteMove(payload.PageIds, beforeId);
        e.DragEffects = DragDropEffects.Move;
        e.Handled = true;
    }

    private void HandlePagesDragOver(object? sender, DragEventArgs e)
    {
        // Tile handlers mark their events handled, so this list-level handler covers the list area
        // outside tiles.
        if (!TryGetValidPayload(e, out _))
        {
            e.DragEffects = DragDropEffects.None;
            ClearDropIndicators();
            return;
        }

        e.DragEffects = DragDropEffects.Move;
        var position = e.GetPosition(pages);
        ScrollPageDrag(position.Y);
        // No tile is under the pointer here, so any marker is removed while auto-scroll still
        // works.
        ClearDropIndicators();
    }

    private void ScrollPageDrag(double y)
    {
        var scroll = pages.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
        if (scroll is null) return;
        // Within 28 pixels of the top or bottom edge, each drag-over event scrolls 12 pixels in
        // that direction.
        var delta = y < 28 ? -12 : y > pages.Bounds.Height - 28 ? 12 : 0;
        if (delta != 0)
            scroll.Offset = new Vector(scroll.Offset.X, Math.Clamp(scroll.Offset.Y + delta, 0, Math.Max(0, scroll.Extent.Height - scroll.Viewport.Height)));
    }

    private void HandlePagesDragLeave(object? sender, DragEventArgs e)
    {
        ClearDropIndicators();
    }

    private void HandlePagesDrop(object? sender, DragEventArgs e)
    {
        ClearDropIndicators();
        if (!TryGetValidPayload(e, out var payload))
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }

        // A null target is passed for a drop outside any tile.
        ExecuteMove(payload.PageIds, null);
        e.DragEffects = DragDropEffects.Move;
        e.Handled = true;
    }

    private void ExecuteMove(Guid[] ids, Guid? beforeId)
    {
        Guard(() =>
        {
            if (document is null) return;
            document.MoveBefore(ids, beforeId);
            RefreshPages();
            // After the refresh the moved pages are selected again, so a further drag can pick
            // them up at once.
            pages.SelectedItems?.Clear();
            foreach (var p in document.Pages.Where(p => ids.Contains(p.Id))) pages.SelectedItems?.Add(p);
        });
    }

    private bool TryGetValidPayload(DragEventArgs e, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out PageDragPayload? payload)
    {
        payload = null;
        // Drops are refused during an operation, in preview mode, or with no document loaded.
        if (operation is not null || previewOnly || document is null) return false;

        payload = e.DataTransfer.TryGetValue(PageDataFormat);
        if (payload is null) return false;
        // A payload from a different document instance is refused even if its page IDs match, so
        // drags from another session or window are ignored.
        if (!ReferenceEquals(payload.Session, document)) { payload = null; return false; }
        if (payload.PageIds is null || payload.PageIds.Length == 0) { payload = null; return false; }

        var allIds = document.Pages.Select(p => p.Id).ToHashSet();
        // Every dragged ID must still exist in the current document; one unknown ID rejects the
        // whole drop.
        if (payload.PageIds.Any(id => !allIds.Contains(id))) { payload = null; return false; }
        return true;
    }
    // Extract the Border from a Control (tile).
    private static Border GetTileBorder(Control tile)
    {
        if (tile is Border b) return b;
        if (tile is Decorator d && d.Child is Border b2) return b2;
        // For a panel tile, only a child Border tagged "drop-indicator" is used for the marker.
        if (tile is Panel p) return p.Children.OfType<Border>().FirstOrDefault(b => Equals(b.Tag, "drop-indicator"));
        return null;
    }

    private void ShowIndicator(Control tile, bool before)
    {
        var tileBorder = GetTileBorder(tile);
        if (tileBorder is null) return;
        // Revert only other borders; skip the target tile itself.
        var toRemove = new List<Border>();
        foreach (var kvp in activeIndicators)
        {
            var (border, (originalBrush, originalThickness)) = kvp;
            // The target's entry is kept so its original look is not overwritten by the blue
            // marker on the next drag-over.
            if (border == tileBorder) continue; // keep target tile
            border.BorderBrush = originalBrush;
            border.BorderThickness = originalThickness;
            toRemove.Add(border);
        }
        foreach (var r in toRemove) activeIndicators.Remove(r);
        // Record original values for the current tile if not already tracked.
        if (!activeIndicators.ContainsKey(tileBorder))
        {
            activeIndicators[tileBorder] = (tileBorder.BorderBrush, tileBorder.BorderThickness);
        }
        // Apply indicator styling to the current tile.
        tileBorder.BorderBrush = Brushes.DodgerBlue;
        // The 3-pixel blue line sits on the top edge for a drop before the page and on the bottom
        // edge for a drop after it.
        tileBorder.BorderThickness = before ? new Thickness(0, 3, 0, 0) : new Thickness(0, 0, 0, 3);
    }
    private void ClearDropIndicators()
    {
        // Every tracked border gets its recorded brush and thickness back, and the map is emptied
        // so no border is restored twice.
        foreach (var kvp in activeIndicators)
        {
            var (border, (originalBrush, originalThickness)) = kvp;
            border.BorderBrush = originalBrush;
            border.BorderThickness = originalThickness;
        }
        activeIndicators.Clear();
    }
    private string ValidatePageFilePath(Guid id, bool opening = false)
    {
        if (document is null) throw new InvalidOperationException("Сессия документа не загружена.");
        var saved = capturedFiles.GetSavedPath(id);
        // For normal use the saved file is preferred and the document's current file is the
        // fallback; when opening, the captured-files open path is used instead.
        var path = !opening ? saved ?? document.GetCurrentPath(id) : capturedFiles.GetOpenPath(id);
        // A path equal to the saved one is returned as is, without the extension and existence
        // checks.
        if (saved == path) return path;
        var ext = Path.GetExtension(path);
        // Other paths must have an extension from AllowedImageExtensions, and the file must exist;
        // the result is made absolute.
        if (string.IsNullOrEmpty(ext) || !AllowedImageExtensions.Contains(ext)) throw new InvalidOperationException($"Недопустимый формат файла изображения: '{ext}'.");
        if (!File.Exists(path)) throw new FileNotFoundException($"Файл страницы не найден: {path}");
        return Path.GetFullPath(path);
    }
}
