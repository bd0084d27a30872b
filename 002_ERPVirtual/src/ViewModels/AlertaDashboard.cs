/*
 * Plain holder for one dashboard alert: icon, title, description, a hex icon colour with a
 * default, and an optional command.
 */
using System.Windows;
using System.Windows.Input;

namespace ERP.Virtual.ViewModels;

public class AlertaDashboard
{
    public string Icone { get; set; } = string.Empty;
    public string Titulo { get; set; } = string.Empty;
    public string Descricao { get; set; } = string.Empty;
    public string CorIcone { get; set; } = "#6B7280";
    public ICommand? AcaoCommand { get; set; }
}
