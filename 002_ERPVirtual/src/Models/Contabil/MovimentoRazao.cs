/*
 * One ledger movement for an account, with counterpart account and running balance.
 */
namespace ERP.Virtual.Models.Contabil;

public class MovimentoRazao
{
    public DateTime Data               { get; set; }
    public int      LancamentoNumero   { get; set; }
    public string   Historico          { get; set; } = "";
    public string   TipoPartida        { get; set; } = ""; // "D" ou "C"
    public decimal  Valor              { get; set; }
    public string   ContaContrapartida { get; set; } = "";
    public decimal  SaldoAcumulado     { get; set; }

    /// <summary>
    /// Debito and Credito split Valor by TipoPartida. A "D" row of 50 gives Debito 50 and Credito
    /// 0; any other type gives zero in both.
    /// </summary>
    public decimal Debito  => TipoPartida == "D" ? Valor : 0;
    public decimal Credito => TipoPartida == "C" ? Valor : 0;
}
