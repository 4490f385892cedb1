// Stand-in for Telerik UI for WPF (themes and palettes), which no package registry here serves.
// Setting a theme or loading a palette preset changes nothing.

namespace Telerik.Windows.Controls
{
    public abstract class Theme
    {
    }

    public class Office2019Theme : Theme
    {
    }

    public static class StyleManager
    {
        public static Theme ApplicationTheme { get; set; }
    }

    public static class Office2019Palette
    {
        public enum ColorVariation
        {
            Gray,
        }

        public static void LoadPreset(ColorVariation variation)
        {
        }
    }
}
