/*
 * Builds the window's dialogs for opening recent documents, tidying old drafts into a recovery
 * folder and restoring them, and builds buttons that show vector icons. OpenDocument lists the
 * documents folder and returns a path, the "browse" marker or null. Its drafts button closes it
 * and starts ManageDrafts. From ManageDrafts, RestoreDraft lets the user pick a folder from
 * recovery. Slow file-system work runs through Task.Run, and the UI is changed after the await.
 * The icon helpers look up path data by name, draw it on a 24×24 canvas scaled into a Viewbox, and
 * tie the stroke colour to the button's Foreground.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Dordabex.Core;
using Dordabex.Engine;
using Path = System.IO.Path;

namespace Dordabex.Desktop;

public sealed partial class MainWindow : Window
{
    private async Task ManageDrafts()
    {
        // Returns with no message while another operation or a drag is in progress. The same guard
        // appears in OpenDocument.
        if (operation != null || isDragging) return;
        var root = Path.Combine(home, "documents");
        var recovery = Path.Combine(home, "recovery");
        var active = document.DirectoryPath;
        // DraftCleanup.Preview lists documents older than 30 days, counted back from the current
        // UTC time. The list is read once, when the dialog opens, and after each move.
        var candidates = await Task.Run(() => DraftCleanup.Preview(root, active, DateTimeOffset.UtcNow));

        // Multiple selection lets one archive action cover several drafts at once.
        var list = new ListBox(); list.ItemsSource = candidates; list.SelectionMode = SelectionMode.Multiple;
        list.ItemTemplate = new FuncDataTemplate<DraftCandidate>((item, _) =>
        {
            var p = new StackPanel { Spacing=3, Margin=new Thickness(4) };
            p.Children.Add(new TextBlock { Text = item?.Name, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            // Size is shown in mebibytes, so 5_242_880 bytes prints as 5.0 with one decimal place.
            p.Children.Add(Caption(item == null ? "" : $"{item.ModifiedAt.ToLocalTime():dd.MM.yyyy} · {item.Bytes / 1_048_576.0:N1} МБ"));
            if (item?.Reason != null) p.Children.Add(Caption(item.Reason));
            return p;
        });

        var dialog = new Window { Title = "Черновики и восстановление", Width = 650, Height = 540, MinWidth = 400, MinHeight = 300,
            WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var grid = new Grid { Margin = new Thickness(16), RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto"), RowSpacing = 10 };
        grid.Children.Add(Caption("Документы старше 30 дней. Текущие, несохранённые и повреждённые документы сохраняются.\nПеренос в восстановление не затрагивает файлы в папке сканов; окончательного удаления здесь нет."));
        Grid.SetRow(list, 1); grid.Children.Add(list);
        var feedback = Caption(candidates.Count == 0 ? "Старых черновиков нет." : "Выберите документы для переноса.");
        Grid.SetRow(feedback, 2); grid.Children.Add(feedback);
        var actions = new WrapPanel { Orientation = Orientation.Horizontal };
        // Set while a move or cleanup is running. The Closing handler below and the Close button
        // both refuse to shut the dialog while it is true.
        var editing = false;
        // Cancelling Closing also blocks the title-bar close button, not only the Close button in
        // the dialog.
        dialog.Closing += (_, args) => { if (editing) { args.Cancel = true; feedback.Text = "Подождите окончания действия."; } };
        // Gathers the controls and paths that the archive action needs, so it can work on the
        // selection and report back through feedback.
        var drafts = new DraftsDialogContext { list = list, feedback = feedback, owner = this, dialog = dialog, root = root, recovery = recovery, active = active };
        // Moving is refused for the whole selection when one chosen document must stay; the list
        // is read again afterwards.
        var archive = ActionButton("Перенести выбранные", async () =>
        {
            // The flag is raised before the await and lowered in finally, so a thrown exception
            // cannot leave the dialog impossible to close.
            editing = true;
            try { await drafts.ArchiveSelectedAsync(); }
            finally
            {
                editing = false;
            }
        });
        actions.Children.Add(archive);
        actions.Children.Add(ActionButton("Убрать пустые", async () =>
        {
            // Anything other than an explicit true, including a dismissed confirmation, leaves
            // everything unchanged.
            if (await Confirm("Убрать пустые документы?", "Пустые документы переносятся в папку восстановления. Папки с документами и файлами не изменяются.") != true) return;
            editing = true;
            try
            {
                // ArchiveEmpty returns how many documents it moved. Zero keeps the dialog open
                // with a message instead of closing it.
                var removed = await Task.Run(() => DraftCleanup.ArchiveEmpty(root, recovery, active));
                feedback.Text = removed == 0 ? "Пустых документов не найдено." : $"Перенесено пустых документов: {removed}.";
                // The Closing guard refuses while editing is set, so it is cleared first.
                if (removed > 0) { editing = false; dialog.Close(); }
            }
            catch (Exception exception)
            {
                // The failure stays inside the dialog as a message, and the flag is still cleared
                // below, so the user can try again or close.
                feedback.Text = $"Очистка остановлена: {exception.Message}";
            }
            finally
            {
                editing = false;
            }
        }));
        // The drafts dialog is passed as owner, so the restore dialog stacks on top of it rather
        // than on the main window.
        actions.Children.Add(ActionButton("Восстановить…", () => RestoreDraft(root, recovery, dialog)));
        actions.Children.Add(ActionButton("Закрыть", () => { if (!editing) dialog.Close(); }));
        // Runs after all buttons are added, so each one gets the same right and bottom gap inside
        // the wrap panel.
        foreach (var item in actions.Children) item.Margin = new Thickness(0,0,6,4);
        Grid.SetRow(actions, 3); grid.Children.Add(actions);
        dialog.Content = grid;
        // Awaiting the modal dialog keeps this method, and the locals its handlers capture, alive
        // until the dialog closes.
        await dialog.ShowDialog(this);
    }
    private async Task RestoreDraft(string root, string recovery, Window owner)
    {
        var documents = await Task.Run(() => RecentDocuments.List(recovery, 10000));
        var list = new ListBox
        {
            ItemsSource = documents.Where(document => document.Warning == null).ToArray(),
            SelectedIndex = 0
        };
        list.ItemTemplate = new FuncDataTemplate<RecentDocument>((item, _) => new TextBlock
        {
            Text = item == null ? ""
                : $"{item.Name} · {item.ModifiedAt.ToLocalTime():dd.MM.yyyy} · страниц: {item.PageCount}",
            TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(6)
        });
        var dialog = new Window
        {
            Title = "Восстановление документов",
            Width = 550, Height = 420, MinWidth = 350, MinHeight = 240,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var grid = new Grid { Margin = new Thickness(16), RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 10 };
        grid.Children.Add(Caption("Документы здесь хранятся без автоматического удаления. Восстановление возвращает папку целиком."));
        Grid.SetRow(list, 1); grid.Children.Add(list);
        var restore = ActionButton("Восстановить выбранный", () =>
        {
            // The chosen folder path becomes the dialog's result. With no selection, the click
            // does nothing.
            if (list.SelectedItem is RecentDocument document) dialog.Close(document.DirectoryPath);
        });
        // With nothing to restore the button is disabled, so the dialog can only be dismissed and
        // returns null.
        restore.IsEnabled = list.ItemCount > 0;
        Grid.SetRow(restore, 2); grid.Children.Add(restore);
        dialog.Content = grid;
        var restored = await dialog.ShowDialog<string?>(owner);
        // A null result comes from dismissing the window, and nothing is moved.
        if (restored == null) return;
        // Restore is awaited with no catch here, so any exception goes to whoever awaited
        // RestoreDraft.
        await Task.Run(() => DraftCleanup.Restore(root, recovery, restored));
        status.Text = "Документ восстановлен. Его можно открыть в последних документах.";
    }

    private async Task OpenDocument()
    {
        if (operation != null || isDragging) return;
        var root = Path.Combine(home, "documents");
        var documents = await Task.Run(() => RecentDocuments.List(root));
        // Preselects the first document so the default Open button works straight away. -1 leaves
        // the list empty of selection.
        var list = new ListBox { ItemsSource = documents, SelectedIndex = documents.Count > 0 ? 0 : -1 };
        list.ItemTemplate = new FuncDataTemplate<RecentDocument>((item, _) =>
        {
            var panel = new StackPanel { Spacing = 3, Margin = new Thickness(4) };
            panel.Children.Add(new TextBlock { Text = item?.Name, FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis });
            panel.Children.Add(Caption(item == null ? "" :
                $"{item.ModifiedAt.ToLocalTime():dd.MM.yyyy HH:mm} · страниц: {item.PageCount}"));
            if (item?.Warning != null) panel.Children.Add(Caption(item.Warning));
            return panel;
        });
        var dialog = new Window { Title = "Последние документы", Width = 600, Height = 520, MinWidth = 380, MinHeight = 280,
            WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var grid = new Grid { Margin = new Thickness(16), RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 10 };
        grid.Children.Add(Caption(documents.Count == 0
            ? "Здесь появятся ваши документы."
            : "Последние 15 документов. Старые страницы и файлы сохраняются."));
        Grid.SetRow(list, 1); grid.Children.Add(list);
        var actionPanel = new WrapPanel { Orientation = Orientation.Horizontal };
        var open = ActionButton("Открыть выбранный", () =>
        {
            if (list.SelectedItem is RecentDocument recent) dialog.Close(recent.DirectoryPath);
        });
        // The open button's icon is applied again on every selection change, and once at start on
        // the next line.
        list.SelectionChanged += (_, _) => UpdateIconButton(open, GetGeometries("open"));
        UpdateIconButton(open, GetGeometries("open"));
        // Double-tapping an entry opens it, the same way the Open button does.
        list.DoubleTapped += (_, _) => { if (list.SelectedItem is RecentDocument recent) dialog.Close(recent.DirectoryPath); };
        // IsDefault lets Enter trigger Open, and the cancel button's IsCancel lets Escape dismiss
        // the dialog.
        open.IsDefault = true;
        actionPanel.Children.Add(open);
        actionPanel.Children.Add(ActionButton("Все документы", async () =>
        {
            var folder = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title="Открыть папку документа", AllowMultiple=false });
            // The dialog closes only when exactly one folder is picked. Cancelling the picker
            // leaves the list open.
            if (folder.Count == 1) dialog.Close(folder[0].Path.LocalPath);
        }));
        actionPanel.Children.Add(ActionButton("Выбрать папку…", () => dialog.Close("browse")));
        // The dialog closes without a result, so the await below gets null and returns, while
        // ManageDrafts shows its own dialog owned by the main window.
        actionPanel.Children.Add(ActionButton("Черновики…", () => { dialog.Close(); return ManageDrafts(); }));
        var cancel = ActionButton("Отмена", () => dialog.Close());
        cancel.IsCancel = true;
        actionPanel.Children.Add(cancel);
        foreach (var item in actionPanel.Children) item.Margin = new Thickness(0,0,6,0);
        Grid.SetRow(actionPanel, 2); grid.Children.Add(actionPanel);
        dialog.Content = grid;
        var selectedValue = await dialog.ShowDialog<string?>(this);
        if (selectedValue == "browse") { await OpenDocumentFolder(); return; }
        if (selectedValue == null) return;
        // Opens the chosen folder and builds its file store before any field changes.
        var session = DocumentSession.Open(selectedValue);
        var capturedFiles = new CapturedFileStore(session);
        RememberSession(session);
        // Both fields are replaced together before the preview is cleared and the page list
        // rebuilt for the new document.
        document = session; this.capturedFiles = capturedFiles; ClearPreview(); RefreshPages();
        status.Text = "Документ открыт. Сканирование добавит следующие страницы.";
    }

    private static string[] GetGeometries(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Icon name cannot be null or empty.", nameof(name));
        // Normalises the lookup key. For example " folder_open " becomes "folder-open".
        var trimmed = name.Trim().Replace('_', '-');
        if (IconGeometries.TryGetValue(trimmed, out var found)) return found;
        // The exception message quotes the name as it was passed in, not the trimmed key.
        throw new ArgumentException("Unknown icon name: '" + name + "'.", nameof(name));
    }

    private static Control CreateIconControl(string[] geometries, Button button)
    {
        // The path data is drawn in a 24×24 coordinate space, and the Viewbox below scales it to
        // 18×18.
        var child = new Canvas { Width = 24, Height = 24 };
        foreach (var data in geometries)
        {
            // With Fill null, shapes are drawn as outlines only. After the 0.75 scale, the 1.65
            // stroke renders at about 1.24.
            var shape = new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse(data), StrokeThickness = 1.65,
                StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round, Fill = null
            };
            // The stroke follows the button's Foreground, so the icon changes colour together with
            // the button.
            shape.Bind(Shape.StrokeProperty, button.GetObservable(TemplatedControl.ForegroundProperty));
            child.Children.Add(shape);
        }
        return new Viewbox { Width = 18, Height = 18, Child = child };
    }

    private static void ConfigureIconButton(Button button, string label, string[] geometries, bool iconOnly)
    {
        var icon = CreateIconControl(geometries, button);
        // The label becomes both the accessible name and the tooltip, so a button showing only an
        // icon still has a readable name.
        AutomationProperties.SetName(button, label);
        ToolTip.SetTip(button, label);
        // A 32×32 button with 6 padding on each side leaves 20 units of room, enough to centre the
        // 18-unit icon.
        if (iconOnly) { button.Width = 32; button.Height = 32; button.Padding = new Thickness(6); button.HorizontalContentAlignment = HorizontalAlignment.Center; button.VerticalContentAlignment = VerticalAlignment.Center; button.Content = icon; }
        else
        {
            button.MinHeight = 32; button.VerticalContentAlignment = VerticalAlignment.Center;
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment=VerticalAlignment.Center };
            content.Children.Add(icon);
            var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
            // The label text takes its colour from the button, so the text and the icon stay the
            // same colour.
            text.Bind(TextBlock.ForegroundProperty, button.GetObservable(ForegroundProperty));
            content.Children.Add(text);
            button.Content = content;
        }
    }

    private Button IconButton(string label, string name, Action action, bool iconOnly = false)
    {
        // The icon name is looked up first, so an unknown name throws before any button is
        // created.
        var geometries = GetGeometries(name);
        var button = ActionButton(label, action);
        ConfigureIconButton(button, label, geometries, iconOnly);
        return button;
    }

    /// <summary>
    /// Same as the overload above, but for handlers that return a Task.
    /// </summary>
    private Button IconButton(string label, string name, Func<Task> action, bool iconOnly = false)
    {
        var geometries = GetGeometries(name);
        var button = ActionButton(label, action);
        ConfigureIconButton(button, label, geometries, iconOnly);
        return button;
    }
}
