/*
 * Lists, adds and soft-deletes a company's workshop checklist items in the PostgreSQL table
 * checklist_item_oficina. Each method opens its own connection from the connection string read
 * once in the constructor and runs parameterized commands. The connection and its commands and
 * readers are disposed when the method returns. A new item gets the next position in the company's
 * ordering. If the company already has that name in any letter case, the existing row is
 * reactivated instead. Deactivation only clears the active flag, so the listing filters those rows
 * out.
 */
using Npgsql;
using ERP.Virtual.Data;
using ERP.Virtual.Models.OrdemServico.Segmentos;

namespace ERP.Virtual.Repositories.OrdemServico.Segmentos;

/// <summary>
/// Repositório do catálogo global de itens de aceitação da oficina.
/// </summary>
public class ChecklistItemOficinaRepository : IChecklistItemOficinaRepository
{
    private readonly string _connectionString;

    public ChecklistItemOficinaRepository(IDbConnectionFactory connectionFactory)
    {
        _connectionString = connectionFactory.GetConnectionString();
    }

    public async Task<IEnumerable<ChecklistItemOficina>> ListarAtivosPorEmpresa(Guid empresaId)
    {
        var lista = new List<ChecklistItemOficina>();
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        const string sql = @"
                SELECT id, empresa_id, nome, ordem, ativo, created_at
                FROM checklist_item_oficina
                WHERE empresa_id = @empresaId AND ativo = TRUE
                ORDER BY ordem, nome";

        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@empresaId", empresaId);

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // A NULL created_at stays null; otherwise the value is converted with ToLocalTime
            // before it is handed to the model.
            lista.Add(new ChecklistItemOficina
            {
                Id = reader.GetGuid(reader.GetOrdinal("id")),
                EmpresaId = reader.GetGuid(reader.GetOrdinal("empresa_id")),
                Nome = reader.GetString(reader.GetOrdinal("nome")),
                Ordem = reader.GetInt32(reader.GetOrdinal("ordem")),
                Ativo = reader.GetBoolean(reader.GetOrdinal("ativo")),
                CreatedAt = reader.IsDBNull(reader.GetOrdinal("created_at"))
                    ? null : reader.GetDateTime(reader.GetOrdinal("created_at")).ToLocalTime()
            });
        }

        return lista;
    }

    /// <summary>
    /// Produces an active item for the name, either by inserting a new row or by reactivating an
    /// existing one, and returns it with the id and position actually stored.
    /// </summary>
    public async Task<ChecklistItemOficina> Inserir(Guid empresaId, string nome)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // The next position is one past the highest ordem among all of the company's rows,
        // inactive ones included. For example, ordens 1, 2 and 5 give 6, and a company with no
        // rows gets 0 + 1 = 1.
        const string sqlOrdem = "SELECT COALESCE(MAX(ordem), 0) + 1 FROM checklist_item_oficina WHERE empresa_id = @empresaId";
        await using var cmdOrdem = new NpgsqlCommand(sqlOrdem, conn);
        cmdOrdem.Parameters.AddWithValue("@empresaId", empresaId);
        var ordem = Convert.ToInt32(await cmdOrdem.ExecuteScalarAsync());

        var item = new ChecklistItemOficina
        {
            Id = Guid.NewGuid(),
            EmpresaId = empresaId,
            Nome = nome.Trim(),
            Ordem = ordem,
            Ativo = true
        };

        // If the company already has a row whose lowercased name matches, only ativo is set back
        // to TRUE. RETURNING then yields that row's existing id and ordem, so the new Guid and the
        // computed position are discarded.
        const string sqlInsert = @"
                INSERT INTO checklist_item_oficina (id, empresa_id, nome, ordem, ativo)
                VALUES (@id, @empresaId, @nome, @ordem, TRUE)
                ON CONFLICT (empresa_id, LOWER(nome)) DO UPDATE SET ativo = TRUE
                RETURNING id, ordem";

        await using var cmd = new NpgsqlCommand(sqlInsert, conn);
        cmd.Parameters.AddWithValue("@id", item.Id);
        cmd.Parameters.AddWithValue("@empresaId", item.EmpresaId);
        cmd.Parameters.AddWithValue("@nome", item.Nome);
        cmd.Parameters.AddWithValue("@ordem", item.Ordem);

        await using var reader = await cmd.ExecuteReaderAsync();
        if (await reader.ReadAsync())
        {
            // The returned object's Nome is still the trimmed input, not the spelling already
            // stored in the table.
            item.Id = reader.GetGuid(0);
            item.Ordem = reader.GetInt32(1);
        }

        return item;
    }

    /// <summary>
    /// Returns true when a row with this id exists, even one already inactive, and false otherwise.
    /// The id alone selects the row, with no company condition.
    /// </summary>
    public async Task<bool> Inativar(Guid id)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        const string sql = "UPDATE checklist_item_oficina SET ativo = FALSE WHERE id = @id";
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", id);
        return await cmd.ExecuteNonQueryAsync() > 0;
    }
}
