/*
 * Builds one company's monthly report for the accountant. It loads the company, turns the year and
 * month into a range covering the whole calendar month, and then runs seven queries one after
 * another on a single connection. Every query filters by the same company id and the same start
 * and end bounds. Each result fills its own part of one RelatorioVendasContadorDto, and no query
 * reads another's output. Cancellations from NF-e and NFS-e share one list, with all NF-e entries
 * added before the NFS-e entries.
 */
using System.Data;
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Contador;
using ERP.Virtual.Repositories.Cadastros;

namespace ERP.Virtual.Services.Contador;

/// <summary>
/// Calcula o resumo do relatorio de vendas para o contador (NF-e emitidas, NFS-e,
/// OS faturadas, cancelamentos e devolucoes) em um periodo determinado.
/// </summary>
public class RelatorioVendasContadorService : IRelatorioVendasContadorService
{
    private readonly IDbConnectionFactory _dbf;
    private readonly IEmpresaRepository _empresaRepo;

    public RelatorioVendasContadorService(IDbConnectionFactory dbf, IEmpresaRepository empresaRepo)
    {
        _dbf = dbf;
        _empresaRepo = empresaRepo;
    }

    public async Task<RelatorioVendasContadorDto> MontarDadosAsync(Guid empresaId, int ano, int mes)
    {
        // The company lookup runs before any connection is opened, so a missing company throws
        // without touching the fiscal tables.
        var empresa = await _empresaRepo.BuscarPorId(empresaId)
            ?? throw new InvalidOperationException("Empresa não encontrada.");

        // mes must be 1 to 12 and ano must be a year DateTime accepts, otherwise this constructor
        // throws before any query runs.
        var inicio = new DateTime(ano, mes, 1);
        // BETWEEN is inclusive on both ends, so the upper bound is one tick before the first
        // instant of the next month. For mes 12, AddMonths rolls over to January of the next year,
        // and subtracting a tick lands on the last instant of December.
        var fim = inicio.AddMonths(1).AddTicks(-1);

        var dto = new RelatorioVendasContadorDto
        {
            Empresa = empresa,
            Ano = ano,
            Mes = mes
        };

        // The connection is disposed when the method returns or throws, and all the queries below
        // share it.
        using var db = _dbf.CreateConnection();

        // ----------- NF-e autorizadas (modelo 55) ----------------
        var nfe = await db.QuerySingleAsync<dynamic>(@"
                SELECT COUNT(*)                              AS qtd,
                       COALESCE(SUM(valor_produtos), 0)       AS valor_produtos,
                       COALESCE(SUM(valor_total), 0)          AS valor_total
                  FROM notas_fiscais
                 WHERE empresa_id = @EmpresaId AND modelo = '55' AND status = 'autorizada'
                   AND data_emissao BETWEEN @Inicio AND @Fim",
            new { EmpresaId = empresaId, Inicio = inicio, Fim = fim });
        // Each SUM is wrapped in COALESCE, so a month with no matching rows yields zero instead of
        // null, and the decimal casts receive a value.
        dto.QtdNFe = (int)nfe.qtd;
        dto.ValorProdutosNFe = (decimal)nfe.valor_produtos;
        dto.ValorTotalNFe = (decimal)nfe.valor_total;

        // ----------- NFS-e autorizadas ---------------------------
        var nfse = await db.QuerySingleAsync<dynamic>(@"
                SELECT COUNT(*)                          AS qtd,
                       COALESCE(SUM(valor_servico), 0)    AS valor_servico,
                       COALESCE(SUM(valor_iss), 0)        AS valor_iss
                  FROM nfse
                 WHERE empresa_id = @EmpresaId AND status = 'autorizada'
                   AND data_emissao BETWEEN @Inicio AND @Fim",
            new { EmpresaId = empresaId, Inicio = inicio, Fim = fim });
        dto.QtdNFSe = (int)nfse.qtd;
        dto.ValorServicoNFSe = (decimal)nfse.valor_servico;
        dto.ValorIssNFSe = (decimal)nfse.valor_iss;

        // ----------- Ordens de Servico faturadas -----------------
        var os = await db.QuerySingleAsync<dynamic>(@"
                SELECT COUNT(*)                     AS qtd,
                       COALESCE(SUM(valor_pecas), 0) AS valor_pecas
                  FROM ordens_servico
                 WHERE empresa_id = @EmpresaId AND status = 'faturada'
                   AND data_faturamento BETWEEN @Inicio AND @Fim",
            new { EmpresaId = empresaId, Inicio = inicio, Fim = fim });
        dto.QtdOsFaturadas = (int)os.qtd;
        // Service orders are filtered by data_faturamento, not by an emission date. Only the parts
        // total is kept, in ValorPecasNaoFiscalizado.
        dto.ValorPecasNaoFiscalizado = (decimal)os.valor_pecas;

        // ----------- Resumo por CFOP (NF-e autorizadas) -----------
        var cfopRows = await db.QueryAsync<dynamic>(@"
                SELECT i.cfop AS cfop, i.cst AS cst_ou_csosn,
                       COUNT(*) AS quantidade_itens,
                       COALESCE(SUM(i.valor_total), 0) AS valor_total
                  FROM notas_fiscais_itens i
                  JOIN notas_fiscais n ON n.id = i.nota_fiscal_id
                 WHERE n.empresa_id = @EmpresaId AND n.status = 'autorizada'
                   AND n.data_emissao BETWEEN @Inicio AND @Fim
                 GROUP BY i.cfop, i.cst
                 ORDER BY valor_total DESC",
            new { EmpresaId = empresaId, Inicio = inicio, Fim = fim });

        // The query's row order, largest valor_total first, is kept in the list. A null cfop or
        // cst becomes an empty string, so each (cfop, cst) pair yields exactly one item.
        dto.ResumoPorCfop = cfopRows.Select(r => new ResumoCfopItem
        {
            Cfop = (string)r.cfop ?? string.Empty,
            CstOuCsosn = (string)r.cst_ou_csosn ?? string.Empty,
            QuantidadeItens = (int)r.quantidade_itens,
            ValorTotal = (decimal)r.valor_total
        }).ToList();

        // ----------- Cancelados -----------------------------------
        foreach (var n in await db.QueryAsync<dynamic>(@"
                SELECT numero, serie, data_cancelamento, motivo_cancelamento, valor_total
                  FROM notas_fiscais
                 WHERE empresa_id = @EmpresaId AND status = 'cancelada'
                   AND data_cancelamento BETWEEN @Inicio AND @Fim
                 ORDER BY data_cancelamento",
            new { EmpresaId = empresaId, Inicio = inicio, Fim = fim }))
        {
            // Selection is by data_cancelamento, so a note issued in an earlier month but
            // cancelled in this one is listed here. Numero joins number and series, for example
            // number 123 with series 1 becomes "123/1".
            dto.Cancelamentos.Add(new DocumentoCanceladoItem
            {
                Tipo = "NF-e",
                Numero = $"{n.numero}/{n.serie}",
                DataCancelamento = n.data_cancelamento,
                Motivo = n.motivo_cancelamento,
                ValorTotal = n.valor_total
            });
        }

        foreach (var n in await db.QueryAsync<dynamic>(@"
                SELECT numero, data_cancelamento, motivo_cancelamento, valor_servico
                  FROM nfse
                 WHERE empresa_id = @EmpresaId AND status = 'cancelada'
                   AND data_cancelamento BETWEEN @Inicio AND @Fim
                 ORDER BY data_cancelamento",
            new { EmpresaId = empresaId, Inicio = inicio, Fim = fim }))
        {
            // NFS-e rows have no series, so Numero is just the number, or an empty string when it
            // is null. ValorTotal is taken from valor_servico.
            dto.Cancelamentos.Add(new DocumentoCanceladoItem
            {
                Tipo = "NFS-e",
                Numero = n.numero?.ToString() ?? string.Empty,
                DataCancelamento = n.data_cancelamento,
                Motivo = n.motivo_cancelamento,
                ValorTotal = n.valor_servico
            });
        }

        // ----------- Devolucoes (NF-e com finalidade 4) -----------
        foreach (var n in await db.QueryAsync<dynamic>(@"
                SELECT numero, serie, destinatario_nome, data_emissao, valor_total
                  FROM notas_fiscais
                 WHERE empresa_id = @EmpresaId AND status = 'autorizada' AND finalidade_emissao = '4'
                   AND data_emissao BETWEEN @Inicio AND @Fim
                 ORDER BY data_emissao",
            new { EmpresaId = empresaId, Inicio = inicio, Fim = fim }))
        {
            // Only authorized notes with finalidade_emissao '4' are listed, ordered by emission
            // date. A missing recipient name becomes an empty string.
            dto.Devolucoes.Add(new DocumentoDevolucaoItem
            {
                Numero = $"{n.numero}/{n.serie}",
                Cliente = n.destinatario_nome ?? string.Empty,
                DataEmissao = n.data_emissao,
                ValorTotal = n.valor_total
            });
        }

        // The DTO is returned after all seven queries have finished. A failure in any query
        // propagates, and no partial result is returned.
        return dto;
    }
}
