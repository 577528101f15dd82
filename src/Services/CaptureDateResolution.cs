namespace MediaDuplicateFinder.Services;

public sealed record CaptureDateResolution(DateTime Date, string Source, bool FromFileName);
