// Stand-in for the import, PDF, OCR and progress parts of the NAPS2 SDK, which NuGet does not serve
// here. Only the members that Dordabex calls, written from its callers: files are read through
// ImageSharp (each TIFF frame a page) and PDFtoImage (each PDF page rendered), and PDFs are
// written through PdfSharpCore, with the OCR engine's words laid invisibly over each page.
using System.Collections.Immutable;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using NAPS2.Images;
using NAPS2.Ocr;
using NAPS2.Scan;
using NAPS2.Util;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using PdfSharpCore.Utils;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SkiaSharp;

namespace NAPS2.Images
{
    /// <summary>
    /// One page. A page imported from a JPEG file keeps the file's bytes, so a PDF takes them as
    /// they are instead of encoding the pixels again.
    /// </summary>
    public sealed class ProcessedImage(IMemoryImage image, byte[]? jpeg = null) : IDisposable
    {
        internal byte[]? Jpeg => jpeg;
        internal IMemoryImage Image => image;

        /// <summary>A copy of the page's pixels, the caller's to dispose.</summary>
        public IMemoryImage Render() => image.Clone();

        public void Dispose() => image.Dispose();
    }
}

namespace NAPS2.Util
{
    /// <summary>Reports (current, total) and carries the token that stops the work.</summary>
    public readonly record struct ProgressHandler(Action<int, int>? Callback, CancellationToken CancelToken)
    {
        public void Report(int current, int total) => Callback?.Invoke(current, total);
    }
}

namespace NAPS2.ImportExport
{
    public sealed class ImageImporter(ScanningContext context)
    {
        /// <summary>Rendering resolution of the pages of a PDF.</summary>
        private const int PdfDpi = 300;

        public async IAsyncEnumerable<ProcessedImage> Import(string path, object? importParams, ProgressHandler progress)
        {
            var token = progress.CancelToken;
            token.ThrowIfCancellationRequested();
            var bytes = await File.ReadAllBytesAsync(path, token);
            if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                var count = PDFtoImage.Conversion.GetPageCount(bytes);
                for (var page = 0; page < count; page++)
                {
                    token.ThrowIfCancellationRequested();
                    using var rendered = PDFtoImage.Conversion.ToImages(bytes, [page], options: new PDFtoImage.RenderOptions(Dpi: PdfDpi, WithAnnotations: true, BackgroundColor: SKColors.White)).Single();
                    using var png = rendered.Encode(SKEncodedImageFormat.Png, 100);
                    using var decoded = SixLabors.ImageSharp.Image.Load<Rgb24>(png.AsSpan());
                    var image = context.ImageContext.FromImageSharp(decoded.Frames.RootFrame, decoded.Metadata);
                    image.SetResolution(PdfDpi, PdfDpi);
                    progress.Report(page + 1, count);
                    yield return new ProcessedImage(image);
                }
                yield break;
            }
            using var file = SixLabors.ImageSharp.Image.Load<Rgb24>(bytes, out var format);
            var jpeg = format.Name == "JPEG" && file.Frames.Count == 1 ? bytes : null;
            for (var frame = 0; frame < file.Frames.Count; frame++)
            {
                token.ThrowIfCancellationRequested();
                progress.Report(frame + 1, file.Frames.Count);
                yield return new ProcessedImage(context.ImageContext.FromImageSharp(file.Frames[frame], file.Metadata), jpeg);
            }
        }
    }
}

namespace NAPS2.Pdf
{
    public sealed class PdfMetadata
    {
        public string? Creator { get; init; }
    }

    public sealed class PdfExportParams
    {
        public PdfMetadata Metadata { get; init; } = new();
    }

    public sealed class PdfExporter(ScanningContext context)
    {
        /// <summary>
        /// Writes one page per image, sized from the image's own resolution, into the stream and
        /// leaves it open. Returns false when the token stopped the work.
        /// </summary>
        public async Task<bool> Export(Stream stream, IEnumerable<ProcessedImage> images, PdfExportParams exportParams, OcrParams? ocrParams, ProgressHandler progress)
        {
            var token = progress.CancelToken;
            var pages = images.ToList();
            using var document = new PdfDocument();
            document.Info.Creator = exportParams.Metadata.Creator ?? "";
            for (var i = 0; i < pages.Count; i++)
            {
                if (token.IsCancellationRequested) return false;
                var image = pages[i].Image;
                float dpiX = image.HorizontalResolution > 0 ? image.HorizontalResolution : 300, dpiY = image.VerticalResolution > 0 ? image.VerticalResolution : 300;
                var page = document.AddPage();
                page.Width = XUnit.FromPoint(image.Width * 72.0 / dpiX);
                page.Height = XUnit.FromPoint(image.Height * 72.0 / dpiY);
                using (var graphics = XGraphics.FromPdfPage(page))
                {
                    using var sharp = pages[i].Jpeg is null ? ImageContext.ToImageSharp(image) : null;
                    var source = sharp is null ? new JpegSource(pages[i].Jpeg!, image.Width, image.Height) : ImageSharpImageSource<Rgb24>.FromImageSharpImage(sharp, PngFormat.Instance);
                    using var picture = XImage.FromImageSource(source);
                    graphics.DrawImage(picture, 0, 0, page.Width.Point, page.Height.Point);
                    if (ocrParams is not null && context.OcrEngine is { } engine)
                        await DrawTextAsync(graphics, image, engine, ocrParams, 72.0 / dpiX, 72.0 / dpiY, token);
                }
                progress.Report(i + 1, pages.Count);
            }
            if (token.IsCancellationRequested) return false;
            document.Save(stream, false);
            return true;
        }

        private async Task DrawTextAsync(XGraphics graphics, IMemoryImage image, IOcrEngine engine, OcrParams ocrParams, double scaleX, double scaleY, CancellationToken token)
        {
            var folder = context.FileStorageManager?.FolderPath ?? Path.GetTempPath();
            var path = Path.Combine(folder, "ocr-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                image.Save(path, ImageFileFormat.Png);
                var result = await engine.ProcessImage(context, path, ocrParams, token);
                // Words are drawn in a fully transparent brush: they cannot be seen, but they can
                // be searched, selected and copied.
                var invisible = new XSolidBrush(XColor.FromArgb(0, 0, 0, 0));
                foreach (var word in result?.Elements ?? [])
                {
                    var size = Math.Max(1, word.Height * scaleY);
                    var font = new XFont("DejaVu Sans", size, XFontStyle.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode));
                    graphics.DrawString(word.Text, font, invisible, word.Bounds.X * scaleX, (word.Bounds.Y + word.Bounds.H) * scaleY);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>Hands a JPEG file's bytes to the PDF as they are.</summary>
        private sealed class JpegSource(byte[] jpeg, int width, int height) : ImageSource.IImageSource
        {
            public int Width => width;
            public int Height => height;
            // The PDF takes images of one name as one image, so each page's JPEG has its own.
            public string Name { get; } = "jpeg-" + Guid.NewGuid().ToString("N");
            public bool Transparent => false;
            public void SaveAsJpeg(MemoryStream ms) => ms.Write(jpeg);
            public void SaveAsPdfBitmap(MemoryStream ms) => throw new NotSupportedException();
        }
    }
}

namespace NAPS2.Ocr
{
    public enum OcrMode { Default }

    public sealed record OcrParams(string LanguageCode, OcrMode Mode, double TimeoutInSeconds);

    public sealed record OcrResultElement(string Text, string LanguageCode, bool RightToLeft, (int X, int Y, int W, int H) Bounds, int Baseline, int Height, ImmutableList<OcrResultElement> Children);

    /// <summary>Elements are the words; Lines hold the words of each line as children.</summary>
    public sealed record OcrResult((int X, int Y, int W, int H) PageBounds, ImmutableList<OcrResultElement> Elements, ImmutableList<OcrResultElement> Lines);

    public interface IOcrEngine
    {
        Task<OcrResult> ProcessImage(ScanningContext scanningContext, string imagePath, OcrParams ocrParams, CancellationToken cancelToken);
    }
}
