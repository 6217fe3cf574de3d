using System;
using System.Globalization;
using System.IO;

/// <summary>
/// When this build of the game was made (the time its assembly was written); the game's version
/// string.
/// </summary>
public static class BuildDate {
    public static readonly DateTime Date = string.IsNullOrEmpty(typeof(BuildDate).Assembly.Location)
        ? DateTime.MinValue : File.GetLastWriteTimeUtc(typeof(BuildDate).Assembly.Location);

    /// <summary>
    /// The build date in the given format, or as year.month.day hour:minute when none is given.
    /// </summary>
    public static string ToString(string format) {
        return Date.ToString(format ?? "yyyy.MM.dd HH:mm", CultureInfo.InvariantCulture);
    }
}
