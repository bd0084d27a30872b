/*
 * Holds a label, an amount, a hex colour and a default height of 4; EhZero tells whether the
 * amount is exactly zero.
 */
namespace ERP.Virtual.ViewModels;

public class BarraCobranca
{
    public string Rotulo { get; set; } = string.Empty;
    public decimal Valor { get; set; }
    public bool EhZero => Valor == 0;
    public string Cor { get; set; } = "#7C3AED";
    public double Altura { get; set; } = 4;
}
