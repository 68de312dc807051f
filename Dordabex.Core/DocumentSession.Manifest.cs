using System.Text.Json;

namespace Dordabex.Core;

public sealed partial class DocumentSession
{
    /// <summary>
    /// Writes the manifest to a temporary file and moves it over manifest.json, so a failed write
    /// leaves the old manifest as it was.
    /// </summary>
    private void Write(DocumentPage[] next)
    {
        var temporary = ManifestPath + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, new Manifest(1, next), Json);
                stream.Flush(true);
            }
            File.Move(temporary, ManifestPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
