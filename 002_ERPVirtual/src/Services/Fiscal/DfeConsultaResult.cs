/*
 * Carries a DF-e query outcome: status, message, NSU bounds and returned documents.
 */
using ERP.Virtual.Models.Fiscal;

namespace ERP.Virtual.Services.Fiscal;

public record DfeConsultaResult(
    bool   Sucesso,
    string Mensagem,
    string CodigoStatus,
    long   UltNSU,
    long   MaxNSU,
    List<DfeDocumento> Documentos
);
