/*
 * Shared helpers for the main window: they build small layout pieces (labelled fields, a compact
 * slider row with a value readout and reset button, a modal options dialog), keep the export
 * summary and status line current, and handle stop, profile selection and window shutdown. Status
 * text goes through ShortenStatus, which keeps the full text in diagnosticDetails and shows one
 * short line. Engine progress goes through OperationReporter, which filters and throttles reports
 * on the calling thread and then posts at most the latest accepted one to the UI thread. Closing
 * is refused while a drag or an operation is running; otherwise settings are saved, and resources
 * are released once the window has closed.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Dordabex.Core;
using Dordabex.Engine;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Automation;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dordabex.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Static, so it can be used where no window instance is at hand; AddField places the caption
    /// and the control into a stack with 3 px spacing.
    /// </summary>
    private static Control Labeled(string label, Control control)
    {
        var stack = new StackPanel { Spacing = 3 };
        AddField(stack, label, control);
        return stack;
    }

    /// <summary>Строит компактную строку регулировки: подпись, ползунок, значение и кнопку сброса.</summary>
    private Control CompactAdjustment(string label, Slider slider)
    {
        // The visible caption is a separate TextBlock, so the slider gets the label as its
        // automation name for screen readers.
        AutomationProperties.SetName(slider, label);
        // These theme resources are set on this slider only, which shrinks its margins and height
        // so it fits the 28 px row without changing other sliders.
        slider.Resources["SliderPreContentMargin"] = new GridLength(6);
        slider.Resources["SliderPostContentMargin"] = new GridLength(6);
        slider.Resources["SliderHorizontalHeight"] = 28d;
        slider.VerticalAlignment = VerticalAlignment.Center;

        // Columns are a 66 px caption, the slider taking the rest, a 32 px value readout and a 24
        // px reset button; MinHeight matches the slider height set above.
        var row = new Grid { ColumnDefinitions = new("66,*,32,24"), MinHeight = 28, ColumnSpacing = 3 };
        var labelBlock = Caption(label);
        labelBlock.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(labelBlock);
        Grid.SetColumn(slider, 1);
        row.Children.Add(slider);

        var value = Caption("0");
        value.TextWrapping = TextWrapping.NoWrap;
        value.VerticalAlignment = VerticalAlignment.Center;
        value.TextAlignment = Avalonia.Media.TextAlignment.Right;
        Grid.SetColumn(value, 2);
        row.Children.Add(value);
        // The readout shows the rounded value with an explicit sign: 12.6 shows "+13", -3.2 shows
        // "-3", 0.4 rounds to 0 and shows "0".
        slider.ValueChanged += (_, _) => value.Text = Math.Round(slider.Value).ToString("+0;-0;0");

        // Setting Value to 0 raises ValueChanged when the value actually changes, so the readout
        // above also returns to "0".
        var reset = IconButton("Сбросить: " + label, "undo", () => slider.Value = 0);
        // The chained assignment fixes the button at 24 × 24 so it matches the last grid column.
        reset.Height = reset.Width = reset.MinHeight = 24;
        reset.Padding = new Thickness(3);
        reset.Classes.Add("toolbar");
        reset.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(reset, 3);
        row.Children.Add(reset);
        return row;
    }

    /// <summary>Показывает все независимые параметры сохранения одновременно.</summary>
    private async Task ShowOptions(string title, Control fields, double width = 540)
    {
        // CenterOwner centres the dialog on this window, which is passed to ShowDialog as the
        // owner.
        var dialog = new Window { Title = title, Width = width, Height = 540, MinWidth = 320, MinHeight = 250, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var viewer = new ScrollViewer { Content = fields, Margin = new Thickness(16) };
        var root = new Grid { RowDefinitions = new("*,Auto") };
        root.Children.Add(viewer);
        var close = ActionButton("Готово", () => dialog.Close());
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.Margin = new Thickness(16);
        Grid.SetRow(close, 1);
        root.Children.Add(close);
        dialog.Content = root;
        // The await completes when the dialog closes, and the finally block also runs if
        // ShowDialog throws.
        try { await dialog.ShowDialog(this); }
        finally
        {
            // Detach the fields so they can be shown again in another dialog.
            viewer.Content = null;
            dialog.Content = null;
        }
    }

    /// <summary>Показывает количество страниц и формат сохранения.</summary>
    private void UpdateExportSummary()
    {
        // IsChecked is a bool?, so null counts as unchecked. When checked, only the selected pages
        // are counted; otherwise every page in the document is.
        int count = exportSelection.IsChecked == true ? Selected().Length : document.Pages.Count;
        // Index 0 is PDF and 1 is TIFF; any other index, including -1 for no selection, is
        // reported as separate images.
        string mode = format.SelectedIndex == 0 ? "Один PDF" : format.SelectedIndex == 1 ? "Один TIFF" : "Отдельные изображения";
        exportSummary.Text = $"{mode} · страниц: {count}";
        // The saving preview is refreshed at the same time, so it matches the summary.
        UpdateSavingPreview();
    }

    private static readonly Uri CallbackUri = new("http://127.0.0.1:53682/oauth/callback");
    /// <summary>Встроенные контурные навигационные значки, не зависящие от системного шрифта и эмодзи.</summary>
    private static readonly Dictionary<string, string[]> IconGeometries = new(StringComparer.OrdinalIgnoreCase)
    {
        ["layout"] = ["M3 2h18v20H3zM6 5h12v5H6zM6 13h12v6H6z"],
        ["scan"] = ["m4 9 3-5h10l3 5M4 9h16v11H4zM7 13h10M7 17h5M7 4V2h10v2", "M17 17h.01"],
        ["new"] = ["M14 2H5v20h14V7zM14 2v5h5M8 14h8M12 10v8"],
        ["add"] = ["M14 2H5v20h14V7zM14 2v5h5M8 14h8M12 10v8"],
        ["open"] = ["M3 8V4h6l3 3h9v4M2 9h20l-3 11H4z"],
        ["folder"] = ["M3 8V4h6l3 3h9v4M2 9h20l-3 11H4z"],
        ["import"] = ["M14 2H5v20h14V7zM14 2v5h5M12 10v8m-3-3 3 3 3-3"],
        ["ocr"] = ["M3 7V3h4m10 0h4v4M3 17v4h4m10 0h4v-4M6 8h12M12 8v10M9 18h6"],
        ["text"] = ["M3 7V3h4m10 0h4v4M3 17v4h4m10 0h4v-4M6 8h12M12 8v10M9 18h6"],
        ["print"] = ["M6 8V2h12v6M6 17H3V8h18v9h-3M6 14h12v8H6zM17 11h.01"],
        ["copy"] = ["M8 7h13v15H8zM16 4V2H3v15h2M11 12h7M11 16h7"],
        ["settings"] = ["M9.671 4.136a2.34 2.34 0 0 1 4.659 0 2.34 2.34 0 0 0 3.319 1.915 2.34 2.34 0 0 1 2.33 4.033 2.34 2.34 0 0 0 0 3.831 2.34 2.34 0 0 1-2.33 4.033 2.34 2.34 0 0 0-3.319 1.915 2.34 2.34 0 0 1-4.659 0 2.34 2.34 0 0 0-3.32-1.915 2.34 2.34 0 0 1-2.33-4.033 2.34 2.34 0 0 0 0-3.831A2.34 2.34 0 0 1 6.35 6.051a2.34 2.34 0 0 0 3.319-1.915", "M12 9a3 3 0 1 0 0 6a3 3 0 1 0 0-6"],
        ["gear"] = ["M9.671 4.136a2.34 2.34 0 0 1 4.659 0 2.34 2.34 0 0 0 3.319 1.915 2.34 2.34 0 0 1 2.33 4.033 2.34 2.34 0 0 0 0 3.831 2.34 2.34 0 0 1-2.33 4.033 2.34 2.34 0 0 0-3.319 1.915 2.34 2.34 0 0 1-4.659 0 2.34 2.34 0 0 0-3.32-1.915 2.34 2.34 0 0 1-2.33-4.033 2.34 2.34 0 0 0 0-3.831A2.34 2.34 0 0 1 6.35 6.051a2.34 2.34 0 0 0 3.319-1.915", "M12 9a3 3 0 1 0 0 6a3 3 0 1 0 0-6"],
        ["preview"] = ["M2 12s4-7 10-7 10 7 10 7-4 7-10 7S2 12 2 12z", "M 12 9 A 3 3 0 1 0 12 15 A 3 3 0 1 0 12 9"],
        ["eye"] = ["M2 12s4-7 10-7 10 7 10 7-4 7-10 7S2 12 2 12z", "M 12 9 A 3 3 0 1 0 12 15 A 3 3 0 1 0 12 9"],
        ["rotate-left"] = ["M4 10a8 8 0 1 1 1 8M4 4v6h6"],
        ["left"] = ["M4 10a8 8 0 1 1 1 8M4 4v6h6"],
        ["rotate-right"] = ["M20 10a8 8 0 1 0-1 8m1-14v6h-6"],
        ["right"] = ["M20 10a8 8 0 1 0-1 8m1-14v6h-6"],
        ["crop"] = ["M6 2v16h16M2 6h16v16"],
        ["straighten"] = ["M3 4h18M3 20h18m-3-14 2 10-14 2L4 8zM8 10l8-1m-7 5 8-1"],
        ["undo"] = ["m8 4-5 5 5 5M3 9h11a7 7 0 0 1 7 7v3"],
        ["redo"] = ["m16 4 5 5-5 5m5-5H10a7 7 0 0 0-7 7v3"],
        ["original"] = ["M20 8a8 8 0 0 0-14-3L3 8m0-5v5h5M4 16a8 8 0 0 0 14 3l3-3m0 5v-5h-5"],
        ["refresh"] = ["M20 8a8 8 0 0 0-14-3L3 8m0-5v5h5M4 16a8 8 0 0 0 14 3l3-3m0 5v-5h-5"],
        ["minus"] = ["M5 12h14"],
        ["plus"] = ["M5 12h14M12 5v14"],
        ["fit"] = ["M8 3H3v5m13-5h5v5M3 16v5h5m13-5v5h-5M7 7h10v10H7z"],
        ["up"] = ["m5 12 7-7 7 7M12 5v15"],
        ["down"] = ["m5 12 7 7 7-7M12 19V4"],
        ["rename"] = ["m4 15 12-12 5 5L9 20l-6 1zM13 6l5 5"],
        ["delete"] = ["M3 6h18M6 6l1 15h10l1-15M9 6V3h6v3M10 10v7m4-7v7"],
        ["trash"] = ["M3 6h18M6 6l1 15h10l1-15M9 6V3h6v3M10 10v7m4-7v7"],
        ["save"] = ["M4 3h13l4 4v14H3V3zM7 3v6h10V3M7 21v-8h10v8"],
        ["pdf"] = ["M14 2H5v20h14V7zM14 2v5h5M8 12h8m-8 4h6"],
        ["cloud"] = ["M18 10h-1.26A8 8 0 1 0 9 20h9a5 5 0 0 0 0-10z"],
        ["profile"] = ["M3 6h5m4 0h9M3 12h11m4 0h3M3 18h3m4 0h11M8 3v6m6 0v6M6 15v6"],
        ["sliders"] = ["M3 6h5m4 0h9M3 12h11m4 0h3M3 18h3m4 0h11M8 3v6m6 0v6M6 15v6"],
        ["sun"] = ["M 12 8 A 4 4 0 1 0 12 16 A 4 4 0 1 0 12 8", "M12 2v2m0 16v2M2 12h2m16 0h2M5 5l1.5 1.5m11 11L19 19M5 19l1.5-1.5m11-11L19 5"],
        ["contrast"] = ["M 12 3 A 9 9 0 1 0 12 21 A 9 9 0 1 0 12 3", "M12 3v18"],
        ["check"] = ["m5 12 4 4L19 6"]
    };
    /// <summary>
    /// An in-process format passes the payload object within this process and does not serialize
    /// it, so the session reference in it stays valid.
    /// </summary>
    private static readonly DataFormat<PageDragPayload> PageDataFormat =
        DataFormat.CreateInProcessFormat<PageDragPayload>("dordabex-pages");
    /// <summary>
    /// Case-insensitive comparison lets ".PNG" or ".Jpg" match.
    /// </summary>
    private static readonly HashSet<string> AllowedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff" };
    /// <summary>
    /// Adds ".pdf" to the same image types, because import also accepts PDF files.
    /// </summary>
    private static readonly HashSet<string> ImportExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".pdf", ".tif", ".tiff", ".png", ".jpg", ".jpeg", ".bmp" };

    /// <summary>
    /// async void matches the event handler signature; the handler only awaits the details dialog.
    /// </summary>
    private async void OpenStatusDetails(object sender, RoutedEventArgs e) => await ShowStatusDetails();

    /// <summary>Сокращает длинное сообщение, сохраняя исходный technical/details для диалога.</summary>
    // Technical exception details are retained for the dialog while the
    // visible status remains concise and can never be clipped by fixed height.
    private void ShortenStatus(object sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Setting status.Text below raises this handler again. The shorteningStatus flag makes
        // that nested call return at once, so the shortened text never replaces the full text kept
        // in diagnosticDetails.
        if (e.Property != TextBlock.TextProperty || shorteningStatus) return;
        diagnosticDetails = status.Text ?? "";
        // A split count of 2 keeps only the text before the first CR or LF: "Error\r\nstack" gives
        // "Error".
        string firstLine = diagnosticDetails.Split(new[] { '\r', '\n' }, 2)[0];
        // The details button appears when there were more lines or the first line is longer than
        // 180 characters; a 200-character single line shows as 180 characters plus an ellipsis.
        statusDetails.IsVisible = firstLine.Length > 180 || firstLine.Length != diagnosticDetails.Length;
        shorteningStatus = true;
        try { status.Text = firstLine.Length > 180 ? firstLine[..180] + "…" : firstLine; }
        finally { shorteningStatus = false; }
        // The tooltip carries the shortened text, not the full details.
        ToolTip.SetTip(status, status.Text);
    }

    private void Stop(object sender, RoutedEventArgs e)
    {
        // The message is set even when no operation is running, because the null-conditional call
        // skips only the cancel.
        operation?.Cancel();
        status.Text = "Останавливаем операцию. Уже полученные страницы сохранены.";
    }

    private async void ProfileChanged(object? sender, SelectionChangedEventArgs e)
    {
        // loadingProfile stops this handler reacting to selection changes made by the code itself;
        // a non-string item, such as null after clearing, is ignored.
        if (loadingProfile || profile.SelectedItem is not string name) return;
        if (!await RequirePro(PremiumFeature.Profiles))
        {
            // The flag is set around the reset, so the SelectionChanged it raises returns at once
            // instead of asking RequirePro again.
            loadingProfile = true;
            profile.SelectedIndex = -1;
            loadingProfile = false;
            return;
        }
        // The name label is updated only after ApplySettings returns without throwing, because
        // both run in order inside the same Guard call.
        Guard(() => { ApplySettings(profiles.Load()[name]); profileName.Text = name; });
    }

    /// <summary>Останавливает закрытие во время перетаскивания и предотвращает рассинхронизацию страниц и превью.</summary>
    private void WindowClosing(object? sender, WindowClosingEventArgs e)
    {
        if (isDragging) { e.Cancel = true; return; }
        // Closing is refused and cancellation is requested; the user has to close the window again
        // once the operation has ended.
        if (operation is not null)
        {
            e.Cancel = true;
            operation.Cancel();
            status.Text = "Дождитесь завершения операции, затем закройте окно.";
            return;
        }
        // Settings are saved under "current" only when the close goes ahead.
        Guard(() => lastSettings.Save("current", ReadSettings()));
    }

    private void WindowClosed(object? sender, EventArgs e)
    {
        // Both bitmaps may be null and are skipped if so, while the engine is disposed on every
        // close.
        clipboardBitmap?.Dispose();
        bitmap?.Dispose();
        engine.Dispose();
        journal.Record(DiagnosticOperation.Startup, DiagnosticOutcome.Completed);
    }

    /// <summary>Bounded preview decode; never retain the complete source raster.</summary>
    internal static Bitmap LoadThumbnail(string path)
    {
        // The stream is disposed after decoding, and only a bitmap scaled to 600 px wide is kept.
        using var input = File.OpenRead(path);
        return Bitmap.DecodeToWidth(input, 600);
    }
    /// <summary>
    /// Turns a nullable flag into Russian yes/no text; null gives the third phrase.
    /// </summary>
    internal static string TriState(bool? value) =>
        value == true ? "да" : value == false ? "нет" : "не сообщил";

    /// <summary>
    /// Derives from IOException, so handlers that catch IOException also catch it while the inner
    /// exception is kept.
    /// </summary>
    private sealed class CaptureSaveException(string message, Exception inner) : IOException(message, inner);
    /// <summary>Throttles engine progress so fast OCR/scanning cannot flood Avalonia's UI-thread job queue.</summary>
    private sealed class OperationReporter : IProgress<DocumentProgress>
    {
        /// <summary>
        /// The gate lock protects lastPhase, lastUpdate, lastCompleted, lastTotal, revision and
        /// committed, because Report can be called from engine threads while the posted callbacks
        /// read revision on the UI thread.
        /// </summary>
        private MainWindow owner;
        private CancellationTokenSource source;
        private readonly Stopwatch clock;
        private readonly object gate;
        private string lastPhase;
        private long lastUpdate;
        private int lastCompleted, lastTotal;
        private long revision;
        private bool committed;
        public OperationReporter(MainWindow owner, CancellationTokenSource source)
        { this.owner = owner; this.source = source; clock = Stopwatch.StartNew(); gate = new(); lastUpdate = -100; }
        public void Report(DocumentProgress value)
        {
            long version;
            lock (gate)
            {
                // When a "Сохранено" report has been accepted, committed is set and every later
                // report is dropped.
                if (committed) return;
                // Completed counts are monotonic; an older progress notification must not
                // restore an earlier percentage after the final save has completed.
                if (value.Phase == lastPhase && value.Total == lastTotal && value.Completed < lastCompleted) return;
                // The counts are stored before throttling, so the backward-count check above also
                // compares against reports that were throttled.
                lastCompleted = value.Completed; lastTotal = value.Total;
                // Reports in the same phase less than 100 ms apart are dropped unless the count is
                // final. For example, "OCR" 3/10 after 40 ms is dropped but 10/10 passes; with
                // Total ≤ 0 the report is also throttled. A phase change always passes.
                if (value.Phase == lastPhase && clock.ElapsedMilliseconds - lastUpdate < 100
                    && (value.Total <= 0 || value.Completed < value.Total)) return;
                lastPhase = value.Phase; lastUpdate = clock.ElapsedMilliseconds;
                committed = value.Phase == "Сохранено";
                // Each accepted report gets a new revision, and the UI callback compares against
                // it.
                version = ++revision;
            }
            Dispatcher.UIThread.Post(() =>
            {
                // The callback drops itself when a newer report has been accepted since it was
                // posted, so only the latest queued update reaches the UI.
                lock (gate) { if (version != revision) return; }
                // The callback also drops the update when the window has moved on to another
                // operation or this one was cancelled.
                if (source is null || !ReferenceEquals(owner.operation, source) || source.IsCancellationRequested) return;
                owner.operationProgress.IsIndeterminate = value.Total <= 0;
                // The bar stays at 99% or below until "Сохранено"; for example, 5/8 gives 62.5.
                if (value.Total > 0) owner.operationProgress.Value = value.Phase == "Сохранено"
                    ? 100 : Math.Clamp(100d * value.Completed / value.Total, 0, 99);
                // Three text forms: "phase: done / total", a received-page count when the total is
                // unknown, or the phase with an ellipsis.
                owner.status.Text = value.Total > 0 ? $"{value.Phase}: {value.Completed} / {value.Total}."
                    : value.Completed > 0 ? $"{value.Phase}. Получено страниц: {value.Completed}." : value.Phase + "…";
            });
        }
    }
    /// <summary>
    /// Every parameter has a default, so an empty instance can be created, with cloud access
    /// disabled and no expiry.
    /// </summary>
    private sealed record CloudSettings(string ClientId = "", string AccountId = "", DateTimeOffset? ExpiresAt = null, bool Enabled = false);
    /// <summary>Drag payload remains in-process and self-contained: another window may drop from this MainWindow's strip.</summary>
    private sealed record PageDragPayload(DocumentSession Session, Guid[] PageIds);
}
