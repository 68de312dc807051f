/*
 * Builds the save-destination panel: a folder button that shows the chosen path, a cloud button, a
 * file-name template box with buttons that insert template tokens, and a preview line. The
 * template, folder, folderButton, folderTextBlock and savingPreview fields are configured here and
 * shared with the rest of the window. Folder text changes refresh the folder button, and both
 * update methods run once so the panel opens filled in.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace Dordabex.Desktop;

public sealed partial class MainWindow
{
    private Control BuildDestinationSettings(Control cloudFields)
    {
        // Caps the file-name template at 200 characters.
        template.MaxLength = 200;
        var stack = new StackPanel { Spacing = 3, Margin = new Thickness(0, 6, 0, 0) };
        var destinationCaption = Caption("Куда сохранить");
        destinationCaption.FontSize = 11;
        stack.Children.Add(destinationCaption);
        // Created with empty text because its content is replaced below by an icon and path grid;
        // clicking it runs PickFolder.
        folderButton = ActionButton(string.Empty, PickFolder);
        folderButton.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        folderButton.MinHeight = 30;
        folderButton.Padding = new Thickness(8, 4);
        var folderContent = new Grid { ColumnDefinitions = new("Auto,*"), ColumnSpacing = 7 };
        folderContent.Children.Add(CreateIconControl(GetGeometries("folder"), folderButton));
        // Long folder paths are trimmed with an ellipsis on a single line, so the panel does not
        // widen.
        folderTextBlock = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(folderTextBlock, 1);
        folderContent.Children.Add(folderTextBlock);
        folderButton.Content = folderContent;
        const string cloudTooltip = "Яндекс Диск · Pro";
        // Opens ShowOptions with the caller-supplied cloudFields control instead of building cloud
        // fields here.
        var cloudMenuButton = IconButton(cloudTooltip, "cloud", () => ShowOptions(cloudTooltip, cloudFields, 540), true);
        cloudMenuButton.MinHeight = 30;
        cloudMenuButton.Classes.Add("toolbar");
        ToolTip.SetTip(cloudMenuButton, cloudTooltip);
        AutomationProperties.SetName(cloudMenuButton, cloudTooltip);
        var folderRow = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 4 };
        folderRow.Children.Add(folderButton);
        Grid.SetColumn(cloudMenuButton, 1);
        folderRow.Children.Add(cloudMenuButton);
        stack.Children.Add(folderRow);
        var templateCaption = Caption("Имя файла");
        templateCaption.FontSize = 11;
        stack.Children.Add(templateCaption);
        template.FontSize = 12;
        template.Height = 30;
        template.MinHeight = 30;
        template.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetName(template, "Шаблон имени файла");
        ToolTip.SetTip(template, "Шаблон имени файла: <###> — номер, <D> — дата, <T> — время");
        // The "#" button is a shortcut for the same action as the counter menu item below.
        var counterButton = new Button { Content = "#", Width = 30, Height = 30, MinWidth = 30, MinHeight = 30, Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(counterButton, "Вставить номер <###>");
        AutomationProperties.SetName(counterButton, "Вставить номер");
        counterButton.Click += (_, _) => InsertOrSelectCounter();
        var variablesMenu = new MenuFlyout();
        var dateItem = new MenuItem { Header = "Дата <D>" };
        ToolTip.SetTip(dateItem, "Добавить дату (ГГГГ-ММ-ДД)");
        // The date and time items use InsertOrSelectToken with their tokens, while both counter
        // entries go through InsertOrSelectCounter.
        dateItem.Click += (_, _) => InsertOrSelectToken("<D>");
        var timeItem = new MenuItem { Header = "Время <T>" };
        ToolTip.SetTip(timeItem, "Добавить время (ЧЧ-ММ-СС)");
        timeItem.Click += (_, _) => InsertOrSelectToken("<T>");
        var counterItem = new MenuItem { Header = "Номер <###>" };
        ToolTip.SetTip(counterItem, "Добавить порядковый номер");
        counterItem.Click += (_, _) => InsertOrSelectCounter();
        variablesMenu.Items.Add(dateItem);
        variablesMenu.Items.Add(timeItem);
        variablesMenu.Items.Add(counterItem);
        // The click action is empty; the button works through its Flyout, which opens the
        // variables menu on click.
        var variablesButton = IconButton("Переменные шаблона", "plus", () => { }, true);
        variablesButton.Width = 30; variablesButton.Height = 30; variablesButton.MinWidth = 30; variablesButton.MinHeight = 30;
        variablesButton.Padding = new Thickness(0); variablesButton.HorizontalContentAlignment = HorizontalAlignment.Center; variablesButton.VerticalContentAlignment = VerticalAlignment.Center; variablesButton.VerticalAlignment = VerticalAlignment.Center;
        variablesButton.Flyout = variablesMenu;
        ToolTip.SetTip(variablesButton, "Вставить переменную (дата, время, номер)");
        AutomationProperties.SetName(variablesButton, "Переменные шаблона");
        var templateRow = new Grid { ColumnDefinitions = new("*,Auto,Auto"), ColumnSpacing = 3 };
        templateRow.Children.Add(template);
        Grid.SetColumn(counterButton, 1);
        templateRow.Children.Add(counterButton);
        Grid.SetColumn(variablesButton, 2);
        templateRow.Children.Add(variablesButton);
        stack.Children.Add(templateRow);
        savingPreview.FontSize = 11;
        savingPreview.Classes.Add("caption");
        savingPreview.TextTrimming = TextTrimming.CharacterEllipsis;
        savingPreview.TextWrapping = TextWrapping.NoWrap;
        stack.Children.Add(savingPreview);
        // Only folder changes are wired here. The two calls below fill the button text and the
        // saving preview before first display.
        folder.TextChanged += (_, _) => { UpdateFolderButton(); };
        UpdateFolderButton();
        UpdateSavingPreview();
        return stack;
    }
}
