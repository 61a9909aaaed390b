using System.Windows.Media;

namespace DraneRa;

/// One code-card style. Colours are "#RRGGBB"; Typeface is the font family of the code.
public record NotificationTheme(string Id, string Name, string Background, string Edge, double Radius, string Accent, string Muted, string Typeface);

/// The ten card styles that NotificationCard draws. The static state holds strings only, no WPF
/// object, so settings code can use it without the desktop framework.
public static class NotificationThemes
{
    public static NotificationTheme[] All { get; } =
    [
        new("classic", "经典", "#FFFFFF", "#D6DCE6", 12, "#1F5EFF", "#667085", "Segoe UI"),
        new("pixel", "像素", "#1D1B2C", "#F2C14E", 0, "#F2C14E", "#B9B3D1", "Consolas"),
        new("coral", "珊瑚", "#FFF4EF", "#F7BCAE", 18, "#B94A3B", "#8C5B51", "Segoe UI"),
        new("cyber", "赛博", "#0B1624", "#76C5E4", 4, "#76C5E4", "#7E98AE", "Consolas"),
        new("aurora", "极光", "#342A57", "#54477F", 16, "#EAF8F2", "#B8C4D8", "Segoe UI Light"),
        new("paper", "信笺", "#FBF8F0", "#CCC5B3", 6, "#3B3428", "#8A8172", "Georgia"),
        new("mint", "薄荷", "#F0F9F4", "#C8E9D6", 14, "#197553", "#4E7A66", "Segoe UI"),
        new("neon", "霓虹", "#150D24", "#AF76EC", 10, "#E0B3FF", "#9E8BBA", "Segoe UI"),
        new("terminal", "终端", "#0F1712", "#24312A", 6, "#7CF29A", "#A9C6B2", "Consolas"),
        new("industrial", "工业", "#E8E5D8", "#25281F", 0, "#25281F", "#5B5D50", "Bahnschrift"),
    ];

    /// "random" or a known theme id; anything else reads as "random".
    public static string NormalizeSelection(string? selection) =>
        All.Any(t => t.Id == selection) ? selection! : "random";

    /// "random" draws one of All; a known id gives its theme.
    public static NotificationTheme Resolve(string selection, Random random) =>
        All.FirstOrDefault(t => t.Id == NormalizeSelection(selection)) ?? All[random.Next(All.Length)];

    public static Brush Brush(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }
}
