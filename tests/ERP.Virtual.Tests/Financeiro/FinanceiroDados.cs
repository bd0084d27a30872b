/*
 * Creates banks and open receivable or payable titles for the finance tests, and records a
 * settlement through the repositories in the same steps a settlement screen takes. NovoBanco and
 * the two title helpers each insert one row and return the in-memory object. Baixar reads nothing
 * back from the database, so the caller must pass the title's owed amount and the amount paid
 * before. Every row is scoped by the empresaId the caller passes, so a test that passes a fresh
 * Guid sees only its own data.
 */
using ERP.Virtual.Models.Financeiro;
using ERP.Virtual.Repositories.Financeiro;

namespace ERP.Virtual.Tests;

/// <summary>
/// Bancos e títulos dos testes do Financeiro. Cada teste usa uma empresa própria (um Guid novo: as tabelas
/// financeiras só filtram por empresa_id), assim resumo, fluxo de caixa e códigos não dependem de outros testes.
/// </summary>
internal static class FinanceiroDados
{
    public static async Task<Banco> NovoBanco(ErpFixture erp, Guid empresaId, decimal saldoInicial = 1000m)
    {
        // The code is taken from the repository's next code for this empresaId before insertion,
        // so it depends on the banks already inserted for that company.
        var repo = erp.Obter<IBancoRepository>();
        var banco = new Banco
        {
            Id = Guid.NewGuid(), EmpresaId = empresaId, Codigo = await repo.ObterProximoCodigo(empresaId),
            CodigoBanco = "341", NomeBanco = "Itaú", Agencia = "1234", Conta = "56789",
            SaldoInicial = saldoInicial, SaldoAtual = saldoInicial, Status = "ativo", CriadoPor = "Testes"
        };
        await repo.Inserir(banco);
        return banco;
    }

    public static async Task<ContaReceber> NovaContaReceber(ErpFixture erp, Guid empresaId, decimal valor, int diasVencimento = 10)
    {
        // Saldo starts equal to ValorOriginal, and Titulo is the prefix plus a random six-digit
        // number. ClienteId is a fresh Guid, and no client row is inserted here.
        var cr = new ContaReceber
        {
            Id = Guid.NewGuid(), EmpresaId = empresaId, Titulo = "CR" + Random.Shared.Next(100000, 999999),
            ClienteId = Guid.NewGuid(), ClienteNome = "Cliente Financeiro Testes", ValorOriginal = valor, Saldo = valor,
            DataVencimento = DateTime.Today.AddDays(diasVencimento), Status = "aberto", CriadoPor = "Testes"
        };
        await erp.Obter<IContaReceberRepository>().Inserir(cr);
        return cr;
    }

    public static async Task<ContaPagar> NovaContaPagar(ErpFixture erp, Guid empresaId, decimal valor, int diasVencimento = 10)
    {
        var cp = new ContaPagar
        {
            Id = Guid.NewGuid(), EmpresaId = empresaId, Titulo = "CP" + Random.Shared.Next(100000, 999999),
            FornecedorId = Guid.NewGuid(), FornecedorNome = "Fornecedor Financeiro Testes", ValorOriginal = valor, Saldo = valor,
            DataVencimento = DateTime.Today.AddDays(diasVencimento), Status = "aberto", CriadoPor = "Testes"
        };
        await erp.Obter<IContaPagarRepository>().Inserir(cp);
        return cp;
    }

    /// <summary>
    /// A baixa como ContasReceberViewModel / ContasPagarViewModel.ExecutarSalvarBaixa a grava: a baixa, o título
    /// (valor pago acumulado, status), o movimento bancário do total e o saldo do banco. Devolve o novo status.
    /// </summary>
    public static async Task<string> Baixar(ErpFixture erp, string tipoTitulo, Guid tituloId, decimal devido, decimal pagoAntes,
        Banco banco, decimal valor, decimal juros = 0, decimal multa = 0, decimal desconto = 0)
    {
        var baixa = new BaixaFinanceira
        {
            Id = Guid.NewGuid(), EmpresaId = banco.EmpresaId, TipoTitulo = tipoTitulo, TituloId = tituloId, BancoId = banco.Id,
            ValorBaixa = valor, ValorJuros = juros, ValorMulta = multa, ValorDesconto = desconto, UsuarioNome = "Testes"
        };
        baixa.CalcularTotal();
        var novoPago = pagoAntes + valor;
        // The status is decided on the accumulated payment with a one-cent tolerance. With 100
        // owed and 40 paid before, a valor of 59.99 leaves 0.01, which is still baixado. A valor
        // of 50 leaves 10 and gives baixado_parcial, TipoBaixa parcial and a null payment date.
        var status = devido - novoPago <= 0.01m ? "baixado" : "baixado_parcial";
        baixa.TipoBaixa = status == "baixado" ? "normal" : "parcial";
        DateTime? pagamento = status == "baixado" ? DateTime.Today : null;
        var receber = tipoTitulo == "CR";

        // The settlement row is inserted first because the bank movement below points to it
        // through BaixaId. The title update then receives the accumulated novoPago, not only this
        // payment's value.
        await erp.Obter<IBaixaFinanceiraRepository>().Inserir(baixa);
        if (receber) await erp.Obter<IContaReceberRepository>().AtualizarBaixa(tituloId, novoPago, status, pagamento);
        else await erp.Obter<IContaPagarRepository>().AtualizarBaixa(tituloId, novoPago, status, pagamento);
        await erp.Obter<IMovimentacaoBancariaRepository>().Inserir(new MovimentacaoBancaria
        {
            Id = Guid.NewGuid(), EmpresaId = banco.EmpresaId, BancoId = banco.Id, DataMovimento = baixa.DataBaixa,
            Tipo = receber ? "C" : "D", Valor = baixa.ValorTotal, Origem = receber ? "baixa_cr" : "baixa_cp",
            ContaReceberId = receber ? tituloId : null, ContaPagarId = receber ? null : tituloId, BaixaId = baixa.Id,
            UsuarioNome = "Testes"
        });
        // The movement and the balance change both use baixa.ValorTotal from CalcularTotal rather
        // than valor. A receivable adds it to the bank balance and a payable subtracts it.
        await erp.Obter<IBancoRepository>().AtualizarSaldo(banco.Id, receber ? baixa.ValorTotal : -baixa.ValorTotal);
        return status;
    }
}
