// Stand-in for Lumen.UI (no registry serves it): the theme element and the AppBuilder hook.
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;

namespace Lumen.UI
{
    public class LumenTheme : Styles
    {
        public LumenTheme() => AvaloniaXamlLoader.Load(this);
    }
}

namespace Avalonia
{
    public static class LumenAppBuilderExtensions
    {
        /// <summary>Uses the bundled Inter font, so the UI renders the same whatever fonts the machine has.</summary>
        public static AppBuilder UseLumen(this AppBuilder builder) =>
            builder.WithInterFont().With(new FontManagerOptions { DefaultFamilyName = "fonts:Inter#Inter" });
    }
}
