using System.Text;

namespace Dordabex.Desktop;

/// <summary>Saves recognised text as plain UTF-8 text, or as RTF when the file name ends in .rtf.</summary>
internal static class TextExport
{
    public static void Save(string path, string text, bool overwrite)
    {
        var content = Path.GetExtension(path).Equals(".rtf", StringComparison.OrdinalIgnoreCase) ? Rtf(text) : text;
        using var stream = new FileStream(path, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write);
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        writer.Write(content);
    }

    /// <summary>Plain ASCII RTF: every other character, Cyrillic included, is a \uN escape.</summary>
    private static string Rtf(string text)
    {
        var rtf = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Times New Roman;}}\f0\fs24 ");
        foreach (var c in text.Replace("\r\n", "\n"))
            rtf.Append(c switch
            {
                '\\' or '{' or '}' => "\\" + c,
                '\n' => "\\par\n",
                '\t' => "\\tab ",
                < (char)128 => c.ToString(),
                _ => $"\\u{(short)c}?"
            });
        return rtf.Append('}').ToString();
    }
}
