using System.Security.Cryptography;
using System.Text.Json;
using Dordabex.Core;
using Dordabex.Engine;

namespace Dordabex.Desktop;

/// <summary>
/// The document's record of its pages' copies in the output folder: captured-files.json beside the
/// manifest, {version: 1, entries: [{pageId, path, sha256, number}]}. DraftCleanup reads it to prove
/// that a draft is saved, and its records are the ones written here. It is read anew on every call,
/// so several stores of one document agree.
/// </summary>
internal sealed class CapturedFileStore(DocumentSession document)
{
    private string FilePath => Path.Combine(document.DirectoryPath, "captured-files.json");

    public IReadOnlyList<DraftCleanup.CapturedEntry> Entries() => File.Exists(FilePath)
        ? JsonSerializer.Deserialize<DraftCleanup.SidecarModel>(File.ReadAllText(FilePath)) is { Version: 1, Entries: { } entries } ? entries : throw new InvalidDataException("Неизвестный формат журнала сохранённых файлов.")
        : [];

    /// <summary>The page's saved copy, while it exists.</summary>
    public string? GetSavedPath(Guid id) => Entries().FirstOrDefault(e => e.PageId == id) is { } entry && File.Exists(entry.Path) ? entry.Path : null;

    /// <summary>The saved copy while the page is as it was scanned, else the page's current image.</summary>
    public string GetOpenPath(Guid id) =>
        document.Pages.FirstOrDefault(p => p.Id == id) is { } page && page.CurrentFile == page.OriginalFile && GetSavedPath(id) is { } saved
            ? saved
            : document.GetCurrentPath(id);

    /// <summary>Records one saved file for these pages, replacing what they had.</summary>
    public void Record(IReadOnlyCollection<Guid> ids, string path, int number)
    {
        var (full, hash) = (Path.GetFullPath(path), Sha256(path));
        var entries = Entries().Where(e => !ids.Contains(e.PageId)).Concat(ids.Select(id => new DraftCleanup.CapturedEntry(id, full, hash, number))).ToList();
        StoreFile.Write(FilePath, JsonSerializer.Serialize(new DraftCleanup.SidecarModel(1, entries)));
    }

    public static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
