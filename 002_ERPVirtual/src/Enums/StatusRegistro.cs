/*
 * Record status values, each carrying its display text in a Description attribute.
 */
using System.ComponentModel;

namespace ERP.Virtual.Enums;

public enum StatusRegistro
{
    [Description("Ativo")]
    Ativo,
    [Description("Inativo")]
    Inativo,
    [Description("Bloqueado")]
    Bloqueado
}
