using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dordabex.Core;

namespace Dordabex.Desktop;

/// <summary>
/// The document's record of its pages' copies in the output folder: captured-files.json beside the
/// manifest, {version: 1, entries: [{pageId, path, sha256, number}]}. DraftCleanup reads it to prove
/// that a draft is saved. It is read anew on every call, so several stores of one document agree.
/// </summary>
internal sealed class CapturedFileStore(DocumentSession document)
{
    internal sealed record Entry(
        [property: JsonPropertyName("pageId")] Guid PageId,
        [property: JsonPropertyName("path")] string Path,
        [property: JsonPropertyName("sha256")] string Sha256,
        [property: JsonPropertyName("number")] int Number);

    private sealed record Journal(
        [property: JsonPropertyName("version")] int Version,
        [property: JsonPropertyName("entries")] List<Entry> Entries);

    private string FilePath => Path.Combine(document.DirectoryPath, "captured-files.json");

    public IReadOnlyList<Entry> Entries() => File.Exists(FilePath)
        ? JsonSerializer.Deserialize<Journal>(File.ReadAllText(FilePath)) is { Version: 1, Entries: { } entries } ? entries : throw new InvalidDataException("Неизвестный формат журнала сохранённых файлов.")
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
        var entries = Entries().Where(e => !ids.Contains(e.PageId)).Concat(ids.Select(id => new Entry(id, full, hash, number))).ToList();
        StoreFile.Write(FilePath, JsonSerializer.Serialize(new Journal(1, entries)));
    }

    public static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
