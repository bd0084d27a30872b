/*
 * Reads and writes user rows in the PostgreSQL table usuarios through Npgsql, and covers listing,
 * lookup, uniqueness checks, full inserts and updates, password changes, soft and hard deletion,
 * and the login lockout counters. Each public method opens its own connection from the connection
 * string stored once by the constructor, runs parameterized SQL, and disposes the connection when
 * it returns. Reads that return whole users share one SELECT from ObterQuerySelect and one row
 * mapper, MapearUsuario, so both must name the same columns. Full-row writes share
 * AdicionarParametros for their bindings. A login attempt goes through ValidarLogin, then
 * RegistrarTentativaFalhada or RegistrarLoginSucesso.
 */
using Npgsql;
using NpgsqlTypes;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Cadastros;

namespace ERP.Virtual.Repositories.Cadastros
{
    public class UsuarioRepository : IUsuarioRepository
    {
        /// <summary>
        /// Read once in the constructor and reused by every method. Each call opens a new
        /// NpgsqlConnection and disposes it through its using declaration when the method ends.
        /// </summary>
        private readonly string _connectionString;

        public UsuarioRepository(IDbConnectionFactory connectionFactory)
        {
            _connectionString = connectionFactory.GetConnectionString();
        }

        /// <summary>
        /// Returns every user, whatever the company or status, ordered by codigo. If the table has
        /// no rows, the result is an empty list, not null.
        /// </summary>
        public async Task<IEnumerable<Usuario>> ListarTodos()
        {
            var usuarios = new List<Usuario>();
            
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();
            
            // The ORDER BY is appended after the shared SELECT, which ends with the LEFT JOIN, so
            // any added clause must be valid SQL at that point.
            var query = ObterQuerySelect() + " ORDER BY codigo";
            using var command = new NpgsqlCommand(query, connection);
            using var reader = await command.ExecuteReaderAsync();
            
            while (await reader.ReadAsync())
            {
                usuarios.Add(MapearUsuario(reader));
            }
            
            return usuarios;
        }

        /// <summary>
        /// Returns only the users of one company, sorted by name. If the company has no users, the
        /// result is an empty list.
        /// </summary>
        public async Task<IEnumerable<Usuario>> ListarPorEmpresa(Guid empresaId)
        {
            var usuarios = new List<Usuario>();
            
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();
            
            // The column is qualified as u.empresa_id so the filter applies to the usuarios table
            // alias used in the shared SELECT.
            var query = ObterQuerySelect() + " WHERE u.empresa_id = @empresaId ORDER BY nome";
            using var command = new NpgsqlCommand(query, connection);
            command.Parameters.AddWithValue("@empresaId", empresaId);
            using var reader = await command.ExecuteReaderAsync();
            
            while (await reader.ReadAsync())
            {
                usuarios.Add(MapearUsuario(reader));
            }
            
            return usuarios;
        }

        /// <summary>
        /// Reads at most the first row. Returns null when no user has this id.
        /// </summary>
        public async Task<Usuario?> BuscarPorId(Guid id)
        {
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();
            
            var query = ObterQuerySelect() + " WHERE u.id = @id";
            using var command = new NpgsqlCommand(query, connection);
            command.Parameters.AddWithValue("@id", id);
            using var reader = await command.ExecuteReaderAsync();
            
            if (await reader.ReadAsync())
            {
                return MapearUsuario(reader);
            }
            
            return null;
        }

        /// <summary>
        /// Matches on login alone, with no check on status, password or lock, unlike ValidarLogin.
        /// Returns the first matching row or null.
        /// </summary>
        public async Task<Usuario?> BuscarPorLogin(string login)
        {
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();
            
            var query = ObterQuerySelect() + " WHERE login = @login";
            using var command = new NpgsqlCommand(query, connection);
            command.Parameters.AddWithValue("@login", login);
            using var reader = await command.ExecuteReaderAsync();
            
            if (await reader.ReadAsync())
            {
                return MapearUsuario(reader);
            }
            
            return null;
        }

        /// <summary>
        /// Uses plain SQL equality, so the stored email must match exactly. PostgreSQL compares
        /// text case-sensitively. Returns null when nothing matches.
        /// </summary>
        public async Task<Usuario?> BuscarPorEmail(string email)
        {
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();
            
            var query = ObterQuerySelect() + " WHERE email = @email";
            using var command = new NpgsqlCommand(query, connection);
            command.Parameters.AddWithValue("@email", email);
            using var reader = await command.ExecuteReaderAsync();
            
            if (await reader.ReadAsync())
            {
                return MapearUsuario(reader);
            }
            
            return null;
        }

        /// <summary>
        /// Returns true when at least one other row already uses this login. Pass excluirId when
        /// editing an existing user, so that user's own row is not counted as a conflict.
        /// </summary>
        public async Task<bool> LoginExiste(string login, Guid? excluirId = null)
        {
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();
            
            var query = "SELECT COUNT(*) FROM usuarios WHERE login = @login";
            // The id filter and its parameter are added under the same HasValue test. If only one
            // of them were added, the SQL and its parameters would no longer match.
            if (excluirId.HasValue)
                query += " AND id != @excluirId";
            
            using var command = new NpgsqlCommand(query, connection);
            command.Parameters.AddWithValue("@login", login);
            if (excluirId.HasValue)
                command.Parameters.AddWithValue("@excluirId", excluirId.Value);
            
            // COUNT(*) comes back as a PostgreSQL bigint, so the scalar is converted to Int64
            // before the comparison.
            var count = Convert.ToInt64(await command.ExecuteScalarAsync());
            return count > 0;
        }

        public async Task<bool> EmailExiste(string email, Guid? excluirId = null)
        {
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();
            
            var query = "SELECT COUNT(*) FROM usuarios WHERE email = @email";
            if (excluirId.HasValue)
                query += " AND id != @excluirId";
            
            using var command = new NpgsqlCommand(query, connection);
            command.Parameters.AddWithValue("@email", email);
            if (excluirId.HasValue)
                command.Parameters.AddWithValue("@excluirId", excluirId.Value);
            
            var count = Convert.ToInt64(await command.ExecuteScalarAsync());
            return count > 0;
        }

        /// <summary>
        /// Compares document numbers by their digits only. For example, an input of
        /// "123.456.789-09" and a stored value of "12345678909" both reduce to "12345678909" and
        /// count as a match.
        /// </summary>
        public async Task<bool> CpfCnpjExiste(string cpfCnpj, Guid? excluirId = null)
        {
            // Remove formatação do CPF/CNPJ para comparação
            var cpfCnpjLimpo = new string(cpfCnpj.Where(char.IsDigit).ToArray());
            
            // An input with no digits at all, such as "" or "-./", returns false without querying
            // the database.
            if (string.IsNullOrEmpty(cpfCnpjLimpo))
                return false;

            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();
            
            // REGEXP_REPLACE with the 'g' flag removes every non-digit from the stored value, not
            // just the first one. Rows with a NULL or empty cpf_cnpj are excluded.
            var query = @"SELECT COUNT(*) FROM usuarios 
                              WHERE REGEXP_REPLACE(cpf_cnpj, '[^0-9]', '', 'g') = @cpfCnpj
                              AND cpf_cnpj IS NOT NULL 
                              AND cpf_cnpj != ''";
            if (excluirId.HasValue)
                query += " AND id != @excluirId";
            
            using var command = new NpgsqlCommand(query, connection);
            command.Parameters.AddWithValue("@cpfCnpj", cpfCnpjLimpo);
            if (excluirId.HasValue)
                command.Parameters.AddWithValue("@excluirId", excluirId.Value);
            
            var count = Convert.ToInt64(await command.ExecuteScalarAsync());
            return count > 0;
        }

        /// <summary>
        /// Inserts a complete user row. The Id and timestamp fields are set on the object passed
        /// in, so the caller sees them afterwards. Returns true when the database reports at least
        /// one affected row.
        /// </summary>
        public async Task<bool> Inserir(Usuario usuario)
        {
            // An id the caller has already set is kept. Only Guid.Empty is replaced with a newly
            // generated Guid.
            if (usuario.Id == Guid.Empty)
            {
                usuario.Id = Guid.NewGuid();
            }

            // Both properties get the local clock time. Only CreatedAt is sent to the database,
            // through @createdAt. DataCriacao is set on the object only.
            usuario.CreatedAt = DateTime.Now;
            usuario.DataCriacao = DateTime.Now;
            
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();
            
            var query = @"
            INSERT INTO usuarios (
                id, empresa_id, perfil_id,
                nome, login, senha, email,
                cpf_cnpj, rg, orgao_emissor, rg_uf,
                data_nascimento, sexo, estado_civil, nacionalidade, naturalidade, nome_mae, nome_pai,
                telefone, celular, ramal,
                cep, logradouro, numero, complemento, bairro, cidade, uf, pais,
                cargo, departamento, matricula, data_admissao, data_demissao,
                avatar_url, foto_url, assinatura_url,
                observacoes,
                is_owner, status,
                deve_alterar_senha,
                eh_tecnico,
                tentativas_login, bloqueado_ate, ultimo_acesso, ultimo_login,
                created_at
            )
            VALUES (
                @id, @empresaId, @perfilId,
                @nome, @login, @senha, @email,
                @cpfCnpj, @rg, @orgaoEmissor, @rgUf,
                @dataNascimento, @sexo, @estadoCivil, @nacionalidade, @naturalidade, @nomeMae, @nomePai,
                @telefone, @celular, @ramal,
                @cep, @logradouro, @numero, @complemento, @bairro, @cidade, @uf, @pais,
                @cargo, @departamento, @matricula, @dataAdmissao, @dataDemissao,
                @avatarUrl, @fotoUrl, @assinaturaUrl,
                @observacoes,
                @isOwner, @status,
                @deveAlterarSenha,
                @ehTecnico,
                @tentativasLogin, @bloqueadoAte, @ultimoAcesso, @ultimoLogin,
                @createdAt
            )";

            using var command = new NpgsqlCommand(query, connection);
            // Binds the columns that INSERT and UPDATE have in common. Parameter names must match
            // the placeholders in the SQL above.
            AdicionarParametros(command, usuario);
            
            // Parâmetros extras de controle
            command.Parameters.AddWithValue("@deveAlterarSenha", usuario.DeveAlterarSenha);
            // AdicionarParametros does not bind @ehTecnico, so it is added here because the INSERT
            // refers to it.
            command.Parameters.AddWithValue("@ehTecnico", usuario.EhTecnico);
            
            // ExecuteNonQueryAsync returns the number of affected rows. A successful insert
            // reports 1.
            return await command.ExecuteNonQueryAsync() > 0;
        }

        /// <summary>
        /// Overwrites every listed column of the row with the matching id, using the values on the
        /// object. The caller must therefore pass a fully loaded user, including the current senha
        /// and lockout fields, or those values are replaced.
        /// </summary>
        public async Task<bool> Atualizar(Usuario usuario)
        {
            // UpdatedAt is set on the object before binding, so the @updatedAt value bound below
            // is never null here.
            usuario.UpdatedAt = DateTime.Now;
            usuario.DataAtualizacao = DateTime.Now;
            
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();
            
            // Neither id nor created_at is written. The id is used only in the WHERE clause, so
            // the row's creation time is kept.
            var query = @"
            UPDATE usuarios SET 
                empresa_id = @empresaId,
                perfil_id = @perfilId,
                nome = @nome,
                login = @login,
                senha = @senha,
                email = @email,
                cpf_cnpj = @cpfCnpj,
                rg = @rg,
                orgao_emissor = @orgaoEmissor,
                rg_uf = @rgUf,
                data_nascimento = @dataNascimento,
                sexo = @sexo,
                estado_civil = @estadoCivil,
                nacionalidade = @nacionalidade,
                naturalidade = @naturalidade,
                nome_mae = @nomeMae,
                nome_pai = @nomePai,
                telefone = @telefone,
                celular = @celular,
                ramal = @ramal,
                cep = @cep,
                logradouro = @logradouro,
                numero = @numero,
                complemento = @complemento,
                bairro = @bairro,
                cidade = @cidade,
                uf = @uf,
                pais = @pais,
                cargo = @cargo,
                departamento = @departamento,
                matricula = @matricula,
                data_admissao = @dataAdmissao,
                data_demissao = @dataDemissao,
                avatar_url = @avatarUrl,
                foto_url = @fotoUrl,
                assinatura_url = @assinaturaUrl,
                observacoes = @observacoes,
                is_owner = @isOwner,
                status = @status,
                deve_alterar_senha = @deveAlterarSenha,
                eh_tecnico = @ehTecnico,
                tentativas_login = @tentativasLogin,
                bloqueado_ate = @bloqueadoAte,
                ultimo_acesso = @ultimoAcesso,
                ultimo_login = @ultimoLogin,
                updated_at = @updatedAt
            WHERE id = @id";

            using var command = new NpgsqlCommand(query, connection);
            AdicionarParametros(command, usuario);
            
            // Parâmetros extras de controle
            command.Parameters.AddWithValue("@deveAlterarSenha", usuario.DeveAlterarSenha);
            command.Parameters.AddWithValue("@ehTecnico", usuario.EhTecnico);
            // @updatedAt is used only by this UPDATE, so it is bound here rather than in
            // AdicionarParametros.
            command.Parameters.AddWithValue("@updatedAt", usuario.UpdatedAt ?? (object)DBNull.Value);
            
            // Returns false when no row has this id, because nothing is updated.
            return await command.ExecuteNonQueryAsync() > 0;
        }

        /// <summary>
        /// Stores a new password hash and clears the forced-change flag. The timestamp comes from
        /// the database clock, not from DateTime.Now as in Atualizar.
        /// </summary>
        public async Task<bool> AtualizarSenha(Guid id, string novaSenhaHash)
        {
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();
            
            var query = @"
                    UPDATE usuarios 
                    SET 
                        senha = @senha,
                        deve_alterar_senha = false,
                        updated_at = CURRENT_TIMESTAMP
                    WHERE id = @id";

            using var command = new NpgsqlCommand(query, connection);
            command.Parameters.AddWithValue("@id", id);
            command.Parameters.AddWithValue("@senha", novaSenhaHash);
            
            return await command.ExecuteNonQueryAsync() > 0;
        }

        /// <summary>
        /// Sets a password and forces a change at the next login by setting deve_alterar_senha to
        /// true. It also clears the failure counter and the lock time.
        /// </summary>
        public async Task<bool> ResetarSenhaAdmin(Guid id, string novaSenhaHash)
        {
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();
            
            // Only a 'bloqueado' status is changed to 'ativo'. Any other status, such as
            // 'inativo', is left as it is, so resetting a password does not bring back a
            // deactivated user.
            var query = @"
                    UPDATE usuarios 
                    SET 
                        senha = @senha,
                        deve_alterar_senha = true,
                        tentativas_login = 0,
                        bloqueado_ate = NULL,
                        status = CASE WHEN status = 'bloqueado' THEN 'ativo' ELSE status END,
                        updated_at = CURRENT_TIMESTAMP
                    WHERE id = @id";

            using var command = new NpgsqlCommand(query, connection);
            command.Parameters.AddWithValue("@id", id);
            command.Parameters.AddWithValue("@senha", novaSenhaHash);
            
            return await command.ExecuteNonQueryAsync() > 0;
        }

        /// <summary>
        /// Changes only the forced-change flag and updated_at. Returns false when no row has this
        /// id.
        /// </summary>
        public async Task<bool> AtualizarDeveAlterarSenha(Guid id, bool deveAlterar)
        {
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();
            
            var query = @"
                    UPDATE usuarios 
                    SET 
                        deve_alterar_senha = @deveAlterar,
                        updated_at = CURRENT_TIMESTAMP
                    WHERE id = @id";

            using var command = new NpgsqlCommand(query, connection);
            command.Parameters.AddWithValue("@id", id);
            command.Parameters.AddWithValue("@deveAlterar", deveAlterar);
            
            return await command.ExecuteNonQueryAsync() > 0;
        }

        /// <summary>
        /// The row is kept and marked 'inativo'. ValidarLogin accepts only 'ativo', so a user
        /// removed this way can no longer log in. The listing methods still return the user.
        /// </summary>
        public async Task<bool> Excluir(Guid id)
        {
            // Exclusão lógica - marca como inativo
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();
            
            var query = @"
                    UPDATE usuarios 
                    SET 
                        status = 'inativo',
                        updated_at = CURRENT_TIMESTAMP
                    WHERE id = @id";
            
            using var command = new NpgsqlCommand(query, connection);
            command.Parameters.AddWithValue("@id", id);
            
            return await command.ExecuteNonQueryAsync() > 0;
        }

        /// <summary>
        /// Deletes the row for good. It runs the same statement as ExcluirFisico. Returns false
        /// when no row had this id.
        /// </summary>
        public async Task<bool> ExcluirPermanente(Guid id)
        {
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();
            
            var query = "DELETE FROM usuarios WHERE id = @id";
            
            using var command = new NpgsqlCommand(query, connection);
            command.Parameters.AddWithValue("@id", id);
            
            return await command.ExecuteNonQueryAsync() > 0;
        }

        /// <summary>
        /// Returns true as soon as any of the listed tables has a row pointing to this user. Tables
        /// are checked in the order they appear in the array.
        /// </summary>
        public async Task<bool> PossuiVinculos(Guid id)
        {
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();
            
            // Verifica vínculos em tabelas comuns
            var tabelasVinculo = new[] {
                ("log_sistema", "usuario_id"),
                ("estoque_movimentos", "usuario_id"),
                ("historico_os", "usuario_id"),
                ("ordens_servico", "tecnico_id")
            };
            
            // All checks reuse one open connection. No explicit transaction is open, so a failed
            // statement does not stop the next check from running.
            foreach (var (tabela, coluna) in tabelasVinculo)
            {
                try
                {
                    // The table and column names come from the fixed array above, because SQL
                    // parameters cannot stand in for identifiers. Only the id is passed as a
                    // parameter.
                    var query = $"SELECT 1 FROM {tabela} WHERE {coluna} = @id LIMIT 1";
                    using var cmd = new NpgsqlCommand(query, connection);
                    cmd.Parameters.AddWithValue("@id", id);
                    
                    // ExecuteScalarAsync returns null when the query yields no row, so any
                    // non-null value means a link exists.
                    var resultado = await cmd.ExecuteScalarAsync();
                    if (resultado != null)
                        return true;
                }
                catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UndefinedTable)
                {
                    // Tabela pode não existir, continua verificando outras
                }
            }
            
            return false;
        }

        /// <summary>
        /// Returns true if any service order assigned to this user as technician has one of the
        /// three listed statuses. Unlike PossuiVinculos, a missing table here raises an exception
        /// instead of being skipped.
        /// </summary>
        public async Task<bool> PossuiOrdemServicoAberta(Guid id)
        {
            // Defesa em profundidade: mesmo que possua vínculo histórico,
            // se houver OS ATIVA atribuída ao usuário, bloqueia a exclusão.
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();

            // status is cast to text so the comparison with the string literals works whatever the
            // column's declared type.
            var query = @"
                SELECT 1 FROM ordens_servico
                WHERE tecnico_id = @id
                  AND status::text IN ('aberta', 'em_execucao', 'aguardando_peca')
                LIMIT 1";

            using var cmd = new NpgsqlCommand(query, connection);
            cmd.Parameters.AddWithValue("@id", id);
            var resultado = await cmd.ExecuteScalarAsync();
            return resultado != null;
        }

        /// <summary>
        /// Deletes the row for good, exactly as ExcluirPermanente does. Returns true only when a
        /// row was removed.
        /// </summary>
        public async Task<bool> ExcluirFisico(Guid id)
        {
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();
            
            var query = "DELETE FROM usuarios WHERE id = @id";
            
            using var cmd = new NpgsqlCommand(query, connection);
            cmd.Parameters.AddWithValue("@id", id);
            
            return await cmd.ExecuteNonQueryAsync() > 0;
        }

        /// <summary>
        /// Returns the user only when all conditions hold at once. Otherwise it returns null, and
        /// the caller cannot tell a wrong password from an inactive or locked account.
        /// </summary>
        public async Task<Usuario?> ValidarLogin(string login, string senha)
        {
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();
            
            // The password is compared by SQL equality, so senha must be in the same form as the
            // stored column value. A lock counts as expired once bloqueado_ate is earlier than the
            // database's current time.
            var query = ObterQuerySelect() + @"
                    WHERE u.login = @login
                    AND u.senha = @senha
                    AND u.status = 'ativo'
                    AND (u.bloqueado_ate IS NULL OR u.bloqueado_ate < CURRENT_TIMESTAMP)";
            
            using var command = new NpgsqlCommand(query, connection);
            command.Parameters.AddWithValue("@login", login);
            command.Parameters.AddWithValue("@senha", senha);
            using var reader = await command.ExecuteReaderAsync();
            
            if (await reader.ReadAsync())
            {
                return MapearUsuario(reader);
            }
            
            return null;
        }

        /// <summary>
        /// Run after a failed login. SQL reads the old column values on the right-hand side of SET,
        /// so each CASE tests the count as it will be after this increment.
        /// </summary>
        public async Task RegistrarTentativaFalhada(Guid usuarioId)
        {
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();
            
            // For example, with tentativas_login at 4, the count becomes 5, bloqueado_ate is set
            // to now plus 30 minutes and status becomes 'bloqueado'. With it at 2, the count
            // becomes 3 and bloqueado_ate is set to NULL.
            var query = @"
                    UPDATE usuarios 
                    SET 
                        tentativas_login = tentativas_login + 1,
                        bloqueado_ate = CASE 
                            WHEN tentativas_login + 1 >= 5 
                            THEN CURRENT_TIMESTAMP + INTERVAL '30 minutes'
                            ELSE NULL 
                        END,
                        status = CASE 
                            WHEN tentativas_login + 1 >= 5 
                            THEN 'bloqueado' 
                            ELSE status 
                        END
                    WHERE id = @id";
            
            using var command = new NpgsqlCommand(query, connection);
            command.Parameters.AddWithValue("@id", usuarioId);
            // The row count is ignored. An unknown id changes nothing and does not raise an error.
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Run after a successful login. It clears the failure counter and the lock time, and
        /// stamps both access columns with the database time. status is not changed.
        /// </summary>
        public async Task RegistrarLoginSucesso(Guid usuarioId)
        {
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();
            
            var query = @"
                    UPDATE usuarios 
                    SET 
                        tentativas_login = 0,
                        bloqueado_ate = NULL,
                          ultimo_acesso = CURRENT_TIMESTAMP,
                          ultimo_login  = CURRENT_TIMESTAMP
                    WHERE id = @id";
            
            using var command = new NpgsqlCommand(query, connection);
            command.Parameters.AddWithValue("@id", usuarioId);
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Sets status to 'ativo' whatever its current value, including 'inativo'. It clears the
        /// counter and the lock but does not touch updated_at.
        /// </summary>
        public async Task ResetarBloqueio(Guid usuarioId)
        {
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();
            
            var query = @"
                    UPDATE usuarios 
                    SET 
                        tentativas_login = 0,
                        bloqueado_ate = NULL,
                        status = 'ativo'
                    WHERE id = @id";
            
            using var command = new NpgsqlCommand(query, connection);
            command.Parameters.AddWithValue("@id", usuarioId);
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// The base query for every read that returns whole users. Callers append WHERE or ORDER BY
        /// clauses, and MapearUsuario expects exactly these column names.
        /// </summary>
        private string ObterQuerySelect()
        {
            // The LEFT JOIN keeps users with no profile, giving them a NULL perfil_nome. COALESCE
            // turns NULL flags into false so that MapearUsuario can read them with GetBoolean.
            return @"
                SELECT 
                    u.id, u.codigo, u.empresa_id, u.perfil_id,
                    u.nome, u.login, u.senha, u.email,
                    u.cpf_cnpj, u.rg, u.orgao_emissor, u.rg_uf,
                    u.data_nascimento, u.sexo, u.estado_civil, u.nacionalidade, u.naturalidade, u.nome_mae, u.nome_pai,
                    u.telefone, u.celular, u.ramal,
                    u.cep, u.logradouro, u.numero, u.complemento, u.bairro, u.cidade, u.uf, u.pais,
                    u.cargo, u.departamento, u.matricula, u.data_admissao, u.data_demissao,
                    u.avatar_url, u.foto_url, u.assinatura_url,
                    u.observacoes,
                    u.is_owner, u.status,
                    u.tentativas_login, u.bloqueado_ate, u.ultimo_acesso, u.ultimo_login,
                    COALESCE(u.deve_alterar_senha, false) as deve_alterar_senha,
                    COALESCE(u.eh_tecnico, false) as eh_tecnico,
                    u.created_at, u.updated_at,
                    p.nome AS perfil_nome
                FROM usuarios u
                LEFT JOIN perfis_acesso p ON p.id = u.perfil_id";
        }

        /// <summary>
        /// Builds a Usuario from the current reader row, looking each column up by name. A NULL in
        /// a column read without an IsDBNull check raises an exception. Those columns are id,
        /// empresa_id, nome, login, senha, is_owner, status and tentativas_login.
        /// </summary>
        private Usuario MapearUsuario(NpgsqlDataReader reader)
        {
            // A NULL codigo becomes 0. DataCriacao and DataAtualizacao repeat created_at and
            // updated_at. ultimo_acesso and ultimo_login are read as DateTimeOffset and converted
            // to the machine's local time, while the other timestamps are read with GetDateTime.
            var usuario = new Usuario
            {
                Id = reader.GetGuid(reader.GetOrdinal("id")),
                Codigo = reader.IsDBNull(reader.GetOrdinal("codigo")) ? 0 : reader.GetInt32(reader.GetOrdinal("codigo")),
                EmpresaId = reader.GetGuid(reader.GetOrdinal("empresa_id")),
                PerfilId = reader.IsDBNull(reader.GetOrdinal("perfil_id")) ? null : reader.GetGuid(reader.GetOrdinal("perfil_id")),
                Nome = reader.GetString(reader.GetOrdinal("nome")),
                Login = reader.GetString(reader.GetOrdinal("login")),
                Senha = reader.GetString(reader.GetOrdinal("senha")),
                Email = reader.IsDBNull(reader.GetOrdinal("email")) ? null : reader.GetString(reader.GetOrdinal("email")),
                CpfCnpj = reader.IsDBNull(reader.GetOrdinal("cpf_cnpj")) ? null : reader.GetString(reader.GetOrdinal("cpf_cnpj")),
                Rg = reader.IsDBNull(reader.GetOrdinal("rg")) ? null : reader.GetString(reader.GetOrdinal("rg")),
                OrgaoEmissor = reader.IsDBNull(reader.GetOrdinal("orgao_emissor")) ? null : reader.GetString(reader.GetOrdinal("orgao_emissor")),
                RgUf = reader.IsDBNull(reader.GetOrdinal("rg_uf")) ? null : reader.GetString(reader.GetOrdinal("rg_uf")),
                DataNascimento = reader.IsDBNull(reader.GetOrdinal("data_nascimento")) ? null : reader.GetDateTime(reader.GetOrdinal("data_nascimento")),
                Sexo = reader.IsDBNull(reader.GetOrdinal("sexo")) ? null : reader.GetString(reader.GetOrdinal("sexo")),
                EstadoCivil = reader.IsDBNull(reader.GetOrdinal("estado_civil")) ? null : reader.GetString(reader.GetOrdinal("estado_civil")),
                Nacionalidade = reader.IsDBNull(reader.GetOrdinal("nacionalidade")) ? null : reader.GetString(reader.GetOrdinal("nacionalidade")),
                Naturalidade = reader.IsDBNull(reader.GetOrdinal("naturalidade")) ? null : reader.GetString(reader.GetOrdinal("naturalidade")),
                NomeMae = reader.IsDBNull(reader.GetOrdinal("nome_mae")) ? null : reader.GetString(reader.GetOrdinal("nome_mae")),
                NomePai = reader.IsDBNull(reader.GetOrdinal("nome_pai")) ? null : reader.GetString(reader.GetOrdinal("nome_pai")),
                Telefone = reader.IsDBNull(reader.GetOrdinal("telefone")) ? null : reader.GetString(reader.GetOrdinal("telefone")),
                Celular = reader.IsDBNull(reader.GetOrdinal("celular")) ? null : reader.GetString(reader.GetOrdinal("celular")),
                Ramal = reader.IsDBNull(reader.GetOrdinal("ramal")) ? null : reader.GetString(reader.GetOrdinal("ramal")),
                Cep = reader.IsDBNull(reader.GetOrdinal("cep")) ? null : reader.GetString(reader.GetOrdinal("cep")),
                Logradouro = reader.IsDBNull(reader.GetOrdinal("logradouro")) ? null : reader.GetString(reader.GetOrdinal("logradouro")),
                Numero = reader.IsDBNull(reader.GetOrdinal("numero")) ? null : reader.GetString(reader.GetOrdinal("numero")),
                Complemento = reader.IsDBNull(reader.GetOrdinal("complemento")) ? null : reader.GetString(reader.GetOrdinal("complemento")),
                Bairro = reader.IsDBNull(reader.GetOrdinal("bairro")) ? null : reader.GetString(reader.GetOrdinal("bairro")),
                Cidade = reader.IsDBNull(reader.GetOrdinal("cidade")) ? null : reader.GetString(reader.GetOrdinal("cidade")),
                Uf = reader.IsDBNull(reader.GetOrdinal("uf")) ? null : reader.GetString(reader.GetOrdinal("uf")),
                Pais = reader.IsDBNull(reader.GetOrdinal("pais")) ? null : reader.GetString(reader.GetOrdinal("pais")),
                Cargo = reader.IsDBNull(reader.GetOrdinal("cargo")) ? null : reader.GetString(reader.GetOrdinal("cargo")),
                Departamento = reader.IsDBNull(reader.GetOrdinal("departamento")) ? null : reader.GetString(reader.GetOrdinal("departamento")),
                Matricula = reader.IsDBNull(reader.GetOrdinal("matricula")) ? null : reader.GetString(reader.GetOrdinal("matricula")),
                DataAdmissao = reader.IsDBNull(reader.GetOrdinal("data_admissao")) ? null : reader.GetDateTime(reader.GetOrdinal("data_admissao")),
                DataDemissao = reader.IsDBNull(reader.GetOrdinal("data_demissao")) ? null : reader.GetDateTime(reader.GetOrdinal("data_demissao")),
                AvatarUrl = reader.IsDBNull(reader.GetOrdinal("avatar_url")) ? null : reader.GetString(reader.GetOrdinal("avatar_url")),
                FotoUrl = reader.IsDBNull(reader.GetOrdinal("foto_url")) ? null : reader.GetString(reader.GetOrdinal("foto_url")),
                AssinaturaUrl = reader.IsDBNull(reader.GetOrdinal("assinatura_url")) ? null : reader.GetString(reader.GetOrdinal("assinatura_url")),
                Observacoes = reader.IsDBNull(reader.GetOrdinal("observacoes")) ? null : reader.GetString(reader.GetOrdinal("observacoes")),
                IsOwner = reader.GetBoolean(reader.GetOrdinal("is_owner")),
                Status = reader.GetString(reader.GetOrdinal("status")),
                TentativasLogin = reader.GetInt32(reader.GetOrdinal("tentativas_login")),
                BloqueadoAte = reader.IsDBNull(reader.GetOrdinal("bloqueado_ate")) ? null : reader.GetDateTime(reader.GetOrdinal("bloqueado_ate")),
                UltimoAcesso = reader.IsDBNull(reader.GetOrdinal("ultimo_acesso")) ? null : reader.GetFieldValue<DateTimeOffset>(reader.GetOrdinal("ultimo_acesso")).LocalDateTime,
                UltimoLogin = reader.IsDBNull(reader.GetOrdinal("ultimo_login")) ? null : reader.GetFieldValue<DateTimeOffset>(reader.GetOrdinal("ultimo_login")).LocalDateTime,
                DeveAlterarSenha = reader.GetBoolean(reader.GetOrdinal("deve_alterar_senha")),
                EhTecnico = reader.GetBoolean(reader.GetOrdinal("eh_tecnico")),
                CreatedAt = reader.IsDBNull(reader.GetOrdinal("created_at")) ? null : reader.GetDateTime(reader.GetOrdinal("created_at")),
                UpdatedAt = reader.IsDBNull(reader.GetOrdinal("updated_at")) ? null : reader.GetDateTime(reader.GetOrdinal("updated_at")),
                DataCriacao = reader.IsDBNull(reader.GetOrdinal("created_at")) ? null : reader.GetDateTime(reader.GetOrdinal("created_at")),
                DataAtualizacao = reader.IsDBNull(reader.GetOrdinal("updated_at")) ? null : reader.GetDateTime(reader.GetOrdinal("updated_at")),
                PerfilNome = reader.IsDBNull(reader.GetOrdinal("perfil_nome")) ? null : reader.GetString(reader.GetOrdinal("perfil_nome")),
            };
            
            return usuario;
        }

        /// <summary>
        /// Binds the parameters shared by Inserir and Atualizar from the user object. Parameters
        /// that a statement does not use are still added to its command.
        /// </summary>
        private void AdicionarParametros(NpgsqlCommand command, Usuario usuario)
        {
            command.Parameters.AddWithValue("@id", usuario.Id);
            command.Parameters.AddWithValue("@empresaId", usuario.EmpresaId);
            // A PerfilId of null or Guid.Empty is stored as SQL NULL, so an empty profile
            // selection leaves the user with no profile.
            command.Parameters.AddWithValue("@perfilId", usuario.PerfilId == null || usuario.PerfilId == Guid.Empty ? DBNull.Value : usuario.PerfilId.Value);
            command.Parameters.AddWithValue("@nome", usuario.Nome);
            command.Parameters.AddWithValue("@login", usuario.Login);
            command.Parameters.AddWithValue("@senha", usuario.Senha);
            // ADO.NET represents SQL NULL as DBNull.Value. The object cast lets the ?? operator
            // combine the string with DBNull in the optional-field bindings from here on.
            command.Parameters.AddWithValue("@email", (object?)usuario.Email ?? DBNull.Value);
            command.Parameters.AddWithValue("@cpfCnpj", (object?)usuario.CpfCnpj ?? DBNull.Value);
            command.Parameters.AddWithValue("@rg", (object?)usuario.Rg ?? DBNull.Value);
            command.Parameters.AddWithValue("@orgaoEmissor", (object?)usuario.OrgaoEmissor ?? DBNull.Value);
            command.Parameters.AddWithValue("@rgUf", (object?)usuario.RgUf ?? DBNull.Value);
            command.Parameters.AddWithValue("@dataNascimento", (object?)usuario.DataNascimento ?? DBNull.Value);
            command.Parameters.AddWithValue("@sexo", (object?)usuario.Sexo ?? DBNull.Value);
            command.Parameters.AddWithValue("@estadoCivil", (object?)usuario.EstadoCivil ?? DBNull.Value);
            command.Parameters.AddWithValue("@nacionalidade", (object?)usuario.Nacionalidade ?? DBNull.Value);
            command.Parameters.AddWithValue("@naturalidade", (object?)usuario.Naturalidade ?? DBNull.Value);
            command.Parameters.AddWithValue("@nomeMae", (object?)usuario.NomeMae ?? DBNull.Value);
            command.Parameters.AddWithValue("@nomePai", (object?)usuario.NomePai ?? DBNull.Value);
            command.Parameters.AddWithValue("@telefone", (object?)usuario.Telefone ?? DBNull.Value);
            command.Parameters.AddWithValue("@celular", (object?)usuario.Celular ?? DBNull.Value);
            command.Parameters.AddWithValue("@ramal", (object?)usuario.Ramal ?? DBNull.Value);
            command.Parameters.AddWithValue("@cep", (object?)usuario.Cep ?? DBNull.Value);
            command.Parameters.AddWithValue("@logradouro", (object?)usuario.Logradouro ?? DBNull.Value);
            command.Parameters.AddWithValue("@numero", (object?)usuario.Numero ?? DBNull.Value);
            command.Parameters.AddWithValue("@complemento", (object?)usuario.Complemento ?? DBNull.Value);
            command.Parameters.AddWithValue("@bairro", (object?)usuario.Bairro ?? DBNull.Value);
            command.Parameters.AddWithValue("@cidade", (object?)usuario.Cidade ?? DBNull.Value);
            command.Parameters.AddWithValue("@uf", (object?)usuario.Uf ?? DBNull.Value);
            command.Parameters.AddWithValue("@pais", (object?)usuario.Pais ?? DBNull.Value);
            command.Parameters.AddWithValue("@cargo", (object?)usuario.Cargo ?? DBNull.Value);
            command.Parameters.AddWithValue("@departamento", (object?)usuario.Departamento ?? DBNull.Value);
            command.Parameters.AddWithValue("@matricula", (object?)usuario.Matricula ?? DBNull.Value);
            command.Parameters.AddWithValue("@dataAdmissao", (object?)usuario.DataAdmissao ?? DBNull.Value);
            command.Parameters.AddWithValue("@dataDemissao", (object?)usuario.DataDemissao ?? DBNull.Value);
            command.Parameters.AddWithValue("@avatarUrl", (object?)usuario.AvatarUrl ?? DBNull.Value);
            command.Parameters.AddWithValue("@fotoUrl", (object?)usuario.FotoUrl ?? DBNull.Value);
            command.Parameters.AddWithValue("@assinaturaUrl", (object?)usuario.AssinaturaUrl ?? DBNull.Value);
            command.Parameters.AddWithValue("@observacoes", (object?)usuario.Observacoes ?? DBNull.Value);
            command.Parameters.AddWithValue("@isOwner", usuario.IsOwner);
            // NpgsqlDbType.Unknown sends the value without a declared type, so PostgreSQL infers
            // it from the target status column.
            command.Parameters.AddWithValue("@status", NpgsqlDbType.Unknown, usuario.Status);
            command.Parameters.AddWithValue("@tentativasLogin", usuario.TentativasLogin);
            command.Parameters.AddWithValue("@bloqueadoAte", usuario.BloqueadoAte ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@ultimoAcesso", usuario.UltimoAcesso ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@ultimoLogin", usuario.UltimoLogin ?? (object)DBNull.Value);
            // CreatedAt is set only by Inserir. The UPDATE statement does not refer to @createdAt.
            command.Parameters.AddWithValue("@createdAt", usuario.CreatedAt ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@isOwner", usuario.IsOwner);
            command.Parameters.AddWithValue("@status", NpgsqlDbType.Unknown, usuario.Status);
            command.Parameters.AddWithValue("@deveAlterarSenha", usuario.DeveAlterarSenha);
        }
    }
}
