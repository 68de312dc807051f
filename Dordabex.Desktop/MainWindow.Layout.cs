/*
 * Builds the main window's whole interface in code and wires its controls to handlers defined
 * elsewhere in this partial class. The window has a left scanning panel, a centre preview with an
 * editing toolbar and zoom bar, a right page list with save actions, a header with document
 * commands and a theme picker, and a footer with status, diagnostics and cancel. Most setting
 * changes end in SchedulePreview, so the preview follows the current options. Several panels are
 * only stored in fields here and are shown by other members. Every handler is attached with +=, so
 * a second call would attach each one twice.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Dordabex.Core;
using Dordabex.Engine;

namespace Dordabex.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns the outer frame, which holds the progress row and the footer. The out parameter
    /// receives only the inner shell, which holds the header and the three panels, so callers can
    /// treat that part separately.
    /// </summary>
    Control BuildWorkspace(out Control workspace)
    {
        // The asset stream is disposed as soon as the WindowIcon is constructed, so the icon must
        // have read the stream completely by then.
        using (var appIcon = Avalonia.Platform.AssetLoader.Open(new("avares://Dordabex/Assets/dordabex.ico")))
            Icon = new WindowIcon(appIcon);
        // cropBorder lives inside cropOverlay, and the overlay is added to the preview grid after
        // the image, so it draws on top of the page.
        cropOverlay.Children.Add(cropBorder);
        feeder.Content = "Автоподатчик"; duplex.Content = "Сканировать обе стороны";
        // Gives the six setting checkboxes the same compact height and font so the narrow left
        // column lines up.
        foreach (var setting in new[] { feeder, duplex, deskew, compressPdf, searchable, exportSelection })
        { setting.MinHeight = 24; setting.FontSize = 12; }
        feeder.IsCheckedChanged += (_, _) => RefreshDeviceCapabilityHint();
        // The duplex handler is async and awaits ApplyCapabilities after refreshing the hint, so
        // the capability refresh runs after the hint text is updated.
        duplex.IsCheckedChanged += async (_, _) => { RefreshDeviceCapabilityHint(); await ApplyCapabilities(); };
        // Width and height share one sequence: size handling first, then metrics, and the preview
        // is scheduled last so it follows the refreshed values.
        width.ValueChanged += (s, e) => { PaperSizeChanged(s, e); RefreshDocumentMetrics(); SchedulePreview(); };
        height.ValueChanged += (s, e) => { PaperSizeChanged(s, e); RefreshDocumentMetrics(); SchedulePreview(); };
        ToolTip.SetTip(feeder, "Включите для пачки листов в автоподатчике. Без галочки сканируется один лист.");
        ToolTip.SetTip(duplex, "Нужен сканер с автоматическим сканированием обеих сторон. Ручное сканирование доступно в настройках.");
        // The template also renders a null item, showing placeholder text instead of "Name ·
        // Provider" when no scanner is selected.
        devices.ItemTemplate = new FuncDataTemplate<ScannerSource?>((s, _) => new TextBlock
        { Text = s is null ? "Сканер: выберите либо обновите список" : $"{s.Name} · {s.Provider}", TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 12 });

        // The advanced panel is filled here but never placed in this layout. It stays in a field
        // for use elsewhere.
        advanced = new StackPanel { Spacing = 10 };
        ToolTip.SetTip(fullArea, "Для одного листа захватывать максимальную область, которую сообщает драйвер. Бумага должна целиком лежать на стекле. В автоподатчике используется заданный формат листа.");
        fullArea.IsCheckedChanged += (_, _) => SchedulePreview();
        native.IsCheckedChanged += (_, _) => SchedulePreview();
        advanced.Children.Add(fullArea);
        advanced.Children.Add(native);
        advanced.Children.Add(deskew);
        advanced.Children.Add(blank);
        advanced.Children.Add(IconButton("Ручное сканирование двух сторон…", "scan", ManualDuplex));
        advanced.Children.Add(IconButton("Обновить список сканеров", "settings", RefreshDevices));
        capabilityInfo = Caption("Возможности определяет драйвер сканера.");
        advanced.Children.Add(ActionButton("Возможности устройства", ShowCapabilities));
        advanced.Children.Add(capabilityInfo);
        // The A4 shortcut applies the A4 format before awaiting Scan, so the scan uses the new
        // size.
        advanced.Children.Add(ActionButton("Сканировать область A4", async () => { ApplyA4Format(); await Scan(); }));
        // The output panel is not added to the left column. It is passed to BuildSaveActions
        // further down.
        var output = new StackPanel { Spacing = 10 };
        output.Children.Add(Caption("В имени <###> заменяется номером, <D> — датой, <T> — временем. PDF и TIFF объединяют страницы в порядке справа."));
        output.Children.Add(Caption("Каждый отсканированный лист сразу сохраняется отдельным файлом в выбранной папке. Кнопка «Сохранить» собирает документ из страниц справа. Сжатие и поиск по тексту применяются при его сохранении."));
        AddField(output, "Язык распознавания", language); AddField(output, "Качество JPEG, %", quality); output.Children.Add(Caption("Сжатие PDF: цветные страницы до 200 dpi, JPEG 75%. Ч/б текст — без потерь. Исходники сохраняются."));
        profileFields = new StackPanel { Spacing = 10 };
        AddField(profileFields, "Название профиля", profileName);
        profileFields.Children.Add(IconButton("Сохранить профиль", "save", SaveProfile));
        profileFields.Children.Add(IconButton("Удалить профиль", "delete", DeleteProfile));
        // The cloud controls are built first so that BuildDestinationSettings can embed them in
        // the left column.
        var cloudControls = BuildCloudControls();
        // In the three rows, the settings take row 0 and the scan buttons take row 2. The empty
        // star row between them pushes the buttons to the bottom of the panel.
        var left = new Grid { RowDefinitions = new("Auto,*,Auto"), Margin = new Thickness(10) };
        var scanChoice = new StackPanel { Spacing = 2 };
        // paperHint sits in the star column and trims with an ellipsis without wrapping, so a long
        // hint cannot widen the 258-pixel panel.
        var scanChoiceRow = new Grid { ColumnDefinitions = new("Auto,*"), ColumnSpacing = 6 };
        scanChoiceRow.Children.Add(Heading("Сканирование"));
        paperHint.TextTrimming = TextTrimming.CharacterEllipsis; paperHint.TextWrapping = TextWrapping.NoWrap;
        paperHint.VerticalAlignment = VerticalAlignment.Center; paperHint.TextAlignment = TextAlignment.Right;
        Grid.SetColumn(paperHint, 1); scanChoiceRow.Children.Add(paperHint);
        scanChoice.Children.Add(scanChoiceRow);
        scanChoice.Children.Add(devices);
        var profileRow = new Grid { ColumnDefinitions = new("Auto,*,Auto"), ColumnSpacing = 6 };
        profileRow.Children.Add(Caption("Профиль"));
        profile.MinHeight = 30; profile.FontSize = 12;
        Grid.SetColumn(profile, 1); profileRow.Children.Add(profile);
        var manageProfiles = IconButton("Профили сканирования", "profile", OpenProfileOptions, iconOnly: true);
        Grid.SetColumn(manageProfiles, 2); profileRow.Children.Add(manageProfiles);
        scanChoice.Children.Add(profileRow);
        scanChoice.Children.Add(feeder); scanChoice.Children.Add(duplex);
        dpiPicker = Pick(["75", "100", "150", "200", "300", "600", "1200"]); dpiPicker.SelectedIndex = 3;
        AutomationProperties.SetName(dpiPicker, "Разрешение, dpi");
        // The picker sets dpi, and dpi.ValueChanged calls SynchronizeDpi, so every change passes
        // through both directions. Index 3 is the 200 dpi default. Entries that do not parse as
        // numbers are ignored and leave dpi unchanged.
        dpiPicker.SelectionChanged += SelectDpi;
        dpi.ValueChanged += SynchronizeDpi;
        // The dpi picker gets a fixed 82-pixel column and the colour picker takes the rest of the
        // row.
        var captureSettings = new Grid { ColumnDefinitions = new("*,82"), ColumnSpacing = 8 };
        color.FontSize = dpiPicker.FontSize = 12;
        captureSettings.Children.Add(Labeled("Цвет", color));
        var dpiField = Labeled("Качество, dpi", dpiPicker); Grid.SetColumn(dpiField, 1); captureSettings.Children.Add(dpiField);
        scanChoice.Children.Add(captureSettings);
        scanChoice.Children.Add(CompactAdjustment("Яркость", brightness));
        scanChoice.Children.Add(CompactAdjustment("Контраст", contrast));
        scanChoice.Children.Add(BuildDestinationSettings(cloudControls));
        scanChoice.Children.Add(BuildSaveParameters());
        deskew.Content = "Выравнивать наклон"; ToolTip.SetTip(deskew, "После захвата сохранять исходник и выравнивать копию без обрезки краёв. Если угол не определён уверенно, страница останется без изменений.");
        left.Children.Add(scanChoice);
        var scanButtons = new StackPanel { Spacing = 6 };
        // The main scan button is styled as primary and made taller than the toolbar buttons below
        // it.
        var scan = IconButton("Сканировать", "scan", Scan); scan.Classes.Add("primary"); scan.MinHeight = 38; ToolTip.SetTip(scan, "Каждый лист сразу сохраняется в выбранную папку и добавляется в список справа. Следующее сканирование продолжит документ.");
        scanButtons.Children.Add(scan);
        // The preview button calls StartScan with true, while the main button calls Scan directly.
        var previewScan = IconButton("Предпросмотр со стекла", "preview", () => StartScan(true)); previewScan.Classes.Add("toolbar"); scanButtons.Children.Add(previewScan);
        var settings = IconButton("Настройки сканера", "settings", ShowAdvancedSettings); settings.Classes.Add("toolbar"); scanButtons.Children.Add(settings);
        Grid.SetRow(scanButtons, 2); left.Children.Add(scanButtons);

        var editing = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new(0, 0, 0, 6) };
        // Undo and redo are kept in fields so the loop below can leave them out of pageActions by
        // reference.
        undoAction = IconButton("Отменить", "undo", Undo, iconOnly: false); redoAction = IconButton("Повторить", "redo", Redo, iconOnly: false);
        // colorTools is filled here but not added to this layout. It is kept in a field, like
        // advanced and profileFields.
        colorTools = new StackPanel { Spacing = 8 };
        colorTools.Children.Add(IconButton("Оттенки серого", "original", GraySelectedPageImage));
        colorTools.Children.Add(IconButton("Чёрно-белое", "original", BlackWhiteSelectedPageImage));
        colorTools.Children.Add(IconButton("Очистить фон бумаги…", "original", CleanSelectedPaper));
        colorTools.Children.Add(IconButton("Восстановить оригинал", "original", RestoreOriginal));
        // The toolbar buttons appear in array order, from the rotations to undo and redo.
        foreach (var button in new[] { IconButton("Повернуть влево на 90°", "rotate-left", RotateLeft, true), IconButton("Повернуть вправо на 90°", "rotate-right", RotateRight, true), IconButton("Выровнять", "straighten", StraightenSelected), IconButton("Обрезать", "crop", Crop), IconButton("Автообрезка", "crop", AutoCropSelected), IconButton("Цвет", "original", OpenCleanImageOptions), undoAction, redoAction })
        {
            button.Classes.Add("toolbar");
            editing.Children.Add(button);
            // History has a separate implementation path and remains available when no page is selected.
            if (button != undoAction && button != redoAction) pageActions.Add(button);
        }

        emptyPreview.Children.Add(new TextBlock { Text = "Документ начинается\nс первого листа", FontSize = 20, FontWeight = FontWeight.SemiBold, TextAlignment = TextAlignment.Center });
        emptyPreview.Children.Add(Caption("Нажмите «Сканировать» или добавьте файлы."));
        // All three children share one grid cell, and their order sets their stacking.
        // ClipToBounds keeps a zoomed page from drawing outside the preview.
        preview = new Grid { ClipToBounds = true };
        preview.Children.Add(emptyPreview);
        preview.Children.Add(image);
        preview.Children.Add(cropOverlay);
        viewport = new ScrollViewer { Content = preview, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // zoom starts at 1 before the size handler is attached, so the first resize sees a defined
        // zoom value.
        zoom = 1d; viewport.SizeChanged += PreviewSizeChanged;
        // Cropping is driven by pointer press, move and release on the preview grid itself, not on
        // the overlay. Every resize of the grid refits the preview.
        preview.PointerPressed += StartCrop; preview.PointerMoved += UpdateCrop; preview.PointerReleased += EndCrop; preview.SizeChanged += (_, _) => UpdatePreviewFit();
        var canvas = new Border { Child = viewport, Padding = new(14) };
        canvas.Classes.Add("canvas");
        var zoomBar = new Grid { ColumnDefinitions = new("*,Auto"), Margin = new Thickness(0, 4, 0, 0) };
        pageInfo.Classes.Add("caption"); pageInfo.TextWrapping = TextWrapping.NoWrap; pageInfo.TextTrimming = TextTrimming.CharacterEllipsis;
        zoomBar.Children.Add(pageInfo);
        var zoomButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        zoomButtons.Children.Add(IconButton("Уменьшить масштаб", "minus", ZoomOut, true));
        zoomButtons.Children.Add(ActionButton("Вписать", FitPage));
        zoomButtons.Children.Add(IconButton("Увеличить масштаб", "plus", ZoomIn, true));
        Grid.SetColumn(zoomButtons, 1); zoomBar.Children.Add(zoomButtons);
        var center = new Grid { RowDefinitions = new("Auto,*,Auto"), Margin = new(10, 0) };
        center.Children.Add(editing); Grid.SetRow(canvas, 1); center.Children.Add(canvas); Grid.SetRow(zoomBar, 2); center.Children.Add(zoomBar);
        pages.ItemTemplate = new FuncDataTemplate<DocumentPage>(BuildPageTile);
        // While suppressSelectionEvents is set, a selection change only refreshes the summary.
        // Otherwise the pending preview is awaited as cancelled before a new one is scheduled, so
        // a preview of the old page is not left running.
        pages.SelectionChanged += async (s, e) => { if (suppressSelectionEvents) { RefreshDocumentSelectionSummary(); return; } PageSelected(s, e); await CancelPreview(); SchedulePreview(); };
        ConfigurePageInteractions();
        // The page counter trims with an ellipsis so the reset button beside it always stays
        // visible.
        pageCount.FontSize = 14; pageCount.VerticalAlignment = VerticalAlignment.Center; pageCount.TextTrimming = TextTrimming.CharacterEllipsis;
        var reset = IconButton("Сбросить", "new", NewDocument);
        reset.MinHeight = 26; reset.Padding = new(6, 2);
        ToolTip.SetTip(reset, "Начать новый документ (старые файлы сохраняются)");
        AutomationProperties.SetName(reset, "Сбросить список страниц");
        var pageHeader = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 6 };
        Grid.SetColumn(pageCount, 0); pageHeader.Children.Add(pageCount);
        Grid.SetColumn(reset, 1); pageHeader.Children.Add(reset);
        // The five rows hold the page header, the page list (the only stretching row), the reorder
        // hint, the buttons for the selected page and the save actions.
        var thumbs = new Grid { RowDefinitions = new("Auto,*,Auto,Auto,Auto"), Margin = new Thickness(8) };
        Grid.SetRow(pageHeader, 0); thumbs.Children.Add(pageHeader);
        Grid.SetRow(pages, 1); thumbs.Children.Add(pages);
        var reorderHint = Caption("Перетащите для смены порядка\nCtrl / Shift — выбрать несколько");
        reorderHint.FontSize = 10; reorderHint.TextAlignment = TextAlignment.Center; reorderHint.HorizontalAlignment = HorizontalAlignment.Center;
        Grid.SetRow(reorderHint, 2); thumbs.Children.Add(reorderHint);
        var selectedPage = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };
        // Move takes a signed step, so -1 moves the selection up and 1 moves it down.
        foreach (var button in new[] { IconButton("Переместить выше", "up", () => Move(-1), true), IconButton("Переместить ниже", "down", () => Move(1), true), IconButton("Переименовать страницу", "rename", Rename, true), IconButton("Удалить страницу", "delete", Remove, true) })
            selectedPage.Children.Add(button);
        Grid.SetRow(selectedPage, 3); thumbs.Children.Add(selectedPage);
        // BuildSaveActions receives the output panel built above and returns the control placed in
        // the last row.
        var thumbActions = BuildSaveActions(output);
        thumbActions.Margin = new(0, 6, 0, 0); Grid.SetRow(thumbActions, 4); thumbs.Children.Add(thumbActions);
        // The side panels have fixed widths of 258 and 248 pixels, and only the centre column
        // resizes with the window.
        var outer = new Grid { ColumnDefinitions = new("258,*,248") };
        outer.Children.Add(Panel(left));
        Grid.SetColumn(center, 1); outer.Children.Add(center);
        var outputPanel = Panel(thumbs); Grid.SetColumn(outputPanel, 2); outer.Children.Add(outputPanel);

        var header = new Grid { ColumnDefinitions = new("Auto,*,Auto"), Margin = new(0, 0, 0, 8) };
        var identity = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) };
        // The logo is decoded at 64 pixels wide and shown at 28 by 28. The bitmap outlives the
        // stream's using block, so it is disposed when the window closes.
        using (var logoStream = Avalonia.Platform.AssetLoader.Open(new("avares://Dordabex/Assets/dordabex-icon.png")))
        {
            var logo = Bitmap.DecodeToWidth(logoStream, 64, BitmapInterpolationMode.HighQuality);
            identity.Children.Add(new Image { Source = logo, Width = 28, Height = 28 });
            Closed += (_, _) => logo.Dispose();
        }
        identity.Children.Add(new TextBlock { Text = "Сканцеляр", FontSize = 20, FontWeight = FontWeight.SemiBold });
        header.Children.Add(identity);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        foreach (var action in new[] { IconButton("Новый", "new", NewDocument), IconButton("Открыть", "open", OpenDocument), IconButton("Добавить файлы", "import", Import), IconButton("Распознать", "ocr", Recognize), IconButton("Печать", "print", Print, iconOnly: false), IconButton("Копия: сканировать и напечатать", "copy", Copy, iconOnly: false) })
        { action.Classes.Add("toolbar"); actions.Children.Add(action); }
        // The menu items are attached only to the flyout. The button below gets an empty action,
        // because clicking it opens the flyout.
        var printLayout = new MenuFlyout();
        var composeSheet = new Avalonia.Controls.MenuItem { Header = "Две стороны на A4 · Pro" };
        // Both handlers report their own errors, because the menu Click handler is synchronous.
        composeSheet.Click += ComposeIdentityClicked;
        var splitIntoPdfs = new Avalonia.Controls.MenuItem { Header = "Разделить на PDF · Pro" };
        splitIntoPdfs.Click += ExportBatchByN_Click;
        printLayout.Items.Add(composeSheet); printLayout.Items.Add(splitIntoPdfs);
        var layoutButton = IconButton("Документы", "layout", () => { }, iconOnly: false);
        layoutButton.Flyout = printLayout;
        layoutButton.Classes.Add("toolbar"); ToolTip.SetTip(layoutButton, "Две стороны на A4 или разделение пачки на PDF · Pro");
        actions.Children.Add(layoutButton);
        Grid.SetColumn(actions, 1); header.Children.Add(actions);

        var secondary = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        licenseButton.Click += (_, _) => ShowLicense(); licenseButton.Classes.Add("toolbar");
        secondary.Children.Add(licenseButton);
        // The list order System, Light, Dark must match the numeric order of the value Load
        // returns, because that value is cast straight to a list index.
        themes = Pick(["Системная", "Светлая", "Тёмная"]); themes.Width = 112; themes.FontSize = 12;
        AutomationProperties.SetName(themes, "Тема оформления");
        // The theme preference is stored as appearance.json under the home folder.
        themeStore = new ThemePreferenceStore(Path.Combine(home, "appearance.json"));
        // If loading fails, the error is recorded in the journal and shown in the status bar, and
        // startup continues with the picker's current selection.
        try { themes.SelectedIndex = (int)themeStore.Load(); }
        catch (Exception ex) { journal.Record(DiagnosticOperation.Ui, DiagnosticOutcome.Failed, error: ex); status.Text = "Не удалось прочитать тему: " + ex.Message; }
        // The current theme is applied once before the change handler is attached, so the initial
        // assignment above is not saved again.
        ApplyTheme();
        themes.SelectionChanged += ThemeChanged;
        secondary.Children.Add(themes);
        Grid.SetColumn(secondary, 2); header.Children.Add(secondary);

        // Format and export-selection changes both run their own handler first and then schedule a
        // preview. Template text and counter changes only run their handlers and do not refresh
        // the preview.
        format.SelectionChanged += (s, e) => { FormatChanged(s, e); SchedulePreview(); }; exportSelection.IsCheckedChanged += (s, e) => { ExportOptionChanged(s, e); SchedulePreview(); }; template.TextChanged += ExportTextChanged; counter.ValueChanged += ExportNumberChanged;
        var shell = new Grid { RowDefinitions = new("Auto,*") };
        shell.Margin = new Thickness(10, 8, 10, 0); shell.Children.Add(header); Grid.SetRow(outer, 1); shell.Children.Add(outer);
        // The 3-pixel middle row holds the progress bar, placing it between the workspace and the
        // footer.
        var progressFrame = new Grid { RowDefinitions = new("*,3,Auto") };
        progressFrame.Children.Add(shell);
        AutomationProperties.SetName(operationProgress, "Операция выполняется");
        Grid.SetRow(operationProgress, 1); progressFrame.Children.Add(operationProgress);
        // The footer's status text takes the remaining width, and the details, diagnostics and
        // cancel controls size to their content on the right.
        var footer = new Grid { ColumnDefinitions = new("*,Auto,Auto,Auto"), Margin = new(14, 5) };
        status.VerticalAlignment = VerticalAlignment.Center; status.Classes.Add("caption"); footer.Children.Add(status);
        Grid.SetColumn(statusDetails, 1); footer.Children.Add(statusDetails);
        var diagnostics = IconButton("Диагностика", "settings", ShowDiagnostics);
        diagnostics.Margin = new Thickness(8, 0); Grid.SetColumn(diagnostics, 2); footer.Children.Add(diagnostics);
        Grid.SetColumn(cancel, 3); footer.Children.Add(cancel); Grid.SetRow(footer, 2); progressFrame.Children.Add(footer);
        // The returned frame contains the shell, so the same shell is reachable both through the
        // out parameter and inside the return value.
        workspace = shell;
        return progressFrame;
    }
}
