/*
 * Runs as a 64-bit Windows helper process that reads one JSON request line from standard input. It
 * then lists 64-bit TWAIN sources, reports one device's capabilities, or scans pages, writing one
 * JSON object per line to standard output. In caps and scan modes a background reader watches
 * further input, and a "cancel" line or end of input cancels the shared token; cancellation ends
 * the process with code 0. For scans, Request.ResolveSource maps the device key to a source
 * manager and name, ScanAreaOptions sets the page size, and each page is saved as a PNG in the
 * cache folder. Other errors print their message to standard error and return 1.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Dordabex.Core;
using Dordabex.Scanning;
using NAPS2.Images;
using NAPS2.Images.Gdi;
using NAPS2.Scan;

/// <summary>Изолированный процесс TWAIN для Windows x64: читает задание JSON из стандартного ввода и пишет результаты в стандартный вывод.</summary>
internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        try
        {
            // Outside 64-bit Windows 10 or later the process exits with 1 and prints nothing, so
            // the caller cannot tell this apart from a failure only by its output.
            if (!OperatingSystem.IsWindowsVersionAtLeast(10) || !Environment.Is64BitProcess)
            {
                return 1;
            }
            // Only the first line is the request, so the JSON must fit on one line; in caps and
            // scan modes later lines go to the cancel watcher below.
            var input = await Console.In.ReadLineAsync();
            if (string.IsNullOrWhiteSpace(input))
            {
                throw new InvalidDataException("Нет задания.");
            }
            var req = JsonSerializer.Deserialize<Request>(input) ?? throw new InvalidDataException("Нет задания.");
            var drivers = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "twain_64");
            // If no .ds file exists in any subfolder of twain_64 under the Windows directory,
            // listing succeeds with no output lines, which the caller reads as an empty device
            // list.
            if (req.Mode == "devices" && (!Directory.Exists(drivers) || !Directory.EnumerateFiles(drivers, "*.ds", SearchOption.AllDirectories).Any()))
            {
                return 0;
            }
            if (req.Mode == "devices")
            {
                using var enumCtx = new ScanningContext(new GdiImageContext());
                var enumController = new ScanController(enumCtx);
                var enumOptions = new ScanOptions { Driver = Driver.Twain, TwainOptions = new TwainOptions { Dsm = TwainDsm.New } };
                await foreach (var d in enumController.GetDevices(enumOptions))
                {
                    // The "TWAIN 64|" prefix lets ResolveSource map the id back to the new source
                    // manager: a device ID of X becomes "TWAIN 64|X" and resolves to (New, X).
                    Console.WriteLine(JsonSerializer.Serialize(new { id = "TWAIN 64|" + d.ID, name = d.Name, detail = "TWAIN 64" }));
                }
                return 0;
            }
            if (req.Mode != "caps" && req.Mode != "scan")
            {
                throw new InvalidDataException("Неизвестная операция.");
            }
            // Caps mode needs settings too, because the device key comes from them, but only scan
            // mode validates them.
            var settings = req.Settings ?? throw new InvalidDataException("Нет настроек.");
            if (req.Mode == "scan")
            {
                settings.Validate();
            }
            var (dsm, deviceName) = Request.ResolveSource(settings.DeviceKey);
            using var ctx = new ScanningContext(new GdiImageContext());
            // The two 32-bit key forms resolve to these managers, and the context's Win32 worker
            // is set up before any capability or scan call uses it.
            if (dsm == TwainDsm.Old || dsm == TwainDsm.Legacy)
            {
                ctx.SetUpWin32Worker();
            }
            var controller = new ScanController(ctx);
            using var cancelTokenSource = new CancellationTokenSource();
            // This task is not awaited. A null line (end of input) or "cancel" in any letter case
            // with surrounding spaces cancels the token, and other lines are ignored. All
            // exceptions are swallowed, so the watcher cannot fault the process.
            _ = Task.Run(async () =>
            {
                try
                {
                    while (!cancelTokenSource.IsCancellationRequested)
                    {
                        var line = await Console.In.ReadLineAsync();
                        if (line is null || string.Equals(line.Trim(), "cancel", StringComparison.OrdinalIgnoreCase))
                        {
                            cancelTokenSource.Cancel();
                            break;
                        }
                    }
                }
                catch
                {
                }
            });
            if (req.Mode == "caps")
            {
                var captureOpts = new ScanOptions
                {
                    Driver = Driver.Twain,
                    TwainOptions = new TwainOptions { Dsm = dsm },
                    Device = new ScanDevice(Driver.Twain, deviceName, deviceName)
                };
                // The checks before and after GetCaps mean a cancel that arrives while the driver
                // answers returns 0 and writes no caps line.
                cancelTokenSource.Token.ThrowIfCancellationRequested();
                var caps = await controller.GetCaps(captureOpts, cancelTokenSource.Token);
                cancelTokenSource.Token.ThrowIfCancellationRequested();
                // If caps or any part of the chain is null, the three flags are written as null
                // and dpi as an empty array; only flatbed resolutions are reported.
                Console.WriteLine(JsonSerializer.Serialize(new
                {
                    flatbed = caps?.PaperSourceCaps?.SupportsFlatbed,
                    feeder = caps?.PaperSourceCaps?.SupportsFeeder,
                    duplex = caps?.PaperSourceCaps?.SupportsDuplex,
                    dpi = caps?.FlatbedCaps?.DpiCaps?.Values?.ToArray() ?? []
                }));
                Console.Out.Flush();
                return 0;
            }
            // A null Cache throws here and exits with 1; an existing folder is kept as is.
            Directory.CreateDirectory(req.Cache);
            var captureOptions = new ScanOptions { Driver = Driver.Twain, TwainOptions = new TwainOptions { Dsm = dsm }, Device = new ScanDevice(Driver.Twain, deviceName, deviceName) };
            // A preview always scans the flatbed. Both feeder sources scan one side; only
            // AutomaticDuplex scans both.
            captureOptions.PaperSource = req.Preview
                ? PaperSource.Flatbed
                : settings.Source switch { ScanSource.Flatbed => PaperSource.Flatbed, ScanSource.Feeder or ScanSource.AutomaticFeeder => PaperSource.Feeder, _ => PaperSource.Duplex };
            // Any colour value other than Color or Gray falls through to black and white.
            captureOptions.BitDepth = settings.Color switch { ScanColor.Color => BitDepth.Color, ScanColor.Gray => BitDepth.Grayscale, _ => BitDepth.BlackAndWhite };
            // A preview caps the resolution at 100 dpi: 300 becomes 100, while 75 stays 75.
            captureOptions.Dpi = req.Preview ? Math.Min(100, settings.Dpi) : settings.Dpi;
            // Settings use a tenfold smaller scale than the scan options, so a brightness of 5 is
            // sent as 50.
            captureOptions.Brightness = settings.Brightness * 10;
            captureOptions.Contrast = settings.Contrast * 10;
            captureOptions.MaxQuality = true;
            // Blank-page exclusion is applied only to full scans, never to a preview.
            captureOptions.ExcludeBlankPages = !req.Preview && settings.SkipBlank;
            captureOptions.UseNativeUI = settings.NativeUi;
            captureOptions.DialogParent = new IntPtr(req.Parent);
            cancelTokenSource.Token.ThrowIfCancellationRequested();
            // This must follow the PaperSource and UseNativeUI assignments, because ConfigureAsync
            // reads both to decide whether to query the driver's area.
            await ScanAreaOptions.ConfigureAsync(controller, captureOptions, settings, req.Preview, cancelTokenSource.Token);
            await foreach (var image in controller.Scan(captureOptions, cancelTokenSource.Token))
            {
                cancelTokenSource.Token.ThrowIfCancellationRequested();
                // Each page is disposed at the end of its iteration, after its rendered copy is
                // saved.
                using var imageScope = image;
                using var rendered = image.Render();
                var path = Path.Combine(req.Cache, Guid.NewGuid().ToString("N") + ".png");
                // If the bitmap reports no resolution, the requested dpi is used: a reported 0
                // with Dpi 300 gives 300. That value is stored in the PNG and in the JSON line.
                float resX = rendered.HorizontalResolution > 0f ? rendered.HorizontalResolution : captureOptions.Dpi;
                float resY = rendered.VerticalResolution > 0f ? rendered.VerticalResolution : captureOptions.Dpi;
                rendered.SetResolution(resX, resY);
                rendered.Save(path, NAPS2.Images.ImageFileFormat.Png);
                // Flushing after each page lets the reader handle pages as they arrive rather than
                // at exit.
                Console.WriteLine(JsonSerializer.Serialize(new { path, width = rendered.Width, height = rendered.Height, horizontalResolution = resX, verticalResolution = resY }));
                Console.Out.Flush();
                cancelTokenSource.Token.ThrowIfCancellationRequested();
                if (req.Preview)
                {
                    // A preview stops after its first page.
                    break;
                }
            }
            cancelTokenSource.Token.ThrowIfCancellationRequested();
            return 0;
        }
        catch (OperationCanceledException)
        {
            // Cancellation counts as success; PNG files already written stay in the cache folder.
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
/// <summary>
/// Mode is "devices", "caps" or "scan"; Cache is the output folder for scans; Parent is turned into
/// the owner handle for driver dialogs.
/// </summary>
internal record Request(string Mode, string Cache, ScanSettings? Settings, bool Preview, long Parent)
{
    /// <summary>Разбирает ключ устройства на менеджер источников TWAIN и имя источника.</summary>
    internal static (TwainDsm dsm, string deviceName) ResolveSource(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            throw new InvalidDataException("Неверный источник.");
        }
        // For example, "TWAIN 32 legacy|A" gives (Legacy, "A"), "TWAIN 32|A" gives (Old, "A"), and
        // a prefix with nothing after it throws.
        if (key.StartsWith("TWAIN 32 legacy|", StringComparison.Ordinal))
        {
            var name32 = key["TWAIN 32 legacy|".Length..];
            if (string.IsNullOrEmpty(name32))
            {
                throw new InvalidDataException("Неверный источник.");
            }
            return (TwainDsm.Legacy, name32);
        }
        if (key.StartsWith("TWAIN 32|", StringComparison.Ordinal))
        {
            var name32 = key["TWAIN 32|".Length..];
            if (string.IsNullOrEmpty(name32))
            {
                throw new InvalidDataException("Неверный источник.");
            }
            return (TwainDsm.Old, name32);
        }
        if (key.StartsWith("TWAIN 64|", StringComparison.Ordinal))
        {
            var name = key["TWAIN 64|".Length..];
            if (string.IsNullOrEmpty(name))
            {
                throw new InvalidDataException("Неверный источник.");
            }
            return (TwainDsm.New, name);
        }
        // A key with no known prefix, such as a bare device name, is rejected.
        throw new InvalidDataException("Неверный источник.");
    }
}
namespace Dordabex.Scanning
{
    /// <summary>
    /// Задаёт область сканирования: полную область планшета по данным драйвера или размер листа из настроек.
    /// </summary>
    internal static class ScanAreaOptions
    {
        /// <summary>Верхний предел стороны области, сообщённой драйвером, в миллиметрах.</summary>
        private const decimal MaxAreaDimensionMm = 500m;
        /// <summary>
        /// Both remedies in the message, the native dialog or turning off full area, send Apply to
        /// the settings size and avoid the driver query.
        /// </summary>
        private const string DriverAreaErrorMessage = "Драйвер сканера не сообщил максимальную область сканирования планшета. Включите «Окно драйвера» или отключите «Вся область сканера», чтобы использовать стандартный формат листа А4.";

        internal static async Task ConfigureAsync(ScanController controller, ScanOptions options, ScanSettings settings, bool preview, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            ArgumentNullException.ThrowIfNull(options);
            ArgumentNullException.ThrowIfNull(settings);
            // This repeats the test in Apply, so the driver is queried only when its flatbed area
            // will actually be used.
            var needsDriverArea = !options.UseNativeUI && settings.CaptureFullArea && options.PaperSource == PaperSource.Flatbed;
            ScanCaps? caps = null;
            if (needsDriverArea)
            {
                ArgumentNullException.ThrowIfNull(controller);
                try
                {
                    caps = await controller.GetCaps(options, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown unchanged so Main returns 0. Any other driver
                    // failure becomes NotSupportedException with the user message, and Main prints
                    // it and returns 1.
                    throw;
                }
                catch (Exception ex)
                {
                    throw new NotSupportedException(DriverAreaErrorMessage, ex);
                }
            }
            token.ThrowIfCancellationRequested();
            Apply(options, settings, caps, preview);
        }

        internal static void Apply(ScanOptions options, ScanSettings settings, ScanCaps? caps, bool preview)
        {
            ArgumentNullException.ThrowIfNull(options);
            ArgumentNullException.ThrowIfNull(settings);
            if (!options.UseNativeUI && settings.CaptureFullArea && options.PaperSource == PaperSource.Flatbed)
            {
                var scanArea = caps?.FlatbedCaps?.PageSizeCaps?.ScanArea;
                // A side of zero or below, or over 500 mm, counts as not reported: 216 x 297 is
                // accepted, while 0 x 297 or 600 x 297 throws.
                if (scanArea is null || scanArea.WidthInMm <= 0m || scanArea.HeightInMm <= 0m || scanArea.WidthInMm > MaxAreaDimensionMm || scanArea.HeightInMm > MaxAreaDimensionMm)
                {
                    throw new NotSupportedException(DriverAreaErrorMessage);
                }
                options.PageSize = scanArea;
            }
            else
            {
                // The settings width and height are converted to decimal millimetres; the native
                // dialog, a feeder source, or turning off full area all lead here.
                options.PageSize = new NAPS2.Images.PageSize((decimal)settings.WidthMm, (decimal)settings.HeightMm, NAPS2.Images.PageSizeUnit.Millimetre);
            }
            // Cropping, stretching and deskewing are turned off, so the page size set above is
            // passed on without those adjustments.
            options.CropToPageSize = false;
            options.StretchToPageSize = false;
            options.AutoDeskew = false;
        }
    }
}
