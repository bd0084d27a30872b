/*
 * Checks the system log repository: four entries tagged with a unique marker are written, then
 * listed with company, period, level, text and limit filters. The marker keeps other tests' log
 * rows out of the results.
 */
using ERP.Virtual.Models.Auditoria;
using ERP.Virtual.Repositories.Administracao;
using ERP.Virtual.Services.Auditoria;
using Xunit;

namespace ERP.Virtual.Tests.Shell;

/// <summary>
/// O log do sistema: as entradas que o LogSistemaService grava (logout, backup agendado) e a pesquisa da tela
/// de logs com seus filtros.
/// </summary>
[Collection("ERP")]
public class AdministracaoTests(ErpFixture erp)
{
    [Fact]
    public async Task LogDoSistema_GravadoEListadoPorEmpresaPeriodoNivelETexto()
    {
        var repo = erp.Obter<ILogSistemaRepository>();
        var empresa = Guid.NewGuid();
        var marca = ShellDados.Unico("log");
        var agora = DateTime.Now;
        async Task Gravar(Guid? empresaId, string nivel, string categoria, string acao, string? detalhe, DateTime quando) =>
            await repo.Inserir(new LogSistema
            {
                EmpresaId = empresaId, UsuarioId = Guid.NewGuid(), UsuarioNome = "Auditor", DataHora = quando,
                Nivel = nivel, Categoria = categoria, Acao = acao, Detalhe = detalhe,
            });
        await Gravar(empresa, LogNivel.Info, LogCategoria.Login, $"Logout realizado {marca}", null, agora.AddMinutes(-1));
        // An entry with no company is still expected in this company's listing, next to its own
        // entries.
        await Gravar(null, LogNivel.Erro, LogCategoria.Sistema, "Backup agendado falhou", $"pg_dump {marca}", agora.AddMinutes(-2));
        // An entry from another company must not appear, even though it has the marker.
        await Gravar(Guid.NewGuid(), LogNivel.Info, LogCategoria.Login, $"Outra empresa {marca}", null, agora);
        // Forty days old: outside the ±1 day window but inside the 60-day one used for the limited
        // query.
        await Gravar(empresa, LogNivel.Info, LogCategoria.Login, $"Mês passado {marca}", null, agora.AddDays(-40));

        var periodo = await repo.Listar(empresa, agora.AddDays(-1), agora.AddDays(1), null, marca);
        var erros = await repo.Listar(empresa, agora.AddDays(-1), agora.AddDays(1), LogNivel.Erro, marca);
        var limitado = await repo.Listar(empresa, agora.AddDays(-60), agora.AddDays(1), null, marca, limite: 1);

        // Newest first: the logout at −1 minute comes before the backup failure at −2 minutes.
        Assert.Equal(new[] { $"Logout realizado {marca}", "Backup agendado falhou" }, periodo.Select(l => l.Acao));
        Assert.Equal(empresa, periodo[0].EmpresaId);
        Assert.Equal("Auditor", periodo[0].UsuarioNome);
        Assert.Equal(LogCategoria.Sistema, Assert.Single(erros).Categoria);
        // With limite 1 only the newest matching entry is kept, so the 40-day-old entry is cut
        // off.
        Assert.Equal($"Logout realizado {marca}", Assert.Single(limitado).Acao);
    }
}
