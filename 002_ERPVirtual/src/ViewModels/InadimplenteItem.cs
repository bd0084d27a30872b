/*
 * Holds an identification, a resident name and a balance; Display shows the identification alone
 * when the name is blank, else both joined by a middle dot.
 */
using System.Windows;

namespace ERP.Virtual.ViewModels;

public class InadimplenteItem
{
    public string Identificacao { get; set; } = string.Empty;
    public string NomeMorador { get; set; } = string.Empty;
    public decimal TotalSaldo { get; set; }
    public string Display => string.IsNullOrWhiteSpace(NomeMorador) ? Identificacao : $"{Identificacao} · {NomeMorador}";
}
