/*
 * Writes a list of image files into one newly created PDF and never replaces an existing file. Up
 * to 16 pages are encoded straight into the output stream. Longer lists are encoded in blocks of
 * 16 into temporary PDFs in the scanning context's storage folder, and their pages are copied into
 * one merged document that is saved to the output. Progress is reported in preparation, encoding
 * and final-write phases, with counters shared across blocks. If anything throws, the output this
 * call created is deleted.
 */
using NAPS2.Images;
using NAPS2.Ocr;
using NAPS2.Pdf;
using NAPS2.Scan;
using NAPS2.Util;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;

namespace Dordabex.Engine;

public static class BoundedPdfExporter
{
    public static async Task ExportAsync(
        ScanningContext context,
        IReadOnlyList<string> paths,
        string output,
        bool compress,
        string? ocrLanguage = null,
        CancellationToken token = default,
        IProgress<DocumentProgress>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentException.ThrowIfNullOrWhiteSpace(output);
        if (paths.Count == 0) throw new ArgumentException("Добавьте страницы для PDF.");

        token.ThrowIfCancellationRequested();
        var metadata = new PdfExportParams { Metadata = new PdfMetadata { Creator = "Dordabex" } };
        // OCR runs only when a language is given; otherwise null goes to the exporter.
        var ocr = ocrLanguage is null ? null : new OcrParams(ocrLanguage, OcrMode.Default, 0);
        var ownedOutput = false;
        // These counters are captured by the local function and keep growing across blocks, so
        // progress runs from 1 to paths.Count over the whole document rather than restarting in
        // each block.
        var preparedCount = 0;
        var encodedCount = 0;
        try
        {
            // CreateNew throws when the output already exists, so the flag stays false and the
            // catch leaves that file alone.
            using var destination = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            ownedOutput = true;
            // Imports each path in the block, encodes the images into dest, and disposes every
            // imported image in finally, even when import or encoding fails.
            async Task ExportBlockAsync(IEnumerable<string> block, Stream dest)
            {
                var images = new List<ProcessedImage>();
                try
                {
                    foreach (var path in block)
                    {
                        token.ThrowIfCancellationRequested();
                        var image = await PdfPreparation.ImportAsync(context, path, compress, token);
                        images.Add(image);
                        progress?.Report(new DocumentProgress(DocumentProgress.PreparationPhase, ++preparedCount, paths.Count));
                        token.ThrowIfCancellationRequested();
                    }
                    token.ThrowIfCancellationRequested();
                    var exported = await new PdfExporter(context).Export(
                        dest,
                        images,
                        metadata,
                        ocr,
                        new ProgressHandler((current, total) =>
                        {
                            // The exporter's position is clamped to the block size and offset by
                            // the pages already encoded; in the second block, position 5 reports
                            // 21 of paths.Count.
                            progress?.Report(new DocumentProgress(
                                DocumentProgress.EncodingPhase,
                                encodedCount + Math.Clamp(current, 0, images.Count),
                                paths.Count));
                        }, token));
                    // A false return is treated as cancellation, so the catch below removes the
                    // partial output.
                    if (!exported) throw new OperationCanceledException(token);
                    encodedCount += images.Count;
                    progress?.Report(new DocumentProgress(DocumentProgress.EncodingPhase, encodedCount, paths.Count));
                    token.ThrowIfCancellationRequested();
                }
                finally
                {
                    foreach (var image in images) image.Dispose();
                }
            }

            // This threshold equals the chunk size; 40 paths become blocks of 16, 16 and 8, which
            // means three temporary files.
            if (paths.Count <= 16)
            {
                await ExportBlockAsync(paths, destination);
                token.ThrowIfCancellationRequested();
                progress?.Report(new DocumentProgress(DocumentProgress.FinalWritePhase, 0, 0));
            }
            else
            {
                // The temporary folder is needed only on the multi-block path.
                var storage = context.FileStorageManager ?? throw new InvalidOperationException("Не настроена временная папка PDF.");
                using var merged = new PdfDocument { Info = { Creator = "Dordabex" } };
                foreach (var block in paths.Chunk(16))
                {
                    token.ThrowIfCancellationRequested();
                    var temporary = Path.Combine(storage.FolderPath, "pdf-block-" + Guid.NewGuid().ToString("N") + ".pdf");
                    var ownedBlock = false;
                    try
                    {
                        // The block stream is closed at the end of this using scope, before
                        // PdfReader opens the same file to read the finished block.
                        using (var chunk = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            ownedBlock = true;
                            await ExportBlockAsync(block, chunk);
                        }
                        using var document = PdfReader.Open(temporary, PdfDocumentOpenMode.Import);
                        foreach (var page in document.Pages)
                        {
                            token.ThrowIfCancellationRequested();
                            merged.AddPage(page, PdfSharpCore.Pdf.AnnotationCopyingType.DoNotCopy);
                        }
                    }
                    finally
                    {
                        // Deletes the temporary file only if this loop created it, on success and
                        // on failure alike.
                        if (ownedBlock) File.Delete(temporary);
                    }
                }
                token.ThrowIfCancellationRequested();
                progress?.Report(new DocumentProgress(DocumentProgress.FinalWritePhase, 0, 0));
                token.ThrowIfCancellationRequested();
                merged.Save(destination, false);
            }
            token.ThrowIfCancellationRequested();
            // Flush(true) asks the OS to write its buffers to disk before the method returns.
            destination.Flush(true);
        }
        catch
        {
            // Only the output file created by this call is removed; a pre-existing file is never touched.
            if (ownedOutput) File.Delete(output);
            throw;
        }
    }
}
