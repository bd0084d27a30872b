using System.Globalization;
using System.Windows.Data;
using ERP.Virtual.Models.OrdemServico;

namespace ERP.Virtual.Helpers;

/// <summary>
/// Converte valores dos enums de Ordem de Serviço (status, tipo, prioridade)
/// para a descrição em português usando os métodos de extensão existentes.
/// </summary>
public class StatusOrdemServicoDescricaoConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Values other than the three enums fall back to ToString(), and null becomes an empty
        // string, so the binding always gets a string.
        return value switch
        {
            StatusOrdemServico status => status.Descricao(),
            TipoOrdemServico tipo     => tipo.Descricao(),
            PrioridadeOs prioridade   => prioridade.Descricao(),
            _                         => value?.ToString() ?? string.Empty,
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => System.Windows.Data.Binding.DoNothing;
}
