/*
 * Finds, archives and restores scanner session folders that sit directly under a documents root by
 * moving each whole folder between that root and a separate recovery root. Preview only reports
 * candidates. ArchiveEmpty, Archive and Restore first call ValidateRoots, then screen a folder by
 * name, active session, destination collision and reparse points before one Directory.Move.
 * Eligibility comes from EvaluateCandidateFiles, which opens manifest.json through DocumentSession
 * and, for non-empty sessions, checks each page against a captured-files.json sidecar by external
 * file hash and by timestamps. The only state shared between calls is the read-only extension sets
 * and the path comparison mode.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Dordabex.Core;

namespace Dordabex.Engine;

/// <summary>
/// Cleanup of scanner sessions (drafts).
/// Archive and restore operations move whole session folders only after verification:
/// eligibility is determined exclusively from persisted artifacts.
/// </summary>
public static class DraftCleanup
{
    /// <summary>
    /// One sidecar record, with its JSON property names fixed by the attributes. For a session to
    /// pass, Path must be fully qualified, already normalized, outside the session folder and carry
    /// an allowed extension, Sha256 must be 64 hex characters, and Number must be from 1 to
    /// 999999999.
    /// </summary>
    public sealed record CapturedEntry(
        [property: JsonPropertyName("pageId")] Guid PageId,
        [property: JsonPropertyName("path")] string Path,
        [property: JsonPropertyName("sha256")] string Sha256,
        [property: JsonPropertyName("number")] int Number);

    /// <summary>
    /// Only Version 1 with a non-null Entries list is accepted; any other version fails the whole
    /// session.
    /// </summary>
    public sealed record SidecarModel(
        [property: JsonPropertyName("version")] int Version,
        [property: JsonPropertyName("entries")] List<CapturedEntry> Entries);

    /// <summary>
    /// Applies only to files inside a session folder, and only together with a GUID-N base name.
    /// Matching ignores case, so a 32-hex-digit name ending in ".JPG" passes.
    /// </summary>
    private static readonly HashSet<string> KnownImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff"
    };

    /// <summary>
    /// Applies to the external saved files named in the sidecar. Unlike the in-folder set, it also
    /// admits .pdf.
    /// </summary>
    private static readonly HashSet<string> AllowedExternalExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".tiff", ".tif", ".png", ".jpg", ".jpeg", ".bmp"
    };

    /// <summary>
    /// Case-insensitive on Windows and ordinal elsewhere. Every path equality and prefix test here
    /// uses it, as does the normalized-path check on sidecar entries.
    /// </summary>
    private static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// Lists candidates without changing anything on disk.
    /// </summary>
    public static IReadOnlyList<DraftCandidate> Preview(string documentsRoot, string? activeDirectory, DateTimeOffset now)
    {
        // A missing or empty root yields an empty list instead of the exception ValidateRoots
        // would throw. The reparse check below can still throw.
        if (string.IsNullOrEmpty(documentsRoot) || !Directory.Exists(documentsRoot))
            return Array.Empty<DraftCandidate>();

        CheckDirectoryReparse(documentsRoot);

        var root = new DirectoryInfo(documentsRoot);
        var candidates = new List<DraftCandidate>();

        foreach (var dir in root.EnumerateDirectories())
        {
            // Only folders named as a non-empty GUID in "N" form count as sessions; other folders
            // are ignored silently.
            if (!IsValidGuidNDirectoryName(dir.Name)) continue;
            if (IsSameDirectory(dir.FullName, activeDirectory)) continue;

            // Ignore junctions/symlinks in the root enumeration entirely
            if ((dir.Attributes & FileAttributes.ReparsePoint) != 0) continue;

            // Age uses persisted manifest.json mtime; skip sessions newer than 30 days
            var modifiedAt = GetDirectoryModifiedAt(dir.FullName);
            // Example: a manifest written 20 days before now is skipped, while one written 31 days
            // before is listed. A folder whose times cannot be read gets DateTimeOffset.MinValue
            // and so always counts as old.
            if (now - modifiedAt < TimeSpan.FromDays(30)) continue;

            // Compute total byte size
            long size = 0;
            // Only top-level files are summed, and reparse-point files are left out. An
            // enumeration error keeps whatever partial sum was reached.
            try
            {
                foreach (var file in dir.EnumerateFiles())
                {
                    if ((file.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    size += file.Length;
                }
            }
            catch { }

            // Load display name (first page) and proof
            var displayName = "Новый документ";
            // The fallback name stays when the session fails to open or has no pages.
            try
            {
                var session = DocumentSession.Open(dir.FullName);
                if (session.Pages.Count > 0) displayName = session.Pages[0].Name;
            }
            catch { }

            // Candidates are listed even when proof fails, so the caller can show the reason.
            // Nothing is moved here.
            var proof = EvaluateCandidate(dir.FullName, requireSavedProof: true);
            candidates.Add(new DraftCandidate(
                Path.GetFullPath(dir.FullName),
                displayName,
                modifiedAt,
                size,
                proof.Proof,
                proof.Reason));
        }

        // Newest first; ties are ordered by ordinal path so repeated previews give a stable order.
        return candidates
            .OrderByDescending(c => c.ModifiedAt)
            .ThenBy(c => c.DirectoryPath, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Archives provably-empty (Pages.Count == 0 with no sidecar) drafts.
    /// Non-empty or unprovable drafts are never archived automatically.
    /// </summary>
    public static int ArchiveEmpty(string documentsRoot, string recoveryRoot, string? activeDirectory)
    {
        // Invalid roots throw here. After this point, per-folder failures are swallowed and that
        // folder is simply not counted.
        ValidateRoots(documentsRoot, recoveryRoot, out var fullDocs, out var fullRec);

        var moved = 0;
        var root = new DirectoryInfo(fullDocs);

        foreach (var dir in root.EnumerateDirectories())
        {
            if (!IsValidGuidNDirectoryName(dir.Name)) continue;
            if (IsSameDirectory(dir.FullName, activeDirectory)) continue;

            var fullDirPath = dir.FullName;
            // The archived folder keeps its GUID-N name, which lets Restore move it back under the
            // same name.
            var targetPath = Path.Combine(fullRec, dir.Name);

            // Destination collision skip
            if (Directory.Exists(targetPath) || File.Exists(targetPath)) continue;

            // Document root hierarchy parents symlink checks
            if (!Directory.Exists(fullDirPath) || HasReparseHierarchy(fullDirPath)) continue;

            // Zero-image proof: exactly one entry (manifest.json); no images, no subdirectories
            var di = new DirectoryInfo(fullDirPath);
            // No 30-day age rule applies in this method, and EvaluateCandidate is not used. The
            // structural test below takes its place.
            try
            {
                var subdirs = di.GetDirectories();
                if (subdirs.Length > 0) continue;

                var files = di.GetFiles();
                if (files.Length != 1) continue;

                var singleFile = files[0];
                if (!string.Equals(singleFile.Name, "manifest.json", StringComparison.OrdinalIgnoreCase)) continue;
                if ((singleFile.Attributes & FileAttributes.ReparsePoint) != 0) continue;

                // Verify page count is zero via manifest
                var session = DocumentSession.Open(fullDirPath);
                // The manifest must also open and report zero pages. A folder holding only a
                // manifest that lists pages is left in place.
                if (session.Pages.Count != 0) continue;

                // If the move throws, the catch below skips the folder and it is not added to the
                // count.
                Directory.Move(fullDirPath, targetPath);
                moved++;
            }
            catch { }
        }

        return moved;
    }

    /// <summary>
    /// Archives a single draft directory with full verification.
    /// </summary>
    public static string Archive(string documentsRoot, string recoveryRoot, string? activeDirectory, string directory, DateTimeOffset now)
    {
        // Checks run in a fixed order and each failure throws a different exception type. The
        // caller therefore learns the first rule broken, and nothing is moved unless all of them
        // pass.
        ValidateRoots(documentsRoot, recoveryRoot, out var fullDocs, out var fullRec);

        if (string.IsNullOrWhiteSpace(directory))
            throw new ArgumentException("Папка сессии не указана.", nameof(directory));

        var fullDir = Path.GetFullPath(directory);
        // Example: with root C:\Docs, "C:\Docs\abc\" trims to C:\Docs\abc, whose parent is
        // C:\Docs, so it passes. C:\Docs\a\b fails because its parent is C:\Docs\a.
        if (!IsImmediateChild(fullDocs, fullDir))
            throw new ArgumentException($"Папка '{fullDir}' не является непосредственной сессией в '{fullDocs}'.", nameof(directory));

        var dirName = Path.GetFileName(fullDir);
        if (!IsValidGuidNDirectoryName(dirName))
            throw new ArgumentException($"Имя папки '{dirName}' не является допустимым GUID-N.", nameof(directory));

        if (!Directory.Exists(fullDir))
            throw new DirectoryNotFoundException($"Папка сессии не существует: {fullDir}");

        if (IsSameDirectory(fullDir, activeDirectory))
            throw new InvalidOperationException("Нельзя архивировать активную сессию.");

        var targetDir = Path.Combine(fullRec, dirName);
        if (Directory.Exists(targetDir) || File.Exists(targetDir))
            throw new IOException($"Целевая папка в архиве уже существует: {targetDir}");

        // Uses the same 30-day rule as Preview, so a folder that Preview skips by age cannot be
        // archived here.
        var modifiedAt = GetDirectoryModifiedAt(fullDir);
        if (now - modifiedAt < TimeSpan.FromDays(30))
            throw new InvalidOperationException("Сессия моложе 30 дней и не может быть архивирована.");

        // Re-evaluate eligibility against the current state
        var evaluation = EvaluateCandidate(fullDir, requireSavedProof: true);
        if (!evaluation.Proof)
            throw new InvalidOperationException($"Сессия не подлежит архивации: {evaluation.Reason}");

        // Directory.Move relocates the folder instead of copying it, so the source no longer
        // exists when this succeeds. The returned path is the new location.
        Directory.Move(fullDir, targetDir);
        return targetDir;
    }

    /// <summary>
    /// Restores an archived session directory after verification.
    /// </summary>
    public static string Restore(string documentsRoot, string recoveryRoot, string directory)
    {
        // Restore has no age check and no active-session check. It also asks only for structural
        // validity, not for a saved proof.
        ValidateRoots(documentsRoot, recoveryRoot, out var fullDocs, out var fullRec);

        if (string.IsNullOrWhiteSpace(directory))
            throw new ArgumentException("Папка сессии не указана.", nameof(directory));

        var fullDir = Path.GetFullPath(directory);
        if (!IsImmediateChild(fullRec, fullDir))
            throw new ArgumentException($"Папка '{fullDir}' не находится в папке восстановления '{fullRec}'.", nameof(directory));

        var dirName = Path.GetFileName(fullDir);
        if (!IsValidGuidNDirectoryName(dirName))
            throw new ArgumentException($"Имя папки '{dirName}' не является допустимым GUID-N.", nameof(directory));

        if (!Directory.Exists(fullDir))
            throw new DirectoryNotFoundException($"Папка сессии в архиве не существует: {fullDir}");

        var targetDir = Path.Combine(fullDocs, dirName);
        if (Directory.Exists(targetDir) || File.Exists(targetDir))
            throw new IOException($"Целевая папка в документах уже существует: {targetDir}");

        // Passing requires no reparse points, no subfolders, only manifest, sidecar and GUID-N
        // image files, and a manifest that opens. Hashes and timestamps are not checked.
        var evaluation = EvaluateCandidate(fullDir, requireSavedProof: false);
        if (!evaluation.Proof)
            throw new InvalidOperationException($"Сессия в архиве повреждена или не является допустимой: {evaluation.Reason}");

        Directory.Move(fullDir, targetDir);
        return targetDir;
    }

    // Evaluates candidate status defensively with try/catch wrapper
    private static (bool Proof, string? Reason) EvaluateCandidate(string directory, bool requireSavedProof = true)
    {
        // Only IO, access and argument exceptions become a failed proof, with a generic reason.
        // Any other exception reaches the caller.
        try
        {
            return EvaluateCandidateFiles(directory, requireSavedProof);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return (false, "Папка документа недоступна или изменилась. Все файлы сохранены.");
        }
    }

    /// <summary>
    /// Returns at the first failed rule with a reason string. (true, null) means every rule for the
    /// requested mode passed.
    /// </summary>
    private static (bool Proof, string? Reason) EvaluateCandidateFiles(string directory, bool requireSavedProof)
    {
        // Document root hierarchy parents symlink verification
        if (HasReparseHierarchy(directory))
            return (false, "Папка сессии или ее родительские папки содержат точки повторной обработки (ссылки).");

        var di = new DirectoryInfo(directory);
        if (!di.Exists)
            return (false, "Папка сессии не существует.");

        if (di.GetDirectories().Length > 0)
            return (false, "Обнаружены вложенные папки, архивация не разрешена.");

        var files = di.GetFiles();
        FileInfo? manifestFile = null;
        FileInfo? sidecarFile = null;

        // Every file must be the manifest, the sidecar or a GUID-N image. One reparse-point file
        // or one unknown file rejects the whole session.
        foreach (var f in files)
        {
            if ((f.Attributes & FileAttributes.ReparsePoint) != 0)
                return (false, $"Файл '{f.Name}' является точкой повторной обработки (ссылкой).");

            if (string.Equals(f.Name, "manifest.json", StringComparison.OrdinalIgnoreCase))
            {
                manifestFile = f;
                continue;
            }
            if (string.Equals(f.Name, "captured-files.json", StringComparison.OrdinalIgnoreCase))
            {
                sidecarFile = f;
                continue;
            }
            if (!IsGuidNImage(f.Name))
            {
                return (false, $"Обнаружен неизвестный или недопустимый файл: {f.Name}");
            }
        }

        if (manifestFile is null)
            return (false, "Файл манифеста manifest.json отсутствует.");

        DocumentSession session;
        // A manifest that exists but cannot be parsed becomes a failed proof carrying the
        // exception message, not a thrown error.
        try
        {
            session = DocumentSession.Open(directory);
        }
        catch (Exception ex)
        {
            return (false, $"Не удалось открыть сессию документа: {ex.Message}");
        }

        if (!requireSavedProof)
        {
            // A structurally valid session that opens is enough
            return (true, null);
        }

        // The manifest is known to exist by this point, so files.Length of 1 means it is the only
        // file. A sidecar or any image makes an empty draft ineligible.
        if (session.Pages.Count == 0)
        {
            // Empty draft must have nothing except manifest.json (no sidecar allowed)
            if (files.Length != 1)
                return (false, "Пустой черновик содержит дополнительные файлы или журнал захвата.");
            return (true, null);
        }

        if (sidecarFile is null)
            return (false, "Журнал захваченных файлов captured-files.json отсутствует.");

        // Sidecar size cap
        if (sidecarFile.Length > 4194304)
            return (false, "Журнал захваченных файлов превышает допустимый размер.");

        // The file is read only after the size cap has passed, so an oversized sidecar is never
        // loaded.
        SidecarModel? sidecar;
        try
        {
            var json = File.ReadAllText(sidecarFile.FullName);
            sidecar = JsonSerializer.Deserialize<SidecarModel>(json);
        }
        catch (Exception ex)
        {
            return (false, $"Ошибка чтения журнала captured-files.json: {ex.Message}");
        }

        if (sidecar is null || sidecar.Version != 1 || sidecar.Entries is null)
            return (false, "Некорректная версия или формат журнала captured-files.json.");

        // Keyed by page id. Every entry is validated even when no page refers to it, but a valid
        // entry with no matching page is simply ignored later.
        var entryMap = new Dictionary<Guid, CapturedEntry>();
        foreach (var entry in sidecar.Entries)
        {
            if (entry is null || entry.PageId == Guid.Empty)
                return (false, "Журнал содержит запись с пустым идентификатором страницы.");

            if (entryMap.ContainsKey(entry.PageId))
                return (false, "Журнал содержит повторяющиеся идентификаторы страниц.");

            // Path hygiene
            if (string.IsNullOrWhiteSpace(entry.Path) || !Path.IsPathFullyQualified(entry.Path) ||
                !string.Equals(entry.Path, Path.GetFullPath(entry.Path), PathComparison))
                return (false, $"Журнал содержит некорректный путь: {entry.Path}");

            // Allowed extension validation
            var ext = Path.GetExtension(entry.Path);
            // The full-path check above already rejects paths with ".." segments or relative
            // forms. A path without an extension gives an empty string, which is not in the set.
            if (!AllowedExternalExtensions.Contains(ext))
                return (false, $"Недопустимое расширение внешнего файла в журнале: {ext}");

            // Strict SHA-256 hex format
            if (string.IsNullOrWhiteSpace(entry.Sha256) || entry.Sha256.Length != 64 ||
                !entry.Sha256.All(Uri.IsHexDigit))
                return (false, "Журнал содержит некорректный хеш SHA-256.");

            // Strict number validation
            if (entry.Number < 1 || entry.Number > 999999999)
                return (false, "Журнал содержит некорректный номер страницы.");

            // Saved file must lie outside the session folder
            if (IsPathInside(directory, entry.Path))
                return (false, "Внешний сохраненный файл находится внутри папки сессии.");

            // An entry is stored only after all of its format checks pass.
            entryMap[entry.PageId] = entry;
        }

        // Each page in the manifest needs its own entry. The external file must exist, be a
        // non-empty non-link file with no linked parent folders, and hash to the recorded value.
        foreach (var page in session.Pages)
        {
            if (!entryMap.TryGetValue(page.Id, out var entry))
                return (false, $"Страница {page.Id} не сохранена в журнале captured-files.json.");

            if (!File.Exists(entry.Path))
                return (false, $"Внешний сохраненный файл не существует: {entry.Path}");

            var external = new FileInfo(entry.Path);
            // Hierarchical reparse symlink checks
            if ((external.Attributes & FileAttributes.ReparsePoint) != 0)
                return (false, $"Внешний сохраненный файл является ссылкой: {entry.Path}");

            if (external.Length == 0)
                return (false, $"Внешний сохраненный файл пуст: {entry.Path}");

            if (HasReparseHierarchy(Path.GetDirectoryName(entry.Path)!))
                return (false, $"Родительские папки внешнего файла содержат ссылки: {entry.Path}");

            // Compute exact SHA-256 hash
            string actualHash;
            try
            {
                actualHash = ComputeSha256(entry.Path);
            }
            catch (Exception ex)
            {
                return (false, $"Не удалось вычислить хеш внешнего файла: {ex.Message}");
            }

            // ComputeSha256 returns lowercase hex, and the comparison ignores case, so an
            // uppercase hash in the sidecar still matches.
            if (!string.Equals(actualHash, entry.Sha256, StringComparison.OrdinalIgnoreCase))
                return (false, $"Хеш внешнего файла не совпадает с журналом: {entry.Path}");
        }

        // Modified-after timestamps
        if (sidecarFile.LastWriteTimeUtc < manifestFile.LastWriteTimeUtc)
            return (false, "Манифест был изменен после сохранения журнала.");

        // Together with the manifest check above, this requires the sidecar to be at least as new
        // as everything it vouches for. Equal timestamps pass, and a page file written after the
        // sidecar fails.
        foreach (var page in session.Pages)
        {
            var currentPath = Path.Combine(directory, page.CurrentFile);
            var fi = new FileInfo(currentPath);
            if (!fi.Exists)
                return (false, $"Файл страницы не найден: {currentPath}");

            if (fi.LastWriteTimeUtc > sidecarFile.LastWriteTimeUtc)
                return (false, $"Файл страницы '{page.CurrentFile}' был изменен после сохранения журнала.");

            // Also check original file if different
            if (!string.IsNullOrEmpty(page.OriginalFile) && !string.Equals(page.OriginalFile, page.CurrentFile, StringComparison.OrdinalIgnoreCase))
            {
                var origPath = Path.Combine(directory, page.OriginalFile);
                var orig = new FileInfo(origPath);
                // A missing original file is accepted; only an original that exists and is newer
                // than the sidecar fails.
                if (orig.Exists && orig.LastWriteTimeUtc > sidecarFile.LastWriteTimeUtc)
                    return (false, $"Исходный файл страницы '{page.OriginalFile}' был изменен после сохранения журнала.");
            }
        }

        return (true, null);
    }

    /// <summary>
    /// Prefers the manifest's write time unless the manifest is missing or is a reparse point.
    /// Otherwise it falls back to the folder's own write time, and to MinValue when that also
    /// fails.
    /// </summary>
    private static DateTimeOffset GetDirectoryModifiedAt(string directory)
    {
        var manifestPath = Path.Combine(directory, "manifest.json");
        try
        {
            var fi = new FileInfo(manifestPath);
            if (fi.Exists && (fi.Attributes & FileAttributes.ReparsePoint) == 0)
                return new DateTimeOffset(fi.LastWriteTimeUtc, TimeSpan.Zero);
        }
        catch { }

        try
        {
            return new DateTimeOffset(new DirectoryInfo(directory).LastWriteTimeUtc, TimeSpan.Zero);
        }
        catch { return DateTimeOffset.MinValue; }
    }

    /// <summary>
    /// Both roots come out as full paths. The recovery root is created only after checks that it is
    /// not the same as or nested with the documents root and that none of its existing ancestors is
    /// a link.
    /// </summary>
    private static void ValidateRoots(string documentsRoot, string recoveryRoot, out string fullDocs, out string fullRecovery)
    {
        if (string.IsNullOrWhiteSpace(documentsRoot))
            throw new ArgumentException("Папка документов не указана.", nameof(documentsRoot));

        fullDocs = Path.GetFullPath(documentsRoot);
        if (!Directory.Exists(fullDocs))
            throw new DirectoryNotFoundException($"Папка документов не найдена: {fullDocs}");

        CheckDirectoryReparse(fullDocs);

        if (string.IsNullOrWhiteSpace(recoveryRoot))
            throw new ArgumentException("Папка восстановления не указана.", nameof(recoveryRoot));

        fullRecovery = Path.GetFullPath(recoveryRoot);
        if (IsSameOrNested(fullDocs, fullRecovery))
            throw new InvalidOperationException("Папка восстановления не должна совпадать или быть вложенной в папку документов.");

        var recParent = new DirectoryInfo(fullRecovery);
        while (recParent is not null)
        {
            if (recParent.Exists && (recParent.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Папка восстановления не должна быть ссылкой.");
            recParent = recParent.Parent;
        }

        if (!Directory.Exists(fullRecovery))
            Directory.CreateDirectory(fullRecovery);

        CheckDirectoryReparse(fullRecovery);
    }

    /// <summary>
    /// The "N" format is 32 hex digits without hyphens. Guid.Empty is rejected as well.
    /// </summary>
    private static bool IsValidGuidNDirectoryName(string name)
    {
        return name.Length == 32 && Guid.TryParseExact(name, "N", out var g) && g != Guid.Empty;
    }

    /// <summary>
    /// Needs a known image extension and a base name that passes the same GUID-N test used for
    /// folder names.
    /// </summary>
    private static bool IsGuidNImage(string fileName)
    {
        var ext = Path.GetExtension(fileName);
        if (!KnownImageExtensions.Contains(ext)) return false;

        var baseName = Path.GetFileNameWithoutExtension(fileName);
        return baseName.Length == 32 && Guid.TryParseExact(baseName, "N", out var g) && g != Guid.Empty;
    }

    /// <summary>
    /// Walks from the folder up to the filesystem root and throws at the first level that is
    /// missing or is a reparse point.
    /// </summary>
    private static void CheckDirectoryReparse(string dirPath)
    {
        var di = new DirectoryInfo(dirPath);
        while (di is not null)
        {
            if (!di.Exists)
                throw new DirectoryNotFoundException($"Папка не найдена: {di.FullName}");

            if ((di.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException($"Папка не должна быть ссылкой: {di.FullName}");

            di = di.Parent!;
        }
    }

    /// <summary>
    /// Same upward walk as CheckDirectoryReparse, but it returns a flag instead of throwing, and
    /// levels that do not exist are skipped.
    /// </summary>
    private static bool HasReparseHierarchy(string dirPath)
    {
        var di = new DirectoryInfo(dirPath);
        while (di is not null)
        {
            if (di.Exists && (di.Attributes & FileAttributes.ReparsePoint) != 0)
                return true;
            di = di.Parent!;
        }
        return false;
    }

    /// <summary>
    /// Trailing separators are trimmed, so "C:\Docs\x\" equals C:\Docs\x. A null or blank active
    /// directory never matches.
    /// </summary>
    private static bool IsSameDirectory(string pathA, string? pathB)
    {
        if (string.IsNullOrWhiteSpace(pathA) || string.IsNullOrWhiteSpace(pathB)) return false;
        var fullA = Path.GetFullPath(pathA).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var fullB = Path.GetFullPath(pathB).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Equals(fullA, fullB, PathComparison);
    }

    /// <summary>
    /// The added trailing separator stops false prefixes: "C:\Docs\" is not a prefix of
    /// "C:\Docs2\", so those two roots are allowed.
    /// </summary>
    private static bool IsSameOrNested(string pathA, string pathB)
    {
        var fullA = Path.GetFullPath(pathA).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var fullB = Path.GetFullPath(pathB).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return string.Equals(fullA, fullB, PathComparison) ||
               fullA.StartsWith(fullB, PathComparison) ||
               fullB.StartsWith(fullA, PathComparison);
    }

    /// <summary>
    /// Compares the normalized parent of the directory with the trimmed root. A grandchild or the
    /// root itself does not count.
    /// </summary>
    private static bool IsImmediateChild(string root, string directory)
    {
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var dirParent = Path.GetDirectoryName(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return string.Equals(dirParent, fullRoot, PathComparison);
    }

    /// <summary>
    /// A target equal to the folder itself also counts as inside. The trailing separator keeps
    /// C:\S\a from matching C:\S\ab\f.pdf.
    /// </summary>
    private static bool IsPathInside(string parentDir, string targetPath)
    {
        var fullParent = Path.GetFullPath(parentDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var fullTarget = Path.GetFullPath(targetPath);
        return string.Equals(fullParent.TrimEnd(Path.DirectorySeparatorChar), fullTarget, PathComparison) ||
               fullTarget.StartsWith(fullParent, PathComparison);
    }

    /// <summary>
    /// Streams the file with a 64 KiB buffer while allowing other readers, and returns 64 lowercase
    /// hex characters.
    /// </summary>
    private static string ComputeSha256(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        using var sha = System.Security.Cryptography.SHA256.Create();
        var hash = sha.ComputeHash(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
