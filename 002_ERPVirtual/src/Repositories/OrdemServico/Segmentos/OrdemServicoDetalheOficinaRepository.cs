/*
 * Loads and upserts the single workshop detail row tied to a service order in
 * ordem_servico_detalhe_oficina. The entry checklist lives in a jsonb column. Saving serializes
 * the collection to JSON and casts it to jsonb. Reading casts the column to text and deserializes
 * it into an ObservableCollection. Salvar can run alone with its own connection and transaction,
 * or inside a caller's connection and transaction. In the second case it never opens, commits,
 * rolls back or disposes them. The private helpers turn SQL NULL columns into null model values
 * while a row is mapped.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Text.Json;
using Npgsql;
using ERP.Virtual.Data;
using ERP.Virtual.Models.OrdemServico.Segmentos;

namespace ERP.Virtual.Repositories.OrdemServico.Segmentos;

/// <summary>
/// Repositório da extensão da ordem de serviço para oficina.
/// Aceita opcionalmente conexão e transação externas para participar do agregado da OS.
/// </summary>
public class OrdemServicoDetalheOficinaRepository : IOrdemServicoDetalheOficinaRepository
{
    private readonly string _connectionString;

    public OrdemServicoDetalheOficinaRepository(IDbConnectionFactory connectionFactory)
    {
        _connectionString = connectionFactory.GetConnectionString();
    }

    /// <summary>
    /// Returns null when the order has no detail row. The upsert's conflict target on
    /// ordem_servico_id means a PostgreSQL unique constraint allows at most one row per order.
    /// </summary>
    public async Task<OrdemServicoDetalheOficina?> BuscarPorOrdemServicoId(Guid ordemServicoId)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        const string sql = @"
                SELECT id, ordem_servico_id, placa, veiculo_marca, veiculo_modelo, veiculo_ano, veiculo_cor,
                       km_atual, tipo_combustivel, nivel_combustivel, checklist_entrada::text AS checklist_entrada,
                       foto_entrada_arquivo, foto_saida_arquivo, created_at, updated_at
                FROM ordem_servico_detalhe_oficina
                WHERE ordem_servico_id = @osId";

        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@osId", ordemServicoId);

        await using var reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
        {
            return null;
        }

        var checklistJson = reader.GetString(reader.GetOrdinal("checklist_entrada"));
        // The JSON text null deserializes to null and is replaced by an empty list, so
        // ChecklistEntrada is never null after a successful load.
        var checklist = JsonSerializer.Deserialize<List<ChecklistItemResposta>>(checklistJson) ?? new List<ChecklistItemResposta>();

        return new OrdemServicoDetalheOficina
        {
            Id = reader.GetGuid(reader.GetOrdinal("id")),
            OrdemServicoId = reader.GetGuid(reader.GetOrdinal("ordem_servico_id")),
            Placa = GetNullableString(reader, "placa"),
            VeiculoMarca = GetNullableString(reader, "veiculo_marca"),
            VeiculoModelo = GetNullableString(reader, "veiculo_modelo"),
            VeiculoAno = GetNullableInt(reader, "veiculo_ano"),
            VeiculoCor = GetNullableString(reader, "veiculo_cor"),
            KmAtual = GetNullableInt(reader, "km_atual"),
            TipoCombustivel = GetNullableString(reader, "tipo_combustivel"),
            NivelCombustivel = GetNullableString(reader, "nivel_combustivel"),
            ChecklistEntrada = new ObservableCollection<ChecklistItemResposta>(checklist),
            FotoEntradaArquivo = GetNullableString(reader, "foto_entrada_arquivo"),
            FotoSaidaArquivo = GetNullableString(reader, "foto_saida_arquivo"),
            CreatedAt = GetNullableDateTime(reader, "created_at"),
            UpdatedAt = GetNullableDateTime(reader, "updated_at")
        };
    }

    /// <summary>
    /// With conn null, the method creates, opens and disposes its own connection, and also begins
    /// its own transaction when tx is null too. A supplied conn must be an NpgsqlConnection,
    /// because the cast throws otherwise. It must also already be open, since it is not opened
    /// here. With a supplied conn and no tx, the command runs on that connection with no explicit
    /// transaction.
    /// </summary>
    public async Task Salvar(
        OrdemServicoDetalheOficina detalhe,
        IDbConnection? conn = null,
        IDbTransaction? tx = null)
    {
        // Conexão/transação ficam fora do try para o catch conseguir dar rollback.
        var conexaoPropria = conn == null;
        var npgConn = conexaoPropria ? new NpgsqlConnection(_connectionString) : (NpgsqlConnection)conn!;
        var transacaoPropria = conexaoPropria && tx == null;
        var npgTx = tx as NpgsqlTransaction;

        // Serializing before the try means a serialization failure is thrown before any connection
        // is opened or any transaction begun.
        var checklistJson = JsonSerializer.Serialize(detalhe.ChecklistEntrada);

        try
        {
            if (conexaoPropria) await npgConn.OpenAsync();
            if (transacaoPropria) npgTx = await npgConn.BeginTransactionAsync();

            // An empty Id gets a new Guid before the insert. When the order already has a row, the
            // update branch leaves the stored id unchanged, so this fresh Guid then differs from
            // the one in the table.
            if (detalhe.Id == Guid.Empty)
            {
                detalhe.Id = Guid.NewGuid();
            }

            // Upsert keyed on ordem_servico_id. On conflict every listed column is overwritten
            // with the given values, nulls included, so a missing property clears the stored
            // value. It also sets updated_at to NOW() and never touches created_at.
            const string sql = @"
                    INSERT INTO ordem_servico_detalhe_oficina (
                        id, ordem_servico_id, placa, veiculo_marca, veiculo_modelo, veiculo_ano, veiculo_cor,
                        km_atual, tipo_combustivel, nivel_combustivel, checklist_entrada,
                        foto_entrada_arquivo, foto_saida_arquivo
                    ) VALUES (
                        @id, @osId, @placa, @veiculoMarca, @veiculoModelo, @veiculoAno, @veiculoCor,
                        @kmAtual, @tipoCombustivel, @nivelCombustivel, @checklistEntrada::jsonb,
                        @fotoEntradaArquivo, @fotoSaidaArquivo
                    )
                    ON CONFLICT (ordem_servico_id) DO UPDATE SET
                        placa = @placa, veiculo_marca = @veiculoMarca, veiculo_modelo = @veiculoModelo,
                        veiculo_ano = @veiculoAno, veiculo_cor = @veiculoCor, km_atual = @kmAtual,
                        tipo_combustivel = @tipoCombustivel, nivel_combustivel = @nivelCombustivel,
                        checklist_entrada = @checklistEntrada::jsonb,
                        foto_entrada_arquivo = @fotoEntradaArquivo, foto_saida_arquivo = @fotoSaidaArquivo,
                        updated_at = NOW()";

            using var cmd = new NpgsqlCommand(sql, npgConn, npgTx);
            cmd.Parameters.AddWithValue("@id", detalhe.Id);
            cmd.Parameters.AddWithValue("@osId", detalhe.OrdemServicoId);
            // The cast to object lets ?? combine a string or int? with DBNull.Value. This way a
            // null property is sent as SQL NULL rather than being left unbound.
            cmd.Parameters.AddWithValue("@placa", detalhe.Placa ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@veiculoMarca", detalhe.VeiculoMarca ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@veiculoModelo", detalhe.VeiculoModelo ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@veiculoAno", detalhe.VeiculoAno ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@veiculoCor", detalhe.VeiculoCor ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@kmAtual", detalhe.KmAtual ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@tipoCombustivel", detalhe.TipoCombustivel ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@nivelCombustivel", detalhe.NivelCombustivel ?? (object)DBNull.Value);
            // checklistJson is never DBNull here. Serializing a null collection yields the text
            // null, which the ::jsonb cast stores as a JSON null.
            cmd.Parameters.AddWithValue("@checklistEntrada", checklistJson);
            cmd.Parameters.AddWithValue("@fotoEntradaArquivo", detalhe.FotoEntradaArquivo ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@fotoSaidaArquivo", detalhe.FotoSaidaArquivo ?? (object)DBNull.Value);

            await cmd.ExecuteNonQueryAsync();

            // Only a transaction begun by this call is committed here. A caller's transaction
            // stays open for the caller to commit or roll back after the whole aggregate is saved.
            if (transacaoPropria) await npgTx!.CommitAsync();
        }
        catch
        {
            // Só desfaz a transação que essa chamada abriu; nunca a de quem chamou.
            if (transacaoPropria && npgTx != null) await npgTx.RollbackAsync();
            // The original exception is rethrown unchanged after any rollback, so the caller sees
            // the real failure.
            throw;
        }
        finally
        {
            // Only a connection created by this call is disposed; a caller's connection stays open
            // for its remaining work.
            if (conexaoPropria) await npgConn.DisposeAsync();
        }
    }

    /// <summary>
    /// Each helper resolves the column by name on every call and maps DBNull to null instead of
    /// letting the typed getter throw.
    /// </summary>
    private static string? GetNullableString(NpgsqlDataReader r, string coluna)
    {
        var ordinal = r.GetOrdinal(coluna);
        return r.IsDBNull(ordinal) ? null : r.GetString(ordinal);
    }

    private static int? GetNullableInt(NpgsqlDataReader r, string coluna)
    {
        var ordinal = r.GetOrdinal(coluna);
        return r.IsDBNull(ordinal) ? null : r.GetInt32(ordinal);
    }

    private static DateTime? GetNullableDateTime(NpgsqlDataReader r, string coluna)
    {
        var ordinal = r.GetOrdinal(coluna);
        // ToLocalTime treats a Utc or Unspecified DateTime kind as UTC and shifts it to the
        // machine's time zone, the same conversion used for created_at in the checklist listing.
        return r.IsDBNull(ordinal) ? null : r.GetDateTime(ordinal).ToLocalTime();
    }
}
