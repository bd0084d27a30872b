/*
 * One balance-sheet row with code, description, amount, synthetic flag and hierarchy level.
 */
namespace ERP.Virtual.Models.Contabil;

public class LinhaBalanco
{
    public string  Codigo    { get; set; } = string.Empty;
    public string  Descricao { get; set; } = string.Empty;
    public decimal Valor     { get; set; }
    public bool    Sintetica { get; set; }
    public int     Nivel     { get; set; }
}
