/*
 * Keeps a queue on disk of files waiting to be uploaded, with one folder per item under a root
 * directory. Each folder holds a copy of the file named data and a JSON manifest with the name,
 * account, size, SHA-256 hash and creation time. Enqueue copies the file and writes the manifest
 * last. GetPending skips folders without a manifest, checks size and hash again, and returns one
 * account's items in creation order. Complete deletes an item once it is sent, and Rename rewrites
 * its manifest through a temporary file. All file work runs under one lock, and the paths that are
 * walked are checked for reparse points.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace Dordabex.Engine;

/// <summary>
/// Path points at the queued copy inside the outbox, not at the original file, and CreatedAt comes
/// from the manifest.
/// </summary>
public sealed record QueuedUpload(Guid Id, string Path, string Name, string AccountId, DateTimeOffset CreatedAt = default);
public sealed class CloudOutbox
{
    /// <summary>
    /// Resolves the directory to an absolute path once, so every Folder result is rooted. It
    /// creates the directory if needed, rejects a reparse point, and on Linux limits access to
    /// owner read, write and execute.
    /// </summary>
    public CloudOutbox(string directory) { root = System.IO.Path.GetFullPath(directory); System.IO.Directory.CreateDirectory(root); CheckPath(root); if (OperatingSystem.IsLinux()) System.IO.File.SetUnixFileMode(root, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead); }
    public Guid Enqueue(string localPath, string accountId)
    {
        CheckAccount(accountId); var name = System.IO.Path.GetFileName(localPath); CheckName(name);
        // Counting stops at 1001 entries, so a huge root is not walked in full. At 1000
        // subfolders, including ones that are not queue items, new entries are refused.
        // FileShare.Read keeps other writers out while the source is copied, and its size must be
        // 1 to 1073741824 bytes.
        lock (gate) { CheckPath(root); if (System.IO.Directory.EnumerateDirectories(root).Take(1001).Count() >= 1000) throw new IOException("В очереди уже 1000 файлов. Сначала завершите отправку."); using var source = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read); if (source.Length <= 0 || source.Length > 1073741824) throw new IOException("Очередь принимает непустые файлы до 1 ГБ.");
            var id = Guid.NewGuid(); var directory = Folder(id); System.IO.Directory.CreateDirectory(directory); if (OperatingSystem.IsLinux()) System.IO.File.SetUnixFileMode(directory, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
            // CreateNew fails instead of overwriting, and Flush(true) pushes the data to disk
            // before the manifest exists.
            var data = System.IO.Path.Combine(directory, "data"); var manifest = System.IO.Path.Combine(directory, "manifest.json"); try { using (var output = new FileStream(data, FileMode.CreateNew, FileAccess.Write)) { source.CopyTo(output); output.Flush(true); }
                // The hash is taken from the stored copy, not the source, so GetPending later
                // checks against what was actually queued. If anything fails, both files and the
                // folder are removed and the exception is rethrown.
                using var copied = System.IO.File.OpenRead(data); var info = new Manifest(name, accountId, copied.Length, Convert.ToHexString(SHA256.HashData(copied)), DateTimeOffset.UtcNow); using (var metadata = new FileStream(manifest, FileMode.CreateNew, FileAccess.Write)) { JsonSerializer.Serialize(metadata, info); metadata.Flush(true); } return id; } catch { File.Delete(manifest); File.Delete(data); Directory.Delete(directory); throw; } }
    }
    public IReadOnlyList<QueuedUpload> GetPending(string accountId)
    {
        // Each manifest is parsed and its account and name are checked before the account filter
        // runs, so a damaged item from any account stops the whole listing.
        CheckAccount(accountId); lock (gate){CheckPath(root); var result=new List<(QueuedUpload item,DateTimeOffset created)>();
        // Folders whose names are not GUIDs in the N format are ignored.
        foreach(var entry in System.IO.Directory.EnumerateDirectories(root)){ if(!Guid.TryParseExact(System.IO.Path.GetFileName(entry),"N",out var id)) continue; CheckPath(entry);
         // A folder without manifest.json is an unfinished Enqueue and is skipped. Manifests over
         // 4096 bytes are rejected before they are read. The data file must match the stored size
         // and SHA-256, so for example one appended byte makes the lengths differ and halts the
         // listing.
         var manifestPath=System.IO.Path.Combine(entry,"manifest.json"); if(!File.Exists(manifestPath)) continue; CheckPath(manifestPath); if(new FileInfo(manifestPath).Length>4096) throw new InvalidDataException("Повреждена очередь Диска. Файлы сохранены."); Manifest info; try{info=JsonSerializer.Deserialize<Manifest>(File.ReadAllText(manifestPath));}catch(JsonException){throw new InvalidDataException("Повреждено описание файла в очереди. Файл сохранён.");} if(info==null)throw new InvalidDataException("Нет описания файла в очереди."); CheckAccount(info.AccountId); CheckName(info.Name); if(info.AccountId!=accountId) continue; var data=System.IO.Path.Combine(entry,"data"); CheckPath(data);using var input=File.OpenRead(data); if(info.Size<=0||info.Size>1073741824||input.Length!=info.Size||info.Sha256!=Convert.ToHexString(SHA256.HashData(input))) throw new InvalidDataException("Файл в очереди изменён. Отправка остановлена, оригинал сохранён.");
         result.Add((new QueuedUpload(id,data,info.Name,info.AccountId,info.CreatedAt),info.CreatedAt)); }
        // Sorted oldest first by the CreatedAt value in the manifest.
        return result.OrderBy(x=>x.created).Select(x=>x.item).ToArray(); }
    }
    public void Complete(Guid id)
    {
        // All three paths are checked before anything is deleted, and an unknown id makes
        // GetAttributes throw. The manifest is deleted first, so an interrupted removal leaves a
        // folder that GetPending skips.
        lock (gate){CheckPath(root); var directory=Folder(id); CheckPath(directory); foreach(var part in new[]{"manifest.json","data"})CheckPath(System.IO.Path.Combine(directory,part)); File.Delete(System.IO.Path.Combine(directory,"manifest.json")); File.Delete(System.IO.Path.Combine(directory,"data")); Directory.Delete(directory);}
    }
    public void Rename(Guid id, string name)
    {
        // The updated record is written to a uniquely named temporary file in the same folder and
        // then moved over manifest.json with overwrite. Readers therefore see either the old
        // manifest or the new one, and finally removes the temporary file if the move did not
        // happen.
        CheckName(name); lock (gate){CheckPath(root);var directory=Folder(id);CheckPath(directory);var metadata=System.IO.Path.Combine(directory,"manifest.json");CheckPath(metadata);if(new FileInfo(metadata).Length>4096)throw new InvalidDataException("Повреждено описание очереди.");var info=JsonSerializer.Deserialize<Manifest>(File.ReadAllText(metadata))??throw new InvalidDataException("Нет описания очереди.");var temp=System.IO.Path.Combine(directory,Guid.NewGuid().ToString("N")+".tmp");try{using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write)){JsonSerializer.Serialize(output,info with{Name=name});output.Flush(true);}File.Move(temp,metadata,true);}finally{if(File.Exists(temp))File.Delete(temp);}}
    }
    /// <summary>
    /// The folder name is the GUID as 32 hex digits without dashes, which is the form GetPending
    /// parses.
    /// </summary>
    string Folder(Guid id)=>System.IO.Path.Combine(root,id.ToString("N"));
    /// <summary>
    /// Throws for symbolic links, junctions and other reparse points, and a missing path throws
    /// from GetAttributes.
    /// </summary>
    static void CheckPath(string path){if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Ссылки на внешние файлы в очереди запрещены.");}
    /// <summary>
    /// An account id must be 1 to 80 ASCII digits.
    /// </summary>
    static void CheckAccount(string id){if(string.IsNullOrEmpty(id)||id.Length>80||id.Any(c=>!char.IsAsciiDigit(c)))throw new ArgumentException("Некорректный аккаунт очереди.");}
    /// <summary>
    /// A name must be a single file name of at most 240 characters, with no separators, reserved
    /// Windows characters or control characters, and it must not be . or ..
    /// </summary>
    static void CheckName(string name){if(string.IsNullOrWhiteSpace(name)||name.Length>240||name=="."||name==".."||name.Any(c=>char.IsControl(c)||"\\/:*?\"<>|".Contains(c)))throw new ArgumentException("Некорректное имя файла очереди.");}
    /// <summary>
    /// gate serializes all queue operations on this instance, and Manifest is the JSON shape stored
    /// for each item.
    /// </summary>
    readonly string root;readonly object gate=new();sealed record Manifest(string Name,string AccountId,long Size,string Sha256,DateTimeOffset CreatedAt);
}
