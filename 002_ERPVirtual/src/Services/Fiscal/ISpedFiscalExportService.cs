using System.Collections.Generic;
using System.Threading.Tasks;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Fiscal.Sped;
using ERP.Virtual.Models.Fiscal.Sped.BlocoC;
using ERP.Virtual.Models.Fiscal.Sped.BlocoE;

namespace ERP.Virtual.Services.Fiscal;

/// <summary>
/// Gerador de arquivo SPED Fiscal (EFD ICMS/IPI).
/// Produz o arquivo texto delimitado por pipes, linha por linha, na ordem dos blocos:
/// Bloco 0 → C → D → E → G → H → K → 1 → 9.
/// </summary>
public interface ISpedFiscalExportService
{
    // ─── Blocos ──────────────────────────────────────────────────────────────
    Task<IReadOnlyList<string>> GerarBloco0Async(Empresa empresa, SpedPeriodoApuracao periodo);
    /// <summary>
    /// C block: goods documents and the C170 items and C190 ICMS totals.
    /// </summary>
    Task<IReadOnlyList<string>> GerarBlocoCAsync(Empresa empresa, SpedPeriodoApuracao periodo);
    /// <summary>
    /// D block: transport documents.
    /// </summary>
    Task<IReadOnlyList<string>> GerarBlocoDAsync(Empresa empresa, SpedPeriodoApuracao periodo);
    /// <summary>
    /// E block: ICMS and IPI tax settlement.
    /// </summary>
    Task<IReadOnlyList<string>> GerarBlocoEAsync(Empresa empresa, SpedPeriodoApuracao periodo);
    /// <summary>Bloco G — Ativo Permanente (CIAP).</summary>
    Task<IReadOnlyList<string>> GerarBlocoGAsync(Empresa empresa, SpedPeriodoApuracao periodo);
    /// <summary>Bloco H — Inventário físico.</summary>
    Task<IReadOnlyList<string>> GerarBlocoHAsync(Empresa empresa, SpedPeriodoApuracao periodo);
    /// <summary>
    /// K block: production and stock control.
    /// </summary>
    Task<IReadOnlyList<string>> GerarBlocoKAsync(Empresa empresa, SpedPeriodoApuracao periodo);
    /// <summary>
    /// Block 1: other information.
    /// </summary>
    Task<IReadOnlyList<string>> GerarBloco1Async(Empresa empresa, SpedPeriodoApuracao periodo);
    /// <summary>
    /// Block 9 closes the file; it is built from the line count of each record, so it must run
    /// after every other block.
    /// </summary>
    Task<IReadOnlyList<string>> GerarBloco9Async(IReadOnlyDictionary<string, int> contagemPorRegistro);

    /// <summary>Gera o arquivo completo e retorna o conteúdo texto final.</summary>
    Task<string> GerarArquivoCompletoAsync(Empresa empresa, SpedPeriodoApuracao periodo);

    // ─── Validação de CST (C170) ─────────────────────────────────────────────
    /// <summary>Lista itens com CST divergente no C170 do período. Read-only.</summary>
    Task<IReadOnlyList<SpedDivergenciaCst>> ListarDivergenciasCstAsync(Empresa empresa, SpedPeriodoApuracao periodo);

    // ─── Composição da apuração ICMS (C190) ─────────────────────────────────
    /// <summary>Lista a composição de cada linha do C190 do período. Read-only.</summary>
    Task<IReadOnlyList<ComposicaoIcmsC190>> ListarComposicaoApuracaoIcmsAsync(Empresa empresa, SpedPeriodoApuracao periodo);

    // ─── Helpers ────────────────────────────────────────────────────────────
    string GerarNomeArquivo(Empresa empresa, SpedPeriodoApuracao periodo);
}
