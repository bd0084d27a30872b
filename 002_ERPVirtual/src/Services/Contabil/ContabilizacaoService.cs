/*
 * Turns business events (a financial settlement, a sales billing or a purchase) into two-line
 * journal entries, driven by a per-company rule for each event code, and cancels those entries on
 * reversal. Every public event method maps its inputs to GerarLancamentoPorRegraAsync and turns
 * any exception into a null result. The reversal methods find the entry by settlement id or by
 * origin and id, cancel it only while its status is "ativo", and swallow exceptions. Callers
 * therefore get the same null for a failure as for a missing rule.
 */
using ERP.Virtual.Models.Contabil;
using ERP.Virtual.Models.Financeiro;
using ERP.Virtual.Repositories.Contabil;

namespace ERP.Virtual.Services.Contabil;

public class ContabilizacaoService : IContabilizacaoService
{
    private readonly IRegraContabilizacaoRepository _regraRepo;
    private readonly ILancamentoContabilRepository _lancamentoRepo;

    public ContabilizacaoService(
        IRegraContabilizacaoRepository regraRepo,
        ILancamentoContabilRepository lancamentoRepo)
    {
        _regraRepo = regraRepo;
        _lancamentoRepo = lancamentoRepo;
    }

    // ── Evento: baixa financeira ──────────────────────────────────────────────

    public async Task<Guid?> ContabilizarBaixaAsync(BaixaFinanceira baixa)
    {
        try
        {
            // Any TipoTitulo other than "CP" is booked as a receivable settlement.
            var codigoEvento = baixa.TipoTitulo == "CP" ? "BAIXA_PAGAR" : "BAIXA_RECEBER";
            var descricaoLanc = !string.IsNullOrWhiteSpace(baixa.Historico)
                ? baixa.Historico
                : $"Baixa de título nº {baixa.Numero}";

            // origemId stays null here, so duplicate detection and reversal for settlements go
            // through the settlement id.
            return await GerarLancamentoPorRegraAsync(
                empresaId: baixa.EmpresaId,
                evento: codigoEvento,
                valor: baixa.ValorTotal,
                documentoTipo: "BAIXA",
                documentoNumero: baixa.Numero.ToString(),
                dataCompetencia: baixa.DataBaixa,
                historico: descricaoLanc,
                origem: "FINANCEIRO",
                origemId: null,
                baixaId: baixa.Id,
                criadoPor: baixa.UsuarioNome ?? "Sistema"
            ).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task EstornarLancamentoDaBaixaAsync(Guid baixaId)
    {
        try
        {
            var lancamento = await _lancamentoRepo.BuscarPorBaixa(baixaId).ConfigureAwait(false);
            // A missing entry, or one not in "ativo" status, is left alone, so repeating a
            // reversal does nothing.
            if (lancamento == null || lancamento.Status != "ativo") return;

            await _lancamentoRepo.Cancelar(lancamento.Id).ConfigureAwait(false);
        }
        catch (Exception) { }
    }

    // ── Evento: faturamento ───────────────────────────────────────────────────

    public async Task<Guid?> ContabilizarFaturamentoAsync(
        Guid empresaId, Guid pedidoVendaId, string numeroDocumento,
        decimal valor, DateTime dataCompetencia, string historico)
    {
        try
        {
            // The sales order id goes in as origemId with origin "VENDA". Reversing it through
            // EstornarLancamentoPorOrigemAsync needs that same origin string.
            return await GerarLancamentoPorRegraAsync(
                empresaId: empresaId,
                evento: "FATURAMENTO_VENDA",
                valor: valor,
                documentoTipo: "PV",
                documentoNumero: numeroDocumento,
                dataCompetencia: dataCompetencia,
                historico: historico,
                origem: "VENDA",
                origemId: pedidoVendaId,
                baixaId: null,
                criadoPor: "Sistema"
            ).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return null;
        }
    }

    // ── Evento: compra ────────────────────────────────────────────────────────

    public async Task<Guid?> ContabilizarCompraAsync(
        Guid empresaId, Guid pedidoCompraId, string numeroDocumento,
        decimal valor, DateTime dataCompetencia, string historico)
    {
        try
        {
            // Works like billing, but with origin "COMPRA" and document type "PC".
            return await GerarLancamentoPorRegraAsync(
                empresaId: empresaId,
                evento: "COMPRA",
                valor: valor,
                documentoTipo: "PC",
                documentoNumero: numeroDocumento,
                dataCompetencia: dataCompetencia,
                historico: historico,
                origem: "COMPRA",
                origemId: pedidoCompraId,
                baixaId: null,
                criadoPor: "Sistema"
            ).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task EstornarLancamentoPorOrigemAsync(string origem, Guid origemId)
    {
        try
        {
            var lancamento = await _lancamentoRepo.BuscarPorOrigem(origem, origemId).ConfigureAwait(false);
            if (lancamento == null || lancamento.Status != "ativo") return;
            await _lancamentoRepo.Cancelar(lancamento.Id).ConfigureAwait(false);
        }
        catch (Exception) { }
    }

    // ── Lógica principal ──────────────────────────────────────────────────────

    private async Task<Guid?> GerarLancamentoPorRegraAsync(
        Guid empresaId,
        string evento,
        decimal valor,
        string documentoTipo,
        string? documentoNumero,
        DateTime dataCompetencia,
        string? historico,
        string origem,
        Guid? origemId,
        Guid? baixaId,
        string criadoPor)
    {
        // Idempotência
        if (baixaId.HasValue)
        {
            // If an entry already exists for this settlement, its id is returned and nothing new
            // is written. When a settlement id is given, the origin check is never reached.
            var existente = await _lancamentoRepo.BuscarPorBaixa(baixaId.Value).ConfigureAwait(false);
            if (existente != null) return existente.Id;
        }
        else if (origemId.HasValue)
        {
            var existente = await _lancamentoRepo.BuscarPorOrigem(origem, origemId.Value).ConfigureAwait(false);
            if (existente != null) return existente.Id;
        }

        var regra = await _regraRepo.BuscarPorEvento(empresaId, evento).ConfigureAwait(false);
        // If there is no rule, or either account is missing from it, no entry is created and null
        // is returned. This is the same result callers give on an exception.
        if (regra == null || regra.ContaDebitoId == null || regra.ContaCreditoId == null) return null;

        var proximoNumero = await _lancamentoRepo.ObterProximoNumero(empresaId).ConfigureAwait(false);
        // The rule's default history text wins over the caller's text. The caller's text is used
        // only when the rule's is blank.
        var historicoFinal = !string.IsNullOrWhiteSpace(regra.HistoricoPadrao) ? regra.HistoricoPadrao : historico;

        // Both the posting and competence dates take the event date. The entry starts as "ativo"
        // so that the reversal methods can later cancel it.
        var lancamento = new LancamentoContabil
        {
            Id = Guid.NewGuid(),
            EmpresaId = empresaId,
            Numero = proximoNumero,
            DataLancamento = dataCompetencia,
            DataCompetencia = dataCompetencia,
            Historico = historicoFinal,
            Origem = origem,
            DocumentoTipo = documentoTipo,
            DocumentoNumero = documentoNumero,
            ValorTotal = valor,
            Status = "ativo",
            BaixaId = baixaId,
            OrigemId = origemId,
            CriadoPor = criadoPor,
        };

        // The debit and credit lines carry the same amount as ValorTotal, so the entry balances by
        // construction. Account code and description are copied from the rule, with an
        // empty-string fallback.
        lancamento.Partidas.Add(new LancamentoPartida
        {
            Id = Guid.NewGuid(),
            ContaId = regra.ContaDebitoId.Value,
            ContaCodigo = regra.ContaDebitoCodigo ?? string.Empty,
            ContaDescricao = regra.ContaDebitoDescricao ?? string.Empty,
            Tipo = "D",
            Valor = valor,
        });

        lancamento.Partidas.Add(new LancamentoPartida
        {
            Id = Guid.NewGuid(),
            ContaId = regra.ContaCreditoId.Value,
            ContaCodigo = regra.ContaCreditoCodigo ?? string.Empty,
            ContaDescricao = regra.ContaCreditoDescricao ?? string.Empty,
            Tipo = "C",
            Valor = valor,
        });

        // The id handed back to callers is whatever Inserir returns.
        var novoId = await _lancamentoRepo.Inserir(lancamento).ConfigureAwait(false);
        return novoId;
    }
}
