/*
 * Runs the bundled Tesseract executable for the current OS and CPU on a copy of the image and
 * turns its hOCR output into word and line elements with pixel boxes. Each call gets its own
 * GUID-named working directory. The external process receives the language data folder through an
 * environment variable and is bounded by the caller's token plus a timeout. On cancellation the
 * whole process tree is killed. The temporary files are deleted in a finally block whatever the
 * outcome.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using NAPS2.Ocr;
using NAPS2.Scan;

namespace Dordabex.Engine;

/// <summary>
/// Распознаёт страницу локально через встроенный в приложение Tesseract.
/// Текст не отправляется во внешние сервисы.
/// </summary>
internal sealed class LocalOcrEngine : IOcrEngine
{
    private readonly string dataDirectory;
    private readonly string temporaryDirectory;

    public LocalOcrEngine(string dataDirectory, string temporaryDirectory)
    {
        this.dataDirectory = dataDirectory;
        this.temporaryDirectory = temporaryDirectory;
    }

    public async Task<OcrResult> ProcessImage(
        ScanningContext context,
        string imagePath,
        OcrParams options,
        CancellationToken token)
    {
        // A missing class attribute yields false, and the attribute is split on single spaces so
        // that a name must match a whole class token.
        static bool HasClass(XElement element, string name) =>
            ((string?)element.Attribute("class"))?.Split(' ').Contains(name) == true;

        // hOCR titles hold corner coordinates: "bbox 10 20 110 60" becomes (10, 20, 100, 40),
        // because the right and bottom values are turned into width and height by subtraction.
        static (int X, int Y, int W, int H) TesseractBox(XElement element)
        {
            var title = (string?)element.Attribute("title") ?? "";
            var match = Regex.Match(title, @"\bbbox (\d+) (\d+) (\d+) (\d+)");
            if (!match.Success)
            {
                throw new InvalidDataException("OCR не вернул координаты текста.");
            }

            var values = Enumerable.Range(1, 4)
                .Select(i => int.Parse(
                    match.Groups[i].Value,
                    CultureInfo.InvariantCulture))
                .ToArray();
            return (values[0], values[1], values[2] - values[0], values[3] - values[1]);
        }

        // The check runs before any directory or process is created and limits the -l argument to
        // these three values.
        if (options.LanguageCode is not ("rus" or "eng" or "rus+eng"))
        {
            throw new ArgumentException("Неизвестный язык OCR.");
        }

        // Any non-Windows platform that is not Arm64 falls back to the "_linux" folder, while an
        // unlisted Windows architecture throws.
        var architecture = OperatingSystem.IsWindows()
            ? RuntimeInformation.ProcessArchitecture switch
            {
                Architecture.X64 => "_win64",
                Architecture.X86 => "_win32",
                Architecture.Arm64 => "_winarm",
                _ => throw new PlatformNotSupportedException()
            }
            : RuntimeInformation.ProcessArchitecture == Architecture.Arm64
                ? "_linuxarm" : "_linux";
        var executable = Path.Combine(AppContext.BaseDirectory, architecture,
        OperatingSystem.IsWindows() ? "tesseract.exe" : "tesseract");
        // A fresh directory per call lets concurrent calls use the fixed names input.png and
        // result.hocr without colliding, and File.Copy below cannot find an existing target.
        var workDirectory = Path.Combine(temporaryDirectory, $"ocr-{Guid.NewGuid():N}");
        Directory.CreateDirectory(workDirectory);
        var inputPath = Path.Combine(workDirectory, "input.png");
        var resultPath = Path.Combine(workDirectory, "result.hocr");

        try
        {
            File.Copy(imagePath, inputPath);
            // "result" is Tesseract's output base name, so with hOCR enabled it writes result.hocr
            // into the working directory, which matches resultPath.
            var arguments = new[]
            {
                "input.png", "result", "-l", options.LanguageCode,
                "-c", "tessedit_create_hocr=1", "-c", "hocr_font_info=1"
            };
            var startInfo = new ProcessStartInfo(executable)
            {
                WorkingDirectory = workDirectory, UseShellExecute = false,
                CreateNoWindow = true, RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }
            startInfo.Environment["TESSDATA_PREFIX"] = dataDirectory;
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
            // A zero or negative timeout means 300 seconds; the linked source ends the wait on
            // either caller cancellation or timeout.
            linked.CancelAfter(TimeSpan.FromSeconds(
                options.TimeoutInSeconds > 0 ? options.TimeoutInSeconds : 300));
            using var process = Process.Start(startInfo)
                ?? throw new IOException("Не удалось запустить OCR.");

            // Both streams are drained before waiting so the child cannot stall on a full output
            // pipe.
            var standardOutput = process.StandardOutput.ReadToEndAsync();
            var standardError = process.StandardError.ReadToEndAsync();
            try
            {
                await process.WaitForExitAsync(linked.Token);
            }
            catch (OperationCanceledException)
            {
                // After the kill, waiting with no token ensures the process has exited before the
                // finally block deletes its files; the rethrow keeps the cancellation exception,
                // which may come from the timeout rather than the caller.
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
                await process.WaitForExitAsync(CancellationToken.None);
                throw;
            }
            await standardOutput;
            var details = await standardError;

            // A zero exit code with no result file is treated as a failure too, and the trimmed
            // stderr text becomes the message.
            if (process.ExitCode != 0 || !File.Exists(resultPath))
            {
                throw new IOException($"Ошибка OCR: {details.Trim()}");
            }

            token.ThrowIfCancellationRequested();
            var document = XDocument.Load(resultPath);
            var words = ImmutableList.CreateBuilder<OcrResultElement>();
            var lines = ImmutableList.CreateBuilder<OcrResultElement>();
            // These four hOCR classes are all treated as text lines.
            foreach (var line in document.Descendants()
                .Where(e => HasClass(e, "ocr_line") || HasClass(e, "ocr_header")
                    || HasClass(e, "ocr_caption") || HasClass(e, "ocr_textfloat")))
            {
                var lineBounds = TesseractBox(line);
                var lineWords = line.Descendants()
                    .Where(e => HasClass(e, "ocrx_word") && !string.IsNullOrWhiteSpace(e.Value))
                    .Select(e => new OcrResultElement(e.Value, options.LanguageCode, false,
                        TesseractBox(e), lineBounds.Y + lineBounds.H,
                        Math.Max(1, TesseractBox(e).H), ImmutableList<OcrResultElement>.Empty))
                    .ToImmutableList();
                // Lines whose words are all blank are skipped, so they add nothing to either list.
                if (lineWords.Count == 0)
                {
                    continue;
                }
                words.AddRange(lineWords);
                // The line element copies the first word's remaining properties and replaces its
                // text with the words joined by spaces, its box with the line box and its children
                // with the words.
                lines.Add(lineWords[0] with
                {
                    Text = string.Join(" ", lineWords.Select(w => w.Text)),
                    Bounds = lineBounds,
                    Children = lineWords
                });
            }

            // First throws if the hOCR has no ocr_page element; the page box gives the result's
            // page bounds.
            var page = document.Descendants().First(e => HasClass(e, "ocr_page"));
            return new OcrResult(TesseractBox(page), words.ToImmutable(), lines.ToImmutable());
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the result or the original
            // exception; the non-recursive delete leaves the directory if anything else remains in
            // it.
            try
            {
                File.Delete(inputPath);
                File.Delete(resultPath);
                Directory.Delete(workDirectory, recursive: false);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
