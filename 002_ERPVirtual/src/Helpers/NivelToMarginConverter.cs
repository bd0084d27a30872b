using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ERP.Virtual.Helpers;

/// <summary>
/// Converte o nível hierárquico (int) do plano de contas em margem esquerda para o TextBlock,
/// criando a indentação visual da árvore no DataGrid.
/// Nível 1 = sem margem (conta raiz), cada nível extra = 14px.
/// </summary>
public class NivelToMarginConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A value that is not an int is treated as level 1. Levels 0 and below get no margin.
        // Level 3 gives 28px.
        int nivel = value is int n ? n : 1;
        return new Thickness(Math.Max(0, nivel - 1) * 14, 0, 0, 0);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
