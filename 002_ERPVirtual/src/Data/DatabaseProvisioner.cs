using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using Dapper;
using ERP.Virtual.Helpers;
using ERP.Virtual.Updater;
using Npgsql;

namespace ERP.Virtual.Data;

/// <summary>
/// Provisiona o banco na primeira execução de um servidor: cria o usuário erp_user e o banco
/// virtual_erp no PostgreSQL local, aplica as migrations de Database/Migrations e salva a conexão
/// do erp_user.
/// </summary>
public class DatabaseProvisioner
{
    private const string Banco   = "virtual_erp";
    private const string Usuario = "erp_user";

    public Action<string>? OnProgresso { get; set; }

    // Administrador do PostgreSQL, lido do App.config; os padrões são os da tela de conexão.
    private readonly string _host = Config("ProvisionamentoHost", "localhost");
    private readonly int _porta = int.Parse(Config("ProvisionamentoPorta", "5433"));
    private readonly string _usuarioAdmin = Config("ProvisionamentoUsuario", "postgres");
    private readonly string _senhaAdmin = Config("ProvisionamentoSenha", "");

    /// <summary>
    /// Any failure propagates before the connection is saved, so App.xaml.cs falls back to the
    /// manual setup with nothing stored.
    /// </summary>
    public async Task ProvisionarAsync()
    {
        var admin = new NpgsqlConnectionStringBuilder
        {
            Host = _host, Port = _porta, Database = "postgres", Username = _usuarioAdmin, Password = _senhaAdmin
        };

        // A saved erp_user password is kept, so running again leaves the saved connection as it
        // was. Otherwise a new one is generated, and an existing role gets it too, because its old
        // password cannot be recovered.
        var senha = SenhaSalva()
            ?? RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789", 24);

        Progresso("Conectando ao PostgreSQL...");
        await using (var conn = new NpgsqlConnection(admin.ConnectionString))
        {
            await conn.OpenAsync();

            var roleExiste = await conn.ExecuteScalarAsync<bool>(
                "SELECT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = @Usuario)", new { Usuario });
            Progresso(roleExiste ? "Redefinindo a senha do usuário erp_user..." : "Criando o usuário erp_user...");
            // DDL takes no parameters, so the password goes in as a quoted literal.
            await conn.ExecuteAsync(
                $"{(roleExiste ? "ALTER" : "CREATE")} ROLE {Usuario} WITH LOGIN PASSWORD '{senha.Replace("'", "''")}'");

            if (!await conn.ExecuteScalarAsync<bool>(
                    "SELECT EXISTS (SELECT 1 FROM pg_database WHERE datname = @Banco)", new { Banco }))
            {
                Progresso("Criando o banco virtual_erp...");
                await conn.ExecuteAsync($"CREATE DATABASE {Banco} OWNER {Usuario}");
            }
        }

        // erp_user may create in public (PostgreSQL 15 no longer lets every role do so) and use
        // whatever tables an earlier install left there.
        admin.Database = Banco;
        await using (var conn = new NpgsqlConnection(admin.ConnectionString))
        {
            Progresso("Concedendo permissões ao usuário erp_user...");
            await conn.OpenAsync();
            await conn.ExecuteAsync($"""
                GRANT ALL ON SCHEMA public TO {Usuario};
                GRANT SELECT, INSERT, UPDATE, DELETE ON ALL TABLES IN SCHEMA public TO {Usuario};
                GRANT USAGE, SELECT ON ALL SEQUENCES IN SCHEMA public TO {Usuario};
                """);
        }

        // The migrations run as erp_user, so it owns the schema and the Updater, which receives
        // this same connection, can change it in later versions. schema_versao is kept by the
        // Updater's own MigrationRunner, so both record the applied files the same way.
        var erp = new NpgsqlConnectionStringBuilder
        {
            Host = _host, Port = _porta, Database = Banco, Username = Usuario, Password = senha
        };
        var versao = typeof(DatabaseProvisioner).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        var pasta = Path.Combine(AppContext.BaseDirectory, "Database", "Migrations");
        Progresso("Aplicando as migrations...");
        await Task.Run(() => new MigrationRunner(erp.ConnectionString, versao, Progresso).AplicarMigrations(pasta));

        // Npgsql loaded this connection string's types before the migrations created the enums
        // (status_registro...) and keeps them for the process: reload, or this first start cannot
        // read those columns.
        await using (var conn = new NpgsqlConnection(erp.ConnectionString))
        {
            await conn.OpenAsync();
            await conn.ReloadTypesAsync();
        }

        ConfiguracaoConexao.SalvarConnString(erp.ConnectionString);
        Progresso("Banco de dados pronto.");
    }

    private void Progresso(string mensagem) => OnProgresso?.Invoke(mensagem);

    private static string? SenhaSalva()
    {
        var salva = ConfiguracaoConexao.CarregarConnString();
        if (string.IsNullOrWhiteSpace(salva)) return null;
        var conexao = new NpgsqlConnectionStringBuilder(salva);
        return conexao.Username == Usuario ? conexao.Password : null;
    }

    private static string Config(string chave, string padrao)
    {
        var valor = ConfigurationManager.AppSettings[chave];
        return string.IsNullOrWhiteSpace(valor) ? padrao : valor;
    }
}
