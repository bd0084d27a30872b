/*
 * One income-statement row: indicator, description, amount and an emphasis flag.
 */
namespace ERP.Virtual.Models.Contabil;

public class LinhaDre
{
    public string  Indicador { get; set; } = "";
    public string  Descricao { get; set; } = "";
    public decimal Valor     { get; set; }
    public bool    Destaque  { get; set; }
}
