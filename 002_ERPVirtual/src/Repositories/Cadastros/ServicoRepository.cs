/*
 * Stores and reads service records in the PostgreSQL servicos table, with listings scoped to one
 * company. Each public method opens its own connection, runs a single parameterized statement and
 * disposes everything before returning. All reads share the SELECT text from ObterQuerySelect and
 * turn rows into Servico objects through MapearServico. Inserts and updates share
 * AdicionarParametros, and the SQL casts the status string to the status_registro type.
 * ExcluirFisico deletes a row outright, AlterarStatus only switches its status, and PossuiVinculos
 * reports whether order-item rows still reference a service.
 */
using ERP.Virtual.Data;
using ERP.Virtual.Models.Cadastros;
using Npgsql;

namespace ERP.Virtual.Repositories.Cadastros;

public class ServicoRepository : IServicoRepository
{
    /// <summary>
    /// Read once in the constructor; no connection object is kept between calls, only this string.
    /// </summary>
    private readonly string _connectionString;

    public ServicoRepository(IDbConnectionFactory connectionFactory)
    {
        _connectionString = connectionFactory.GetConnectionString();
    }

    public async Task<IEnumerable<Servico>> ListarPorEmpresa(Guid empresaId)
    {
        var lista = new List<Servico>();

        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // The appended clause works because ObterQuerySelect ends at FROM servicos with no WHERE
        // of its own.
        var sql = ObterQuerySelect() + " WHERE empresa_id = @empresaId ORDER BY nome";

        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@empresaId", empresaId);

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            lista.Add(MapearServico(reader));

        return lista;
    }

    public async Task<IEnumerable<Servico>> ListarAtivos(Guid empresaId)
    {
        var lista = new List<Servico>();

        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // Status is compared as text, so only rows whose label is exactly ativo are returned.
        var sql = ObterQuerySelect() + " WHERE empresa_id = @empresaId AND status::text = 'ativo' ORDER BY nome";

        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@empresaId", empresaId);

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            lista.Add(MapearServico(reader));

        return lista;
    }

    public async Task<Servico?> BuscarPorId(Guid id)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        var sql = ObterQuerySelect() + " WHERE id = @id";

        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", id);

        await using var reader = await cmd.ExecuteReaderAsync();
        // Only the first row is read; when the id matches nothing the result is null rather than
        // an exception.
        return await reader.ReadAsync() ? MapearServico(reader) : null;
    }

    public async Task<bool> Inserir(Servico servico)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // The new Guid is written back onto the passed object before the parameters are built, so
        // the caller can read the generated id after the insert.
        if (servico.Id == Guid.Empty)
            servico.Id = Guid.NewGuid();

        var sql = @"
                INSERT INTO servicos (
                    id, empresa_id, categoria_id, codigo, nome, descricao, preco,
                    tempo_estimado_minutos, status
                ) VALUES (
                    @id, @empresaId, @categoriaId, @codigo, @nome, @descricao, @preco,
                    @tempoEstimado, @status::status_registro
                )";

        await using var cmd = new NpgsqlCommand(sql, conn);
        AdicionarParametros(cmd, servico);

        // True when a row was written; a database error such as a duplicate id throws instead of
        // returning false.
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    public async Task<bool> Atualizar(Servico servico)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // empresa_id is not in the SET list, so a service keeps its company; updated_at comes from
        // the server clock.
        var sql = @"
                UPDATE servicos SET
                    categoria_id = @categoriaId,
                    codigo = @codigo,
                    nome = @nome,
                    descricao = @descricao,
                    preco = @preco,
                    tempo_estimado_minutos = @tempoEstimado,
                    status = @status::status_registro,
                    updated_at = NOW()
                WHERE id = @id";

        await using var cmd = new NpgsqlCommand(sql, conn);
        AdicionarParametros(cmd, servico);

        // False when no row has this id.
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    public async Task<bool> AlterarStatus(Guid id, bool ativo)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        var sql = "UPDATE servicos SET status = @status::status_registro, updated_at = NOW() WHERE id = @id";

        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", id);
        // The flag becomes the label ativo or inativo, which the SQL casts to status_registro.
        cmd.Parameters.AddWithValue("@status", ativo ? "ativo" : "inativo");

        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    public async Task<bool> PossuiVinculos(Guid id)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // Only a missing table is reported as "no links"; any other failure reaches the caller.
        try
        {
            var sql = "SELECT 1 FROM itens_servico_os WHERE servico_id = @id LIMIT 1";

            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@id", id);

            // With LIMIT 1 the query yields 1 for the first referencing row or no row at all, so a
            // null scalar means no links.
            var temVinculo = await cmd.ExecuteScalarAsync();
            return temVinculo != null;
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UndefinedTable)
        {
            return false;
        }
    }

    public async Task<bool> ExcluirFisico(Guid id)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        var sql = "DELETE FROM servicos WHERE id = @id";

        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", id);

        // Removes the row with no link check of its own; false when the id does not exist.
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    private static void AdicionarParametros(NpgsqlCommand cmd, Servico s)
    {
        cmd.Parameters.AddWithValue("@id", s.Id);
        cmd.Parameters.AddWithValue("@empresaId", s.EmpresaId);
        // Null optional values are sent as DBNull so the column stores SQL NULL.
        cmd.Parameters.AddWithValue("@categoriaId", (object?)s.CategoriaId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@codigo", (object?)s.Codigo ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@nome", s.Nome);
        cmd.Parameters.AddWithValue("@descricao", (object?)s.Descricao ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@preco", s.Preco);
        cmd.Parameters.AddWithValue("@tempoEstimado", (object?)s.TempoEstimadoMinutos ?? DBNull.Value);
        // Sent as a plain string; a label that is not a valid status_registro value makes the
        // server reject the statement.
        cmd.Parameters.AddWithValue("@status", s.Status);
    }

    private static string ObterQuerySelect()
    {
        // status is cast to text here so MapearServico can read it with GetString.
        return @"
            SELECT id, empresa_id, categoria_id, codigo, nome, descricao, preco,
                   tempo_estimado_minutos, status::text AS status, created_at, updated_at
            FROM servicos";
    }

    /// <summary>
    /// Columns are located by name, so their order in the SELECT can change. A null preco becomes
    /// 0, timestamps are converted to local time, and IsAtivo is true only for the exact label
    /// ativo, so inativo gives false.
    /// </summary>
    private static Servico MapearServico(NpgsqlDataReader r)
    {
        var statusStr = r.GetString(r.GetOrdinal("status"));

        return new Servico
        {
            Id = r.GetGuid(r.GetOrdinal("id")),
            EmpresaId = r.GetGuid(r.GetOrdinal("empresa_id")),
            CategoriaId = r.IsDBNull(r.GetOrdinal("categoria_id")) ? null : r.GetGuid(r.GetOrdinal("categoria_id")),
            Codigo = r.IsDBNull(r.GetOrdinal("codigo")) ? null : r.GetString(r.GetOrdinal("codigo")),
            Nome = r.GetString(r.GetOrdinal("nome")),
            Descricao = r.IsDBNull(r.GetOrdinal("descricao")) ? null : r.GetString(r.GetOrdinal("descricao")),
            Preco = r.IsDBNull(r.GetOrdinal("preco")) ? 0 : r.GetDecimal(r.GetOrdinal("preco")),
            TempoEstimadoMinutos = r.IsDBNull(r.GetOrdinal("tempo_estimado_minutos")) ? null : r.GetInt32(r.GetOrdinal("tempo_estimado_minutos")),
            Status = statusStr,
            IsAtivo = statusStr == "ativo",
            CreatedAt = r.IsDBNull(r.GetOrdinal("created_at")) ? null : r.GetDateTime(r.GetOrdinal("created_at")).ToLocalTime(),
            UpdatedAt = r.IsDBNull(r.GetOrdinal("updated_at")) ? null : r.GetDateTime(r.GetOrdinal("updated_at")).ToLocalTime()
        };
    }
}
