/*
 * Keeps a document as a folder of image copies plus manifest.json, which lists the pages, and
 * supports undo and redo. Create starts an empty folder and Open loads and checks an existing
 * manifest. Every edit builds a new page array and hands it to Commit. Commit writes that array
 * before swapping it in and pushes the previous array onto the undo stack. Undo and Redo move
 * arrays between the two stacks in the same write-first order. File names stored in pages must be
 * bare names of existing, non-link files inside the folder.
 */
using System.Text.Json;

namespace Dordabex.Core;

/// <summary>
/// OriginalFile and CurrentFile are file names relative to DirectoryPath. AddFromFile sets both to
/// the same copy, and ReplaceImage changes only CurrentFile.
/// </summary>
public sealed record DocumentPage(Guid Id, string OriginalFile, string CurrentFile, string Name, int PixelWidth, int PixelHeight, double DpiX, double DpiY);

public sealed partial class DocumentSession
{
    /// <summary>
    /// Open accepts only Version 1 with a non-null page array.
    /// </summary>
    private sealed record Manifest(int Version, DocumentPage[] Pages);
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// Edits replace this array with a new one instead of changing it in place, so arrays held in
    /// history and future stay valid snapshots.
    /// </summary>
    private DocumentPage[] pages = [];
    private readonly Stack<DocumentPage[]> history = new(), future = new();
    public string DirectoryPath { get; }
    /// <summary>
    /// The read-only wrapper keeps callers from writing into the array that history may later hold.
    /// </summary>
    public IReadOnlyList<DocumentPage> Pages => Array.AsReadOnly(pages);
    public bool CanUndo => history.Count > 0;
    public bool CanRedo => future.Count > 0;
    private string ManifestPath => Path.Combine(DirectoryPath, "manifest.json");
    private DocumentSession(string directory) => DirectoryPath = Path.GetFullPath(directory);

    public static DocumentSession Create(string directory)
    {
        var session = new DocumentSession(directory);
        // The directory must exist before CheckDirectory reads its attributes. A folder that
        // already has a manifest is refused, and then an empty page list is written.
        Directory.CreateDirectory(session.DirectoryPath);
        session.CheckDirectory();
        if (File.Exists(session.ManifestPath)) throw new IOException("В этой папке уже есть документ.");
        session.Write([]);
        return session;
    }

    public static DocumentSession Open(string directory)
    {
        var session = new DocumentSession(directory);
        session.CheckDirectory();
        var info = new FileInfo(session.ManifestPath);
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Манифест не должен быть ссылкой.");
        // The size limit is checked before the text is read into memory.
        if (info.Length > 16L * 1024 * 1024)
            throw new InvalidDataException("Слишком большой манифест.");
        var data = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(session.ManifestPath)) ?? throw new InvalidDataException("Некорректный документ.");
        if (data.Version != 1 || data.Pages is null) throw new InvalidDataException("Неизвестный формат документа.");
        // Null pages map to a null id, so two nulls count as one id and are reported as a
        // duplicate. A single null is caught in the loop below.
        if (data.Pages.Select(p => p?.Id).Distinct().Count() != data.Pages.Length) throw new InvalidDataException("Повторяющиеся страницы.");
        foreach (var page in data.Pages)
        {
            if (page is null || page.Id == Guid.Empty) throw new InvalidDataException("Некорректная страница.");
            // ValidatePage throws ArgumentException, not InvalidDataException. Because every page
            // and both of its files are checked before pages is assigned, a bad manifest leaves no
            // half-loaded session.
            ValidatePage(page.Name, page.PixelWidth, page.PixelHeight, page.DpiX, page.DpiY);
            session.ResolveFile(page.OriginalFile);
            session.ResolveFile(page.CurrentFile);
        }
        session.pages = data.Pages;
        return session;
    }

    /// <summary>
    /// Walks from the document folder up to the root and rejects the path if any level is a reparse
    /// point.
    /// </summary>
    private void CheckDirectory()
    {
        var current = new DirectoryInfo(DirectoryPath);
        while (current != null)
        {
            if ((current.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Папка документа не должна быть ссылкой.");
            current = current.Parent;
        }
    }

    private string ResolveFile(string relative)
    {
        // Only a bare file name is allowed. "img.png" passes, while "a/b.png", "..", "C:x" and
        // rooted paths are rejected.
        if (string.IsNullOrWhiteSpace(relative) || relative != Path.GetFileName(relative) || relative.Contains('/') || relative.Contains('\\') || relative.Contains(':') || relative is "." or ".." || Path.IsPathRooted(relative))
            throw new InvalidDataException("Некорректный путь страницы.");
        var full = Path.Combine(DirectoryPath, relative);
        if (!File.Exists(full) || (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Файл страницы отсутствует или является ссылкой.");
        return full;
    }

    private static void ValidatePage(string name, int width, int height, double dpiX, double dpiY)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 240 || name.Any(char.IsControl))
            throw new ArgumentException("Введите название страницы длиной до 240 символов.");
        if (width <= 0 || height <= 0 || !double.IsFinite(dpiX) || !double.IsFinite(dpiY) || dpiX <= 0 || dpiY <= 0)
            throw new ArgumentException("Некорректные размеры или разрешение страницы.");
    }

    private string CopyImage(string source)
    {
        var extension = Path.GetExtension(source);
        // The extension includes its dot, so ".png" is 4 characters. A source with no extension
        // gives an empty string, which passes.
        if (extension.Length > 12 || extension.Any(c => !char.IsLetterOrDigit(c) && c != '.'))
            throw new ArgumentException("Некорректное расширение изображения.");
        // A fresh Guid in "N" form keeps copies from colliding. The overwrite flag set to false
        // makes File.Copy throw rather than replace an existing file.
        var file = Guid.NewGuid().ToString("N") + extension;
        File.Copy(source, Path.Combine(DirectoryPath, file), false);
        return file;
    }

    private void Commit(DocumentPage[] next)
    {
        // Write runs before any in-memory change, so if it throws, pages, history and future stay
        // as they were. Clearing future drops redo after a new edit.
        Write(next);
        history.Push(pages);
        future.Clear();
        pages = next;
    }

    private int Index(Guid id)
    {
        // Throws for an unknown id, and Remove relies on that to validate ids.
        var index = Array.FindIndex(pages, p => p.Id == id);
        if (index < 0) throw new ArgumentException("Страница не найдена.");
        return index;
    }

    /// <summary>
    /// The name is resolved again on each call, so a file that has vanished or become a link throws
    /// here.
    /// </summary>
    public string GetCurrentPath(Guid id) => ResolveFile(pages[Index(id)].CurrentFile);
    public DocumentPage AddFromFile(string sourcePath, string name, int width, int height, double dpiX, double dpiY)
    {
        ValidatePage(name, width, height, dpiX, dpiY);
        var copied = CopyImage(sourcePath);
        var page = new DocumentPage(Guid.NewGuid(), copied, copied, name, width, height, dpiX, dpiY);
        try
        {
            Commit([.. pages, page]);
            return page;
        }
        catch
        {
            // If Commit fails, the copied image is removed. Delete errors are swallowed so the
            // original exception is the one rethrown.
            try { File.Delete(Path.Combine(DirectoryPath, copied)); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }
    public DocumentPage ReplaceImage(Guid id, string sourcePath, int width, int height, double dpiX, double dpiY)
    {
        var index = Index(id);
        // The page keeps its name and OriginalFile; the existing name is re-checked along with the
        // new size and DPI.
        ValidatePage(pages[index].Name, width, height, dpiX, dpiY);
        var copied = CopyImage(sourcePath);
        var changed = pages[index] with { CurrentFile = copied, PixelWidth = width, PixelHeight = height, DpiX = dpiX, DpiY = dpiY };
        var copy = (DocumentPage[])pages.Clone();
        copy[index] = changed;
        try
        {
            Commit(copy);
            return changed;
        }
        catch
        {
            try { File.Delete(Path.Combine(DirectoryPath, changed.CurrentFile)); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }
    public void Rename(Guid id, string name)
    {
        var index = Index(id);
        var page = pages[index];
        ValidatePage(name, page.PixelWidth, page.PixelHeight, page.DpiX, page.DpiY);
        // An unchanged name returns early and adds no undo step.
        if (page.Name == name) return;
        var copy = (DocumentPage[])pages.Clone();
        copy[index] = page with { Name = name };
        Commit(copy);
    }
    public void Move(Guid id, int delta)
    {
        if (delta is not (-1 or 1)) throw new ArgumentException("Допустимо смещение на одну позицию.");
        var index = Index(id);
        var target = index + delta;
        // Moving the first page by -1 or the last page by +1 gives an out-of-range target and does
        // nothing.
        if (target < 0 || target >= pages.Length) return;
        var copy = (DocumentPage[])pages.Clone();
        (copy[index], copy[target]) = (copy[target], copy[index]);
        Commit(copy);
    }
    public void Reorder(IEnumerable<Guid> ids)
    {
        var wanted = ids.ToArray();
        // The new order must be a permutation of the current ids: same count, no repeats and no
        // unknown ids.
        if (wanted.Length != pages.Length
            || wanted.Distinct().Count() != pages.Length
            || wanted.Any(id => !pages.Any(p => p.Id == id)))
            throw new ArgumentException("Порядок должен содержать все страницы по одному разу.");
        // An identical order adds no undo step.
        if (wanted.SequenceEqual(pages.Select(p => p.Id))) return;
        var lookup = pages.ToDictionary(p => p.Id);
        Commit([.. wanted.Select(id => lookup[id])]);
    }
    public void MoveBefore(IEnumerable<Guid> ids, Guid? beforeId)
    {
        if (ids is null)
            throw new ArgumentException("Идентификаторы не указаны.");
        var movingIds = ids.ToArray();
        if (movingIds.Length == 0)
            throw new ArgumentException("Список перемещаемых страниц пуст.");
        if (movingIds.Distinct().Count() != movingIds.Length)
            throw new ArgumentException("Повторяющиеся страницы.");
        var allIds = pages.Select(p => p.Id).ToHashSet();
        if (movingIds.Any(id => !allIds.Contains(id)))
            throw new ArgumentException("Страница не найдена.");
        if (beforeId.HasValue && !allIds.Contains(beforeId.Value))
            throw new ArgumentException("Целевая страница не найдена.");
        var movingSet = movingIds.ToHashSet();
        // Moving pages before one of themselves is treated as no change.
        if (beforeId.HasValue && movingSet.Contains(beforeId.Value))
            return;
        // Moved pages keep their current relative order, not the order given in ids.
        var movingInOrder = pages.Where(p => movingSet.Contains(p.Id)).Select(p => p.Id).ToArray();
        var result = new List<Guid>(pages.Length);
        if (!beforeId.HasValue)
        {
            result.AddRange(pages.Where(p => !movingSet.Contains(p.Id)).Select(p => p.Id));
            result.AddRange(movingInOrder);
        }
        else
        {
            // With pages A B C D, moving [D, B] before C yields A, B, D, C.
            foreach (var page in pages)
            {
                if (page.Id == beforeId.Value)
                    result.AddRange(movingInOrder);
                if (!movingSet.Contains(page.Id))
                    result.Add(page.Id);
            }
        }
        // Reorder re-validates the result and skips the commit when the order is unchanged, for
        // example when moving the last page to the end.
        Reorder(result);
    }
    public void Remove(IEnumerable<Guid> ids)
    {
        // Repeated ids collapse into one. Each id is checked before anything changes, so one
        // unknown id throws and nothing is removed. An empty set adds no undo step.
        var remove = ids.ToHashSet();
        foreach (var id in remove) Index(id);
        if (remove.Count > 0) Commit([.. pages.Where(p => !remove.Contains(p.Id))]);
    }
    public bool Undo()
    {
        // Peek, then Write, then Pop: if Write fails, both stacks and pages are untouched.
        if (!history.TryPeek(out var old)) return false;
        Write(old);
        history.Pop();
        future.Push(pages);
        pages = old;
        return true;
    }

    public bool Redo()
    {
        // Mirrors Undo, taking from future and pushing the current array onto history.
        if (!future.TryPeek(out var old)) return false;
        Write(old);
        future.Pop();
        history.Push(pages);
        pages = old;
        return true;
    }
}
