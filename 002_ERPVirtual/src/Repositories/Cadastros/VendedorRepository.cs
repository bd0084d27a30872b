/*
 * Reads and writes sellers in the PostgreSQL vendedores table with Npgsql, each method opening its
 * own connection from a connection string taken once from the factory. All reads append their
 * filter to the single column list from ObterQuerySelect and turn rows into objects through
 * MapearVendedor, so the two must name the same columns. Inserir and Atualizar share
 * AdicionarParametros, and Inserir returns the codigo the database assigns. Excluir and
 * AlterarStatus only set status to 'inativo', while ExcluirFisico deletes the row; PossuiVinculos
 * exists to be checked before that delete.
 */
using ERP.Virtual.Data;
using ERP.Virtual.Models.Cadastros;
using Npgsql;

namespace ERP.Virtual.Repositories.Cadastros;

public class VendedorRepository : IVendedorRepository
{
    /// <summary>
    /// Read once in the constructor; each method builds and disposes its own NpgsqlConnection from
    /// it, so no connection is shared between calls.
    /// </summary>
    private readonly string _connectionString;

    public VendedorRepository(IDbConnectionFactory connectionFactory)
    {
        _connectionString = connectionFactory.GetConnectionString();
    }

    // ═══════════════════════════════════════════════════════════
    //  CONSULTAS
    // ═══════════════════════════════════════════════════════════

    public async Task<IEnumerable<Vendedor>> ListarTodos()
    {
        var lista = new List<Vendedor>();

        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // No company filter: rows from every company come back, ordered by codigo.
        using var cmd = new NpgsqlCommand(ObterQuerySelect() + " ORDER BY codigo", conn);
        using var reader = await cmd.ExecuteReaderAsync();

        while (await reader.ReadAsync())
            lista.Add(MapearVendedor(reader));

        return lista;
    }

    public async Task<IEnumerable<Vendedor>> ListarPorEmpresa(Guid empresaId)
    {
        var lista = new List<Vendedor>();

        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // Includes sellers of every status, ordered by name.
        using var cmd = new NpgsqlCommand(ObterQuerySelect() + " WHERE empresa_id = @empresaId ORDER BY nome", conn);
        cmd.Parameters.AddWithValue("@empresaId", empresaId);
        using var reader = await cmd.ExecuteReaderAsync();

        while (await reader.ReadAsync())
            lista.Add(MapearVendedor(reader));

        return lista;
    }

    public async Task<IEnumerable<Vendedor>> ListarAtivos(Guid empresaId)
    {
        var lista = new List<Vendedor>();

        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // Only rows whose status is exactly 'ativo' are kept; 'inativo' or any other text is left
        // out.
        using var cmd = new NpgsqlCommand(
            ObterQuerySelect() + " WHERE empresa_id = @empresaId AND status = 'ativo' ORDER BY nome", conn);
        cmd.Parameters.AddWithValue("@empresaId", empresaId);
        using var reader = await cmd.ExecuteReaderAsync();

        while (await reader.ReadAsync())
            lista.Add(MapearVendedor(reader));

        return lista;
    }

    public async Task<Vendedor?> BuscarPorId(Guid id)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        using var cmd = new NpgsqlCommand(ObterQuerySelect() + " WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", id);
        using var reader = await cmd.ExecuteReaderAsync();

        // Only the first row is read; when nothing matches the id, the reader has no row and null
        // is returned.
        return await reader.ReadAsync() ? MapearVendedor(reader) : null;
    }

    public async Task<Vendedor?> BuscarPorCodigo(int codigo)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // There is no company filter, so if several rows share this codigo, the first one read is
        // returned, and with no ORDER BY which one that is is not fixed.
        using var cmd = new NpgsqlCommand(ObterQuerySelect() + " WHERE codigo = @codigo", conn);
        cmd.Parameters.AddWithValue("@codigo", codigo);
        using var reader = await cmd.ExecuteReaderAsync();

        return await reader.ReadAsync() ? MapearVendedor(reader) : null;
    }

    public async Task<Vendedor?> BuscarPorCpf(string cpf)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // The CPF is compared as an exact string, so the same digits stored with different
        // punctuation will not match.
        using var cmd = new NpgsqlCommand(ObterQuerySelect() + " WHERE cpf = @cpf", conn);
        cmd.Parameters.AddWithValue("@cpf", cpf);
        using var reader = await cmd.ExecuteReaderAsync();

        return await reader.ReadAsync() ? MapearVendedor(reader) : null;
    }

    // ═══════════════════════════════════════════════════════════
    //  OPERAÇÕES
    // ═══════════════════════════════════════════════════════════

    public async Task<int> Inserir(Vendedor v)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // codigo is not in the column list: the database assigns it and RETURNING hands it back.
        // created_at comes from the database clock through NOW().
        var sql = @"
                INSERT INTO vendedores (
                    id, empresa_id, nome, cpf, email, telefone, celular,
                    percentual_comissao, percentual_comissao_maxima, percentual_desconto,
                    tipo_comissao, meta_vendas, supervisor_id, regiao,
                    status, observacoes, created_at, criado_por
                ) VALUES (
                    @id, @empresa_id, @nome, @cpf, @email, @telefone, @celular,
                    @perc_comissao, @perc_comissao_max, @perc_desconto,
                    @tipo_comissao, @meta_vendas, @supervisor_id, @regiao,
                    @status, @observacoes, NOW(), @criado_por
                )
                RETURNING codigo";

        using var cmd = new NpgsqlCommand(sql, conn);
        AdicionarParametros(cmd, v);

        var result = await cmd.ExecuteScalarAsync();
        // The scalar is used directly when it is already an int; any other numeric type, such as a
        // long, is converted.
        return result is int codigo ? codigo : Convert.ToInt32(result);
    }

    public async Task<bool> Atualizar(Vendedor v)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // empresa_id, criado_por and created_at are not in the SET list, so an update never
        // changes them, even though AdicionarParametros supplies some of those parameters.
        var sql = @"
                UPDATE vendedores SET
                    nome                       = @nome,
                    cpf                        = @cpf,
                    email                      = @email,
                    telefone                   = @telefone,
                    celular                    = @celular,
                    percentual_comissao        = @perc_comissao,
                    percentual_comissao_maxima = @perc_comissao_max,
                    percentual_desconto        = @perc_desconto,
                    tipo_comissao              = @tipo_comissao,
                    meta_vendas                = @meta_vendas,
                    supervisor_id              = @supervisor_id,
                    regiao                     = @regiao,
                    status                     = @status,
                    observacoes                = @observacoes,
                    updated_at                 = NOW(),
                    alterado_por               = @alterado_por
                WHERE id = @id";

        using var cmd = new NpgsqlCommand(sql, conn);
        AdicionarParametros(cmd, v);
        // Only Atualizar adds this parameter, because only the UPDATE statement writes
        // alterado_por.
        cmd.Parameters.AddWithValue("@alterado_por", (object?)v.AlteradoPor ?? DBNull.Value);

        var linhas = await cmd.ExecuteNonQueryAsync();
        // True when at least one row had this id; false means no row matched.
        return linhas > 0;
    }

    public async Task<bool> AlterarStatus(Guid id, bool ativo)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        var sql = "UPDATE vendedores SET status = @status, updated_at = NOW() WHERE id = @id";
        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", id);
        // The boolean becomes the same 'ativo' and 'inativo' texts that ListarAtivos filters on
        // and MapearVendedor turns into IsAtivo.
        cmd.Parameters.AddWithValue("@status", ativo ? "ativo" : "inativo");

        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    public async Task<bool> Excluir(Guid id)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // A soft delete with the same effect as AlterarStatus(id, false), except that updated_at
        // comes from the application clock rather than the database's NOW().
        var sql = "UPDATE vendedores SET status = 'inativo', updated_at = @updatedAt WHERE id = @id";
        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@updatedAt", DateTime.Now);
        cmd.Parameters.AddWithValue("@id", id);

        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    public async Task<bool> PossuiVinculos(Guid id)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // Each pair is a table and the expression compared with @id. For clientes the expression
        // is a subquery that finds the seller whose codigo as text equals codigo_vendedor with
        // leading zeros stripped, so '0042' resolves to the seller with codigo 42, and that
        // seller's id is compared with @id.
        var tabelas = new[]
        {
                ("pedidos_venda", "vendedor_id"),
                ("clientes", "(SELECT v.id FROM vendedores v WHERE v.codigo::text = LTRIM(clientes.codigo_vendedor, '0'))"),
                ("notas_fiscais", "vendedor_id"),
                ("orcamentos", "vendedor_id")
            };

        // Tables are checked in order, and the loop stops at the first one that holds a matching
        // row.
        foreach (var (tabela, coluna) in tabelas)
        {
            // A missing table or column raises UndefinedTable or UndefinedColumn, which is caught
            // so that table counts as holding no reference. Any other PostgresException still
            // propagates to the caller.
            try
            {
                // Table and expression are interpolated from the fixed array above; only the id
                // travels as a parameter.
                using var cmd = new NpgsqlCommand(
                    $"SELECT 1 FROM {tabela} WHERE {coluna} = @id LIMIT 1", conn);
                cmd.Parameters.AddWithValue("@id", id);
                var result = await cmd.ExecuteScalarAsync();
                if (result != null) return true;
            }
            catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UndefinedTable || ex.SqlState == PostgresErrorCodes.UndefinedColumn)
            {
                // Tabela pode não existir ainda — ignorar
            }
        }

        // Reached when no checked table had a matching row, including when every table was
        // skipped.
        return false;
    }

    /// <summary>
    /// Hard delete; callers are expected to check PossuiVinculos first, since tables or columns that do not
    /// exist were skipped rather than counted as references.
    /// </summary>
    public async Task<bool> ExcluirFisico(Guid id)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // Returns false when no row had this id.
        using var cmd = new NpgsqlCommand("DELETE FROM vendedores WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", id);
        var linhas = await cmd.ExecuteNonQueryAsync();
        return linhas > 0;
    }

    // ═══════════════════════════════════════════════════════════
    //  HELPERS
    // ═══════════════════════════════════════════════════════════

    private static string ObterQuerySelect() => @"SELECT id, codigo, empresa_id, nome, cpf, email, telefone, celular,
                     percentual_comissao, percentual_comissao_maxima, percentual_desconto,
                     tipo_comissao, meta_vendas, supervisor_id, regiao,
                     status, observacoes, created_at, updated_at, criado_por, alterado_por
              FROM vendedores";

    /// <summary>
    /// Shared by Inserir and Atualizar. Nullable fields are sent as DBNull.Value so the column is
    /// written as SQL NULL, while Nome, TipoComissao and Status are passed as they are.
    /// </summary>
    private static void AdicionarParametros(NpgsqlCommand cmd, Vendedor v)
    {
        // An empty Id gets a new Guid, which gives a fresh key on insert. In Atualizar, an empty
        // Id therefore matches no row, and the update returns false.
        cmd.Parameters.AddWithValue("@id", v.Id == Guid.Empty ? Guid.NewGuid() : v.Id);
        cmd.Parameters.AddWithValue("@empresa_id", v.EmpresaId);
        cmd.Parameters.AddWithValue("@nome", v.Nome);
        cmd.Parameters.AddWithValue("@cpf", (object?)v.Cpf ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@email", (object?)v.Email ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@telefone", (object?)v.Telefone ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@celular", (object?)v.Celular ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@perc_comissao", v.PercentualComissao);
        cmd.Parameters.AddWithValue("@perc_comissao_max", v.PercentualComissaoMaxima);
        cmd.Parameters.AddWithValue("@perc_desconto", v.PercentualDesconto);
        cmd.Parameters.AddWithValue("@tipo_comissao", v.TipoComissao);
        cmd.Parameters.AddWithValue("@meta_vendas", (object?)v.MetaVendas ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@supervisor_id", (object?)v.SupervisorId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@regiao", (object?)v.Regiao ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@status", v.Status);
        cmd.Parameters.AddWithValue("@observacoes", (object?)v.Observacoes ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@criado_por", (object?)v.CriadoPor ?? DBNull.Value);
    }

    /// <summary>
    /// Each column is looked up by name, so every name read here must appear in ObterQuerySelect.
    /// Columns read without an IsDBNull check are expected to be non-null, and a NULL in one of
    /// them makes its getter throw.
    /// </summary>
    private static Vendedor MapearVendedor(NpgsqlDataReader r)
    {
        // IsAtivo is derived from status and is true only for the exact, case-sensitive text
        // "ativo".
        return new Vendedor
        {
            Id = r.GetGuid(r.GetOrdinal("id")),
            Codigo = r.GetInt32(r.GetOrdinal("codigo")),
            EmpresaId = r.GetGuid(r.GetOrdinal("empresa_id")),
            Nome = r.GetString(r.GetOrdinal("nome")),
            Cpf = r.IsDBNull(r.GetOrdinal("cpf")) ? null : r.GetString(r.GetOrdinal("cpf")),
            Email = r.IsDBNull(r.GetOrdinal("email")) ? null : r.GetString(r.GetOrdinal("email")),
            Telefone = r.IsDBNull(r.GetOrdinal("telefone")) ? null : r.GetString(r.GetOrdinal("telefone")),
            Celular = r.IsDBNull(r.GetOrdinal("celular")) ? null : r.GetString(r.GetOrdinal("celular")),
            PercentualComissao = r.GetDecimal(r.GetOrdinal("percentual_comissao")),
            PercentualComissaoMaxima = r.GetDecimal(r.GetOrdinal("percentual_comissao_maxima")),
            PercentualDesconto = r.GetDecimal(r.GetOrdinal("percentual_desconto")),
            TipoComissao = r.GetString(r.GetOrdinal("tipo_comissao")),
            MetaVendas = r.IsDBNull(r.GetOrdinal("meta_vendas")) ? null : r.GetDecimal(r.GetOrdinal("meta_vendas")),
            SupervisorId = r.IsDBNull(r.GetOrdinal("supervisor_id")) ? null : r.GetGuid(r.GetOrdinal("supervisor_id")),
            Regiao = r.IsDBNull(r.GetOrdinal("regiao")) ? null : r.GetString(r.GetOrdinal("regiao")),
            Status = r.GetString(r.GetOrdinal("status")),
            IsAtivo = r.GetString(r.GetOrdinal("status")) == "ativo",
            Observacoes = r.IsDBNull(r.GetOrdinal("observacoes")) ? null : r.GetString(r.GetOrdinal("observacoes")),
            CreatedAt = r.IsDBNull(r.GetOrdinal("created_at")) ? null : r.GetDateTime(r.GetOrdinal("created_at")),
            UpdatedAt = r.IsDBNull(r.GetOrdinal("updated_at")) ? null : r.GetDateTime(r.GetOrdinal("updated_at")),
            CriadoPor = r.IsDBNull(r.GetOrdinal("criado_por")) ? null : r.GetString(r.GetOrdinal("criado_por")),
            AlteradoPor = r.IsDBNull(r.GetOrdinal("alterado_por")) ? null : r.GetString(r.GetOrdinal("alterado_por")),
        };
    }
}
