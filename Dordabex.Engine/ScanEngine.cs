/*
 * Handles scanning and page-image work for the app. Scanner calls (devices, capabilities, scan)
 * each start the external worker through RunWorkerAsync, which streams its JSON output lines;
 * these are decoded into the private line records. Edits, cleaning, straightening, cropping,
 * composing and importing load images through the shared NAPS2 ScanningContext and end in Write,
 * which saves a new PNG rather than changing the source file. ExportAsync assembles page paths
 * into one PDF, TIFF or image file through a temporary file. The context and the temporary folder
 * are shared by all calls until Dispose.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using Dordabex.Core;
using NAPS2.ImportExport;
using NAPS2.Images;
using NAPS2.Images.Transforms;
using NAPS2.Ocr;
using NAPS2.Scan;
using NAPS2.Util;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Tiff;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Dordabex.Engine;

/// <summary>
/// Scans through the scanner worker process and edits, recognises and exports page images. Every
/// image it writes goes into its own temporary folder, which Dispose removes.
/// </summary>
public sealed class ScanEngine : IDisposable
{
    /// <summary>
    /// Web defaults read camelCase names without regard to case, so the worker's output lines map
    /// onto the records below.
    /// </summary>
    private static readonly JsonSerializerOptions WorkerOutput = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// A new, uniquely named temporary subfolder for each engine. Write, the worker's scan cache
    /// and NAPS2's file storage all use it, and Dispose deletes it.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("dordabex-").FullName;
    private readonly ScanningContext context;

    public ScanEngine()
    {
        // NAPS2's stored images go into the same folder. The OCR engine gets the tessdata folder
        // beside the program, plus the engine's folder.
        context = new ScanningContext(new ImageContext())
        {
            FileStorageManager = new FileStorageManager(folder),
            OcrEngine = new LocalOcrEngine(Path.Combine(AppContext.BaseDirectory, "tessdata"), folder)
        };
    }

    /// <summary>The worker built beside the program, unless DORDABEX_SCANNER_WORKER names another.</summary>
    private static string WorkerPath => Environment.GetEnvironmentVariable("DORDABEX_SCANNER_WORKER") is { Length: > 0 } path
        ? path
        : Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "Dordabex.Scanning.exe" : "Dordabex.Scanning");

    /// <summary>
    /// One record per kind of output line from the worker.
    /// </summary>
    private sealed record DeviceLine(string Id, string Name, string Detail);
    /// <summary>
    /// Null flags pass through to ScannerCapabilities as they are, while a missing Dpi becomes an
    /// empty array.
    /// </summary>
    private sealed record CapsLine(bool? Flatbed, bool? Feeder, bool? Duplex, int[]? Dpi);
    private sealed record PageLine(string Path, int Width, int Height, double HorizontalResolution, double VerticalResolution);

    /// <summary>A worker that cannot list devices gives a warning, not an exception.</summary>
    public async Task<ScannerCatalog> ListSourcesAsync(CancellationToken token = default)
    {
        // Filled as lines arrive, so a failure part-way keeps the devices that were already read.
        var sources = new List<ScannerSource>();
        try
        {
            // The devices mode sends no settings, no preview and a parent handle of 0.
            await foreach (var line in RunWorkerAsync("devices", null, false, 0, token))
                if (JsonSerializer.Deserialize<DeviceLine>(line, WorkerOutput) is { } device)
                    sources.Add(new ScannerSource(device.Id, device.Name, device.Detail));
            return new ScannerCatalog(sources, []);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // IOException covers a missing worker, a worker that would not start, and a non-zero
            // exit. Other exceptions, such as cancellation, still propagate.
            return new ScannerCatalog(sources, [ex.Message]);
        }
    }

    public async Task<ScannerCapabilities> GetCapabilitiesAsync(string deviceKey, CancellationToken token = default)
    {
        // This returns on the first line. Leaving the loop disposes the enumerator, which runs
        // RunWorkerAsync's finally block: the input is closed, and the worker gets up to 10 s
        // before it is killed. The exit code is not checked on this path.
        await foreach (var line in RunWorkerAsync("caps", new ScanSettings { DeviceKey = deviceKey }, false, 0, token))
        {
            var caps = JsonSerializer.Deserialize<CapsLine>(line, WorkerOutput)!;
            return new ScannerCapabilities(caps.Flatbed, caps.Feeder, caps.Duplex, caps.Dpi ?? []);
        }
        // Reached only when the worker wrote no non-blank line and exited with code 0.
        throw new IOException("Сканер не сообщил свои возможности.");
    }

    /// <summary>Yields each page as soon as the worker has written it.</summary>
    public async IAsyncEnumerable<AcquiredPage> ScanAsync(ScanSettings settings, bool preview, nint handle, [EnumeratorCancellation] CancellationToken token = default)
    {
        // Each page is yielded as soon as its line is read, so the caller can show it before the
        // scan ends.
        await foreach (var line in RunWorkerAsync("scan", settings, preview, handle, token))
        {
            var page = JsonSerializer.Deserialize<PageLine>(line, WorkerOutput)!;
            yield return new AcquiredPage(page.Path, page.Width, page.Height, page.HorizontalResolution, page.VerticalResolution);
        }
    }

    /// <summary>
    /// Speaks the worker's protocol: one JSON request line on its input, which stays open while it
    /// works ("cancel" stops it), then one JSON line per result on its output. Exit code 1 carries
    /// the message on its error output.
    /// </summary>
    private async IAsyncEnumerable<string> RunWorkerAsync(string mode, ScanSettings? settings, bool preview, nint parent, [EnumeratorCancellation] CancellationToken token)
    {
        // A call that is already cancelled starts no process.
        token.ThrowIfCancellationRequested();
        // A subfolder of the engine folder, sent to the worker as the request's Cache field.
        var cache = Path.Combine(folder, "scan");
        Directory.CreateDirectory(cache);
        // Redirecting the streams requires UseShellExecute to be false.
        var start = new ProcessStartInfo(WorkerPath)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        Process process;
        // A null result and a Win32Exception (for example, a missing executable) both become
        // IOException, which ListSourcesAsync's filter catches.
        try { process = Process.Start(start) ?? throw new IOException("Не удалось запустить службу сканирования."); }
        catch (Win32Exception ex) { throw new IOException($"Служба сканирования не найдена ({WorkerPath}): {ex.Message}", ex); }
        // The process object is disposed after the finally block below has run.
        using var _ = process;
        // Standard error is drained from the start, without the token, so the worker cannot block
        // on a full error pipe, and the message is complete by the time the exit code is checked.
        var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try
        {
            // The default serializer options keep the PascalCase names Mode, Cache, Settings,
            // Preview and Parent. The handle is cast to long so that it serialises as a number.
            await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new { Mode = mode, Cache = cache, Settings = settings, Preview = preview, Parent = (long)parent }));
            // The request line must reach the worker now, even though the input stays open for a
            // later "cancel".
            await process.StandardInput.FlushAsync(CancellationToken.None);
            // Cancelling writes "cancel" to the worker. Write errors are ignored because the
            // worker may already have closed its input or exited.
            using var cancel = token.Register(() =>
            {
                try { process.StandardInput.WriteLine("cancel"); process.StandardInput.Flush(); }
                catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
            });
            // A null line means the worker closed its output. Blank lines are skipped, and the
            // token also ends the read with OperationCanceledException.
            while (await process.StandardOutput.ReadLineAsync(token) is { } line)
                if (!string.IsNullOrWhiteSpace(line)) yield return line;
            await process.WaitForExitAsync(token);
            if (process.ExitCode != 0)
            {
                var message = (await errors).Trim();
                // Empty error output falls back to a generic message.
                throw new IOException(message.Length > 0 ? message : "Служба сканирования недоступна на этой системе.");
            }
        }
        finally
        {
            // Closing the input also tells the worker to stop; one that does not is ended.
            try { process.StandardInput.Close(); } catch (IOException) { }
            // This runs after a normal end, an exception, a cancellation, or a caller that stops
            // iterating. A worker still running after 10,000 ms is killed along with its child
            // processes.
            if (!process.WaitForExit(10_000)) process.Kill(entireProcessTree: true);
        }
    }

    /// <summary>
    /// The token goes to Task.Run, so an edit that is already cancelled never starts. The result is
    /// always a new PNG; the file at path is only read.
    /// </summary>
    public Task<AcquiredPage> EditAsync(string path, PageEdit edit, CropArea? area, CancellationToken token = default) => Task.Run(() =>
    {
        using var image = context.ImageContext.Load(path);
        // RotateLeft is −90° and RotateRight is +90°. BlackWhite uses the MapPixels luma, so a
        // luma of 127 becomes black and 128 becomes white. Crop without an area throws.
        using var edited = edit switch
        {
            PageEdit.RotateLeft => context.ImageContext.PerformTransform(image, new RotationTransform(-90)),
            PageEdit.RotateRight => context.ImageContext.PerformTransform(image, new RotationTransform(90)),
            PageEdit.Rotate180 => context.ImageContext.PerformTransform(image, new RotationTransform(180)),
            PageEdit.Grayscale => MapPixels(image, luma => (luma, luma, luma)),
            PageEdit.BlackWhite => MapPixels(image, luma => luma < 128 ? (0, 0, 0) : (255, 255, 255)),
            PageEdit.Crop => Crop(image, Pixels(image, area ?? throw new ArgumentException("Выделите область на предпросмотре."))),
            _ => throw new ArgumentOutOfRangeException(nameof(edit))
        };
        // Checked after the transform, so a cancelled edit does not write a file.
        token.ThrowIfCancellationRequested();
        return Write(edited);
    }, token);

    /// <summary>Null when the paper is already white or nothing changed.</summary>
    public Task<AcquiredPage?> CleanBackgroundAsync(string path, int strength, CancellationToken token = default) => Task.Run(() =>
    {
        using var image = context.ImageContext.Load(path);
        // The cleaner returns null when there is nothing to change; disposing a null in using is a
        // no-op.
        using var cleaned = PaperBackgroundCleaner.Apply(image, strength, token);
        return cleaned is null ? null : Write(cleaned);
    }, token);

    /// <summary>Null when no skew angle was found with confidence.</summary>
    public Task<AcquiredPage?> StraightenAsync(string path, CancellationToken token = default) => Task.Run(() =>
    {
        using var image = context.ImageContext.Load(path);
        // Without a confident angle nothing is rotated or written.
        if (PageStraightener.FindCorrectionAngle(image, token) is not { } angle) return null;
        using var straight = PageStraightener.RotateWithoutCropping(image, angle, token);
        return Write(straight);
    }, token);

    /// <summary>
    /// Trims the scanner's empty margins: the rows and columns at the edges where almost every
    /// pixel is white. Null when there is nothing to trim or the page is blank.
    /// </summary>
    public Task<AcquiredPage?> AutoCropAsync(string path, CancellationToken token = default) => Task.Run(() =>
    {
        using var image = context.ImageContext.Load(path);
        var (w, h) = (image.Width, image.Height);
        var rows = new int[h];
        var columns = new int[w];
        // Counts the dark pixels in each row and each column in a single pass over the image.
        ForEachPixel(image, (x, y, r, g, b) =>
        {
            // Dark means a luma below 200. For example, (180,180,180) counts as dark and
            // (210,210,210) does not; pure red (255,0,0) gives 76 and is dark.
            if ((r * 299 + g * 587 + b * 114) / 1000 < 200) { rows[y]++; columns[x]++; }
        });
        token.ThrowIfCancellationRequested();
        // A line with fewer than 0.5% dark pixels (at least two) is dust on an empty margin.
        int Find(int[] counts, int length, bool fromEnd)
        {
            // For a page 2480 × 3508, rows need at least 2480/200 = 12 dark pixels and columns
            // need 3508/200 = 17. Tiny images still need 2.
            var limit = Math.Max(2, length / 200);
            // The scan runs from the start or from the end, and returns the index of the first
            // line that reaches the limit, or -1.
            for (var i = 0; i < counts.Length; i++)
                if (counts[fromEnd ? counts.Length - 1 - i : i] >= limit) return fromEnd ? counts.Length - 1 - i : i;
            return -1;
        }
        // Rows are judged against the width, since a row holds w pixels, and columns against the
        // height.
        int top = Find(rows, w, false), bottom = Find(rows, w, true), left = Find(columns, h, false), right = Find(columns, h, true);
        // top < 0 means no row reaches the limit, so the page is blank.
        if (top < 0 || left < 0 || bottom < top || right < left) return null;
        // The found box already covers the whole image, so there is nothing to trim.
        if (top == 0 && left == 0 && bottom == h - 1 && right == w - 1) return null;
        // The bounds are inclusive: left 40 and right 2439 give a width of 2400.
        using var cropped = Crop(image, (left, top, right - left + 1, bottom - top + 1));
        return Write(cropped);
    }, token);

    /// <summary>
    /// Both images are loaded and laid out on one new sheet, which is written as a new PNG; the
    /// inputs are not changed.
    /// </summary>
    public Task<AcquiredPage> ComposeSheetAsync(string first, string second, bool horizontal, bool reduceToFit, int dpi, double marginMm, double gapMm, CancellationToken token = default) => Task.Run(() =>
    {
        using var a = context.ImageContext.Load(first);
        using var b = context.ImageContext.Load(second);
        using var sheet = SheetComposer.Compose(a, b, dpi, marginMm, gapMm, horizontal, reduceToFit, token);
        return Write(sheet);
    }, token);

    /// <summary>The page's text, its lines in reading order.</summary>
    public async Task<string> RecognizeAsync(string path, string language, CancellationToken token = default)
    {
        // OcrEngine is always set in the constructor. Recognised lines are joined with \n, with no
        // trailing newline.
        var result = await context.OcrEngine!.ProcessImage(context, path, new OcrParams(language, OcrMode.Default, 0), token);
        return string.Join("\n", result.Lines.Select(line => line.Text));
    }

    /// <summary>Every page of an image, TIFF or PDF file, each written as its own image file.</summary>
    public async IAsyncEnumerable<AcquiredPage> ImportAsync(string path, [EnumeratorCancellation] CancellationToken token = default)
    {
        // The token reaches both the importer's progress handler and the enumeration.
        await foreach (var page in new ImageImporter(context).Import(path, null, new ProgressHandler(null, token)).WithCancellation(token))
        {
            // The source page and its rendering stay alive until the consumer asks for the next
            // page, and are disposed then.
            using (page)
            using (var image = page.Render())
                yield return Write(image);
        }
    }

    /// <summary>
    /// Writes the pages into one file in settings.Format: a PDF (compressed and searchable as the
    /// settings say), a multi-page TIFF or one image. The file is written beside the destination
    /// and then moved onto it, so a failed or cancelled export leaves nothing behind.
    /// </summary>
    public async Task ExportAsync(DocumentSession session, IReadOnlyList<Guid> pageIds, string destination, ScanSettings settings, CancellationToken token = default, bool overwrite = false)
    {
        // Settings are validated before any page check or file access.
        settings.Validate();
        if (pageIds.Count == 0) throw new ArgumentException("Добавьте страницы для сохранения.");
        // PNG, JPEG and BMP accept exactly one page; PDF and TIFF accept any number.
        if (settings.Format is not (ExportFormat.Pdf or ExportFormat.Tiff) && pageIds.Count != 1)
            throw new ArgumentException("В файл PNG, JPEG или BMP помещается одна страница.");
        // A full path, so the temporary file goes into the destination's own folder.
        destination = Path.GetFullPath(destination);
        // An early, clear message. File.Move with overwrite false would also refuse a file that
        // appears later.
        if (!overwrite && File.Exists(destination)) throw new IOException($"Файл уже существует: {destination}");
        // Each page's current image, in the order given.
        var paths = pageIds.Select(session.GetCurrentPath).ToArray();
        // Same folder, so the move is a rename on one volume. The random name keeps concurrent
        // exports apart.
        var temporary = Path.Combine(Path.GetDirectoryName(destination)!, $".{Guid.NewGuid():N}.tmp");
        try
        {
            // The OCR language is passed only when a searchable PDF is asked for.
            if (settings.Format == ExportFormat.Pdf)
                await BoundedPdfExporter.ExportAsync(context, paths, temporary, settings.CompressPdf, settings.SearchablePdf ? settings.OcrLanguage : null, token);
            else
                await Task.Run(() => WriteImageFile(paths, temporary, settings, token), token);
            // A cancellation that arrives after writing still stops here, before the move, and the
            // finally block deletes the temporary file.
            token.ThrowIfCancellationRequested();
            File.Move(temporary, destination, overwrite);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private void WriteImageFile(string[] paths, string output, ScanSettings settings, CancellationToken token)
    {
        // Single-image formats use only the first path, which ExportAsync has checked is the only
        // one.
        if (settings.Format != ExportFormat.Tiff)
        {
            using var image = context.ImageContext.Load(paths[0]);
            // Any format other than JPEG or PNG ends as BMP; PDF never reaches this method.
            var format = settings.Format switch { ExportFormat.Jpeg => ImageFileFormat.Jpeg, ExportFormat.Png => ImageFileFormat.Png, _ => ImageFileFormat.Bmp };
            image.Save(output, format, new ImageSaveOptions { Quality = settings.Quality });
            return;
        }
        // One TIFF frame per page, in the order given.
        using var tiff = SixLabors.ImageSharp.Image.Load<Rgb24>(paths[0]);
        // Each further page becomes a frame in the same order. Pages of another size are stretched
        // to the first page's size: for example, 2550 × 3300 after a first page of 2480 × 3508
        // becomes 2480 × 3508.
        foreach (var path in paths.Skip(1))
        {
            token.ThrowIfCancellationRequested();
            using var page = SixLabors.ImageSharp.Image.Load<Rgb24>(path);
            if (page.Width != tiff.Width || page.Height != tiff.Height)
                page.Mutate(x => x.Resize(tiff.Width, tiff.Height));
            // AddFrame copies the frame into the TIFF, so the page can be disposed at the end of
            // the loop.
            tiff.Frames.AddFrame(page.Frames.RootFrame);
        }
        // Every frame is encoded as 24-bit RGB.
        tiff.Save(output, new TiffEncoder { BitsPerPixel = TiffBitsPerPixel.Bit24 });
    }

    private AcquiredPage Write(IMemoryImage image)
    {
        // Each result gets a new random name, so results never overwrite each other or the source.
        var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".png");
        image.Save(path, ImageFileFormat.Png);
        return new AcquiredPage(path, image.Width, image.Height, image.HorizontalResolution, image.VerticalResolution);
    }

    /// <summary>
    /// The fractions are clamped to 0–1, so a selection reaching off the image is cut at its edges.
    /// For example, X 0.25 and Width 0.5 on a 2000-pixel width give x 500, right 1500, W 1000.
    /// </summary>
    private static (int X, int Y, int W, int H) Pixels(IMemoryImage image, CropArea area)
    {
        int x = (int)Math.Round(Math.Clamp(area.X, 0, 1) * image.Width), y = (int)Math.Round(Math.Clamp(area.Y, 0, 1) * image.Height);
        int right = (int)Math.Round(Math.Clamp(area.X + area.Width, 0, 1) * image.Width), bottom = (int)Math.Round(Math.Clamp(area.Y + area.Height, 0, 1) * image.Height);
        // A selection that rounds to less than one pixel in either direction is refused.
        if (right - x < 1 || bottom - y < 1) throw new ArgumentException("Выделенная область слишком мала.");
        return (x, y, right - x, bottom - y);
    }

    /// <summary>
    /// Copies the area row by row through a managed buffer, using each image's stride to step
    /// between rows.
    /// </summary>
    private static IMemoryImage Crop(IMemoryImage image, (int X, int Y, int W, int H) area)
    {
        // The new image keeps the source's resolution, so its physical size stays correct.
        var result = image.ImageContext.Create(area.W, area.H, ImagePixelFormat.RGB24);
        result.SetResolution(image.HorizontalResolution, image.VerticalResolution);
        using var source = image.Lock(LockMode.ReadOnly, out var from);
        using var target = result.Lock(LockMode.ReadWrite, out var to);
        var row = new byte[area.W * from.bytesPerPixel];
        for (var y = 0; y < area.H; y++)
        {
            // Row y of the area starts at row area.Y + y of the source, offset by area.X pixels.
            Marshal.Copy(from.safePtr + (area.Y + y) * from.stride + area.X * from.bytesPerPixel, row, 0, row.Length);
            Marshal.Copy(row, 0, to.safePtr + y * to.stride, row.Length);
        }
        return result;
    }

    /// <summary>
    /// Works on a clone, so the loaded image is left as it is. Each pixel's luma goes to map, and
    /// the returned colour replaces the pixel.
    /// </summary>
    private static IMemoryImage MapPixels(IMemoryImage image, Func<int, (int R, int G, int B)> map)
    {
        var result = image.Clone();
        using var locked = result.Lock(LockMode.ReadWrite, out var data);
        var row = new byte[result.Width * data.bytesPerPixel];
        for (var y = 0; y < result.Height; y++)
        {
            Marshal.Copy(data.safePtr + y * data.stride, row, 0, row.Length);
            for (var i = 0; i < row.Length; i += data.bytesPerPixel)
            {
                // Luma uses weights of 0.299, 0.587 and 0.114 in integer form: (100, 150, 200)
                // gives (29900 + 88050 + 22800) / 1000 = 140.
                var (r, g, b) = map((row[i + data.rOff] * 299 + row[i + data.gOff] * 587 + row[i + data.bOff] * 114) / 1000);
                (row[i + data.rOff], row[i + data.gOff], row[i + data.bOff]) = ((byte)r, (byte)g, (byte)b);
            }
            Marshal.Copy(row, 0, data.safePtr + y * data.stride, row.Length);
        }
        return result;
    }

    /// <summary>
    /// Calls visit with x, y, red, green and blue for every pixel, reading one row at a time into a
    /// buffer.
    /// </summary>
    private static void ForEachPixel(IMemoryImage image, Action<int, int, int, int, int> visit)
    {
        using var locked = image.Lock(LockMode.ReadOnly, out var data);
        var row = new byte[image.Width * data.bytesPerPixel];
        for (var y = 0; y < image.Height; y++)
        {
            Marshal.Copy(data.safePtr + y * data.stride, row, 0, row.Length);
            for (var x = 0; x < image.Width; x++)
            {
                var i = x * data.bytesPerPixel;
                visit(x, y, row[i + data.rOff], row[i + data.gOff], row[i + data.bOff]);
            }
        }
    }

    /// <summary>
    /// Disposes the context first, so its files are released before the folder is deleted.
    /// </summary>
    public void Dispose()
    {
        context.Dispose();
        // A failed delete is ignored, so the temporary folder may stay behind.
        try { Directory.Delete(folder, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
