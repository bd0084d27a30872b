/*
 * Tests MigrationRunner against a real database from the Ambiente fixture. The first test checks
 * that .sql scripts in a folder run in file-name order and that each version prefix is recorded
 * once in schema_versao. It also checks that a second run, or a second file with an already
 * recorded version, is skipped and logged. The second test checks that an older schema_versao
 * table without a versao column is replaced by one that records versions.
 */
using Xunit;

namespace ERP.Virtual.Updater.Tests;

public class MigrationRunnerTests
{
    [Fact]
    public void Aplica_EmOrdemDeNome_PulandoVersoesJaRegistradas()
    {
        using var amb = new Ambiente();
        var conn = amb.CriarBanco();
        var pasta = Path.Combine(amb.Raiz, "migrations");
        // The files are written out of order, so the asserted a, b, c order can only come from
        // sorting by name.
        amb.Escrever("V20260103a_c.sql", "INSERT INTO teste_ordem (nome) VALUES ('c');", pasta);
        amb.Escrever("V20260101a_a.sql", "CREATE TABLE teste_ordem (n SERIAL, nome TEXT); INSERT INTO teste_ordem (nome) VALUES ('a');", pasta);
        amb.Escrever("V20260102a_b.sql", "INSERT INTO teste_ordem (nome) VALUES ('b');", pasta);
        // This file shares the prefix V20260102a with the previous one, so it is skipped and its
        // 'b2' row never appears.
        amb.Escrever("V20260102a_b2.sql", "INSERT INTO teste_ordem (nome) VALUES ('b2');", pasta);
        amb.Escrever("leiame.txt", "não é migration", pasta);

        new MigrationRunner(conn, "2.0.0", amb.Logar).AplicarMigrations(pasta);
        // Uma segunda execução não reaplica nada.
        new MigrationRunner(conn, "2.0.1", amb.Logar).AplicarMigrations(pasta);

        // Column n is SERIAL, so ordering by it gives the order in which the rows were inserted.
        Assert.Equal(new[] { "a", "b", "c" }, Ambiente.Consultar(conn, "SELECT nome FROM teste_ordem ORDER BY n"));
        Assert.Equal(new[] { "V20260101a", "V20260102a", "V20260103a" },
            Ambiente.Consultar(conn, "SELECT versao FROM schema_versao ORDER BY versao"));
        Assert.Contains("V20260102a_b2.sql (versão V20260102a já aplicada, pulada)", amb.TextoLog);
    }

    [Fact]
    public void TabelaSchemaVersaoAntigaSemColunaVersao_ERecriada()
    {
        using var amb = new Ambiente();
        var conn = amb.CriarBanco();
        // Consultar is used here only to run DDL: the old table has just an id column and one row.
        Ambiente.Consultar(conn, "CREATE TABLE schema_versao (id INT); INSERT INTO schema_versao VALUES (1)");
        var pasta = Path.Combine(amb.Raiz, "migrations");
        amb.Escrever("V20260101a_a.sql", "CREATE TABLE teste_a (id INT);", pasta);

        new MigrationRunner(conn, "2.0.0", amb.Logar).AplicarMigrations(pasta);

        Assert.Equal(new[] { "V20260101a" }, Ambiente.Consultar(conn, "SELECT versao FROM schema_versao"));
    }
}
