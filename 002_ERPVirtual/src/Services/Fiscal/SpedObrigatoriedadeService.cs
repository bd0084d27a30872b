using System;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Fiscal.Sped;

namespace ERP.Virtual.Services.Fiscal;

/// <summary>
/// Implementação padrão do serviço de obrigatoriedade do SPED Fiscal.
///
/// Regras:
///   1. Lucro Real e Lucro Presumido são OBRIGADOS pela regra geral.
///   2. Simples Nacional e Simples Nacional c/ Excesso são DISPENSADOS por padrão,
///      salvo quando a empresa foi marcada manualmente como obrigada por exceção
///      (SpedFiscalObrigadoExcecao).
///   3. Empresas em estados com regras especiais (ex: Pernambuco) precisam ter a
///      exceção registrada manualmente pelo usuário — o ERP NÃO deduz isso automaticamente.
///   4. Empresa sem regime configurado retorna Dispensado com aviso de configuração incompleta.
/// </summary>
public class SpedObrigatoriedadeService : ISpedObrigatoriedadeService
{
    // Códigos de regime tributário
    private const string RegimeSimplesNacional  = "1";
    /// <summary>
    /// Regime codes are compared as exact strings, so values with spaces or leading zeros match no
    /// branch and end as "not configured".
    /// </summary>
    private const string RegimeSimplesExcesso   = "2";
    private const string RegimeLucroPresumido   = "3";
    private const string RegimeLucroReal        = "4";

    /// <summary>
    /// Checks run in a fixed order: the general rule for Lucro Real/Presumido wins before any
    /// exception flag is read, so the manual exception only matters for the two Simples codes.
    /// </summary>
    public ObrigatoriedadeSpedResultado Avaliar(Empresa empresa)
    {
        if (empresa is null)
            throw new ArgumentNullException(nameof(empresa));

        // Regra geral: Lucro Real e Lucro Presumido são obrigados
        if (empresa.RegimeTributario == RegimeLucroReal ||
            empresa.RegimeTributario == RegimeLucroPresumido)
        {
            return new ObrigatoriedadeSpedResultado(
                StatusObrigatoriedadeSped.Obrigado,
                $"Regime tributário \"{empresa.RegimeTributarioDescricao}\" é obrigado ao SPED Fiscal pela regra geral.");
        }

        if (empresa.RegimeTributario == RegimeSimplesNacional ||
            empresa.RegimeTributario == RegimeSimplesExcesso)
        {
            // Verifica se foi marcado manualmente como obrigado por exceção
            if (empresa.SpedFiscalObrigadoExcecao)
            {
                // A blank or whitespace-only reason falls back to a fixed text, so the result
                // message is never empty for an exception.
                string motivo = string.IsNullOrWhiteSpace(empresa.SpedFiscalMotivoExcecao)
                    ? "Empresa marcada manualmente como obrigada por exceção (motivo não informado)."
                    : empresa.SpedFiscalMotivoExcecao!;

                return new ObrigatoriedadeSpedResultado(
                    StatusObrigatoriedadeSped.ObrigadoPorExcecao,
                    motivo);
            }

            // Verifica regra estadual conhecida em tempo de execução
            var regraEstadual = AvaliarRegraEstadual(empresa);
            // A non-null state rule ends evaluation here; a null result lets the Simples case fall
            // through to the default exemption below.
            if (regraEstadual is not null)
                return regraEstadual;

            // Simples Nacional sem exceção: dispensado por padrão
            return new ObrigatoriedadeSpedResultado(
                StatusObrigatoriedadeSped.Dispensado,
                "Simples Nacional é dispensado do SPED Fiscal por padrão.");
        }

        // Regime não preenchido ou desconhecido
        return new ObrigatoriedadeSpedResultado(
            StatusObrigatoriedadeSped.Dispensado,
            "Regime tributário não configurado para a empresa — obrigatoriedade não determinada.");
    }

    /// <summary>
    /// Verifica regras especiais por UF que, mesmo para empresas de SN, tornam
    /// o arquivo EFD ICMS/IPI obrigatório.
    /// </summary>
    private static ObrigatoriedadeSpedResultado? AvaliarRegraEstadual(Empresa empresa)
    {
        // Por ora, nenhuma regra estadual é aplicada automaticamente.
        // O usuário deve registrar exceções manualmente via configuração.

        return null;
    }
}
