// Stand-in scanner for machines without a TWAIN scanner. It speaks the protocol of the scanner
// worker (Dordabex.Scanning): one JSON request line on standard input, which stays open while it
// works ("cancel" or closing it stops the scan), then on standard output one JSON line per device,
// the caps object, or one line per scanned page; a failure ends with exit code 1 and its message on
// standard error. Its paper is the image files of the folder named by STANDIN_SCANNER_PAPER, sorted
// by name, each file one sheet side: the flatbed and a preview take the first file, the feeder takes
// them all. Each page is written as PNG into the request's Cache folder, at the requested dpi and in
// the requested colour mode.
using System.Text.Json;
using Dordabex.Core;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

const string DeviceKey = "STANDIN|Стенд-сканер";
try
{
    var request = JsonSerializer.Deserialize<Request>(Console.ReadLine() ?? "") ?? throw new InvalidDataException("Нет задания.");
    if (request.Mode == "devices")
    {
        Console.WriteLine(JsonSerializer.Serialize(new { id = DeviceKey, name = "Стенд-сканер", detail = "stand-in" }));
        return 0;
    }
    var settings = request.Settings ?? throw new InvalidDataException("Нет настроек.");
    if (settings.DeviceKey != DeviceKey) throw new InvalidDataException("Неверный источник.");
    if (request.Mode == "caps")
    {
        Console.WriteLine(JsonSerializer.Serialize(new { flatbed = true, feeder = true, duplex = true, dpi = new[] { 75, 100, 150, 200, 300, 600 } }));
        return 0;
    }
    if (request.Mode != "scan") throw new InvalidDataException("Неизвестная операция.");
    settings.Validate();
    var paper = Environment.GetEnvironmentVariable("STANDIN_SCANNER_PAPER");
    string[] extensions = [".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff"];
    var sheets = Directory.Exists(paper)
        ? Directory.GetFiles(paper).Where(f => extensions.Contains(Path.GetExtension(f).ToLowerInvariant())).Order(StringComparer.Ordinal).ToArray()
        : [];
    if (sheets.Length == 0) throw new IOException("В сканере нет бумаги: положите изображения в папку STANDIN_SCANNER_PAPER.");
    if (request.Preview || settings.Source == ScanSource.Flatbed) sheets = sheets[..1];
    var dpi = request.Preview ? Math.Min(100, settings.Dpi) : settings.Dpi;

    using var stop = new CancellationTokenSource();
    _ = Task.Run(() =>
    {
        for (string? line; (line = Console.ReadLine()) is not null;)
            if (line.Trim().Equals("cancel", StringComparison.OrdinalIgnoreCase)) break;
        stop.Cancel();
    });
    Directory.CreateDirectory(request.Cache);
    foreach (var sheet in sheets)
    {
        // A sheet takes a moment to pass the scanner, as on a real one.
        await Task.Delay(300, stop.Token);
        using var image = Image.Load<Rgb24>(sheet);
        var metadata = image.Metadata;
        var sourceDpi = metadata.ResolutionUnits switch
        {
            PixelResolutionUnit.PixelsPerInch => metadata.HorizontalResolution,
            PixelResolutionUnit.PixelsPerCentimeter => metadata.HorizontalResolution * 2.54,
            PixelResolutionUnit.PixelsPerMeter => metadata.HorizontalResolution * 0.0254,
            _ => 0
        };
        if (sourceDpi <= 0) sourceDpi = 300;
        image.Mutate(x =>
        {
            x.Resize(Math.Max(1, (int)Math.Round(image.Width * dpi / sourceDpi)), Math.Max(1, (int)Math.Round(image.Height * dpi / sourceDpi)));
            if (settings.Color != ScanColor.Color) x.Grayscale();
            if (settings.Color == ScanColor.BlackWhite) x.BinaryThreshold(0.5f);
        });
        metadata.ResolutionUnits = PixelResolutionUnit.PixelsPerInch;
        metadata.HorizontalResolution = metadata.VerticalResolution = dpi;
        var path = Path.Combine(request.Cache, Guid.NewGuid().ToString("N") + ".png");
        await image.SaveAsPngAsync(path);
        Console.WriteLine(JsonSerializer.Serialize(new { path, width = image.Width, height = image.Height, horizontalResolution = (float)dpi, verticalResolution = (float)dpi }));
        Console.Out.Flush();
    }
    return 0;
}
catch (OperationCanceledException)
{
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}

internal sealed record Request(string Mode, string Cache, ScanSettings? Settings, bool Preview, long Parent);
