// Stand-in for MaterialDesignThemes (MaterialDesignThemes.Wpf), which no package registry here
// serves. The theme types are plain stand-ins: setting a theme changes nothing on screen.

namespace MaterialDesignThemes.Wpf
{
    /// <summary>A light or dark base theme.</summary>
    public interface IBaseTheme
    {
    }

    public class MaterialDesignLightTheme : IBaseTheme
    {
    }

    public class MaterialDesignDarkTheme : IBaseTheme
    {
    }

    /// <summary>The application's theme as the palette helper reads and writes it.</summary>
    public class Theme
    {
        internal IBaseTheme BaseTheme { get; private set; } = new MaterialDesignLightTheme();

        public void SetBaseTheme(IBaseTheme baseTheme)
        {
            BaseTheme = baseTheme;
        }
    }

    /// <summary>Reads and sets the application's theme; the theme set is the one read back.</summary>
    public class PaletteHelper
    {
        private static Theme current = new Theme();

        public Theme GetTheme()
        {
            return current;
        }

        public void SetTheme(Theme theme)
        {
            current = theme;
        }
    }
}
