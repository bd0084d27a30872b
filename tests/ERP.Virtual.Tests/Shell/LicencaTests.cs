/*
 * Drives the license service against the test license server, checking what it writes locally and
 * in the database when the server refuses. The serial and state files live under
 * AppFolders.RaizLocal, and each test deletes what it wrote. The first test starts with no serial
 * and expects the trial and activation to fail without writing one, leaving validation blocked.
 * The second stores a rejected serial and checks the blocked status in licenca_status and on
 * re-validation. The third sends validation to an unreachable server with a locally written state
 * file and expects no modules released.
 */
using System.Text;
using System.Text.Json;
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Helpers;
using ERP.Virtual.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace ERP.Virtual.Tests.Shell;

/// <summary>
/// A verificação de licença do início (LicencaGuard → BoasVindasWindow / AtivarLicencaWindow), a tela de status
/// da licença e a re-verificação periódica, pelo LicencaService contra o servidor de licenças que sempre recusa.
/// </summary>
[Collection("ERP")]
public class LicencaTests(ErpFixture erp)
{
    /// <summary>
    /// These are the files the service reads for the stored serial and the offline state, so the
    /// tests write and delete them directly.
    /// </summary>
    private static string ArquivoSerial => Path.Combine(AppFolders.RaizLocal, "licenca.dat");
    private static string ArquivoEstado => Path.Combine(AppFolders.RaizLocal, "licenca_estado.dat");

    [Fact]
    public async Task InicioSemLicenca_TrialEAtivacaoRecusados_NadaGravadoEValidacaoSegueBloqueada()
    {
        var licenca = erp.Obter<ILicencaService>();
        // Precondition: no serial is stored, otherwise the sem_serial result below would not hold.
        Assert.Null(LicencaService.LerSerialLocal());

        // Banco sem matriz: a BoasVindasWindow pede o trial.
        var trial = await licenca.IniciarTrialAsync(new DadosTrialRequest(
            "11222333000181", "Empresa Testes Ltda", "Empresa Testes", "contato@empresa.test", "17999990000",
            "Contato", "4751201", "Rua A", "10", "", "Centro", "Votuporanga", "SP", "15500000", "5", "", ""));
        Assert.False(trial.Sucesso);
        Assert.StartsWith("Trials estão temporariamente desabilitados", trial.Mensagem);

        // Com matriz: a AtivarLicencaWindow envia o serial digitado.
        var (ativado, mensagem) = await licenca.AtivarAsync("SERIAL-QUALQUER");
        Assert.False(ativado);
        Assert.Equal("Serial não reconhecido por este servidor de licenças.", mensagem);

        // A refused activation must not leave a serial file behind.
        Assert.False(File.Exists(ArquivoSerial));
        var resultado = await licenca.ValidarAsync();
        Assert.True(resultado.Bloqueado);
        Assert.Equal("sem_serial", resultado.Resultado);
        Assert.False(licenca.EstaValida());
    }

    [Fact]
    public async Task SerialRecusadoPeloServidor_BloqueiaGravaStatusNoBancoEReverificacaoSegueBloqueada()
    {
        var licenca = erp.Obter<ILicencaService>();
        LicencaService.SalvarSerialLocal("SERIAL-RECUSADO");
        try
        {
            // Tela de licença: "Verificar" invalida o cache e valida de novo.
            licenca.InvalidarCache();
            var resultado = await licenca.ValidarAsync();

            Assert.True(resultado.Bloqueado);
            Assert.Equal("serial_invalido", resultado.Resultado);
            Assert.Empty(licenca.ModulosLiberados);
            using (var conn = erp.Obter<IDbConnectionFactory>().CreateConnection())
            {
                // Row id 1 holds the license status; the refusal is recorded with its serial and
                // the blocked flag.
                var linha = await conn.QuerySingleAsync("SELECT status, bloqueado, serial FROM licenca_status WHERE id = 1");
                Assert.Equal("serial_invalido", (string)linha.status);
                Assert.True((bool)linha.bloqueado);
                Assert.Equal("SERIAL-RECUSADO", (string)linha.serial);
            }

            // O timer do LicencaGuard chama ValidarAsync: um estado bloqueado não fica em cache.
            var reverificacao = await licenca.ValidarAsync();
            Assert.True(reverificacao.Bloqueado);
            Assert.False(licenca.EstaValida());
        }
        finally
        {
            // Removes the serial so later tests start without one.
            File.Delete(ArquivoSerial);
        }
    }

    [Theory]
    [InlineData(null)]
    [InlineData(long.MaxValue)] // hora de assinatura fora do intervalo de DateTimeOffset
    public async Task ServidorInacessivel_EstadoLocalSemAssinaturaValida_NaoLibera(long? assinadoEm)
    {
        // The configured server URL is kept so it can be restored in finally.
        var servidor = ErpFixture.Variavel("ERP_TESTE_SERVIDOR");
        LicencaService.SalvarSerialLocal("SERIAL-OFFLINE");
        // The state file is base64 of JSON claiming a license valid for a year with the Fiscal
        // module, signed either now or at long.MaxValue depending on the case.
        File.WriteAllText(ArquivoEstado, Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            Serial = "SERIAL-OFFLINE",
            DataVencimento = DateTime.Today.AddYears(1),
            DataUltimaValidacaoOnline = DateTime.UtcNow,
            Modulos = new[] { "Fiscal" },
            Valido = true,
            Assinatura = Convert.ToBase64String(new byte[64]),
            AssinadoEm = assinadoEm ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        }))));
        // Points validation at a loopback port where no license server is expected, forcing the
        // offline path.
        ErpFixture.DefinirConfiguracao(new() { ["LicencaServerUrl"] = "http://127.0.0.1:9" });
        try
        {
            // A new instance built from the container's services, rather than the one erp.Obter
            // returns, so it is constructed after the configuration change.
            var licenca = ActivatorUtilities.CreateInstance<LicencaService>(erp.Servicos);

            var resultado = await licenca.ValidarAsync();

            Assert.True(resultado.Bloqueado);
            // Without a connection, and with a local state the service does not accept, the result
            // is blocked with no modules, even though the file says Valido.
            Assert.Equal("sem_conexao", resultado.Resultado);
            Assert.Empty(licenca.ModulosLiberados);
        }
        finally
        {
            ErpFixture.DefinirConfiguracao(new() { ["LicencaServerUrl"] = servidor });
            File.Delete(ArquivoSerial);
            File.Delete(ArquivoEstado);
        }
    }
}
