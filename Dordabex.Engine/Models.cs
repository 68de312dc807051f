namespace Dordabex.Engine;
public enum DiagnosticOutcome{Started,Completed,Cancelled,Failed,Warning}
public enum DiagnosticOperation{Startup,Devices,Scan,Preview,Import,Edit,Export,Ocr,Print,Profile,Cloud,Ui}
/// <summary>
/// Rotate180 comes last, so members added at the end keep earlier numeric values.
/// </summary>
public enum PageEdit{RotateLeft,RotateRight,Grayscale,BlackWhite,Crop,Rotate180}
public enum PrintScale{Fit,ActualSize}
/// <summary>
/// Files holds the PDFs already written; FailedGroup is the group where the run stopped, with
/// Error its message, or both null when every group was written.
/// </summary>
public sealed record BatchResult(IReadOnlyList<string> Files, int? FailedGroup, string? Error, bool Cancelled);
/// <summary>One page image written by the engine, with its pixel size and resolution.</summary>
public sealed record AcquiredPage(string Path, int Width, int Height, double DpiX, double DpiY);
/// <summary>Null flags are capabilities the driver did not report.</summary>
public sealed record ScannerCapabilities(bool? Flatbed, bool? Feeder, bool? Duplex, IReadOnlyList<int> Dpi);
/// <summary>A rectangle in fractions (0 to 1) of the page's width and height.</summary>
public sealed record CropArea(double X, double Y, double Width, double Height);
