/*
 * Tests UpdaterEngine end to end on a temporary install folder, a zipped package with app/ and
 * migrations/ entries, and a database from Ambiente. When the package carries no updater, phase 1
 * backs up the install, copies app/ over it, applies the migrations and deletes the zip. When the
 * package carries its own updater, phase 1 only prepares and relaunches that updater with --fase2
 * arguments. The test then replays phase 2 in-process with those captured arguments. Failed
 * migrations, a missing package, a missing app/ folder or a missing extracted folder must all
 * leave the install at its previous contents.
 */
using System.IO.Compression;
using Xunit;

namespace ERP.Virtual.Updater.Tests;

public class UpdaterEngineTests
{
    /// <summary>
    /// Uses the phase-1 constructor, which takes no extracted folder, backup or boot pid. connStr
    /// defaults to empty, and the last argument is a no-op callback.
    /// </summary>
    private static UpdaterEngine Fase1(Ambiente amb, string zip, string connStr = "")
        => new(zip, amb.PastaApp, "2.0.0", connStr, null, amb.Logar, _ => { });

    [Fact]
    public void Fase1_PacoteLegado_FazBackupCopiaAppEAplicaMigrations()
    {
        using var amb = new Ambiente();
        amb.Escrever("ERP.Virtual.exe", "versao 1");
        amb.Escrever("ERP.Virtual.Updater.exe", "updater 1");
        // Cinco backups anteriores: com o novo, o mais antigo sai e ficam cinco.
        for (int i = 1; i <= 5; i++)
        {
            // Backups dated 2020 sort before the new one. The sleep also gives them distinct write
            // times, oldest first.
            amb.Escrever($"backups/backup_2020010{i}_000000.zip", "antigo");
            Thread.Sleep(20);
        }
        var conn = amb.CriarBanco();
        var zip = amb.CriarPacote(
            ("app/ERP.Virtual.exe", "versao 2"),
            ("app/modulos/novo.dll", "novo"),
            ("migrations/V20260102a_itens.sql", "INSERT INTO teste_itens (nome) VALUES ('um');"),
            ("migrations/V20260101a_tabela.sql", "CREATE TABLE teste_itens (nome TEXT);"));

        var resultado = Fase1(amb, zip, conn).Executar();

        Assert.Equal(ResultadoUpdate.Sucesso, resultado);
        Assert.Equal("versao 2", amb.Ler("ERP.Virtual.exe"));
        Assert.Equal("novo", amb.Ler("modulos/novo.dll"));
        // The package has no app/ERP.Virtual.Updater.exe, so the installed updater is left as it
        // was.
        Assert.Equal("updater 1", amb.Ler("ERP.Virtual.Updater.exe"));
        Assert.False(File.Exists(zip));

        var backups = Directory.GetFiles(Path.Combine(amb.PastaApp, "backups"), "backup_*.zip");
        Assert.Equal(5, backups.Length);
        Assert.DoesNotContain(backups, b => b.EndsWith("backup_20200101_000000.zip"));
        // The new backup is the only one not named 2020. It must hold the pre-update exe and no
        // backups/ entries, so older backups are not nested inside it.
        var novo = backups.Single(b => !Path.GetFileName(b).StartsWith("backup_2020"));
        using (var z = ZipFile.OpenRead(novo))
        {
            using var leitor = new StreamReader(z.GetEntry("ERP.Virtual.exe")!.Open());
            Assert.Equal("versao 1", leitor.ReadToEnd());
            Assert.DoesNotContain(z.Entries, e => e.FullName.StartsWith("backups"));
        }

        // The migrations were added to the zip in reverse order. They still run by name, so the
        // table exists before the insert.
        Assert.Equal(new[] { "um" }, Ambiente.Consultar(conn, "SELECT nome FROM teste_itens"));
        Assert.Equal(new[] { "V20260101a", "V20260102a" },
            Ambiente.Consultar(conn, "SELECT versao FROM schema_versao ORDER BY versao"));
    }

    [Fact]
    public void Fase1_PacoteComUpdaterNovo_RelancaFase2QueAplicaTudoComOUpdater()
    {
        using var amb = new Ambiente();
        amb.Escrever("ERP.Virtual.exe", "versao 1");
        amb.Escrever("ERP.Virtual.Updater.exe", "updater 1");
        var conn = amb.CriarBanco();
        var argsCapturados = Path.Combine(amb.Raiz, "args_fase2.txt");
        // O "Updater.exe" do pacote é um script: relançado pela fase 1, grava os argumentos que recebeu.
        var updaterNovo = "#!/bin/sh\nfor a in \"$@\"; do echo \"$a\"; done > '" + argsCapturados + "'\n";
        var zip = amb.CriarPacote(
            ("app/ERP.Virtual.exe", "versao 2"),
            ("app/ERP.Virtual.Updater.exe", updaterNovo),
            ("migrations/V20260101a_tabela.sql", "CREATE TABLE teste_fase2 (id INT);"));
        // Extraction restores the Unix mode bits; without the execute bit the relaunch of a shell
        // script would fail.
        TornarExecutavelNoZip(zip, "app/ERP.Virtual.Updater.exe");

        var fase1 = Fase1(amb, zip, conn).Executar();

        Assert.Equal(ResultadoUpdate.RelancadoParaFase2, fase1);
        // A fase 1 só prepara: nada da aplicação foi trocado ainda.
        Assert.Equal("versao 1", amb.Ler("ERP.Virtual.exe"));
        var args = EsperarArquivo(argsCapturados);
        Assert.Equal("--fase2", args[0]);
        // Arg returns the value that follows a flag. For example, with [--fase2, --app, /x],
        // Arg("--app") gives /x. A missing flag gives IndexOf -1 and so returns args[0].
        string Arg(string nome) => args[args.IndexOf(nome) + 1];
        Assert.Equal(amb.PastaApp, Arg("--app"));
        Assert.Equal("2.0.0", Arg("--versao"));
        Assert.Equal(zip, Arg("--zip"));
        Assert.Equal(conn, Arg("--connStr"));
        // The boot pid is this test process, because phase 1 ran in-process.
        Assert.Equal(Environment.ProcessId.ToString(), Arg("--bootpid"));
        Assert.True(File.Exists(Arg("--backup")));

        // A fase 2, como o Updater novo a executaria com esses argumentos.
        var fase2 = new UpdaterEngine(Arg("--extraido"), Arg("--app"), Arg("--backup"), Arg("--versao"),
                                      Arg("--connStr"), int.Parse(Arg("--bootpid")), Arg("--zip"),
                                      amb.Logar, _ => { }).Executar();

        Assert.Equal(ResultadoUpdate.Sucesso, fase2);
        Assert.Equal("versao 2", amb.Ler("ERP.Virtual.exe"));
        Assert.Equal(updaterNovo, amb.Ler("ERP.Virtual.Updater.exe"));
        // A successful phase 2 removes both the extracted folder and the original zip.
        Assert.False(Directory.Exists(Arg("--extraido")));
        Assert.False(File.Exists(zip));
        Assert.Equal(new[] { "V20260101a" }, Ambiente.Consultar(conn, "SELECT versao FROM schema_versao"));
    }

    [Fact]
    public void Fase1_MigrationQueFalha_DesfazOArquivoERestauraAInstalacao()
    {
        using var amb = new Ambiente();
        amb.Escrever("ERP.Virtual.exe", "versao 1");
        var conn = amb.CriarBanco();
        var zip = amb.CriarPacote(
            ("app/ERP.Virtual.exe", "versao 2"),
            ("migrations/V20260101a_ok.sql", "CREATE TABLE teste_ok (id INT);"),
            ("migrations/V20260102a_falha.sql", "CREATE TABLE teste_parcial (id INT); SELECT 1/0;"));

        var resultado = Fase1(amb, zip, conn).Executar();

        Assert.Equal(ResultadoUpdate.Falha, resultado);
        Assert.Equal("versao 1", amb.Ler("ERP.Virtual.exe"));
        Assert.Contains("ERRO em V20260102a_falha.sql", amb.TextoLog);
        Assert.Contains("Rollback concluído", amb.TextoLog);
        Assert.Equal(new[] { "V20260101a" }, Ambiente.Consultar(conn, "SELECT versao FROM schema_versao"));
        Assert.Empty(Ambiente.Consultar(conn, "SELECT 1 FROM information_schema.tables WHERE table_name = 'teste_parcial'"));
        Assert.Single(Ambiente.Consultar(conn, "SELECT 1 FROM information_schema.tables WHERE table_name = 'teste_ok'"));
    }

    [Fact]
    public void Fase1_SemPacoteOuSemPastaApp_FalhaSemTocarNaInstalacao()
    {
        using var amb = new Ambiente();
        amb.Escrever("ERP.Virtual.exe", "versao 1");

        var semPacote = Fase1(amb, Path.Combine(amb.Raiz, "nao_existe.zip")).Executar();
        // This package has only migrations/, so it fails the app/ check.
        var semApp = Fase1(amb, amb.CriarPacote(("migrations/V20260101a_x.sql", "SELECT 1;"))).Executar();

        Assert.Equal(ResultadoUpdate.Falha, semPacote);
        Assert.Equal(ResultadoUpdate.Falha, semApp);
        Assert.Contains("pacote não encontrado", amb.TextoLog);
        Assert.Contains("pacote sem a pasta 'app/'", amb.TextoLog);
        Assert.Equal("versao 1", amb.Ler("ERP.Virtual.exe"));
        // Both failures happen before any backup is made, so no backups folder is created.
        Assert.False(Directory.Exists(Path.Combine(amb.PastaApp, "backups")));
    }

    [Fact]
    public void Fase2_SemPastaExtraida_RestauraOBackup()
    {
        using var amb = new Ambiente();
        amb.Escrever("ERP.Virtual.exe", "versao 1");
        // The backup captures "versao 1", and the overwrite then simulates a half-finished copy
        // that phase 2 must undo.
        var backup = new BackupManager(amb.PastaApp, amb.Logar).CriarBackup();
        amb.Escrever("ERP.Virtual.exe", "meio copiado");

        // "sumiu" is never created, so the extracted folder is missing and the engine falls back
        // to the backup.
        var resultado = new UpdaterEngine(Path.Combine(amb.Raiz, "sumiu"), amb.PastaApp, backup, "2.0.0", "",
                                          null, "", amb.Logar, _ => { }).Executar();

        Assert.Equal(ResultadoUpdate.Falha, resultado);
        Assert.Contains("pasta extraída não encontrada", amb.TextoLog);
        Assert.Equal("versao 1", amb.Ler("ERP.Virtual.exe"));
    }

    /// <summary>
    /// 0x81ED is 0x8000 (regular file) plus 0x1ED, which is octal 755. The literal exceeds
    /// int.MaxValue, hence unchecked.
    /// </summary>
    private static void TornarExecutavelNoZip(string zip, string entrada)
    {
        // Update mode writes the modified entry back into the zip when the archive is disposed.
        using var z = ZipFile.Open(zip, ZipArchiveMode.Update);
        // Modo Unix 0755 nos bits altos dos atributos externos; a extração o restaura.
        z.GetEntry(entrada)!.ExternalAttributes = unchecked((int)(0x81ED_0000));
    }

    private static List<string> EsperarArquivo(string caminho)
    {
        // The relaunched script runs as a separate process, so this polls up to 100 times at 100
        // ms (about 10 s). The extra 200 ms lets writing finish after the file appears. If the
        // file never appears, ReadAllLines throws.
        for (int i = 0; i < 100 && !File.Exists(caminho); i++) Thread.Sleep(100);
        Thread.Sleep(200);
        return File.ReadAllLines(caminho).ToList();
    }
}
