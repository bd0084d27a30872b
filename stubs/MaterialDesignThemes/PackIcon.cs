// Stand-in for MaterialDesignThemes.Wpf.PackIcon (the package is not served here): a plain control that
// holds the icon kind it is given and shows its name; it draws no icon paths.
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf;

public class PackIcon : Control
{
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
            new FrameworkPropertyMetadata(default(PackIconKind), (d, _) => ((PackIcon)d).ToolTip = ((PackIcon)d).Kind.ToString()));

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }
}
