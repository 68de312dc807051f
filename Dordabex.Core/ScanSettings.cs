using System.Text.RegularExpressions;

namespace Dordabex.Core;

/// <summary>Index order is the order of the format picker: 0 is PDF and 1 is TIFF.</summary>
public enum ExportFormat { Pdf, Tiff, Jpeg, Png, Bmp }

public enum ScanSource { Flatbed, Feeder, AutomaticFeeder, AutomaticDuplex }

/// <summary>Index order is the order of the colour picker.</summary>
public enum ScanColor { Color, Gray, BlackWhite }

/// <summary>
/// Everything one scan and one save need. The worker receives it as JSON, and the settings
/// stores keep it as JSON.
/// </summary>
public sealed partial record ScanSettings
{
    public string DeviceKey { get; init; } = "";
    public ScanSource Source { get; init; } = ScanSource.Flatbed;
    public ScanColor Color { get; init; } = ScanColor.Color;
    public int Dpi { get; init; } = 200;
    public double WidthMm { get; init; } = 210;
    public double HeightMm { get; init; } = 297;
    public bool CaptureFullArea { get; init; }
    public int Brightness { get; init; }
    public int Contrast { get; init; }
    public bool NativeUi { get; init; }
    public bool Deskew { get; init; }
    public bool SkipBlank { get; init; }
    public string FilenameTemplate { get; init; } = "Скан_<###>";
    public string OutputFolder { get; init; } = "";
    public int NextNumber { get; init; } = 1;
    public ExportFormat Format { get; init; } = ExportFormat.Pdf;
    public int Quality { get; init; } = 90;
    public bool SearchablePdf { get; init; }
    public bool CompressPdf { get; init; }
    public bool AutoSave { get; init; } = true;
    public string OcrLanguage { get; init; } = "rus+eng";

    private string Extension => Format switch
    {
        ExportFormat.Pdf => ".pdf",
        ExportFormat.Tiff => ".tiff",
        ExportFormat.Jpeg => ".jpg",
        ExportFormat.Png => ".png",
        _ => ".bmp"
    };

    /// <summary>Throws ArgumentException with a message for the user on the first bad value.</summary>
    public void Validate()
    {
        if (!Enum.IsDefined(Source) || !Enum.IsDefined(Color) || !Enum.IsDefined(Format))
            throw new ArgumentException("Неизвестный источник, цвет или формат.");
        if (Dpi is < 50 or > 1200) throw new ArgumentException("Разрешение должно быть от 50 до 1200 dpi.");
        if (!(WidthMm is >= 10 and <= 500) || !(HeightMm is >= 10 and <= 500))
            throw new ArgumentException("Размер листа должен быть от 10 до 500 мм.");
        if (Brightness is < -100 or > 100 || Contrast is < -100 or > 100)
            throw new ArgumentException("Яркость и контраст должны быть от -100 до 100.");
        if (Quality is < 1 or > 100) throw new ArgumentException("Качество JPEG должно быть от 1 до 100%.");
        if (NextNumber is < 1 or > 999_999_999) throw new ArgumentException("Следующий номер должен быть от 1 до 999999999.");
        if (OcrLanguage is not ("rus" or "eng" or "rus+eng")) throw new ArgumentException("Неизвестный язык OCR.");
        if (string.IsNullOrWhiteSpace(FilenameTemplate) || FilenameTemplate.Length > 200)
            throw new ArgumentException("Введите шаблон имени файла длиной до 200 символов.");
        var name = Expand(DateTime.Now);
        if (name.Trim() is "" or "." or ".." || name.IndexOfAny(InvalidNameChars) >= 0 || name.Any(char.IsControl))
            throw new ArgumentException("Шаблон имени содержит недопустимые символы. Используйте <###>, <D> и <T>.");
    }

    /// <summary>
    /// Expands &lt;###&gt; to NextNumber padded to the count of #, &lt;D&gt; to yyyy-MM-dd and &lt;T&gt;
    /// to HH-mm-ss, and appends the format's extension.
    /// </summary>
    public string NextFilename(DateTime? time = null) => Expand(time ?? DateTime.Now) + Extension;

    private string Expand(DateTime time) => Counter().Replace(FilenameTemplate, m => NextNumber.ToString(new string('0', m.Length - 2)))
        .Replace("<D>", time.ToString("yyyy-MM-dd")).Replace("<T>", time.ToString("HH-mm-ss"));

    // The Windows set, so a name made here is valid on every system.
    private static readonly char[] InvalidNameChars = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    [GeneratedRegex("<#+>")]
    private static partial Regex Counter();
}
