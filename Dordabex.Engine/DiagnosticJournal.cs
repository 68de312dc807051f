/*
 * Appends one JSON line per operation to a small rotating diagnostic log and reads the log back as
 * text. Record builds an entry from the operation, outcome, optional page count, elapsed time, and
 * the exception type and HResult. It writes the entry under a lock and moves the current file into
 * two numbered backups when the next line would pass 256 KiB. ReadSnapshot takes the same lock and
 * joins the older backup, the newer backup and the current file in that order. Neither method lets
 * an exception escape: on failure the entry is dropped or a fixed status string is returned.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dordabex.Engine;

public sealed class DiagnosticJournal
{
    /// <summary>
    /// This limit applies to each of the three files and to a single entry, so the journal keeps at
    /// most about 768 KiB.
    /// </summary>
    private const int MaxFileSizeBytes = 256 * 1024;
    private const string CurrentFileName = "diagnostics.jsonl";
    private const string Backup1FileName = "diagnostics.jsonl.1";
    private const string Backup2FileName = "diagnostics.jsonl.2";
    private const string UnavailableStatus = "Журнал пока пуст или недоступен.";
    /// <summary>
    /// Null pages, elapsedMs, type and code are left out, which keeps lines short when there is no
    /// error.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
    /// <summary>
    /// Orders rotation, appends and reads within this instance only, since the lock object belongs
    /// to this instance.
    /// </summary>
    private readonly object _syncRoot = new();

    public DiagnosticJournal(string directory)
    {
        // A null directory becomes empty, which makes Record do nothing and ReadSnapshot return
        // the status text.
        DirectoryPath = directory ?? string.Empty;
    }

    public string DirectoryPath { get; }

    public void Record(DiagnosticOperation operation, DiagnosticOutcome outcome, int? pages = null, long? elapsedMs = null, Exception? error = null)
    {
        try
        {
            // Undefined enum values, such as an integer cast to the enum, are dropped instead of
            // logged.
            if (!Enum.IsDefined(operation) || !Enum.IsDefined(outcome))
                return;

            // Negative page counts and times are stored as absent instead of failing.
            if (pages is < 0)
                pages = null;

            if (elapsedMs is < 0)
                elapsedMs = null;

            int? errorCode = error?.HResult;

            // Only the exception type and HResult go into the entry, and its message and stack
            // trace are not written.
            string? typeName = error?.GetType().FullName ?? error?.GetType().Name;

            var entry = new
            {
                utc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                version = typeof(DiagnosticJournal).Assembly.GetName().Version?.ToString() ?? "1.0.0.0",
                os = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Windows" : RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "Linux" : "Other",
                arch = RuntimeInformation.ProcessArchitecture.ToString(),
                operation = operation.ToString(),
                outcome = outcome.ToString(),
                pages,
                elapsedMs,
                type = typeName,
                code = errorCode,
            };

            // Each entry ends in a newline, so the files are JSON Lines and ReadSnapshot can join
            // them.
            string json = JsonSerializer.Serialize(entry, JsonOptions) + "\n";
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(json);

            // Слишком длинная запись либо не имеет смысла для ротации, либо просит записать гигантский кусок в один файл.
            if (bytes.Length > MaxFileSizeBytes)
                return;

            lock (_syncRoot)
            {
                // This check sits inside the try, so an unusable directory silently skips logging.
                if (string.IsNullOrWhiteSpace(DirectoryPath))
                    return;

                if (!Directory.Exists(DirectoryPath))
                    Directory.CreateDirectory(DirectoryPath);

                string current = Path.Combine(DirectoryPath, CurrentFileName);
                string backup1 = Path.Combine(DirectoryPath, Backup1FileName);
                string backup2 = Path.Combine(DirectoryPath, Backup2FileName);

                // For example, a current file of 262000 bytes plus a 200-byte line gives 262200,
                // which exceeds 262144, so rotation runs first.
                long currentSize = File.Exists(current) ? new FileInfo(current).Length : 0;
                if (currentSize + bytes.Length > MaxFileSizeBytes)
                {
                    // Ротация: backup2 пропадает, backup1 становится backup2, current — backup1.
                    // Если current превысит лимит до конца совместимой записи, запись теряется без вылета.
                    if (File.Exists(backup2))
                        File.Delete(backup2);

                    if (File.Exists(backup1))
                        File.Move(backup1, backup2, true);

                    // The current file exists here: a missing file counts as 0 bytes and an entry
                    // never exceeds the limit, so rotation only runs when the file exists.
                    File.Move(current, backup1, true);
                }

                // Measures again after rotation and skips the append instead of letting the file
                // pass the limit.
                long sizeNow = File.Exists(current) ? new FileInfo(current).Length : 0;
                if (sizeNow + bytes.Length > MaxFileSizeBytes)
                    return;

                // FileShare.Read lets ReadSnapshot and other readers open the file during the
                // append.
                using var stream = new FileStream(current, FileMode.Append, FileAccess.Write, FileShare.Read);
                stream.Write(bytes, 0, bytes.Length);
            }
        }
        catch
        {
            // Любое исключение (диск недоступен, плохие пути) проглатывается:
            // журнал не должен менять поведение бизнес-операции.
        }
    }

    public string ReadSnapshot()
    {
        try
        {
            lock (_syncRoot)
            {
                if (string.IsNullOrWhiteSpace(DirectoryPath) || !Directory.Exists(DirectoryPath))
                    return UnavailableStatus;

                // Oldest file first, so the joined text is in chronological order.
                var parts = new[]
                {
                    Path.Combine(DirectoryPath, Backup2FileName),
                    Path.Combine(DirectoryPath, Backup1FileName),
                    Path.Combine(DirectoryPath, CurrentFileName),
                };

                var builder = new System.Text.StringBuilder();

                for (int i = 0; i < parts.Length; i++)
                {
                    string path = parts[i];

                    try
                    {
                        if (!File.Exists(path))
                            continue;

                        // Sharing ReadWrite lets the read proceed while another handle is
                        // appending.
                        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        // Each file adds at most 256 KiB, and any bytes past that are not read.
                        long length = Math.Min(stream.Length, MaxFileSizeBytes);
                        if (length <= 0)
                            continue;

                        var buffer = new byte[length];
                        int offset = 0;
                        // Read may return fewer bytes than requested, so this loops until the
                        // buffer is full or the file ends.
                        while (offset < length)
                        {
                            int read = stream.Read(buffer, offset, (int)(length - offset));
                            if (read <= 0)
                                break;

                            offset += read;
                        }

                        string text = System.Text.Encoding.UTF8.GetString(buffer, 0, offset);
                        if (string.IsNullOrWhiteSpace(text))
                            continue;

                        // Adds a newline when the previous text did not end with one, so entries
                        // from two files do not run together.
                        if (builder.Length > 0 && builder[^1] != '\n')
                            builder.Append('\n');

                        builder.Append(text);
                    }
                    catch
                    {
                        // Отдельная ошибка чтения не должна стирать остаток панели; двигаемся дальше.
                    }
                }

                return builder.Length > 0 ? builder.ToString() : UnavailableStatus;
            }
        }
        catch
        {
            return UnavailableStatus;
        }
    }
}
