/*
 * Checks the database provisioning against the server the shared "ERP" fixture prepared. The saved
 * connection string must use the application role and database, and every migration file must be
 * recorded in schema_versao. Running the provisioner again must leave the saved string usable and
 * unchanged. A wrong administrator password must fail without leaving a connection saved. The last
 * test deletes conexao.json and restores both the file and the password in finally, so that later
 * tests still connect.
 */
using ERP.Virtual.Data;
using ERP.Virtual.Helpers;
using Npgsql;
using Xunit;

namespace ERP.Virtual.Tests;

[Collection("ERP")]
public class ProvisionamentoTests(ErpFixture erp)
{
    [Fact]
    public async Task ServidorProvisionado_ConexaoSalvaFuncionaComoErpUserETodasAsMigrationsRegistradas()
    {
        var salva = new NpgsqlConnectionStringBuilder(ConfiguracaoConexao.CarregarConnString());
        Assert.Equal("erp_user", salva.Username);
        Assert.Equal("virtual_erp", salva.Database);

        await using var conn = new NpgsqlConnection(salva.ConnectionString);
        await conn.OpenAsync();
        // The first ten characters of each migration file name are the version key; sorting
        // matches the ORDER BY on the query.
        var arquivos = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Database", "Migrations"), "*.sql")
            .Select(a => Path.GetFileName(a)[..10]).Order().ToList();
        var registradas = new List<string>();
        await using (var cmd = new NpgsqlCommand("SELECT versao FROM schema_versao ORDER BY versao", conn))
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync()) registradas.Add(r.GetString(0));
        // List equality means every file is registered once, with no extra versions.
        Assert.Equal(arquivos, registradas);
        Assert.NotNull(erp.Empresa);
    }

    [Fact]
    public async Task ProvisionarDeNovo_NaoMudaNadaNemFalha()
    {
        var antes = ConfiguracaoConexao.CarregarConnString();

        // A second run must not fail.
        await new DatabaseProvisioner().ProvisionarAsync();

        Assert.Equal(antes, ConfiguracaoConexao.CarregarConnString());
        await using var conn = new NpgsqlConnection(antes);
        await conn.OpenAsync();
    }

    [Fact]
    public async Task SenhaDeAdministradorErrada_FalhaSemSalvarConexao()
    {
        var arquivo = Path.Combine(AppFolders.RaizLocal, "conexao.json");
        var salvo = File.ReadAllText(arquivo);
        // The correct administrator password is taken from the connection string in the
        // ERP_TESTE_PG variable before anything is changed, so that it can be restored.
        var senhaCerta = new NpgsqlConnectionStringBuilder(ErpFixture.Variavel("ERP_TESTE_PG")).Password!;
        File.Delete(arquivo);
        try
        {
            ErpFixture.DefinirConfiguracao(new() { ["ProvisionamentoSenha"] = "senha-errada" });

            // The wrong password surfaces as a PostgresException from the server.
            await Assert.ThrowsAsync<PostgresException>(() => new DatabaseProvisioner().ProvisionarAsync());

            // Since the file was deleted first, a false result proves that the failed run wrote no
            // new connection.
            Assert.False(ConfiguracaoConexao.ConexaoConfigurada());
        }
        finally
        {
            ErpFixture.DefinirConfiguracao(new() { ["ProvisionamentoSenha"] = senhaCerta });
            File.WriteAllText(arquivo, salvo);
        }
    }
}
