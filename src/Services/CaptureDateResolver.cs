/*
 * Chooses a capture time for a media file from metadata, a timestamp in the file name, or the
 * file's last write time. It returns the chosen date, a source label, and a flag that is set when
 * the name date is taken. Resolve calls TryGetCaptureTimeFromFileName first and uses its result to
 * override weak or conflicting metadata.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace MediaDuplicateFinder.Services;

public static class CaptureDateResolver
{
    // Телефонные имена вида 20190902_184043 совпадают с датой и временем
    // создания оригинального кадра. Они важнее даты файла и сильно расходящихся метаданных.
    private static readonly Regex CameraFileNameRegex = new(
        @"^(?:IMG|VID|PXL|MOV|PHOTO|VIDEO|DSC)[_-]?(?<date>(?:19|20)\d{6})[_-](?<time>\d{6})",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Fallback for names that start directly with the date and time, with no camera prefix.
    /// </summary>
    private static readonly Regex GenericDateTimeRegex = new(
        @"^(?<date>(?:19|20)\d{6})[_-](?<time>\d{6})",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private static readonly TimeSpan MetadataConflictThreshold = TimeSpan.FromDays(7);

    public static CaptureDateResolution Resolve(string path, DateTime? metadataDate, string? metadataSource, DateTime lastWriteTime)
    {
        var nameDate = TryGetCaptureTimeFromFileName(path);

        // A name date replaces metadata that came only from the file date, or that is more than
        // seven days away from it, unless the metadata source already starts with the file-name
        // label. Otherwise metadata wins, then the name, then the last write time. For example,
        // metadata ten days from the name's time returns the name's time with the flag set.
        if (metadataDate is { } fromMetadata)
        {
            var source = string.IsNullOrWhiteSpace(metadataSource) ? "Метаданные" : metadataSource;

            // Если дата взята лишь из файла или метаданные расходятся с именем кадра
            // больше чем на неделю, предпочитаем дату из имени.
            if (nameDate is { } fromName)
            {
                if (string.Equals(source, "Дата файла", StringComparison.OrdinalIgnoreCase))
                {
                    return new CaptureDateResolution(fromName, "Имя файла", true);
                }

                if (!source.StartsWith("Имя файла", StringComparison.OrdinalIgnoreCase) &&
                    (fromMetadata - fromName).Duration() > MetadataConflictThreshold)
                {
                    return new CaptureDateResolution(fromName, "Имя файла", true);
                }
            }

            return new CaptureDateResolution(fromMetadata, source, false);
        }

        if (nameDate is { } resolvedFromName)
        {
            return new CaptureDateResolution(resolvedFromName, "Имя файла", true);
        }

        return new CaptureDateResolution(lastWriteTime, "Дата файла", false);
    }

    public static DateTime? TryGetCaptureTimeFromFileName(string path)
    {
        var stem = Path.GetFileNameWithoutExtension(path);
        if (string.IsNullOrWhiteSpace(stem)) return null;

        var match = CameraFileNameRegex.Match(stem);
        if (!match.Success)
        {
            match = GenericDateTimeRegex.Match(stem);
        }

        if (!match.Success) return null;

        // The anchored match ignores anything after the time, and TryParseExact rejects impossible
        // values such as month 13 or hour 25.
        var text = match.Groups["date"].Value + match.Groups["time"].Value;
        if (!DateTime.TryParseExact(text, "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var parsed))
        {
            return null;
        }

        // Камеры и мессенджеры не должны выдавать будущие даты. Это отсекает
        // случайные числовые последовательности вроде обычных порядковых номеров.
        var now = DateTime.Now;
        // The regex already limits years to 19xx and 20xx; this check also rejects 1900 to 1989
        // and anything after next year.
        if (parsed.Year < 1990 || parsed.Year > now.Year + 1)
        {
            return null;
        }

        return DateTime.SpecifyKind(parsed, DateTimeKind.Unspecified);
    }
}
