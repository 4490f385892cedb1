// Stand-in for MaterialDesignThemes (MaterialDesignThemes.Wpf), which no package registry here
// serves. The XAML namespace the program's markup uses is mapped onto this namespace.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// An icon control that holds the Kind it shows. It draws its Background over its Width and
    /// Height, so hover colours and mouse handlers act on it as on the library's icon; the glyph
    /// outlines themselves are not carried by this stand-in.
    /// </summary>
    public class PackIcon : Control
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconKind), typeof(PackIcon), new FrameworkPropertyMetadata(default(PackIconKind)));

        static PackIcon()
        {
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            ControlTemplate template = new ControlTemplate(typeof(PackIcon)) { VisualTree = border };
            template.Seal();
            TemplateProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(template));
        }

        public PackIconKind Kind
        {
            get { return (PackIconKind)GetValue(KindProperty); }
            set { SetValue(KindProperty, value); }
        }
    }
}
