using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Npgsql;

namespace ERP.Virtual.Updater;

/// <summary>
/// Aplica migrations SQL de uma pasta no banco do ERP.
/// Usa a tabela schema_versao para saber o que já foi aplicado.
/// </summary>
public class MigrationRunner
{
    private readonly string _connStr;
    private readonly string _versaoApp;
    private readonly Action<string> _log;

    public MigrationRunner(string connStr, string versaoApp, Action<string> log)
    {
        _connStr    = connStr;
        _versaoApp  = versaoApp;
        _log        = log;
    }

    /// <summary>
    /// Executa cada arquivo .sql da pasta em ordem alfabética,
    /// pulando os que já estão em schema_versao.
    /// </summary>
    public void AplicarMigrations(string pastaMigrations)
    {
        // A single connection serves every migration. Each file gets its own transaction, so the
        // files applied before a failure stay committed.
        using var conn = new NpgsqlConnection(_connStr);
        conn.Open();

        GarantirTabela(conn);

        // The comparison ignores case, so "v20260706a" and "V20260706a" count as the same version.
        var jaAplicadas = new HashSet<string>(ListarAplicadas(conn), StringComparer.OrdinalIgnoreCase);
        // Files are ordered by name with a case-insensitive comparison. The date in the V-prefix
        // sets the order only when names follow the V + 8 digits format.
        var arquivos    = Directory.GetFiles(pastaMigrations, "*.sql")
                                   .OrderBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase)
                                   .ToList();

        if (arquivos.Count == 0)
        {
            _log("Nenhuma migration encontrada na pasta.");
            return;
        }

        int aplicadas = 0;
        foreach (var arq in arquivos)
        {
            string nomeArq = Path.GetFileName(arq);
            string versao  = ExtrairVersao(nomeArq);

            // Files that map to the same version, for example "V20260706_a.sql" and
            // "V20260706_b.sql", run only once. The second one is skipped.
            if (jaAplicadas.Contains(versao))
            {
                _log($"  → {nomeArq} (versão {versao} já aplicada, pulada)");
                continue;
            }

            _log($"  → Aplicando {nomeArq} (versão {versao})...");
            string sql = File.ReadAllText(arq);

            using var tx = conn.BeginTransaction();
            try
            {
                using var cmd = new NpgsqlCommand(sql, conn, tx);
                // The whole file goes in one command, so it may contain several statements. They
                // run inside tx together with the version record.
                cmd.ExecuteNonQuery();

                using var cmdVer = new NpgsqlCommand(
                    @"INSERT INTO schema_versao (versao, descricao, aplicado_em)
                          VALUES (@v, @d, NOW())
                          ON CONFLICT (versao) DO NOTHING", conn, tx);
                cmdVer.Parameters.AddWithValue("@v", versao);
                cmdVer.Parameters.AddWithValue("@d", "Aplicada pelo Updater (" + _versaoApp + ") — " + nomeArq);
                cmdVer.ExecuteNonQuery();

                tx.Commit();
                jaAplicadas.Add(versao);
                aplicadas++;
                _log($"     OK");
            }
            catch (Exception ex)
            {
                tx.Rollback();
                _log($"     ERRO em {nomeArq}: {ex.Message}");
                throw new InvalidOperationException(
                    $"Falha ao aplicar migration {nomeArq}: {ex.Message}", ex);
            }
        }

        _log($"Migrations aplicadas nesta atualização: {aplicadas}");
    }

    private static string ExtrairVersao(string nomeArquivo)
    {
        // Formato: V20260706a_descricao.sql → V20260706a
        var m = Regex.Match(nomeArquivo, @"^(V\d{8}[a-z]?)", RegexOptions.IgnoreCase);
        if (m.Success) return m.Groups[1].Value;

        // Fallback: usa o nome do arquivo sem extensão (antes do primeiro "_")
        string semExt = Path.GetFileNameWithoutExtension(nomeArquivo);
        int idx = semExt.IndexOf('_');
        // With idx > 0, a name that begins with "_" keeps its full name without extension instead
        // of becoming empty.
        return idx > 0 ? semExt[..idx] : semExt;
    }

    /// <summary>
    /// Garante que schema_versao existe no schema public com a coluna versao.
    /// Uma tabela antiga sem essa coluna é removida e recriada.
    /// </summary>
    private void GarantirTabela(NpgsqlConnection conn)
    {
        // Uma única query que retorna os dois bits de informação que precisamos.
        bool existe, temColunaVersao;
        using (var cmdInfo = new NpgsqlCommand(@"
                SELECT
                    EXISTS (SELECT 1 FROM information_schema.tables
                            WHERE table_schema = 'public' AND table_name = 'schema_versao') AS existe,
                    EXISTS (SELECT 1 FROM information_schema.columns
                            WHERE table_schema = 'public' AND table_name = 'schema_versao'
                              AND column_name = 'versao') AS tem_coluna_versao", conn))
        using (var reader = cmdInfo.ExecuteReader())
        {
            // The query always returns exactly one row, so Read is not checked.
            reader.Read();
            existe           = reader.GetBoolean(0);
            temColunaVersao  = reader.GetBoolean(1);
        }

        // Tabela existe mas sem a coluna que o ERP usa: DROP + CREATE no schema correto.
        if (existe && !temColunaVersao)
        {
            _log("  Tabela schema_versao antiga/incompatível encontrada — recriando no schema correto.");
            // CASCADE also drops objects that depend on the table. Every record of migrations
            // already applied is lost, so all files run again.
            using var cmdDrop = new NpgsqlCommand("DROP TABLE public.schema_versao CASCADE", conn);
            cmdDrop.ExecuteNonQuery();
            existe = false;
        }

        if (!existe)
        {
            using var cmdCreate = new NpgsqlCommand(@"
                    CREATE TABLE IF NOT EXISTS public.schema_versao (
                        versao      VARCHAR(30)  PRIMARY KEY,
                        descricao   TEXT,
                        aplicado_em TIMESTAMP    NOT NULL DEFAULT NOW()
                    )", conn);
            cmdCreate.ExecuteNonQuery();
        }

        // Garante que erp_user tenha os privilégios na tabela; uma falha aqui só gera aviso.
        try
        {
            using var cmdGrant = new NpgsqlCommand(
                "GRANT SELECT, INSERT, UPDATE, DELETE ON public.schema_versao TO erp_user", conn);
            cmdGrant.ExecuteNonQuery();
        }
        catch (Exception exGrant)
        {
            _log("  (aviso) GRANT em schema_versao ignorado: " + exGrant.Message);
        }
    }

    private IEnumerable<string> ListarAplicadas(NpgsqlConnection conn)
    {
        // This is an iterator, so the reader must be fully consumed before any other command runs
        // on the same connection. The HashSet constructor does that.
        using var cmd = new NpgsqlCommand("SELECT versao FROM public.schema_versao", conn);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            yield return reader.GetString(0);
    }
}
