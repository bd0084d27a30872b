/*
 * Builds the shared test environment once for the whole "ERP" collection. It writes the
 * provisioning and license keys into the test process's app config, lets DatabaseProvisioner
 * create the database, and registers every module through the program's own Add* extension calls.
 * It then inserts one company that all tests use as their tenant. The order matters: settings must
 * be saved and refreshed before provisioning and registration read them, and the provider must
 * exist before the company repository can be resolved. Tests reach services through Obter, which
 * throws when a type is not registered.
 */
using System.Configuration;
using ERP.Virtual.Data;
using ERP.Virtual.Helpers.DependencyInjection;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Repositories.Cadastros;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql;
using Xunit;

namespace ERP.Virtual.Tests;

/// <summary>
/// O banco virtual_erp provisionado pelo próprio DatabaseProvisioner no PostgreSQL descartável do
/// tests/run.sh, os serviços montados pelos Add* do programa na ordem do App.ConfigureServices, e a
/// empresa matriz dos testes.
/// </summary>
public sealed class ErpFixture : IAsyncLifetime
{
    /// <summary>
    /// Null until InitializeAsync runs, which xUnit does before handing the fixture to any test in
    /// the collection.
    /// </summary>
    public IServiceProvider Servicos { get; private set; } = null!;
    public Empresa Empresa { get; private set; } = null!;

    public T Obter<T>() where T : notnull => Servicos.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        // The single connection string from ERP_TESTE_PG is split into host, port, user and
        // password, because the provisioner takes them as separate app settings.
        var pg = new NpgsqlConnectionStringBuilder(Variavel("ERP_TESTE_PG"));
        DefinirConfiguracao(new()
        {
            ["ProvisionamentoHost"] = pg.Host!,
            ["ProvisionamentoPorta"] = pg.Port.ToString(),
            ["ProvisionamentoUsuario"] = pg.Username!,
            ["ProvisionamentoSenha"] = pg.Password!,
            ["LicencaServerUrl"] = Variavel("ERP_TESTE_SERVIDOR"),
            ["LicencaServerPublicUrl"] = Variavel("ERP_TESTE_SERVIDOR"),
            ["LicencaAdminKey"] = "chave-admin-testes",
        });

        // Reads the settings written just above, so it cannot run before DefinirConfiguracao.
        await new DatabaseProvisioner().ProvisionarAsync();

        var services = new ServiceCollection();
        services
            .AddInfrastructure(LogLevel.Information)
            .AddApplicationServices()
            .AddCadastrosModule()
            .AddComercialModule()
            .AddComprasModule()
            .AddEstoqueModule()
            .AddFinanceiroModule()
            .AddLogisticaModule()
            .AddFiscalModule()
            .AddLicencaModule()
            .AddModuloCobrancaSemTelas()
            .AddModuloRelatorios()
            .AddModuloConfiguracoesSemTelas()
            .AddModuloContabilSemTelas()
            .AddModuloAdministracao()
            .AddModuloFerramentas()
            .AddOrdemServicoModule()
            .AddModuloContadorEnvio();
        Servicos = services.BuildServiceProvider();

        var empresas = Obter<IEmpresaRepository>();
        // The code comes from the repository's next-code query and the id is a new Guid, so runs
        // against a database that already holds companies do not collide.
        Empresa = new Empresa
        {
            Id = Guid.NewGuid(),
            Codigo = await empresas.ObterProximoCodigo(),
            RazaoSocial = "Empresa Testes Ltda",
            NomeFantasia = "Empresa Testes",
            Cnpj = "11222333000181",
            InscricaoEstadual = "110042490114",
            Uf = "SP",
            Cidade = "Votuporanga",
            CodigoIbge = "3557105",
            TipoUnidade = "M",
        };
        // Asserting the insert stops a broken setup here, instead of letting it show up as
        // unrelated test failures later.
        Assert.True(await empresas.Inserir(Empresa));
    }

    /// <summary>
    /// Nothing is torn down: the data the tests wrote stays in the database.
    /// </summary>
    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>
    /// Throws instead of returning null, so a missing variable fails with a message that points at
    /// the runner script.
    /// </summary>
    public static string Variavel(string nome) => Environment.GetEnvironmentVariable(nome)
        ?? throw new InvalidOperationException($"{nome} não definida: rode os testes pelo tests/run.sh.");

    /// <summary>Grava as chaves no .config do processo de teste e faz o ConfigurationManager relê-lo.</summary>
    public static void DefinirConfiguracao(Dictionary<string, string> chaves)
    {
        var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        foreach (var (chave, valor) in chaves)
        {
            // Removing the key first makes the new value replace anything left from an earlier
            // run, rather than sitting beside it.
            config.AppSettings.Settings.Remove(chave);
            config.AppSettings.Settings.Add(chave, valor);
        }
        config.Save(ConfigurationSaveMode.Modified);
        // Save only writes the file. RefreshSection drops the cached section, so later
        // ConfigurationManager.AppSettings reads in this same process see the new values.
        ConfigurationManager.RefreshSection("appSettings");
    }
}

/// <summary>Todos os testes do ERP dividem o banco e o estado estático do programa: rodam em sequência.</summary>
[CollectionDefinition("ERP")]
public class ErpCollection : ICollectionFixture<ErpFixture> { }
