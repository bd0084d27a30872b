/*
 * Holds the billing event type codes as compile-time string constants, so callers compare and
 * store the same lowercase, underscore-separated values instead of repeating literals. Being
 * const, the values are copied into every assembly that uses them.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ERP.Virtual.Models.Cobranca;

/// <summary>
/// Constantes de TipoEvento de cobrança.
/// </summary>
public static class TipoEventoCobranca
{
    public const string Gerada         = "gerada";
    public const string Enviada        = "enviada";
    public const string Atualizada     = "atualizada";
    public const string Recebida       = "recebida";
    public const string Confirmada     = "confirmada";
    public const string Vencida        = "vencida";
    public const string Cancelada      = "cancelada";
    public const string Estornada      = "estornada";
    public const string Erro           = "erro";
    public const string EmailEnviado   = "email_enviado";
    public const string EmailFalhou    = "email_falhou";
}
