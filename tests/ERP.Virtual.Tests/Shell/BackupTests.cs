/*
 * Exercises the backup service, the schedule repository and the scheduled-backup hosted service
 * against the shared ERP fixture. The first test points the machine-local pg_dump path at a real
 * binary and then at a missing one. It checks that a dump is produced, listed first and pruned by
 * retention, and that a failed run leaves the folder as it was. The second saves a weekly schedule
 * for a fresh company, records a run, re-saves it as daily and checks that the same row is updated
 * with the run kept. The third calls the private scheduling rule by reflection with fixed
 * instants.
 */
using System.Reflection;
using System.Text;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Ferramentas;
using ERP.Virtual.Repositories.Ferramentas;
using ERP.Virtual.Services.Backup;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace ERP.Virtual.Tests.Shell;

/// <summary>A tela de backup (BackupViewModel) e a regra do backup agendado (BackupAgendadoService).</summary>
[Collection("ERP")]
public class BackupTests(ErpFixture erp)
{
    [Fact]
    public async Task BackupAgora_PgDumpDoCaminhoConfigurado_ArquivoListadoERetencaoMantemOsMaisNovos()
    {
        var backup = erp.Obter<IBackupService>();
        var pasta = Directory.CreateTempSubdirectory("backup").FullName;
        // The current path is kept so the finally block can put it back, since the setting is
        // shared by everything on this machine.
        var caminhoAntes = ConfiguracaoConexao.CarregarCaminhoPgDump();
        try
        {
            // SalvarPgDumpCommand grava o caminho na configuração local da máquina.
            ConfiguracaoConexao.SalvarCaminhoPgDump("/usr/bin/pg_dump");
            Assert.Equal("/usr/bin/pg_dump", backup.LocalizarPgDump());
            // The two older files are written with pauses between them so each gets a distinct
            // write time and the listing has a definite order.
            File.WriteAllText(Path.Combine(pasta, "virtual_erp_20200101_020000.backup"), "antigo");
            Thread.Sleep(50);
            File.WriteAllText(Path.Combine(pasta, "virtual_erp_texto.sql"), "-- antigo");
            Thread.Sleep(50);

            var arquivo = await backup.ExecutarBackupAsync(pasta);

            // A pg_dump custom-format archive starts with the ASCII bytes PGDMP, so a real dump
            // was written and not an empty or plain-text file.
            Assert.Equal("PGDMP", Encoding.ASCII.GetString(File.ReadAllBytes(arquivo), 0, 5));
            Assert.Equal(Path.GetFileName(arquivo), backup.ListarBackups(pasta).First().NomeArquivo);
            Assert.Equal(3, backup.ListarBackups(pasta).Count());
            // With 3 files and a limit of 2, the first-written file is removed, and the new dump
            // and the .sql file remain, newest first.
            backup.AplicarRetencao(pasta, 2);
            Assert.Equal(new[] { Path.GetFileName(arquivo), "virtual_erp_texto.sql" },
                backup.ListarBackups(pasta).Select(b => b.NomeArquivo));

            ConfiguracaoConexao.SalvarCaminhoPgDump("/nao/existe/pg_dump");
            Assert.Null(backup.LocalizarPgDump());
            // With the path pointing nowhere the backup throws, and the count of 2 shows no
            // partial file was left behind.
            await Assert.ThrowsAsync<InvalidOperationException>(() => backup.ExecutarBackupAsync(pasta));
            Assert.Equal(2, backup.ListarBackups(pasta).Count());
        }
        finally
        {
            // Restores the earlier path, or an empty one when none was set, and removes the temp
            // folder even if an assertion failed.
            ConfiguracaoConexao.SalvarCaminhoPgDump(caminhoAntes ?? "");
            Directory.Delete(pasta, true);
        }
    }

    [Fact]
    public async Task AgendamentoDeBackup_SalvoPorEmpresaEAchadoPeloAgendador_UltimaExecucaoPreservada()
    {
        var repo = erp.Obter<IBackupConfigRepository>();
        var empresa = Guid.NewGuid();
        var config = new BackupConfig
        {
            EmpresaId = empresa, Habilitado = true, Frequencia = "semanal", HoraAgendamento = 3, DiaSemana = 5,
            Destino = "/srv/backups", Retencao = 4,
        };
        await repo.Salvar(config);
        try
        {
            var salvo = await repo.BuscarPorEmpresa(empresa);
            Assert.Equal(empresa, (await repo.BuscarAtivo())!.EmpresaId);
            var execucao = new DateTime(2026, 8, 7, 3, 5, 0);
            await repo.AtualizarUltimaExecucao(salvo!.Id, execucao);
            config.Frequencia = "diario";
            config.HoraAgendamento = 22;
            // Saving again for the same company updates the existing row: the id and the last-run
            // time recorded in between survive, while the changed fields are replaced.
            await repo.Salvar(config);

            var lido = await repo.BuscarPorEmpresa(empresa);
            Assert.Equal(salvo.Id, lido!.Id);
            Assert.Equal(("diario", 22, 5, "/srv/backups", 4), (lido.Frequencia, lido.HoraAgendamento, lido.DiaSemana, lido.Destino, lido.Retencao));
            Assert.Equal(execucao, lido.UltimaExecucao);
        }
        finally
        {
            // Disables the schedule so BuscarAtivo in later tests does not find this company.
            config.Habilitado = false;
            await repo.Salvar(config);
        }
    }

    [Fact]
    public void BackupAgendado_RodaNaHoraDoDiaUmaVezPorDiaOuNoDiaDaSemana()
    {
        // App.xaml.cs inicia o serviço achado entre os IHostedService; a regra é DeveFazerBackup.
        var agendado = erp.Servicos.GetServices<IHostedService>().OfType<BackupAgendadoService>().Single();
        // DeveFazerBackup is private and static, so it is found by reflection and invoked with a
        // null target.
        var regra = agendado.GetType().GetMethod("DeveFazerBackup", BindingFlags.NonPublic | BindingFlags.Static)!;
        bool Deve(BackupConfig c, DateTime agora) => (bool)regra.Invoke(null, [c, agora])!;
        // The instant falls on a Monday at 03:10, inside the scheduled hour 3.
        var segunda = new DateTime(2026, 8, 3, 3, 10, 0);
        var diario = new BackupConfig { Frequencia = "diario", HoraAgendamento = 3 };
        var semanal = new BackupConfig { Frequencia = "semanal", HoraAgendamento = 3, DiaSemana = (int)DayOfWeek.Monday };

        Assert.True(Deve(diario, segunda));
        // Trace: 04:10 is outside hour 3, so false. A run 5 minutes earlier blocks a second run
        // that day, and a run the previous day allows it again.
        Assert.False(Deve(diario, segunda.AddHours(1)));
        diario.UltimaExecucao = segunda.AddMinutes(-5);
        Assert.False(Deve(diario, segunda));
        diario.UltimaExecucao = segunda.AddDays(-1);
        Assert.True(Deve(diario, segunda));
        // The weekly config runs on Monday but not on Tuesday at the same hour, and a run 5
        // minutes earlier also blocks it.
        Assert.True(Deve(semanal, segunda));
        Assert.False(Deve(semanal, segunda.AddDays(1)));
        semanal.UltimaExecucao = segunda.AddMinutes(-5);
        Assert.False(Deve(semanal, segunda));
    }
}
