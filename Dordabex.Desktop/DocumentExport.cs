using Dordabex.Core;
using Dordabex.Engine;

namespace Dordabex.Desktop;

/// <summary>Saves a document's pages into files, and cleans up the pages' separate sheet files.</summary>
internal static class DocumentExport
{
    /// <summary>
    /// Writes the pages into one file in settings.Format through ScanEngine: a PDF (compressed and
    /// searchable as the settings say), a multi-page TIFF, or one image.
    /// </summary>
    public static SavedCapture Materialize(this DocumentSession document, Guid[] ids, ScanSettings settings, string target, bool overwrite, CancellationToken token, DateTime time)
    {
        using var engine = new ScanEngine();
        engine.ExportAsync(document, ids, target, settings, token, overwrite).GetAwaiter().GetResult();
        return new SavedCapture(Path.GetFullPath(target), settings.NextNumber);
    }

    /// <summary>Writes each page as its own numbered image in the output folder, named by ExportNames.</summary>
    public static IReadOnlyList<string> Materialize(this DocumentSession document, Guid[] ids, ScanSettings settings, CancellationToken token, DateTime time)
    {
        var targets = ExportNames.Images(settings, ids.Length, time);
        using var engine = new ScanEngine();
        for (var i = 0; i < ids.Length; i++)
            engine.ExportAsync(document, [ids[i]], targets[i], settings, token).GetAwaiter().GetResult();
        return targets;
    }

    /// <summary>
    /// Deletes the pages' separate sheet files now that they all stand in the saved file, then
    /// records the saved file for them. A file is deleted only while its hash still matches the
    /// record and every page recorded with it is among these pages; the others are kept and
    /// reported.
    /// </summary>
    public static CaptureCleanup RemoveRawSources(this DocumentSession document, Guid[] ids, SavedCapture saved, CancellationToken token)
    {
        var store = new CapturedFileStore(document);
        var entries = store.Entries();
        int deleted = 0, kept = 0;
        var warnings = new List<string>();
        foreach (var file in entries.Where(e => ids.Contains(e.PageId)).GroupBy(e => e.Path))
        {
            token.ThrowIfCancellationRequested();
            var name = Path.GetFileName(file.Key);
            if (string.Equals(Path.GetFullPath(file.Key), saved.Path, StringComparison.Ordinal) || !File.Exists(file.Key)) continue;
            if (entries.Any(e => e.Path == file.Key && !ids.Contains(e.PageId)))
                warnings.Add($"Файл {name} оставлен: в нём есть страницы, которых нет в сохранённом документе.");
            else if (CapturedFileStore.Sha256(file.Key) != file.First().Sha256)
                warnings.Add($"Файл {name} оставлен: он изменён после сохранения.");
            else
            {
                File.Delete(file.Key);
                deleted++;
                continue;
            }
            kept++;
        }
        store.Record(ids, saved.Path, saved.NextNumber);
        return new CaptureCleanup(deleted, kept, warnings);
    }
}
