/*
 * An account balance row for a period, with the account's chart data plus debit, credit and final
 * totals. All totals are set by the caller; nothing here derives SaldoFinal.
 */
namespace ERP.Virtual.Models.Contabil;

public class SaldoConta
{
    public Guid    ContaId        { get; set; }
    public string  Codigo         { get; set; } = "";
    public string  Descricao      { get; set; } = "";
    public string  Tipo           { get; set; } = "";
    public string  Natureza       { get; set; } = "";
    public bool    Analitica      { get; set; }
    public int     Nivel          { get; set; }
    public Guid?   ContaPaiId     { get; set; }
    public decimal TotalDebito    { get; set; }
    public decimal TotalCredito   { get; set; }
    public decimal SaldoFinal     { get; set; }
    public string  CodigoDescricao => $"{Codigo} - {Descricao}";
}
