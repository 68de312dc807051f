/*
 * Immutable value describing one directory: its name, modification time, byte count, whether it
 * can be archived, and a reason string.
 */
namespace Dordabex.Engine;
public sealed record DraftCandidate(
string DirectoryPath,
string Name,
DateTimeOffset ModifiedAt,
long Bytes,
bool CanArchive,
string Reason);
