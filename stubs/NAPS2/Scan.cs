// Stand-in for the scanning part of the NAPS2 SDK, which NuGet does not serve here. Only the members
// that Dordabex calls, written from its callers.
using NAPS2.Images;
using NAPS2.Ocr;

namespace NAPS2.Scan
{
    public sealed class ScanningContext(ImageContext imageContext) : IDisposable
    {
        public ImageContext ImageContext => imageContext;
        public FileStorageManager? FileStorageManager { get; set; }
        public IOcrEngine? OcrEngine { get; set; }

        /// <summary>
        /// The 32-bit TWAIN worker is a Windows program; on these machines there is none to set
        /// up, and the scan controller refuses to scan anyway.
        /// </summary>
        public void SetUpWin32Worker() => throw new PlatformNotSupportedException("32-битный TWAIN доступен только в Windows.");

        public void Dispose() { }
    }

    /// <summary>The folder where temporary image and PDF files are written.</summary>
    public sealed class FileStorageManager(string folderPath)
    {
        public string FolderPath => folderPath;
    }

    // What follows is a plain stand-in for the TWAIN scanning API: no TWAIN device or driver
    // manager exists on these machines, so the controller refuses every call, and the worker that
    // uses it keeps its own Windows check in front of it.
    public enum Driver { Twain }

    public enum TwainDsm { New, Old, Legacy }

    public enum PaperSource { Flatbed, Feeder, Duplex }

    public enum BitDepth { Color, Grayscale, BlackAndWhite }

    public sealed class TwainOptions
    {
        public TwainDsm Dsm { get; set; }
    }

    public sealed record ScanDevice(Driver Driver, string ID, string Name);

    public sealed class ScanOptions
    {
        public Driver Driver { get; set; }
        public TwainOptions TwainOptions { get; set; } = new();
        public ScanDevice? Device { get; set; }
        public PaperSource PaperSource { get; set; }
        public BitDepth BitDepth { get; set; }
        public int Dpi { get; set; }
        public int Brightness { get; set; }
        public int Contrast { get; set; }
        public bool MaxQuality { get; set; }
        public bool ExcludeBlankPages { get; set; }
        public bool UseNativeUI { get; set; }
        public IntPtr DialogParent { get; set; }
        public PageSize? PageSize { get; set; }
        public bool CropToPageSize { get; set; }
        public bool StretchToPageSize { get; set; }
        public bool AutoDeskew { get; set; }
    }

    public sealed record ScanCaps(PaperSourceCaps? PaperSourceCaps, FlatbedCaps? FlatbedCaps);

    public sealed record PaperSourceCaps(bool SupportsFlatbed, bool SupportsFeeder, bool SupportsDuplex);

    public sealed record FlatbedCaps(DpiCaps? DpiCaps, PageSizeCaps? PageSizeCaps);

    public sealed record DpiCaps(IReadOnlyList<int>? Values);

    public sealed record PageSizeCaps(PageSize? ScanArea);

    public sealed class ScanController
    {
        public ScanController(ScanningContext context) { }

        private static PlatformNotSupportedException NoTwain() => new("TWAIN недоступен на этой системе.");

        public IAsyncEnumerable<ScanDevice> GetDevices(ScanOptions options) => throw NoTwain();

        public Task<ScanCaps?> GetCaps(ScanOptions options, CancellationToken token = default) => throw NoTwain();

        public IAsyncEnumerable<ProcessedImage> Scan(ScanOptions options, CancellationToken token = default) => throw NoTwain();
    }
}
