/*
 * Reads and writes access profiles and their per-module permission rows in PostgreSQL through
 * Npgsql. Each public method opens its own connection from the connection string captured at
 * construction and disposes it on return, so no connection is shared between calls. Insert, update
 * and permission saves run in one transaction and replace the whole permission set by deleting and
 * reinserting rows. Reads go through two static mappers that look columns up by name, so every
 * SELECT must return columns with exactly those names. BuscarPorId loads permissions on the same
 * connection after closing its first reader.
 */
using ERP.Virtual.Data;
using ERP.Virtual.Models.Cadastros;
using Npgsql;

namespace ERP.Virtual.Repositories.Cadastros
{
    public class PerfilAcessoRepository(IDbConnectionFactory connectionFactory) : IPerfilAcessoRepository
    {
        /// <summary>
        /// Read once when the repository is built; every method creates a fresh NpgsqlConnection
        /// from this string.
        /// </summary>
        private readonly string _connectionString = connectionFactory.GetConnectionString();

        // ─── QUERIES ─────────────────────────────────────────────

        public async Task<IEnumerable<PerfilAcesso>> ListarTodos()
        {
            var lista = new List<PerfilAcesso>();
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            // The correlated subquery counts only users whose status is 'ativo', so a profile
            // whose users are all inactive reports 0 in total_usuarios.
            using var cmd = new NpgsqlCommand(@"
                SELECT p.id, p.codigo, p.empresa_id, p.nome, p.descricao,
                       p.is_admin, p.status, p.created_at, p.updated_at,
                       p.criado_por, p.alterado_por,
                       (SELECT COUNT(*) FROM usuarios u WHERE u.perfil_id = p.id AND u.status = 'ativo') AS total_usuarios
                FROM perfis_acesso p
                ORDER BY p.nome", conn);

            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                lista.Add(Mapear(reader));

            return lista;
        }

        public async Task<PerfilAcesso?> BuscarPorId(Guid id)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            // The literal 0 AS total_usuarios exists only so Mapear finds the column, so
            // TotalUsuarios from this method is always 0.
            using var cmd = new NpgsqlCommand(@"
                SELECT p.id, p.codigo, p.empresa_id, p.nome, p.descricao,
                       p.is_admin, p.status, p.created_at, p.updated_at,
                       p.criado_por, p.alterado_por, 0 AS total_usuarios
                FROM perfis_acesso p WHERE p.id = @id", conn);

            cmd.Parameters.AddWithValue("@id", id);

            using var reader = await cmd.ExecuteReaderAsync();
            // When no row matches, null is returned and no permission query is run.
            if (!await reader.ReadAsync()) return null;

            var perfil = Mapear(reader);
            // The reader must be closed before the permission query runs, because Npgsql does not
            // allow a second command on a connection while a reader is still open.
            await reader.CloseAsync();
            // Permissions come back ordered by modulo; a profile with no permission rows gets an
            // empty list rather than null.
            perfil.Permissoes = new List<PerfilPermissao>(await ListarPermissoesInternal(conn, id));
            return perfil;
        }

        public async Task<PerfilAcesso?> BuscarPorNome(string nome)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            // UPPER on both sides makes the match case-insensitive, so "Admin" finds "ADMIN";
            // permissions are not loaded and TotalUsuarios is 0.
            using var cmd = new NpgsqlCommand(@"
                SELECT p.id, p.codigo, p.empresa_id, p.nome, p.descricao,
                       p.is_admin, p.status, p.created_at, p.updated_at,
                       p.criado_por, p.alterado_por, 0 AS total_usuarios
                FROM perfis_acesso p WHERE UPPER(p.nome) = UPPER(@nome)", conn);

            cmd.Parameters.AddWithValue("@nome", nome);

            using var reader = await cmd.ExecuteReaderAsync();
            // If several rows match case-insensitively, only the first one read is mapped, and
            // without ORDER BY that row is not fixed.
            return await reader.ReadAsync() ? Mapear(reader) : null;
        }

        public async Task<bool> NomeExiste(string nome, Guid? ignorarId = null)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            var sql = "SELECT COUNT(1) FROM perfis_acesso WHERE UPPER(nome) = UPPER(@nome)";
            // ignorarId leaves the profile being edited out of the check, so saving profile X
            // under its own name returns false instead of reporting a clash with itself.
            if (ignorarId.HasValue) sql += " AND id != @ignorarId";

            using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@nome", nome);
            if (ignorarId.HasValue) cmd.Parameters.AddWithValue("@ignorarId", ignorarId.Value);

            // COUNT returns bigint, hence the Int64 conversion before comparing with zero.
            return Convert.ToInt64(await cmd.ExecuteScalarAsync()) > 0;
        }

        public async Task<int> ObterProximoCodigo()
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            // Returns one more than the highest code, or 1 on an empty table; with codes 1, 2 and
            // 7 it returns 8. The value is only computed here, not reserved.
            using var cmd = new NpgsqlCommand("SELECT COALESCE(MAX(codigo), 0) + 1 FROM perfis_acesso", conn);
            return Convert.ToInt32(await cmd.ExecuteScalarAsync());
        }

        public async Task<bool> PossuiUsuariosVinculados(Guid id)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            // Only active users count as linked; a profile used by inactive users alone returns
            // false.
            using var cmd = new NpgsqlCommand(
                "SELECT COUNT(1) FROM usuarios WHERE perfil_id = @id AND status = 'ativo'", conn);
            cmd.Parameters.AddWithValue("@id", id);

            return Convert.ToInt64(await cmd.ExecuteScalarAsync()) > 0;
        }

        // ─── COMMANDS ─────────────────────────────────────────────

        public async Task Inserir(PerfilAcesso p)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            // The profile row and its permissions commit together; any exception rolls both back
            // and is rethrown to the caller.
            using var tx = await conn.BeginTransactionAsync();
            try
            {
                // The generated Id is written back into p, so the caller sees it and the
                // permission rows below reference the same id.
                p.Id = p.Id == Guid.Empty ? Guid.NewGuid() : p.Id;

                // The status text is cast to the status_registro database type, and alterado_por
                // starts with the same value as criado_por.
                using var cmd = new NpgsqlCommand(@"
                    INSERT INTO perfis_acesso
                        (id, codigo, empresa_id, nome, descricao, is_admin, status,
                         created_at, updated_at, criado_por, alterado_por)
                    VALUES
                        (@id, @codigo, @empresa_id, @nome, @descricao, @is_admin, @status::status_registro,
                         NOW(), NOW(), @criado_por, @criado_por)", conn, tx);

                BindParameters(cmd, p);
                await cmd.ExecuteNonQueryAsync();
                // Permissions are written after the profile row, on the same transaction, so their
                // perfil_id points to a row that already exists.
                await SalvarPermissoesInternal(conn, tx, p.Id, p.Permissoes);
                await tx.CommitAsync();
            }
            catch { await tx.RollbackAsync(); throw; }
        }

        public async Task Atualizar(PerfilAcesso p)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            using var tx = await conn.BeginTransactionAsync();
            try
            {
                // codigo and empresa_id are bound by BindParameters but not used in this SQL, so
                // they keep their stored values; alterado_por takes the model's CriadoPor.
                using var cmd = new NpgsqlCommand(@"
                    UPDATE perfis_acesso SET
                        nome        = @nome,
                        descricao   = @descricao,
                        is_admin    = @is_admin,
                        status      = @status::status_registro,
                        updated_at  = NOW(),
                        alterado_por= @criado_por
                    WHERE id = @id", conn, tx);

                BindParameters(cmd, p);
                await cmd.ExecuteNonQueryAsync();
                // The affected row count is not checked, so the permission replacement runs even
                // if no profile has this id.
                await SalvarPermissoesInternal(conn, tx, p.Id, p.Permissoes);
                await tx.CommitAsync();
            }
            catch { await tx.RollbackAsync(); throw; }
        }

        public async Task Excluir(Guid id)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            // Only the perfis_acesso row is deleted by this statement, without a transaction; this
            // method issues no delete on perfis_permissoes.
            using var cmd = new NpgsqlCommand("DELETE FROM perfis_acesso WHERE id = @id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            await cmd.ExecuteNonQueryAsync();
        }

        // ─── PERMISSÕES ───────────────────────────────────────────

        public async Task<IEnumerable<PerfilPermissao>> ListarPermissoes(Guid perfilId)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // Same query that BuscarPorId uses, here on a connection of its own.
            return await ListarPermissoesInternal(conn, perfilId);
        }

        public async Task SalvarPermissoes(Guid perfilId, IEnumerable<PerfilPermissao> permissoes)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            using var tx = await conn.BeginTransactionAsync();
            try
            {
                // Replaces the full permission set of the profile; passing an empty or null list
                // leaves it with none.
                await SalvarPermissoesInternal(conn, tx, perfilId, permissoes);
                await tx.CommitAsync();
            }
            catch { await tx.RollbackAsync(); throw; }
        }

        // ─── HELPERS PRIVADOS ─────────────────────────────────────

        private static async Task<List<PerfilPermissao>> ListarPermissoesInternal(
            NpgsqlConnection conn, Guid perfilId)
        {
            var lista = new List<PerfilPermissao>();

            // Ordered by modulo so every caller gets permissions in a stable module order.
            using var cmd = new NpgsqlCommand(@"
                SELECT id, perfil_id, modulo, modulo_icone,
                       pode_visualizar, pode_incluir, pode_alterar, pode_excluir, pode_imprimir, pode_faturar, pode_gerar_financeiro
                FROM perfis_permissoes WHERE perfil_id = @perfilId ORDER BY modulo", conn);

            cmd.Parameters.AddWithValue("@perfilId", perfilId);

            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                lista.Add(MapearPermissao(reader));

            return lista;
        }

        private static async Task SalvarPermissoesInternal(
            NpgsqlConnection conn, NpgsqlTransaction tx,
            Guid perfilId, IEnumerable<PerfilPermissao>? permissoes)
        {
            // Every existing row for the profile is deleted first, so the list given becomes the
            // complete set rather than being merged.
            using var del = new NpgsqlCommand(
                "DELETE FROM perfis_permissoes WHERE perfil_id = @pid", conn, tx);
            del.Parameters.AddWithValue("@pid", perfilId);
            await del.ExecuteNonQueryAsync();

            // A null list stops after the delete, leaving the profile with no permissions, just as
            // an empty list does.
            if (permissoes == null) return;

            foreach (var perm in permissoes)
            {
                // One INSERT per permission; gen_random_uuid() creates each row id, so any Id set
                // on the incoming objects is not stored.
                using var cmd = new NpgsqlCommand(@"
                    INSERT INTO perfis_permissoes
                        (id, perfil_id, modulo, modulo_icone,
                         pode_visualizar, pode_incluir, pode_alterar, pode_excluir, pode_imprimir, pode_faturar, pode_gerar_financeiro)
                    VALUES
                        (gen_random_uuid(), @perfil_id, @modulo, @modulo_icone,
                         @vis, @inc, @alt, @exc, @imp, @fat, @fin)", conn, tx);

                cmd.Parameters.AddWithValue("@perfil_id", perfilId);
                cmd.Parameters.AddWithValue("@modulo", perm.Modulo);
                // A null icon is sent as DBNull.Value because AddWithValue cannot infer a type
                // from a plain null.
                cmd.Parameters.AddWithValue("@modulo_icone", (object?)perm.ModuloIcone ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@vis", perm.PodeVisualizar);
                cmd.Parameters.AddWithValue("@inc", perm.PodeIncluir);
                cmd.Parameters.AddWithValue("@alt", perm.PodeAlterar);
                cmd.Parameters.AddWithValue("@exc", perm.PodeExcluir);
                cmd.Parameters.AddWithValue("@imp", perm.PodeImprimir);
                cmd.Parameters.AddWithValue("@fat", perm.PodeFaturar);
                cmd.Parameters.AddWithValue("@fin", perm.PodeGerarFinanceiro);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Binds every profile parameter for both the INSERT and the UPDATE, converting nullable or
        /// empty values to database NULL.
        /// </summary>
        private static void BindParameters(NpgsqlCommand cmd, PerfilAcesso p)
        {
            cmd.Parameters.AddWithValue("@id", p.Id);
            cmd.Parameters.AddWithValue("@codigo", p.Codigo);
            // Guid.Empty is stored as NULL, and Mapear turns a NULL empresa_id back into
            // Guid.Empty, so the two round-trip.
            cmd.Parameters.AddWithValue("@empresa_id", p.EmpresaId == Guid.Empty ? DBNull.Value : p.EmpresaId);
            cmd.Parameters.AddWithValue("@nome", p.Nome);
            cmd.Parameters.AddWithValue("@descricao", (object?)p.Descricao ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@is_admin", p.IsAdmin);
            // The stored status comes only from IsAtivo; the Status string on the model is not
            // written.
            cmd.Parameters.AddWithValue("@status", p.IsAtivo ? "ativo" : "inativo");
            cmd.Parameters.AddWithValue("@criado_por", (object?)p.CriadoPor ?? DBNull.Value);
        }

        /// <summary>
        /// Columns are found by name, so column order in the SELECT does not matter. IsAtivo and
        /// Status both come from the status column, and total_usuarios goes through Convert because
        /// it is a bigint in ListarTodos and an integer literal elsewhere.
        /// </summary>
        private static PerfilAcesso Mapear(NpgsqlDataReader r) => new()
        {
            Id = r.GetGuid(r.GetOrdinal("id")),
            Codigo = r.GetInt32(r.GetOrdinal("codigo")),
            EmpresaId = r.IsDBNull(r.GetOrdinal("empresa_id")) ? Guid.Empty : r.GetGuid(r.GetOrdinal("empresa_id")),
            Nome = r.GetString(r.GetOrdinal("nome")),
            Descricao = r.IsDBNull(r.GetOrdinal("descricao")) ? null : r.GetString(r.GetOrdinal("descricao")),
            IsAdmin = r.GetBoolean(r.GetOrdinal("is_admin")),
            IsAtivo = r.GetString(r.GetOrdinal("status")) == "ativo",
            Status = r.GetString(r.GetOrdinal("status")),
            CreatedAt = r.IsDBNull(r.GetOrdinal("created_at")) ? null : r.GetDateTime(r.GetOrdinal("created_at")),
            UpdatedAt = r.IsDBNull(r.GetOrdinal("updated_at")) ? null : r.GetDateTime(r.GetOrdinal("updated_at")),
            CriadoPor = r.IsDBNull(r.GetOrdinal("criado_por")) ? null : r.GetString(r.GetOrdinal("criado_por")),
            AlteradoPor = r.IsDBNull(r.GetOrdinal("alterado_por")) ? null : r.GetString(r.GetOrdinal("alterado_por")),
            TotalUsuarios = Convert.ToInt32(r.GetValue(r.GetOrdinal("total_usuarios"))),
        };

        /// <summary>
        /// A NULL in pode_faturar or pode_gerar_financeiro maps to false, while the other
        /// permission flags are read without a NULL check.
        /// </summary>
        private static PerfilPermissao MapearPermissao(NpgsqlDataReader r) => new()
        {
            Id = r.GetGuid(r.GetOrdinal("id")),
            PerfilId = r.GetGuid(r.GetOrdinal("perfil_id")),
            Modulo = r.GetString(r.GetOrdinal("modulo")),
            ModuloIcone = r.IsDBNull(r.GetOrdinal("modulo_icone")) ? null : r.GetString(r.GetOrdinal("modulo_icone")),
            PodeVisualizar = r.GetBoolean(r.GetOrdinal("pode_visualizar")),
            PodeIncluir = r.GetBoolean(r.GetOrdinal("pode_incluir")),
            PodeAlterar = r.GetBoolean(r.GetOrdinal("pode_alterar")),
            PodeExcluir = r.GetBoolean(r.GetOrdinal("pode_excluir")),
            PodeImprimir = r.GetBoolean(r.GetOrdinal("pode_imprimir")),
            PodeFaturar = !r.IsDBNull(r.GetOrdinal("pode_faturar")) && r.GetBoolean(r.GetOrdinal("pode_faturar")),
            PodeGerarFinanceiro = !r.IsDBNull(r.GetOrdinal("pode_gerar_financeiro")) && r.GetBoolean(r.GetOrdinal("pode_gerar_financeiro")),
        };
    }
}
