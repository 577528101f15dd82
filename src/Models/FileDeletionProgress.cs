/*
 * Snapshot of a deletion run: completed and total counts, the file being handled and a status
 * message.
 */
namespace MediaDuplicateFinder.Models;

public sealed class FileDeletionProgress
{
    public int Completed { get; init; }

    public int Total { get; init; }

    public string? CurrentFileName { get; init; }

    public string? Message { get; init; }
}
