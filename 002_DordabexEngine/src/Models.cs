namespace Dordabex.Engine;
public enum DiagnosticOutcome{Started,Completed,Cancelled,Failed,Warning}
public enum DiagnosticOperation{Startup,Devices,Scan,Preview,Import,Edit,Export,Ocr,Print,Profile,Cloud,Ui}
/// <summary>
/// Rotate180 comes last, so members added at the end keep earlier numeric values.
/// </summary>
public enum PageEdit{RotateLeft,RotateRight,Grayscale,BlackWhite,Crop,Rotate180}
public enum PrintScale{Fit,ActualSize}
