/*
 * Flags whether a planned deletion requires visual confirmation.
 */
namespace MediaDuplicateFinder.Models;

public sealed class DeletionPlan
{
    public bool RequiresVisualConfirmation { get; init; }
}
