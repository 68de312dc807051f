/*
 * Two immutable records: a saved capture's path with next number, and cleanup counts with
 * warnings.
 */
namespace Dordabex.Engine;

public sealed record SavedCapture(string Path, int NextNumber);
public sealed record CaptureCleanup(int Deleted, int Kept, IReadOnlyList<string> Warnings);
