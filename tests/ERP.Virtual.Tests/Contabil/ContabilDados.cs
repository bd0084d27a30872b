/*
 * Helpers for the accounting tests. One inserts a chart-of-accounts entry through the repository
 * taken from the fixture. The other builds a manual journal entry from (account, "D"/"C", amount)
 * tuples and inserts it. Both return the inserted object, so tests reuse its Id, Codigo and
 * Descricao in later entries and assertions.
 */
using ERP.Virtual.Models.Contabil;
using ERP.Virtual.Repositories.Contabil;

namespace ERP.Virtual.Tests.Contabil;

/// <summary>Dados e leituras comuns aos testes de Contábil, Contador e Relatórios.</summary>
internal static class ContabilDados
{
    public static async Task<PlanoConta> Conta(ErpFixture erp, Guid empresaId, string codigo, string tipo,
        string natureza, bool analitica = true, PlanoConta? pai = null)
    {
        // Nivel is the number of dots plus one, so "1" gives 1 and "1.1" gives 2. Descricao is
        // "Conta " plus the code, and tests that read it back expect it uppercased, as "CONTA
        // 1.1".
        var conta = new PlanoConta
        {
            EmpresaId = empresaId, Codigo = codigo, Descricao = $"Conta {codigo}", Tipo = tipo, Natureza = natureza,
            Nivel = codigo.Count(c => c == '.') + 1, Analitica = analitica, ContaPaiId = pai?.Id,
        };
        await erp.Obter<IPlanoContaRepository>().Inserir(conta);
        return conta;
    }

    /// <summary>Grava um lançamento manual com as partidas dadas (conta, "D"/"C", valor), numerado como a tela faz.</summary>
    public static async Task<LancamentoContabil> Lancar(ErpFixture erp, Guid empresaId, DateTime competencia,
        string historico, params (PlanoConta conta, string tipo, decimal valor)[] partidas)
    {
        var repo = erp.Obter<ILancamentoContabilRepository>();
        // The number is fetched from the repository before insertion. When Inserir refuses an
        // entry, nothing is stored, so the next number stays unchanged, as the unbalanced-entry
        // test checks.
        var lanc = new LancamentoContabil
        {
            EmpresaId = empresaId, Numero = await repo.ObterProximoNumero(empresaId),
            DataLancamento = competencia, DataCompetencia = competencia, Historico = historico,
        };
        foreach (var (conta, tipo, valor) in partidas)
            lanc.Partidas.Add(new LancamentoPartida
            {
                ContaId = conta.Id, ContaCodigo = conta.Codigo, ContaDescricao = conta.Descricao, Tipo = tipo, Valor = valor,
            });
        await repo.Inserir(lanc);
        return lanc;
    }
}
