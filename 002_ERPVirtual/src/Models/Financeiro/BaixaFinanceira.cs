/*
 * Records one settlement posted against a receivable or payable title. It holds the amounts that
 * make up the settlement, the bank, reversal data, and name and description fields for display.
 * ValorTotal is not kept in step with the other amounts. It changes only when CalcularTotal is
 * called after those amounts are set.
 */
using System;

namespace ERP.Virtual.Models.Financeiro;

/// <summary>
/// Baixa Financeira (para CR e CP)
/// </summary>
public class BaixaFinanceira
{
    // Identificação
    public Guid Id { get; set; }
    public int Numero { get; set; }
    public Guid EmpresaId { get; set; }

    // Referência
    public Guid TituloId { get; set; }
    /// <summary>
    /// Defaults to "CR"; the type accepts any string, so the code is not checked here.
    /// </summary>
    public string TipoTitulo { get; set; } = "CR";
    
    // Dados da Baixa
    public DateTime DataBaixa { get; set; } = DateTime.Today;
    public Guid? BancoId { get; set; }
    public decimal ValorBaixa { get; set; }
    public decimal ValorJuros { get; set; }
    public decimal ValorMulta { get; set; }
    public decimal ValorDesconto { get; set; }
    public decimal ValorAcrescimo { get; set; }
    public decimal ValorTotal { get; set; }
    public string? FormaPagamento { get; set; }
    public string? Documento { get; set; }
    
    // Tipo
    public string TipoBaixa { get; set; } = "normal";
    
    // Estorno
    public bool Estornada { get; set; }
    public DateTime? DataEstorno { get; set; }
    public string? MotivoEstorno { get; set; }
    
    // Histórico
    public string? Historico { get; set; }
    
    // Auditoria
    public string? UsuarioNome { get; set; }
    public DateTime? CreatedAt { get; set; }
    
    // Dados relacionados
    public string? TituloNumero { get; set; }
    public string? ClienteFornecedorNome { get; set; }
    public string? BancoDescricao { get; set; }

    // Métodos
    public void CalcularTotal()
    {
        // Interest, fine and surcharge add to the settled amount and the discount subtracts. For
        // example, 100 + 2 + 1 + 0 - 5 gives 98. Calling it again after editing an amount is the
        // only way the total follows that edit.
        ValorTotal = ValorBaixa + ValorJuros + ValorMulta + ValorAcrescimo - ValorDesconto;
    }
}
