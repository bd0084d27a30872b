/*
 * Natural or legal person, with the display text held in Description attributes.
 */
using System.ComponentModel;

namespace ERP.Virtual.Enums;

public enum TipoPessoa
{
    [Description("Pessoa Física")]
    Fisica,
    [Description("Pessoa Jurídica")]
    Juridica
}
