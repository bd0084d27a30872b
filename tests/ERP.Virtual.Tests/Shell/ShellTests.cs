/*
 * Checks the menu access service's most-used and recent lists for one user, and how the dashboard
 * config resolves cards per company. Accesses are recorded for a fresh user id, with noise from
 * other users, and the rankings are traced by their counts. Dashboard rows are inserted with SQL,
 * one using a preset and one with saved cards, and read back through the repository.
 */
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Dashboard;
using ERP.Virtual.Repositories.Dashboard;
using ERP.Virtual.Services;
using Xunit;

namespace ERP.Virtual.Tests.Shell;

/// <summary>Os cards de mais e últimos acessados do MainViewModel e a configuração do Dashboard.</summary>
[Collection("ERP")]
public class ShellTests(ErpFixture erp)
{
    [Fact]
    public async Task AcessosDoMenu_MaisAcessadosPorContagemEUltimosPorModulo_SoDoUsuario()
    {
        var menu = erp.Obter<IMenuAcessoService>();
        var usuario = Guid.NewGuid();
        // This user gets Clientes 3, Fiscal 2 and Produtos 1; the five Estoque accesses by other
        // users must not count.
        foreach (var (modulo, vezes) in new[] { ("Clientes", 3), ("Produtos", 1), ("Fiscal", 2) })
            for (var i = 0; i < vezes; i++)
                await menu.RegistrarAcessoAsync(usuario, modulo, "Icone", $"Abrir{modulo}Command");
        for (var i = 0; i < 5; i++)
            await menu.RegistrarAcessoAsync(Guid.NewGuid(), "Estoque", "PackageVariant", "AbrirEstoqueCommand");

        var mais = (await menu.ObterMaisAcessadosAsync(usuario, 2)).ToList();
        var ultimos = (await menu.ObterUltimosAcessadosAsync(usuario)).ToList();

        // Top 2 by count: Clientes with 3, then Fiscal with 2.
        Assert.Equal(new[] { "Clientes", "Fiscal" }, mais.Select(m => m.ModuloNome));
        Assert.Equal(new[] { 3, 2 }, mais.Select(m => m.TotalAcessos));
        // The recent list comes back sorted by name, not by access time.
        Assert.Equal(new[] { "Clientes", "Fiscal", "Produtos" }, ultimos.Select(m => m.ModuloNome));
        Assert.Equal("AbrirProdutosCommand", ultimos[2].ModuloComando);

        // Com mais de cinco módulos ficam os cinco acessados por último, ainda por nome.
        foreach (var modulo in new[] { "Vendas", "Usuarios", "Estoque" })
            await menu.RegistrarAcessoAsync(usuario, modulo, "Icone", $"Abrir{modulo}Command");
        // With six modules, Clientes holds the oldest access and drops out, and the other five
        // come back sorted by name.
        Assert.Equal(new[] { "Estoque", "Fiscal", "Produtos", "Usuarios", "Vendas" }, (await menu.ObterUltimosAcessadosAsync(usuario)).Select(m => m.ModuloNome));
    }

    [Fact]
    public async Task ConfiguracaoDoDashboard_LidaDaEmpresa_PresetOuCardsSalvosDefinemOsCards()
    {
        var repo = erp.Obter<IDashboardConfigRepository>();
        var cobranca = Guid.NewGuid();
        var personalizada = Guid.NewGuid();
        var cards = new DashboardConfig();
        cards.DefinirCards(new() { [DashboardCardChaves.NovaVenda] = false, [DashboardCardChaves.KpisCobranca] = true });
        // O que DashboardConfigRepository.Salvar grava (ele lê App.UsuarioLogado, que só existe no WPF).
        using (var conn = erp.Obter<IDbConnectionFactory>().CreateConnection())
            await conn.ExecuteAsync("""
                INSERT INTO dashboard_config (empresa_id, preset, cards_json, atualizado_em)
                VALUES (@Cobranca, 'cobranca_financeiro', NULL, NOW()), (@Personalizada, 'personalizado', @Cards, NOW())
                """, new { Cobranca = cobranca, Personalizada = personalizada, Cards = cards.CardsJson });

        // A preset company gets its cards from the preset: TopInadimplentes on, NovaVenda off.
        var doPreset = (await repo.BuscarPorEmpresa(cobranca))!.ObterCards();
        var salvos = (await repo.BuscarPorEmpresa(personalizada))!.ObterCards();

        Assert.True(doPreset[DashboardCardChaves.TopInadimplentes]);
        Assert.False(doPreset[DashboardCardChaves.NovaVenda]);
        // A custom company gets exactly the stored cards, two here.
        Assert.Equal(2, salvos.Count);
        Assert.False(salvos[DashboardCardChaves.NovaVenda]);
        Assert.True(salvos[DashboardCardChaves.KpisCobranca]);
        // Null for a company with no row.
        Assert.Null(await repo.BuscarPorEmpresa(Guid.NewGuid()));
    }
}
