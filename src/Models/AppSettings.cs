/*
 * User settings stored as JSON; archive deletion confirmation defaults to on.
 */
namespace MediaDuplicateFinder.Models;

public sealed class AppSettings
{
    public bool ConfirmArchiveDeletion { get; set; } = true;
}
