// Stand-in for Lumen.UI's theme service: light/dark/system mode and the accent colour.
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace Lumen.UI.Services;

public enum ThemeMode
{
    System,
    Light,
    Dark,
}

public sealed record AccentPreset(string Name, Color Color);

public static class ThemeManager
{
    public static ThemeMode Mode { get; private set; } = ThemeMode.System;

    public static IReadOnlyList<AccentPreset> AccentPresets { get; } =
    [
        new("Blue", Color.Parse("#2563EB")),
        new("Violet", Color.Parse("#7C3AED")),
        new("Teal", Color.Parse("#0D9488")),
        new("Green", Color.Parse("#16A34A")),
        new("Orange", Color.Parse("#EA580C")),
        new("Rose", Color.Parse("#E11D48")),
    ];

    public static void SetMode(ThemeMode mode)
    {
        Mode = mode;
        if (Application.Current is { } app)
        {
            app.RequestedThemeVariant = mode switch
            {
                ThemeMode.Light => ThemeVariant.Light,
                ThemeMode.Dark => ThemeVariant.Dark,
                _ => ThemeVariant.Default,
            };
        }
    }

    /// <summary>Application resources come before the theme's, so this overrides the default accent.</summary>
    public static void SetAccent(Color color)
    {
        if (Application.Current is { } app)
        {
            app.Resources["Lumen.Brush.Accent"] = new SolidColorBrush(color);
            app.Resources["SystemAccentColor"] = color;
        }
    }
}
