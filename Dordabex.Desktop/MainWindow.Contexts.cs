/*
 * Nested context classes hold the state that the main window's async operations need: archiving
 * drafts selected in a dialog, composing two images into one sheet, running a scan pass, and
 * adding the composed sheet to the document. ScanPassContext.ScanAsync creates a ScanRun and hands
 * its RunAsync to the owner's Run, which returns false when the run fails. ScanRun adds each
 * acquired page to the document, may straighten and crop it, and then persists it. Every context
 * reaches the window through SheetCaptureContext.owner. ComposeAsync must finish before
 * AddComposedAsync, because AddComposedAsync reads composedPage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Dordabex.Core;
using Dordabex.Engine;

namespace Dordabex.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed partial class DraftsDialogContext
    {
        /// <summary>
        /// Checks the selection and asks for confirmation, then archives the drafts one at a time
        /// and reloads the list from a fresh preview.
        /// </summary>
        internal async Task ArchiveSelectedAsync()
        {
            // A null SelectedItems gives an empty array, and selected items that are not
            // DraftCandidate are dropped.
            DraftCandidate[] selected = list.SelectedItems?.OfType<DraftCandidate>().ToArray() ?? Array.Empty<DraftCandidate>();
            if (selected.Length == 0)
            {
                feedback.Text = "Выберите документы в списке.";
                return;
            }

            // If any selected draft cannot be archived, the whole batch is refused and nothing is
            // moved.
            if (selected.Any((DraftCandidate item) => !item.CanArchive))
            {
                feedback.Text = "В выборе есть документ, который требуется сохранить. Причина указана в списке.";
                return;
            }

            if (!await owner.Confirm("Перенести в восстановление?", $"Документов: {selected.Length}. Все их файлы сохранятся в папке восстановления без автоматического удаления.", dialog))
            {
                return;
            }

            // Counts the drafts archived before any failure, so the error message reports how far
            // the batch got.
            int archived = 0;
            try
            {
                foreach (DraftCandidate item in selected)
                {
                    // Each archive call runs off the UI thread, one after another, with its own
                    // timestamp.
                    await Task.Run(() => DraftCleanup.Archive(root, recovery, active, item.DirectoryPath, DateTimeOffset.UtcNow));
                    archived++;
                }

                feedback.Text = $"Перенесено: {archived}. Их можно вернуть кнопкой «Восстановить».";
            }
            catch (Exception exception)
            {
                feedback.Text = $"Перенесено: {archived}. Остальные сохранены: {exception.Message}";
            }

            // The list is reloaded after both success and failure, so drafts that were moved drop
            // out of it.
            list.ItemsSource = await Task.Run(() => DraftCleanup.Preview(root, active, DateTimeOffset.UtcNow));
        }
    }

    /// <summary>
    /// The caller fills these fields. composedPage stays null until ComposeAsync has run.
    /// </summary>
    private sealed class SheetCaptureContext
    {
        public MainWindow owner;
        public bool autoCropEnabled;
        public string firstPath;
        public string secondPath;
        public bool isHorizontal;
        public bool reduceToFit;
        public int targetDpi;
        public double marginMm;
        public double gapMm;
        public AcquiredPage composedPage;

        internal async Task ComposeAsync(CancellationToken ct)
        {
            composedPage = await owner.engine.ComposeSheetAsync(firstPath, secondPath, isHorizontal, reduceToFit, targetDpi, marginMm, gapMm, ct);
        }
    }

    private sealed class ScanPassContext
    {
        public ScanSettings scanSettings;
        public IntPtr handle;
        public SheetCaptureContext capture;

        /// <summary>
        /// Returns null when the owner's Run reports failure. Otherwise it returns the id of the
        /// last page that RunAsync added.
        /// </summary>
        internal async Task<Guid?> ScanAsync(string runMessage, bool checkCaps)
        {
            ScanRun run = new ScanRun();
            run.pass = this;
            run.checkCaps = checkCaps;
            run.sideId = null;

            if (!await capture.owner.Run(runMessage, run.RunAsync, DiagnosticOperation.Scan))
            {
                return null;
            }

            return run.sideId;
        }
    }

    private sealed class ScanRun
    {
        public bool checkCaps;
        public Guid? sideId;
        public ScanPassContext pass;

        internal async Task RunAsync(CancellationToken ct)
        {
            MainWindow owner = pass.capture.owner;
            // Capabilities are queried only when asked for and a device key is set. The run stops
            // only when Flatbed equals false.
            if (checkCaps && !string.IsNullOrEmpty(pass.scanSettings.DeviceKey))
            {
                ScannerCapabilities capabilities = await owner.engine.GetCapabilitiesAsync(pass.scanSettings.DeviceKey, ct);
                if (capabilities.Flatbed == false)
                {
                    throw new InvalidOperationException("Выбранный сканер не поддерживает сканирование со стекла (планшет).");
                }
            }

            // The capture destination is checked before any page is acquired.
            owner.CheckCaptureDestination(pass.scanSettings);
            int scanned = 0;
            await foreach (AcquiredPage acquiredPage in owner.engine.ScanAsync(pass.scanSettings, false, pass.handle, ct))
            {
                scanned++;
                // The page title counts from the current page count, so with 3 pages the new page
                // is numbered 4.
                DocumentPage documentPage = owner.document.AddFromFile(acquiredPage.Path, "Лист " + (owner.document.Pages.Count + 1).ToString(), acquiredPage.Width, acquiredPage.Height, acquiredPage.DpiX, acquiredPage.DpiY);
                // sideId is set before any post-processing, so it still points at the added page
                // if straightening or cropping throws.
                sideId = documentPage.Id;
                string croppedPath = null;
                try
                {
                    if (pass.scanSettings.Deskew)
                    {
                        // Post-processing uses CancellationToken.None, so cancelling ct does not
                        // stop it once the page has been added.
                        await owner.StraightenPage(documentPage.Id, CancellationToken.None);
                    }

                    if (pass.capture.autoCropEnabled)
                    {
                        AcquiredPage cropped = await owner.engine.AutoCropAsync(owner.document.GetCurrentPath(documentPage.Id), CancellationToken.None);
                        if (cropped != null)
                        {
                            croppedPath = cropped.Path;
                            owner.document.ReplaceImage(documentPage.Id, cropped.Path, cropped.Width, cropped.Height, cropped.DpiX, cropped.DpiY);
                        }
                    }
                }
                finally
                {
                    // Persisting runs in finally, so the page is saved even if straightening or
                    // cropping fails. NextNumber takes the result, and the next page continues the
                    // numbering from there.
                    try
                    {
                        pass.scanSettings = pass.scanSettings with
                        {
                            NextNumber = await owner.PersistCapturedPage(documentPage.Id, pass.scanSettings)
                        };
                    }
                    finally
                    {
                        // The cropped file's cache entry is cleaned up even when persisting
                        // throws.
                        if (croppedPath != null)
                        {
                            owner.CleanupIdentityCache(croppedPath);
                        }
                    }
                }
            }

            // If the scanner returns no pages, the run fails with an IOException.
            if (scanned == 0)
            {
                throw new IOException("Сканер не вернул страницу. Проверьте сканер и повторите попытку.");
            }
        }
    }

    private sealed class ComposedAddContext
    {
        public ScanSettings addSettings;
        public SheetCaptureContext capture;

        internal async Task AddComposedAsync(CancellationToken ct)
        {
            // Requires composedPage from ComposeAsync. ct is not passed on, and the number
            // returned by PersistCapturedPage is discarded.
            DocumentPage documentPage = capture.owner.document.AddFromFile(capture.composedPage.Path, "Копия удостоверения", capture.composedPage.Width, capture.composedPage.Height, capture.composedPage.DpiX, capture.composedPage.DpiY);
            await capture.owner.PersistCapturedPage(documentPage.Id, addSettings);
        }
    }
}
