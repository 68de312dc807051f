/*
 * Manual duplex scanning through a feeder and the main window's control handlers.
 * CaptureManualDuplex checks the destination and the feeder, then gives ManualDuplexCapture three
 * callbacks. One scans a pass, one asks on the UI thread how the back sides are ordered, and one
 * finishes each captured page. The page callback straightens pages, turns second-pass pages if
 * asked, and stores each page, carrying the next number forward through settings. Most other
 * handlers pass events on to UpdatePaperHint, UpdateExportSummary, Edit, ShowOptions or the
 * preview zoom and crop state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Dordabex.Core;
using Dordabex.Engine;

namespace Dordabex.Desktop;

public sealed partial class MainWindow : Window
{
    private async Task CaptureManualDuplex(ScanSettings settings, nint handle, CancellationToken ct)
    {
        // The scan callback increments pass on each call, so the page callback can tell
        // second-pass pages by pass==2. rotateBacks is written only by the back-order dialog's OK
        // button.
        var pass=0;
        var rotateBacks=false;
        CheckCaptureDestination(settings);
        var capabilities=await engine.GetCapabilitiesAsync(settings.DeviceKey,ct);
        // The feeder check runs before any scan, so a source without a feeder fails before pages
        // are taken.
        if(capabilities.Feeder==false)throw new IOException("Этот источник не поддерживает автоподатчик. Выберите другой источник сканера.");
        var captured=await ManualDuplexCapture.RunAsync(document,token=>
        {
            pass++;
            return engine.ScanAsync(settings,false,handle,token);
        },async (count,token)=>await Dispatcher.UIThread.InvokeAsync(()=>ChooseBackOrder(count,token,value=>rotateBacks=value)),async id=>
        {
            // The finally block stores the page and advances numbering even when straightening or
            // rotation throws. These per-page edits run with CancellationToken.None, so cancelling
            // the capture does not abort them midway.
            try
            {
                if(settings.Deskew) await StraightenPage(id,CancellationToken.None);
                if(pass==2&&rotateBacks)
                {
                    var path=document.GetCurrentPath(id);
                    var image=await engine.EditAsync(path,PageEdit.Rotate180,null,CancellationToken.None);
                    document.ReplaceImage(id,image.Path,image.Width,image.Height,image.DpiX,image.DpiY);
                }
            }
            finally
            {
                // settings is captured by the closure and replaced after each page. The number
                // returned for one page becomes NextNumber for the next PersistCapturedPage call.
                settings=settings with{NextNumber=await PersistCapturedPage(id,settings)};
            }
        },ct);
        // RunAsync returning false is surfaced as cancellation on ct.
        if(!captured) throw new OperationCanceledException(ct);
    }
    /// <summary>
    /// Returns true for the first order item and false for the second. It returns null when the
    /// dialog is closed by Cancel, by the window or by ct. The rotation choice reaches the caller
    /// only through OK. With count==1 the combo is hidden and stays at index 0, so OK yields true.
    /// </summary>
    private async Task<bool?> ChooseBackOrder(int count,CancellationToken ct,Action<bool> chooseRotation)
    {
        var dialog=new Window{Title="Порядок листов",Width=380,Height=180,CanResize=false,WindowStartupLocation=WindowStartupLocation.CenterOwner};
        var text=new TextBlock{Text=count==1?"В автоподатчике найден только 1 лист со второй стороны.\nИзвлечь стороны текстового печатного документа из полученного файла?":"В автоподатчике найдены только листы со второй стороны.\nКакой порядок соответствует этим страницам?"};
        var rotate=new CheckBox{Content="Повернуть стороны на 180°",IsChecked=true,Margin=new Thickness(0,12,0,0)};
        var order=new ComboBox{ItemsSource=new[]{"Сзади наперёд","Спереди назад"},SelectedIndex=0,Margin=new Thickness(0,8,0,0),IsVisible=count>1};
        var cancel=new Button{Content="Отмена"};cancel.Click+=(_,_)=>dialog.Close();
        var ok=new Button{Content="Продолжить",Classes={"primary"}};
        ok.Click+=(_,_)=>{chooseRotation(rotate.IsChecked==true);dialog.Close(order.SelectedIndex==0);};
        // The token callback may fire on another thread, so closing is posted to the UI thread.
        // The registration is disposed once the dialog returns.
        using var registration=ct.Register(()=>Dispatcher.UIThread.Post(()=>dialog.Close()));
        dialog.Content=new StackPanel{Margin=new Thickness(16),Spacing=4,Children=
        {
            text,rotate,order,
            new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Spacing=Spacing.S,Margin=new Thickness(0,Spacing.M,0,0),Children={cancel,ok}}
        }};
        return await dialog.ShowDialog<bool?>(this);
    }

    private void FeederChanged(object? sender,RoutedEventArgs e)
    {
        // Duplex depends on the feeder. Turning the feeder off also clears duplex, so a hidden
        // duplex choice cannot remain set.
        duplex.IsEnabled=feeder.IsChecked==true;
        if(!duplex.IsEnabled)duplex.IsChecked=false;
        UpdatePaperHint();
    }
    private void PaperOptionChanged(object? sender,RoutedEventArgs e)
    {
        UpdatePaperHint();
    }
    private void PaperSizeChanged(object? sender,NumericUpDownValueChangedEventArgs e)
    {
        UpdatePaperHint();
    }
    private void FullAreaChanged(object? sender,RoutedEventArgs e)
    {
        UpdatePaperHint();
        // The status line is written only once the checkbox is attached to a top level.
        if(TopLevel.GetTopLevel(fullArea) is not null)
            status.Text=fullArea.IsChecked==true?"Для одного листа выбрана вся область сканера.":"Для одного листа выбран заданный формат захвата.";
    }
    private void ApplyA4Format()
    {
        const int width=210,height=297;
        fullArea.IsChecked=false;
        // A frame drawn on a preview belongs to the old area, so the scan takes the whole A4 area.
        crop=null;cropBorder.IsVisible=false;
        this.width.Value=width;
        this.height.Value=height;
        status.Text="Захват ограничен областью A4, 210 × 297 мм.";
    }
    private Task OpenProfileOptions()
    {
        return ShowOptions("Профили сканирования",profileFields,540);
    }
    private void SelectDpi(object? sender,SelectionChangedEventArgs e)
    {
        if(dpiPicker.SelectedItem is string value&&int.TryParse(value,out var dpi))this.dpi.Value=dpi;
    }
    private void SynchronizeDpi(object? sender,NumericUpDownValueChangedEventArgs e)
    {
        // A null value falls back to 200 and fractional values are truncated. A value missing from
        // the picker, such as 250, is appended so it can be selected. Setting dpi from SelectDpi
        // re-enters here with text that already exists.
        var text=( (int)(this.dpi.Value??200)).ToString();
        if(!dpiPicker.Items.Cast<string>().Contains(text))dpiPicker.ItemsSource=dpiPicker.Items.Cast<string>().Append(text).ToArray();
        dpiPicker.SelectedItem=text;
    }
    private Task Scan()
    {
        return StartScan(false);
    }

    private Task ShowAdvancedSettings()
    {
        return ShowOptions("Настройки сканера",advanced,540);
    }

    private void Undo()
    {
        Change(document.Undo);
    }

    private void Redo()
    {
        Change(document.Redo);
    }

    private Task RotateLeft()
    {
        return Edit(PageEdit.RotateLeft);
    }

    private Task RotateRight()
    {
        return Edit(PageEdit.RotateRight);
    }

    private async Task CleanSelectedPaper()
    {
        // If colorTools is shown in a separate options window, that window is closed before
        // cleaning starts.
        if(TopLevel.GetTopLevel(colorTools) is Window window&&window!=this)window.Close();
        await CleanPaperSelected();
    }

    private Task GraySelectedPageImage()
    {
        return Edit(PageEdit.Grayscale);
    }

    private Task BlackWhiteSelectedPageImage()
    {
        return Edit(PageEdit.BlackWhite);
    }

    private Task OpenCleanImageOptions()
    {
        return ShowOptions("Обработка выбранных страниц",colorTools,360);
    }

    private void UpdatePreviewFit()
    {
        // At zoom 1 the preview fills the viewport less 18 on each axis, never below 1. For
        // example, a viewport 800 wide at zoom 1.5 gives 782 × 1.5 = 1173.
        preview.Width=Math.Max(1,viewport.Bounds.Width-18)*zoom;
        preview.Height=Math.Max(1,viewport.Bounds.Height-18)*zoom;
    }

    private void PreviewSizeChanged(object? sender,SizeChangedEventArgs e)
    {
        UpdatePreviewFit();
    }

    private void StartCrop(object? sender,PointerPressedEventArgs e)
    {
        // A drag starts only with an image loaded and the left button held. Capturing the pointer
        // keeps move and release events coming even outside the preview.
        if(bitmap is null||!e.GetCurrentPoint(preview).Properties.IsLeftButtonPressed)return;
        cropStart=e.GetPosition(preview);
        crop=null;
        e.Pointer.Capture(preview);
    }

    private void UpdateCrop(object? sender,PointerEventArgs e)
    {
        // Updates only while a drag is active, that is, while cropStart is set.
        if(cropStart is {} start)SelectCrop(start,e.GetPosition(preview),preview.Bounds.Size);
    }

    private void EndCrop(object? sender,PointerReleasedEventArgs e)
    {
        cropStart=null;
        e.Pointer.Capture(null);
    }

    private void PreviewLayoutChanged(object? sender,SizeChangedEventArgs e)
    {
        // The crop frame is in preview coordinates, so any size change makes it invalid.
        crop=null;
        cropBorder.IsVisible=false;
    }

    private void ZoomOut()
    {
        // Zoom stays between 1 and 8. Zooming in from 1 gives 1.5, 2.25, 3.38, 5.06, 7.59, then
        // 11.39 is clamped to 8.
        zoom=Math.Max(1,zoom/1.5);
        UpdatePreviewFit();
    }

    private void FitPage()
    {
        zoom=1;
        UpdatePreviewFit();
    }

    private void ZoomIn()
    {
        zoom=Math.Min(8,zoom*1.5);
        UpdatePreviewFit();
    }

    /// <summary>
    /// The name scope argument is unused.
    /// </summary>
    private Control BuildPageTile(DocumentPage p,INameScope scope)=>PageTile(p);
    private void PageSelected(object? sender,SelectionChangedEventArgs e)
    {
        // The page is found through selectedId, not the event arguments. If no page matches, the
        // preview is left as it is.
        var page=document.Pages.FirstOrDefault(p=>p.Id==selectedId);
        if(page is not null) ShowPage(page);
        UpdateDocumentActions();UpdateExportSummary();
    }
    private async void ComposeIdentityClicked(object? sender,RoutedEventArgs e)
    {
        try{await ComposeIdentity();}
        catch(Exception ex){ShowError(ex);}
    }
    private void ApplyTheme()
    {
        // Index 1 selects light and index 2 selects dark. Index 0 and any other index follow the
        // system theme.
        Application.Current!.RequestedThemeVariant=themes.SelectedIndex switch
        {
            1=>ThemeVariant.Light,
            2=>ThemeVariant.Dark,
            _=>ThemeVariant.Default
        };
    }
    private void ThemeChanged(object? sender,SelectionChangedEventArgs e)
    {
        // The index is cast straight to AppTheme, so the combo order must match that enum. The
        // save is wrapped in Guard.
        ApplyTheme();Guard(()=>themeStore.Save((AppTheme)themes.SelectedIndex));
    }
    private void FormatChanged(object? sender,SelectionChangedEventArgs e)
    {
        // PDF compression and searchable text are enabled only for format index 0.
        compressPdf.IsEnabled=searchable.IsEnabled=format.SelectedIndex==0;
        UpdateExportSummary();
    }
    private void ExportOptionChanged(object? sender,RoutedEventArgs e)
    {
        UpdateExportSummary();
    }
    private void ExportTextChanged(object? sender,TextChangedEventArgs e)
    {
        UpdateExportSummary();
    }
    private void ExportNumberChanged(object? sender,NumericUpDownValueChangedEventArgs e)
    {
        UpdateExportSummary();
    }
}
