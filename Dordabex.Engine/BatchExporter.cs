/*
 * Checks a batch of page groups against a document session and its settings, then exports each
 * group to its own PDF in the output folder. PreviewFiles does every check and works out one
 * destination path per group in group order, without writing anything. ExportAsync copies the
 * groups, calls PreviewFiles with one fixed timestamp, and then exports the groups one at a time
 * through the engine. It stops at cancellation or at the first recognised failure and reports the
 * files finished so far. Path checks use ordinal comparison, ignoring case only on Windows.
 */
using System.Collections.Concurrent;
using Dordabex.Core;

namespace Dordabex.Engine;

public static class BatchExporter
{
    /// <summary>
    /// On Windows, paths that differ only in letter case name the same file, so comparisons ignore
    /// case there; this field and PathComparer must agree so that set lookups and direct equality
    /// checks give the same answer.
    /// </summary>
    private static readonly StringComparison PathComparison = OperatingSystem.IsWindows()
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;

    private static readonly StringComparer PathComparer = OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;

    public static IReadOnlyList<string> PreviewFiles(
        DocumentSession session,
        IReadOnlyList<BatchGroup> groups,
        ScanSettings settings,
        DateTime exportTime)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(settings);

        // Settings are checked as PDF whatever format was requested, because ExportAsync always
        // writes PDF; the same copy later builds the filenames, so the previewed names are the
        // ones the export writes.
        var validationSettings = settings with { Format = ExportFormat.Pdf };
        validationSettings.Validate();

        if (string.IsNullOrWhiteSpace(settings.OutputFolder))
            throw new ArgumentException("Папка для экспорта не указана.", nameof(settings));

        // Resolves a relative folder against the current directory so that every later comparison
        // works on absolute paths.
        var expectedOutputDir = Path.GetFullPath(settings.OutputFolder);
        if (!Directory.Exists(expectedOutputDir))
            throw new DirectoryNotFoundException($"Папка для экспорта не существует: {expectedOutputDir}");

        // Reparse points (symlinks, junctions) are rejected in the output and session paths.
        CheckNoLinks(expectedOutputDir);
        CheckNoLinks(session.DirectoryPath);

        // Page ids are copied into arrays so the later checks and the duplicate scan all walk the
        // same fixed contents.
        var normalizedGroups = new (int Number, Guid[] PageIds)[groups.Count];
        for (int i = 0; i < groups.Count; i++)
        {
            var g = groups[i];
            if (g == null)
                throw new ArgumentException($"Группа с индексом {i} равна null.", nameof(groups));
            // Numbers must run 1..n in list order; for groups numbered 1, 2, 4, index 2 fails
            // because it expects 3.
            if (g.Number != i + 1)
                throw new ArgumentException($"Группы должны быть непрерывными и начинаться с 1. Ожидалось {i + 1}, получено {g.Number}.", nameof(groups));
            if (g.PageIds == null || g.PageIds.Count == 0)
                throw new ArgumentException($"Группа {g.Number} не содержит страниц.", nameof(groups));

            normalizedGroups[i] = (g.Number, g.PageIds.ToArray());
        }

        // Rejects an output folder that is the session folder, lies inside it, or contains it.
        if (PathsConflict(expectedOutputDir, session.DirectoryPath))
            throw new InvalidOperationException("Папка вывода конфликтует с рабочей папкой сессии (защита исходных данных).");

        // Indexes the session pages by id; the membership check below uses it to tie each
        // requested id to a session page.
        var sessionPagesById = new Dictionary<Guid, DocumentPage>();
        foreach (var page in session.Pages)
        {
            sessionPagesById[page.Id] = page;
            // Each page's current file must exist, contain no links on its path, and sit in a
            // folder that does not overlap the output folder.
            var currentPath = session.GetCurrentPath(page.Id);
            CheckNoLinks(currentPath);

            if (string.IsNullOrWhiteSpace(currentPath) || !File.Exists(currentPath))
                throw new FileNotFoundException($"Файл страницы сессии не найден: {currentPath}", currentPath);

            var pageDir = Path.GetDirectoryName(Path.GetFullPath(currentPath));
            if (!string.IsNullOrEmpty(pageDir) && PathsConflict(expectedOutputDir, pageDir))
                throw new InvalidOperationException("Папка вывода конфликтует с хранилищем страниц сессии.");
        }

        // One set across all groups, so a page may appear in only one group of the batch.
        var exportedPageIds = new HashSet<Guid>();
        foreach (var (number, pageIds) in normalizedGroups)
        {
            foreach (var pageId in pageIds)
            {
                if (pageId == Guid.Empty)
                    throw new ArgumentException($"Группа {number} содержит пустой идентификатор страницы (Guid.Empty).", nameof(groups));

                if (!exportedPageIds.Add(pageId))
                    throw new ArgumentException($"Идентификатор страницы {pageId} дублируется в пакете экспорта.", nameof(groups));

                if (!sessionPagesById.ContainsKey(pageId))
                    throw new ArgumentException($"Идентификатор страницы {pageId} не принадлежит текущей сессии.", nameof(groups));
            }
        }

        var resolved = new List<string>(normalizedGroups.Length);
        var resolvedCanonicalPaths = new HashSet<string>(PathComparer);

        for (int i = 0; i < normalizedGroups.Length; i++)
        {
            // The sum is done in long so that NextNumber plus the index cannot overflow int before
            // it meets the cap; with NextNumber 999999998 and three groups, the third gives
            // 1000000000 and throws.
            long pathPreviewNumber = (long)settings.NextNumber + i;
            if (pathPreviewNumber > 999999999)
                throw new ArgumentOutOfRangeException(nameof(settings), $"Превышен максимальный номер документа (999999999).");

            // Each group gets its own number but shares exportTime, so the names in one batch
            // differ only where the number enters them.
            var groupSettings = validationSettings with { NextNumber = (int)pathPreviewNumber };
            var filename = groupSettings.NextFilename(exportTime);
            // The full path gives the duplicate set and the equality checks one canonical form to
            // compare.
            var destPath = Path.GetFullPath(Path.Combine(expectedOutputDir, filename));

            // Reparse points in the destination path or any parent directory are rejected.
            CheckNoLinks(destPath);

            // Reserve early in resolvedCanonicalPaths to catch same-batch duplicates
            if (!resolvedCanonicalPaths.Add(destPath))
                throw new ArgumentException($"Шаблон имени файла создает дублирующиеся пути в пакете: {destPath}", nameof(settings));

            // An existing file or directory at the destination is refused, so the export never
            // overwrites anything on disk.
            if (File.Exists(destPath))
                throw new InvalidOperationException($"Файл уже существует (коллизия): {destPath}");

            if (Directory.Exists(destPath))
                throw new InvalidOperationException($"Целевой путь уже существует как каталог: {destPath}");

            // Ensure destPath is not an original session source file
            foreach (var page in session.Pages)
            {
                var sourcePath = Path.GetFullPath(session.GetCurrentPath(page.Id));
                if (string.Equals(sourcePath, destPath, PathComparison))
                    throw new InvalidOperationException($"Целевой файл совпадает с файлом страницы сессии: {destPath}");
            }

            resolved.Add(destPath);
        }

        // Index i of the result belongs to group i; ExportAsync pairs paths with groups by index.
        return resolved.AsReadOnly();
    }

    public static async Task<BatchResult> ExportAsync(
        ScanEngine engine,
        DocumentSession session,
        IReadOnlyList<BatchGroup> groups,
        ScanSettings settings,
        CancellationToken token = default,
        IProgress<DocumentProgress>? progress = null,
        DateTime? exportTime = null)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(settings);

        // One timestamp serves both the preview and the export, so the names checked are the names
        // written.
        var fixedExportTime = exportTime ?? DateTime.Now;

        // The snapshot guards against changes to the caller's lists during the await; a null page
        // list becomes an empty array, and PreviewFiles rejects that as an empty group.
        var groupSnapshots = new BatchGroup[groups.Count];
        for (int i = 0; i < groups.Count; i++)
        {
            var g = groups[i];
            if (g == null)
                throw new ArgumentException($"Группа с индексом {i} равна null.", nameof(groups));
            groupSnapshots[i] = new BatchGroup(g.Number, g.PageIds?.ToArray() ?? Array.Empty<Guid>());
        }

        // Every output path is checked and planned before anything is written.
        var plannedPaths = PreviewFiles(session, groupSnapshots, settings, fixedExportTime);

        // With no groups, PreviewFiles has still checked the settings and folders; the result is
        // empty and names no failed group.
        if (groupSnapshots.Length == 0)
            return new BatchResult(Array.Empty<string>(), null, null, false);

        var pdfSettings = settings with { Format = ExportFormat.Pdf };
        var completedFiles = new List<string>(groupSnapshots.Length);
        var total = groupSnapshots.Length;

        for (int i = 0; i < groupSnapshots.Length; i++)
        {
            var group = groupSnapshots[i];

            var destination = plannedPaths[i];
            // This matches pathPreviewNumber for the same index, and PreviewFiles has already
            // capped it at 999999999, so the int sum cannot overflow.
            var groupSettings = pdfSettings with { NextNumber = settings.NextNumber + i };

            // Checked before each group starts; the result names the group that was not exported
            // and passes true, while files already written stay on disk.
            if (token.IsCancellationRequested)
                return new BatchResult(completedFiles.AsReadOnly(), group.Number, "Операция остановлена. Готовые PDF сохранены.", true);

            try
            {
                await engine.ExportAsync(session, group.PageIds, destination, groupSettings, token, false)
                            .ConfigureAwait(false);
            }
            catch (OperationCanceledException ex)
            {
                // A cancellation that did not come from this token is reported with false as the
                // last argument.
                return new BatchResult(completedFiles.AsReadOnly(), group.Number, ex.Message, token.IsCancellationRequested);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException)
            {
                return new BatchResult(completedFiles.AsReadOnly(), group.Number, ex.Message, false);
            }

            // Success: append filename to physical completed list and report progress
            completedFiles.Add(destination);

            // A path is added only after the engine returns, so the count reflects fully exported
            // files only.
            progress?.Report(new DocumentProgress("PDF documents", completedFiles.Count, total));
        }

        progress?.Report(new DocumentProgress("Сохранено", total, total));

        return new BatchResult(completedFiles.AsReadOnly(), null, null, false);
    }

    /// <summary>
    /// Trailing separators are trimmed so "out/" and "out" compare equal; a root "/" trims to "",
    /// so "/" then prefixes every absolute child and counts as an ancestor of all of them.
    /// </summary>
    private static bool IsSameOrAncestor(string parent, string child)
    {
        parent = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        child = Path.GetFullPath(child).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        if (string.Equals(parent, child, PathComparison))
            return true;

        // Ensure complete path segment boundary (no sibling prefix collisions like /tmp/export vs /tmp/export2)
        return child.StartsWith(parent + Path.DirectorySeparatorChar, PathComparison) ||
               child.StartsWith(parent + Path.AltDirectorySeparatorChar, PathComparison);
    }

    /// <summary>
    /// Walks from the full path up to the root, where GetDirectoryName returns null, and checks
    /// every segment that exists. Missing segments are skipped, so a destination file that is not
    /// yet created passes; other errors, such as access denial, propagate.
    /// </summary>
    private static void CheckNoLinks(string path)
    {
        var current = Path.GetFullPath(path);

        while (current != null)
        {
            try
            {
                var attrs = File.GetAttributes(current);
                // Explicitly reject any path containing a symbolic link or junction.
                if ((attrs & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Путь экспорта или исходника содержит ссылку. Выберите обычную папку.");
            }
            catch (FileNotFoundException)
            {
                // Path segment missing, continue upward
            }
            catch (DirectoryNotFoundException)
            {
                // Parent missing, continue upward
            }

            current = Path.GetDirectoryName(current);
        }
    }

    /// <summary>
    /// Symmetric: true when the paths are equal or either one contains the other.
    /// </summary>
    private static bool PathsConflict(string pathA, string pathB)
    {
        return IsSameOrAncestor(pathA, pathB) || IsSameOrAncestor(pathB, pathA);
    }
}
