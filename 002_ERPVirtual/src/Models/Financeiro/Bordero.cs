/*
 * Models a collection or payment batch held at a bank. It carries the number of titles and their
 * total, remittance and return file references, status, notes and audit fields, plus two computed
 * strings for display.
 */
using System;

namespace ERP.Virtual.Models.Financeiro;

/// <summary>
/// Borderô de Cobrança/Pagamento
/// </summary>
public class Bordero
{
    // Identificação
    public Guid Id { get; set; }
    public int Numero { get; set; }
    public Guid EmpresaId { get; set; }
    public Guid BancoId { get; set; }
    public string? BancoDescricao { get; set; } = string.Empty;
    
    // Tipo
    public string Tipo { get; set; } = "CR"; // CR=Cobrança, CP=Pagamento
    
    // Dados
    public DateTime DataBordero { get; set; } = DateTime.Today;
    public DateTime? DataEnvio { get; set; }
    public int QuantidadeTitulos { get; set; }
    public decimal ValorTotal { get; set; }
    
    // Arquivos
    public string? ArquivoRemessa { get; set; }
    public string? ArquivoRetorno { get; set; }
    
    // Status
    public string Status { get; set; } = "aberto";
    
    // Observações
    public string? Observacoes { get; set; }
    
    // Auditoria
    public string? UsuarioNome { get; set; }
    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    
    // Propriedades Calculadas
    public string NumeroFormatado => Numero.ToString("000000");
    /// <summary>
    /// Any Tipo other than "CR" is shown as Pagamento, including empty or unknown codes.
    /// </summary>
    public string TipoTexto => Tipo == "CR" ? "Cobrança" : "Pagamento";
}
