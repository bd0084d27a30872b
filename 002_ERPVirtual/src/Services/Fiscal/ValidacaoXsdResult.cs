/*
 * Holds the outcome of an XSD validation: a validity flag, the error list and an optional system
 * message.
 */
using System.Collections.Generic;

namespace ERP.Virtual.Services.Fiscal;

public record ValidacaoXsdResult(
    bool Valido,
    IReadOnlyList<string> Erros,
    string? MensagemSistema = null);
