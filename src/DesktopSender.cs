namespace DraneRa;

/// The desktop's identity as the phone shows it: operating system and optional alias.
public record DesktopSender(string Os, string Alias)
{
    /// This program runs on Windows only.
    public static string OperatingSystemName => "Windows";

    /// Trimmed, without control characters, at most 40 characters (the bound Discovery puts on a phone's alias).
    public static string CleanAlias(string alias)
    {
        string clean = new string(alias.Where(c => !char.IsControl(c)).ToArray()).Trim();
        return clean.Length > 40 ? clean[..40].TrimEnd() : clean;
    }
}
