namespace Dordabex.Core;

/// <summary>The parts of the program that the Pro licence unlocks.</summary>
public enum PremiumFeature { Ocr, PdfCompression, MultiPageDocument, ExtraFormats, Profiles, Composition, AutoSave, YandexDisk, Split }
