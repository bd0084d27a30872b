/*
 * Holds cash-flow data shaped for display. It covers a projected item per date with its running
 * balance, a chart bar that pairs receivable and payable values with heights and short labels, and
 * dashboard totals of receivables, payables and bank balance. Callers fill in all stored values;
 * these classes only format and combine them.
 */
using System;

namespace ERP.Virtual.Models.Financeiro;

/// <summary>
/// Item do Fluxo de Caixa
/// </summary>
public class FluxoCaixaItem
{
    public DateTime DataPrevista { get; set; }
    public string Tipo { get; set; } = string.Empty;
    public decimal ValorPrevisto { get; set; }
    public int Quantidade { get; set; }
    public decimal SaldoAcumulado { get; set; }
}

/// <summary>
/// Barra do Fluxo de Caixa para gráfico
/// </summary>
public class FluxoCaixaBarra
{
    public string Label { get; set; } = "";
    public string LabelCompleto { get; set; } = "";
    public decimal ValorReceber { get; set; }
    public decimal ValorPagar { get; set; }
    public decimal SaldoAcumulado { get; set; }
    public double AlturaReceber { get; set; }
    public double AlturaPagar { get; set; }
    
    public string SaldoLabel
    {
        get
        {
            // Shortens large balances: 2,500,000 gives 2.5M and 12,340 gives 12k, with separators
            // following the current culture. Negative balances never reach the M or k branches and
            // print in full.
            if (SaldoAcumulado >= 1000000) return $"{SaldoAcumulado / 1000000:N1}M";
            if (SaldoAcumulado >= 1000) return $"{SaldoAcumulado / 1000:N0}k";
            return $"{SaldoAcumulado:N0}";
        }
    }
    
    /// <summary>
    /// Amounts of 1000 or more are shown in whole thousands, so 2,400 becomes R$2k; PagarLabel
    /// applies the same rule to payables.
    /// </summary>
    public string ReceberLabel => ValorReceber >= 1000 ? $"R${ValorReceber / 1000:N0}k" : $"R${ValorReceber:N0}";
    public string PagarLabel => ValorPagar >= 1000 ? $"R${ValorPagar / 1000:N0}k" : $"R${ValorPagar:N0}";
    
    public bool SaldoPositivo => SaldoAcumulado >= 0;
    /// <summary>
    /// Zero counts as positive. The colour is a hex string: green for a non-negative balance, red
    /// for a negative one.
    /// </summary>
    public string SaldoCor => SaldoPositivo ? "#10B981" : "#EF4444";
}

/// <summary>
/// Resumo financeiro para o dashboard
/// </summary>
public class ResumoFinanceiro
{
    public decimal TotalReceber { get; set; }
    public decimal TotalReceberVencido { get; set; }
    public decimal TotalReceberAVencer { get; set; }
    public int QtdTitulosReceber { get; set; }
    public int QtdTitulosReceberVencidos { get; set; }

    public decimal TotalPagar { get; set; }
    public decimal TotalPagarVencido { get; set; }
    public decimal TotalPagarAVencer { get; set; }
    public int QtdTitulosPagar { get; set; }
    public int QtdTitulosPagarVencidos { get; set; }

    public decimal SaldoBancos { get; set; }
    
    /// <summary>
    /// Receivables minus payables; SaldoBancos is not included in this figure.
    /// </summary>
    public decimal SaldoLiquido => TotalReceber - TotalPagar;
}
