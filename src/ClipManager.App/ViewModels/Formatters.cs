/*
 * Turns byte counts and timestamps into pt-BR display text with comma decimals.
 */
using System.Globalization;

namespace ClipManager.App.ViewModels;

public static class Formatters
{
    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>
    /// Picks a unit by threshold and keeps at most one decimal, with any point swapped for a comma.
    /// For example, 1536 bytes gives 1.5, shown as "1,5 KB", while 1023 stays "1023 bytes".
    /// </summary>
    public static string Size(long bytes)
        => bytes < 1024 ? $"{bytes} bytes"
         : bytes < 1024 * 1024 ? $"{bytes / 1024.0:0.#} KB".Replace('.', ',')
         : $"{bytes / 1024.0 / 1024.0:0.#} MB".Replace('.', ',');
    public static string BytesExact(long bytes)
        => Size(bytes) + " (" + bytes.ToString("N0", Br) + " bytes)";

    public static string DateTimeText(DateTimeOffset value)
        => value.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss", Br);

    public static string ShortTime(DateTimeOffset value)
    {
        var local = value.ToLocalTime();
        // Times from today show seconds, and other days show day and month instead.
        return local.Date == DateTime.Today ? local.ToString("HH:mm:ss", Br) : local.ToString("dd/MM HH:mm", Br);
    }
}
