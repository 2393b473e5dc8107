// Stand-in for MaterialDesignThemes' PackIcon (the package is not served here). Icons are art, so the
// control draws nothing: it only carries the Kind the program sets.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    /// <summary>The icon kinds the program uses.</summary>
    public enum PackIconKind
    {
        Translate,
        ArrowLeft,
        ContentCopy,
        Whatsapp,
        Email,
        Error,
        Warning,
        HelpCircle,
        InformationOutline
    }

    /// <summary>A blank icon placeholder with a Kind.</summary>
    public class PackIcon : Control
    {
        public static readonly DependencyProperty KindProperty =
            DependencyProperty.Register(nameof(Kind), typeof(PackIconKind), typeof(PackIcon), new PropertyMetadata(default(PackIconKind)));

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }
    }
}
