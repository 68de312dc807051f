/*
 * Immutable records for scanner sources and a catalog pairing those sources with warning messages.
 */
using System.Collections.Generic;

namespace Dordabex.Engine;

public sealed record ScannerSource(string Key, string Name, string Provider)
{
    /// <summary>
    /// The display text joins Name and Provider with a middle dot and leaves out Key.
    /// </summary>
    public override string ToString() => Name + " · " + Provider;
}

public sealed record ScannerCatalog(
    IReadOnlyList<ScannerSource> Sources,
    IReadOnlyList<string> Warnings);
