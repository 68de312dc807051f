/*
 * Imports one image file as a single NAPS2 ProcessedImage. If compression is off, or the image is
 * 1-bit black-and-white, the original file goes straight to ImportSinglePageAsync. Otherwise the
 * first frame is loaded and any axis above 200 DPI is downsampled to 200 DPI. The resolution
 * metadata is rescaled so the physical size stays the same, and the result is written as a
 * quality-75 JPEG in the storage folder, imported, then deleted. ImportSinglePageAsync rejects
 * files with zero or several pages and disposes every page it does not return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NAPS2.ImportExport;
using NAPS2.Images;
using NAPS2.Images.Transforms;
using NAPS2.Scan;
using NAPS2.Util;

namespace Dordabex.Engine;

public static class PdfPreparation
{
    public static async Task<ProcessedImage> ImportAsync(
        ScanningContext context,
        string path,
        bool compress,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentException.ThrowIfNullOrEmpty(path);

        token.ThrowIfCancellationRequested();

        if (!compress)
        {
            return await ImportSinglePageAsync(context, path, token);
        }

        IMemoryImage? sourceImage = null;
        string? tempFilePath = null;

        try
        {
            token.ThrowIfCancellationRequested();

            // Load only the first frame of the image.
            sourceImage = context.ImageContext.Load(path);

            token.ThrowIfCancellationRequested();

            // Black-and-white bitonal images are preserved exactly.
            var pixelFormat = sourceImage.UpdateLogicalPixelFormat();

            // Bitonal images skip JPEG recompression and are imported from the original path. The
            // loaded copy is disposed and nulled first so the finally block does not dispose it
            // again.
            if (pixelFormat == ImagePixelFormat.BW1)
            {
                sourceImage.Dispose();
                sourceImage = null;

                return await ImportSinglePageAsync(context, path, token);
            }

            // The floor of 1 keeps the later DPI rescaling from dividing by zero.
            int originalWidthPixels = Math.Max(1, sourceImage.Width);
            int originalHeightPixels = Math.Max(1, sourceImage.Height);

            float normalizedHorizontalDpi = NormalizeDpi(sourceImage.HorizontalResolution);
            float normalizedVerticalDpi = NormalizeDpi(sourceImage.VerticalResolution);

            // A missing or invalid DPI metadata value becomes 300 DPI.
            // Valid physical resolutions greater than 200 DPI are capped at 200 DPI.
            int finalWidthPixels = originalWidthPixels;

            // Example: 2480 px at 300 DPI gives 2480 * 200 / 300 = 1653.33, rounded to 1653 px.
            // Axes at 200 DPI or less keep their pixel count.
            if (normalizedHorizontalDpi > 200f)
            {
                finalWidthPixels = Math.Max(
                    1,
                    (int)Math.Round(
                        originalWidthPixels * 200d / normalizedHorizontalDpi,
                        MidpointRounding.AwayFromZero));
            }

            int finalHeightPixels = originalHeightPixels;

            if (normalizedVerticalDpi > 200f)
            {
                finalHeightPixels = Math.Max(
                    1,
                    (int)Math.Round(
                        originalHeightPixels * 200d / normalizedVerticalDpi,
                        MidpointRounding.AwayFromZero));
            }

            bool resized =
                finalWidthPixels != originalWidthPixels ||
                finalHeightPixels != originalHeightPixels;

            if (resized)
            {
                token.ThrowIfCancellationRequested();

                // The resized image replaces sourceImage, so the finally block and the later
                // Dispose act on the resized image.
                sourceImage = context.ImageContext.PerformTransform(
                    sourceImage,
                    new ResizeTransform(finalWidthPixels, finalHeightPixels));
            }

            // Keep the physical size the same after downsampling.
            float finalHorizontalDpi =
                (float)(finalWidthPixels * (double)normalizedHorizontalDpi / originalWidthPixels);

            float finalVerticalDpi =
                (float)(finalHeightPixels * (double)normalizedVerticalDpi / originalHeightPixels);

            // Continuing the example, 1653 * 300 / 2480 ≈ 199.96 DPI, so the width stays about
            // 8.27 inches. An axis that is not resized keeps its normalized DPI, which is 300 when
            // the metadata was invalid.
            sourceImage.SetResolution(finalHorizontalDpi, finalVerticalDpi);

            token.ThrowIfCancellationRequested();

            // Without a configured storage manager there is no folder for the temporary JPEG, so
            // the call fails here.
            FileStorageManager fileStorageManager = context.FileStorageManager
                ?? throw new InvalidOperationException("Не настроена временная папка экспорта PDF.");

            Directory.CreateDirectory(fileStorageManager.FolderPath);
            // A GUID name lets concurrent calls share the folder without overwriting each other's
            // files.
            tempFilePath = Path.Combine(
                fileStorageManager.FolderPath,
                $"temp_{Guid.NewGuid():N}.jpg");

            sourceImage.Save(
                tempFilePath,
                ImageFileFormat.Jpeg,
                new ImageSaveOptions
                {
                    Quality = 75
                });

            // Disposing here frees the pixel data before the import runs. Nulling it stops the
            // finally block from disposing it twice.
            sourceImage.Dispose();
            sourceImage = null;

            token.ThrowIfCancellationRequested();

            return await ImportSinglePageAsync(context, tempFilePath, token);
        }
        finally
        {
            sourceImage?.Dispose();

            // Any error while deleting the temporary file is swallowed, so it cannot hide the
            // returned page or the exception already in flight.
            if (tempFilePath != null)
            {
                try
                {
                    if (File.Exists(tempFilePath))
                    {
                        File.Delete(tempFilePath);
                    }
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// NaN, infinity, and values of 0.001 or below become 300. That value exceeds 200, so such an
    /// axis is always downsampled by two thirds.
    /// </summary>
    private static float NormalizeDpi(float dpi)
        => float.IsNaN(dpi) || float.IsInfinity(dpi) || dpi <= 0.001f
            ? 300f
            : dpi;

    /// <summary>
    /// Reads every page the importer yields and returns one only when the file has exactly one
    /// page.
    /// </summary>
    private static async Task<ProcessedImage> ImportSinglePageAsync(
        ScanningContext context,
        string filePath,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();

        var importer = new ImageImporter(context);
        ProcessedImage? resultPage = null;
        var extraPages = new List<ProcessedImage>();

        try
        {
            await foreach (ProcessedImage image in
                importer.Import(filePath, null, new ProgressHandler(null, token)).WithCancellation(token))
            {
                // An image that arrives after cancellation is not yet tracked in resultPage or
                // extraPages, so it is disposed here before throwing.
                if (token.IsCancellationRequested)
                {
                    image.Dispose();
                    token.ThrowIfCancellationRequested();
                }

                if (resultPage == null)
                {
                    resultPage = image;
                }
                else
                {
                    extraPages.Add(image);
                }
            }

            token.ThrowIfCancellationRequested();

            if (resultPage == null)
            {
                throw new InvalidOperationException("Source file contains no pages.");
            }

            // Example: a three-page file keeps the first page in resultPage and two in extraPages,
            // so the message reports 3. The finally block disposes the extras.
            if (extraPages.Count > 0)
            {
                resultPage.Dispose();
                resultPage = null;

                throw new InvalidOperationException(
                    $"Expected exactly one page, but found {extraPages.Count + 1} pages.");
            }

            return resultPage;
        }
        catch
        {
            // On any failure the kept page is released. It is already null if it was disposed for
            // the page-count error.
            resultPage?.Dispose();
            throw;
        }
        finally
        {
            foreach (ProcessedImage image in extraPages)
            {
                image.Dispose();
            }
        }
    }
}
