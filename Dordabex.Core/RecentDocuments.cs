/*
 * Lists document folders directly under a documents root, newest first. Each subfolder named as a
 * non-empty 32-digit GUID becomes a RecentDocument. Its timestamp comes from the manifest or the
 * folder, and its name and page count come from DocumentSession.Open. Failures while opening
 * become a warning text rather than an exception, so one bad folder does not hide the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Dordabex.Core;

/// <summary>Immutable library projection. Product layers choose localized chrome.</summary>
public sealed record RecentDocument(
    string DirectoryPath,
    string Name,
    DateTimeOffset ModifiedAt,
    int PageCount,
    string? Warning);

public static class RecentDocuments
{
    /// <summary>Flat, ordinal scan of local document folders. Reparse points are skipped.</summary>
    public static IReadOnlyList<RecentDocument> List(string? documentsRoot, int limit = 15)
    {
        if (limit is < 1 or > 10000)
            throw new ArgumentOutOfRangeException(nameof(limit), "Лимит должен быть в диапазоне от 1 до 10000.");
        if (string.IsNullOrEmpty(documentsRoot) || !Directory.Exists(documentsRoot))
            return Array.Empty<RecentDocument>();
        var root = new DirectoryInfo(documentsRoot);
        // Walks from the root up through every ancestor, so a link anywhere in that chain stops
        // the scan with an exception.
        for (DirectoryInfo? walk = root; walk is not null; walk = walk.Parent)
            if ((walk.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Папка документов не должна быть ссылкой.");
        var documents = new List<RecentDocument>();
        foreach (var directory in root.EnumerateDirectories())
        {
            // Only folders named as 32 hex digits with no separators, not all zeros and not links
            // are considered; all others are skipped silently.
            if (directory.Name.Length != 32
                || !Guid.TryParseExact(directory.Name, "N", out var id)
                || id == Guid.Empty
                || (directory.Attributes & FileAttributes.ReparsePoint) != 0) continue;
            string path = Path.GetFullPath(directory.FullName);
            string manifest = Path.Combine(path, "manifest.json");
            DateTimeOffset modified;
            try
            {
                var file = new FileInfo(manifest);
                // The manifest's write time is preferred, and a missing or linked manifest falls
                // back to the folder's time.
                modified = file.Exists && (file.Attributes & FileAttributes.ReparsePoint) == 0
                    ? new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero)
                    : new DateTimeOffset(directory.LastWriteTimeUtc, TimeSpan.Zero);
            }
            catch
            {
                try
                {
                    modified = new DateTimeOffset(directory.LastWriteTimeUtc, TimeSpan.Zero);
                }
                catch
                {
                    // MinValue sorts such a document last.
                    modified = DateTimeOffset.MinValue;
                }
            }
            // These defaults remain when opening fails or the document has zero pages; otherwise
            // the first page's name is used.
            string name = "Новый документ";
            int pages = 0;
            string? warning = null;
            try
            {
                var document = DocumentSession.Open(path);
                pages = document.Pages.Count;
                if (pages > 0) name = document.Pages[0].Name;
            }
            catch (InvalidDataException exception)
            {
                // Messages of these two exception types are shown unchanged as the warning.
                warning = exception.Message;
            }
            catch (ArgumentException exception)
            {
                warning = exception.Message;
            }
            catch (FileNotFoundException)
            {
                // FileNotFoundException and DirectoryNotFoundException derive from IOException, so
                // their clauses must stay ahead of the IOException clause to keep these specific
                // messages.
                warning = "Манифест отсутствует.";
            }
            catch (DirectoryNotFoundException)
            {
                warning = "Папка документа не найдена.";
            }
            catch (UnauthorizedAccessException)
            {
                warning = "Отказано в доступе к документу.";
            }
            catch (JsonException)
            {
                warning = "Файл манифеста поврежден.";
            }
            catch (IOException)
            {
                warning = "Ошибка чтения документа.";
            }
            catch (Exception)
            {
                warning = "Документ поврежден или недоступен.";
            }
            documents.Add(new RecentDocument(path, name, modified, pages, warning));
        }
        // Ties on time are broken by ordinal path order so the result is stable, and the limit
        // applies after sorting, so the newest documents are the ones kept.
        return documents.OrderByDescending(d => d.ModifiedAt)
            .ThenBy(d => d.DirectoryPath, StringComparer.Ordinal)
            .Take(limit).ToArray();
    }
}
