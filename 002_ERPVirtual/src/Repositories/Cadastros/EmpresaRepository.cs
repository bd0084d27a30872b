/*
 * Reads and writes company records in the PostgreSQL "empresas" table through Npgsql. It covers
 * lookups, listing the branches under a parent id, generating sequential codes, soft and hard
 * deletion, and the NF-e number counter. Each public method opens its own connection from the
 * string captured at construction and disposes it before returning, so calls share no connection
 * or transaction. Every read uses the one column list from ObterQuerySelect and turns each row
 * into an Empresa through MapearEmpresa, while Inserir and Atualizar share AdicionarParametros to
 * bind the same named parameters. Checks such as CnpjExiste or PossuiVinculos run only when a
 * caller invokes them; the write methods do not call them.
 */
using Npgsql;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Cadastros;

namespace ERP.Virtual.Repositories.Cadastros
{
    /// <summary>
    /// Repositório de Empresa (multi-filial).
    /// </summary>
    public class EmpresaRepository : IEmpresaRepository
    {
        /// <summary>
        /// Connection string fetched once in the constructor and reused by every method to open a
        /// fresh connection.
        /// </summary>
        private readonly string _connectionString;

        public EmpresaRepository(IDbConnectionFactory connectionFactory)
        {
            // Only the string is kept, not the factory, so a later change in what the factory
            // returns is not seen by this instance.
            _connectionString = connectionFactory.GetConnectionString();
        }

        #region Consultas

        /// <summary>
        /// Returns every company, active or not, since no status filter is applied; rows come back
        /// ordered by codigo, and the list is empty, not null, when the table has no rows.
        /// </summary>
        public async Task<IEnumerable<Empresa>> ListarTodos()
        {
            var empresas = new List<Empresa>();
            
            // Using declarations dispose in reverse order when the method exits (reader, then
            // command, then connection), after all rows have been copied into the list.
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();

            // Filters are appended to the shared "SELECT ... FROM empresas" text, so every
            // appended clause has to begin with a space.
            var sql = ObterQuerySelect() + " ORDER BY codigo";
            
            using var command = new NpgsqlCommand(sql, connection);
            using var reader = await command.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                // MapearEmpresa reads the reader's current row, so it is only called after
                // ReadAsync has returned true.
                empresas.Add(MapearEmpresa(reader));
            }

            return empresas;
        }

        /// <summary>
        /// Lists the rows whose matriz_id equals the given id; the parent row itself appears only
        /// if its own matriz_id holds that same id.
        /// </summary>
        public async Task<IEnumerable<Empresa>> ListarFiliais(Guid matrizId)
        {
            var empresas = new List<Empresa>();
            
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();

            // codigo_filial is ordered as text. With the two-digit padding from
            // ObterProximoCodigoFilial, "02" sorts before "10", whereas an unpadded "2" would sort
            // after it.
            var sql = ObterQuerySelect() + " WHERE matriz_id = @matrizId ORDER BY codigo_filial";
            
            using var command = new NpgsqlCommand(sql, connection);
            command.Parameters.AddWithValue("@matrizId", matrizId);
            using var reader = await command.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                empresas.Add(MapearEmpresa(reader));
            }

            return empresas;
        }

        /// <summary>
        /// Returns the row with this id, or null when none exists; rows soft-deleted by Excluir are
        /// still found because no status filter is applied.
        /// </summary>
        public async Task<Empresa?> BuscarPorId(Guid id)
        {
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();

            var sql = ObterQuerySelect() + " WHERE id = @id";
            
            using var command = new NpgsqlCommand(sql, connection);
            command.Parameters.AddWithValue("@id", id);
            using var reader = await command.ExecuteReaderAsync();

            if (await reader.ReadAsync())
            {
                return MapearEmpresa(reader);
            }

            return null;
        }

        /// <summary>
        /// Same pattern as BuscarPorId, keyed on the integer codigo; if several rows shared a
        /// codigo, only the first one the server returned would be mapped.
        /// </summary>
        public async Task<Empresa?> BuscarPorCodigo(int codigo)
        {
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();

            var sql = ObterQuerySelect() + " WHERE codigo = @codigo";
            
            using var command = new NpgsqlCommand(sql, connection);
            command.Parameters.AddWithValue("@codigo", codigo);
            using var reader = await command.ExecuteReaderAsync();

            if (await reader.ReadAsync())
            {
                return MapearEmpresa(reader);
            }

            return null;
        }

        /// <summary>
        /// Matches the stored text exactly, so the CNPJ must be passed in the same form it was
        /// saved in, with or without punctuation; any difference returns null.
        /// </summary>
        public async Task<Empresa?> BuscarPorCnpj(string cnpj)
        {
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();

            var sql = ObterQuerySelect() + " WHERE cnpj = @cnpj";
            
            using var command = new NpgsqlCommand(sql, connection);
            command.Parameters.AddWithValue("@cnpj", cnpj);
            using var reader = await command.ExecuteReaderAsync();

            if (await reader.ReadAsync())
            {
                return MapearEmpresa(reader);
            }

            return null;
        }

        /// <summary>
        /// Picks the active row with tipo_unidade 'M' that has the lowest codigo. LIMIT 1 drops any
        /// further such rows, and null comes back when none is active.
        /// </summary>
        public async Task<Empresa?> BuscarMatriz()
        {
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();

            // Both literals are compared exactly in SQL, so a row whose status differs from
            // 'ativo' in any character is not picked.
            var sql = ObterQuerySelect() + " WHERE tipo_unidade = 'M' AND status = 'ativo' ORDER BY codigo LIMIT 1";
            
            using var command = new NpgsqlCommand(sql, connection);
            using var reader = await command.ExecuteReaderAsync();

            if (await reader.ReadAsync())
            {
                return MapearEmpresa(reader);
            }

            return null;
        }

        /// <summary>
        /// Tells whether any row other than excluirId already uses the CNPJ. Passing the id of the
        /// record being edited keeps it from matching itself, so an update that keeps its own CNPJ
        /// returns false.
        /// </summary>
        public async Task<bool> CnpjExiste(string cnpj, Guid? excluirId = null)
        {
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();

            var sql = "SELECT COUNT(*) FROM empresas WHERE cnpj = @cnpj";
            // The extra clause and its parameter are added under the same HasValue test; adding
            // one without the other would leave the placeholder and the bound parameters out of
            // step.
            if (excluirId.HasValue)
            {
                sql += " AND id != @excluirId";
            }
            
            using var command = new NpgsqlCommand(sql, connection);
            command.Parameters.AddWithValue("@cnpj", cnpj);
            
            if (excluirId.HasValue)
            {
                command.Parameters.AddWithValue("@excluirId", excluirId.Value);
            }

            // PostgreSQL returns COUNT(*) as bigint, so the scalar is converted to Int64 before
            // comparing; a count of 1 gives true and 0 gives false.
            return Convert.ToInt64(await command.ExecuteScalarAsync()) > 0;
        }

        /// <summary>
        /// Computes the next codigo as the current maximum plus one: with codes 1, 2 and 7 it
        /// returns 8, and on an empty table COALESCE turns the NULL maximum into 0, giving 1. The
        /// number is only read; nothing is written until Inserir runs.
        /// </summary>
        public async Task<int> ObterProximoCodigo()
        {
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();

            var sql = "SELECT COALESCE(MAX(codigo), 0) + 1 FROM empresas";
            
            using var command = new NpgsqlCommand(sql, connection);
            return Convert.ToInt32(await command.ExecuteScalarAsync());
        }

        /// <summary>
        /// Takes the highest codigo_filial across all companies, not per parent, adds one and pads
        /// to at least two digits. With "01" and "03" stored it returns "04", with none it returns
        /// "01", and after "99" it returns "100", because D2 sets only a minimum width.
        /// </summary>
        public async Task<string> ObterProximoCodigoFilial()
        {
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();

            // The CAST runs on every non-null codigo_filial, so a value that is not a whole number
            // makes PostgreSQL reject the query and the exception reaches the caller; NULL values
            // are skipped by MAX.
            var sql = "SELECT COALESCE(MAX(CAST(codigo_filial AS INTEGER)), 0) + 1 FROM empresas";
            
            using var command = new NpgsqlCommand(sql, connection);
            var proximo = Convert.ToInt32(await command.ExecuteScalarAsync());
            return proximo.ToString("D2");
        }

        #endregion

        #region Persistência

        /// <summary>
        /// Writes every column as given, including id, codigo, created_at and criado_por; nothing
        /// here assigns an id, a code or timestamps. Returns true when a row was inserted; a
        /// database error surfaces as an exception, not as false.
        /// </summary>
        public async Task<bool> Inserir(Empresa empresa)
        {
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();

            // The column list and the VALUES list pair up by position. A new column has to be
            // added to both lists here, to ObterQuerySelect, to MapearEmpresa and to
            // AdicionarParametros.
            var sql = @"INSERT INTO empresas (
                id, codigo, codigo_filial, matriz_id, tipo_unidade,
                razao_social, nome_fantasia, cnpj, inscricao_estadual, inscricao_municipal,
                cep, logradouro, numero, complemento, bairro, cidade, uf, pais, codigo_ibge,
                telefone, celular, email, email_nfe, website, contato,
                cnae, atividade_principal, regime_tributario, suframa, segmento_empresa,
                certificado_digital_caminho, certificado_digital_senha,
                certificado_digital_validade, certificado_digital_tipo,
                certificado_digital_conteudo, certificado_digital_nome_arquivo,
                certificado_digital_thumbprint,
                ambiente_nfe, serie_nfe, proximo_numero_nfe,
                serie_nfce, proximo_numero_nfce, csc_id_nfce, csc_token_nfce,
                codigo_contabil, centro_custo, contador_nome, contador_cpf, contador_crc,
                contador_email, contador_email_copia,
                sped_fiscal_obrigado_excecao, sped_fiscal_motivo_excecao, sped_indicador_atividade,
                logotipo, status, observacoes,
                created_at, updated_at, criado_por, alterado_por
            ) VALUES (
                @id, @codigo, @codigoFilial, @matrizId, @tipoUnidade,
                @razaoSocial, @nomeFantasia, @cnpj, @inscricaoEstadual, @inscricaoMunicipal,
                @cep, @logradouro, @numero, @complemento, @bairro, @cidade, @uf, @pais, @codigoIbge,
                @telefone, @celular, @email, @emailNfe, @website, @contato,
                @cnae, @atividadePrincipal, @regimeTributario, @suframa, @segmentoEmpresa,
                @certificadoDigitalCaminho, @certificadoDigitalSenha,
                @certificadoDigitalValidade, @certificadoDigitalTipo,
                @certificadoDigitalConteudo, @certificadoDigitalNomeArquivo,
                @certificadoDigitalThumbprint,
                @ambienteNfe, @serieNfe, @proximoNumeroNfe,
                @serieNfce, @proximoNumeroNfce, @cscIdNfce, @cscTokenNfce,
                @codigoContabil, @centroCusto, @contadorNome, @contadorCpf, @contadorCrc,
                @contadorEmail, @contadorEmailCopia,
                @spedFiscalObrigadoExcecao, @spedFiscalMotivoExcecao, @spedIndicadorAtividade,
                @logotipo, @status, @observacoes,
                @createdAt, @updatedAt, @criadoPor, @alteradoPor
            )";

            using var command = new NpgsqlCommand(sql, connection);
            AdicionarParametros(command, empresa);

            // ExecuteNonQueryAsync returns the number of rows written, so a successful insert
            // yields 1 and true.
            return await command.ExecuteNonQueryAsync() > 0;
        }

        /// <summary>
        /// Rewrites every editable column of the row matched by id and returns false when no row
        /// has that id. codigo, created_at and criado_por are absent from SET, so they keep their
        /// stored values even though AdicionarParametros binds them.
        /// </summary>
        public async Task<bool> Atualizar(Empresa empresa)
        {
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();

            // updated_at and alterado_por are taken from the Empresa object, not from the server
            // clock, so they are stored exactly as the caller set them.
            var sql = @"UPDATE empresas SET
                codigo_filial = @codigoFilial, matriz_id = @matrizId, tipo_unidade = @tipoUnidade,
                razao_social = @razaoSocial, nome_fantasia = @nomeFantasia, cnpj = @cnpj,
                inscricao_estadual = @inscricaoEstadual, inscricao_municipal = @inscricaoMunicipal,
                cep = @cep, logradouro = @logradouro, numero = @numero, complemento = @complemento,
                bairro = @bairro, cidade = @cidade, uf = @uf, pais = @pais, codigo_ibge = @codigoIbge,
                telefone = @telefone, celular = @celular, email = @email, email_nfe = @emailNfe,
                website = @website, contato = @contato,
                cnae = @cnae, atividade_principal = @atividadePrincipal,
                regime_tributario = @regimeTributario, suframa = @suframa,
                segmento_empresa = @segmentoEmpresa,
                certificado_digital_caminho = @certificadoDigitalCaminho,
                certificado_digital_senha = @certificadoDigitalSenha,
                certificado_digital_validade = @certificadoDigitalValidade,
                certificado_digital_tipo = @certificadoDigitalTipo,
                certificado_digital_conteudo = @certificadoDigitalConteudo,
                certificado_digital_nome_arquivo = @certificadoDigitalNomeArquivo,
                certificado_digital_thumbprint = @certificadoDigitalThumbprint,
                ambiente_nfe = @ambienteNfe, serie_nfe = @serieNfe, proximo_numero_nfe = @proximoNumeroNfe,
                serie_nfce = @serieNfce, proximo_numero_nfce = @proximoNumeroNfce,
                csc_id_nfce = @cscIdNfce, csc_token_nfce = @cscTokenNfce,
                codigo_contabil = @codigoContabil, centro_custo = @centroCusto,
                contador_nome = @contadorNome, contador_cpf = @contadorCpf, contador_crc = @contadorCrc,
                contador_email = @contadorEmail, contador_email_copia = @contadorEmailCopia,
                sped_fiscal_obrigado_excecao = @spedFiscalObrigadoExcecao,
                sped_fiscal_motivo_excecao = @spedFiscalMotivoExcecao,
                sped_indicador_atividade = @spedIndicadorAtividade,
                logotipo = @logotipo, status = @status, observacoes = @observacoes,
                updated_at = @updatedAt, alterado_por = @alteradoPor
            WHERE id = @id";

            using var command = new NpgsqlCommand(sql, connection);
            AdicionarParametros(command, empresa);

            return await command.ExecuteNonQueryAsync() > 0;
        }

        /// <summary>
        /// Changes only status and updated_at on one row; false means no row had the id.
        /// </summary>
        public async Task<bool> AlterarStatus(Guid id, string status)
        {
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();

            var sql = "UPDATE empresas SET status = @status, updated_at = @updatedAt WHERE id = @id";
            
            using var command = new NpgsqlCommand(sql, connection);
            command.Parameters.AddWithValue("@id", id);
            // NpgsqlDbType.Unknown sends the text without a declared type, letting PostgreSQL
            // convert it to whatever type the status column has; AdicionarParametros binds @status
            // the same way.
            command.Parameters.AddWithValue("@status", NpgsqlTypes.NpgsqlDbType.Unknown, status);
            // DateTime.Now is the application's local clock, whereas IncrementarProximoNumeroNfe
            // stamps updated_at with the server's NOW().
            command.Parameters.AddWithValue("@updatedAt", DateTime.Now);

            return await command.ExecuteNonQueryAsync() > 0;
        }

        /// <summary>
        /// Soft delete: the row stays and only its status becomes "inativo". It therefore still
        /// appears in ListarTodos, ListarFiliais and BuscarPorId, while BuscarMatriz, which
        /// requires 'ativo', no longer returns it.
        /// </summary>
        public async Task<bool> Excluir(Guid id)
        {
            return await AlterarStatus(id, "inativo");
        }

        /// <summary>
        /// Verifica se a empresa possui vínculos (transações) que impeçam exclusão física
        /// </summary>
        public async Task<bool> PossuiVinculos(Guid id)
        {
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();

            // Verificar tabelas que referenciam empresa_id
            var tabelas = new[]
            {
                ("clientes", "empresa_id"),
                ("fornecedores", "empresa_id"),
                ("produtos", "empresa_id"),
                ("usuarios", "empresa_id"),
                ("grupos_produto", "empresa_id"),
                ("pedidos_venda", "empresa_id"),
                ("notas_fiscais", "empresa_id"),
                ("vendedores", "empresa_id"),
                ("transportadoras", "empresa_id")
            };

            // One open connection is reused for every probe, and the first table with a matching
            // row returns true at once. A table that does not exist is skipped and counts as having
            // no link; any other failure propagates, so false means "no row found in the existing tables".
            foreach (var (tabela, coluna) in tabelas)
            {
                try
                {
                    // Table and column names come only from the fixed array above and are
                    // interpolated because SQL identifiers cannot be bound as parameters; only the
                    // id value goes through @id.
                    var sql = $"SELECT 1 FROM {tabela} WHERE {coluna} = @id LIMIT 1";
                    using var cmd = new NpgsqlCommand(sql, connection);
                    cmd.Parameters.AddWithValue("@id", id);
                    var result = await cmd.ExecuteScalarAsync();
                    // "SELECT 1 ... LIMIT 1" yields 1 when a matching row exists and no row
                    // otherwise, which ExecuteScalarAsync reports as null, so any non-null result
                    // is enough to stop.
                    if (result != null) return true;
                }
                catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UndefinedTable) { /* Tabela pode não existir em alguns ambientes */ }
            }

            return false;
        }

        /// <summary>
        /// Exclui fisicamente uma empresa
        /// </summary>
        public async Task<bool> ExcluirFisico(Guid id)
        {
            // Removes the row outright, unlike Excluir; false means no row had the id, and any
            // database error propagates as an exception.
            using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();

            var sql = "DELETE FROM empresas WHERE id = @id";
            
            using var cmd = new NpgsqlCommand(sql, connection);
            cmd.Parameters.AddWithValue("@id", id);

            return await cmd.ExecuteNonQueryAsync() > 0;
        }

        /// <summary>
        /// Moves the stored next NF-e number forward only when novoProximo is higher. With 100
        /// stored, 101 updates it; with 105 stored, 101 leaves 105; an equal value changes nothing.
        /// A NULL stored value makes the comparison NULL, so that row is never updated.
        /// </summary>
        public async Task IncrementarProximoNumeroNfe(Guid empresaId, int novoProximo)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            // Só atualiza se o novoProximo for MAIOR que o atual (previne race condition em emissões simultâneas)
            using var cmd = new NpgsqlCommand(@"
                UPDATE empresas
                SET proximo_numero_nfe = @novo, updated_at = NOW()
                WHERE id = @id AND proximo_numero_nfe < @novo", conn);

            cmd.Parameters.AddWithValue("@id", empresaId);
            cmd.Parameters.AddWithValue("@novo", novoProximo);
            // The affected row count is discarded, so the caller cannot tell whether the update
            // applied or whether the id existed.
            await cmd.ExecuteNonQueryAsync();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// One column list shared by every read. MapearEmpresa looks columns up by name, so their
        /// order here does not matter, but each name it reads must be listed; callers append WHERE
        /// or ORDER BY after "FROM empresas".
        /// </summary>
        private string ObterQuerySelect() => @"SELECT id, codigo, codigo_filial, matriz_id, tipo_unidade,
                razao_social, nome_fantasia, cnpj, inscricao_estadual, inscricao_municipal,
                cep, logradouro, numero, complemento, bairro, cidade, uf, pais, codigo_ibge,
                telefone, celular, email, email_nfe, website, contato,
                cnae, atividade_principal, regime_tributario, suframa, segmento_empresa,
                certificado_digital_caminho, certificado_digital_senha,
                certificado_digital_validade, certificado_digital_tipo,
                certificado_digital_conteudo, certificado_digital_nome_arquivo,
                certificado_digital_thumbprint,
                ambiente_nfe, serie_nfe, proximo_numero_nfe,
                serie_nfce, proximo_numero_nfce, csc_id_nfce, csc_token_nfce,
                codigo_contabil, centro_custo, contador_nome, contador_cpf, contador_crc,
                contador_email, contador_email_copia,
                sped_fiscal_obrigado_excecao, sped_fiscal_motivo_excecao, sped_indicador_atividade,
                logotipo, status, observacoes,
                created_at, updated_at, criado_por, alterado_por
            FROM empresas";

        /// <summary>
        /// Resolves the column by name and returns null for SQL NULL before calling the typed
        /// getter, which would throw on NULL; the other helpers below follow the same pattern.
        /// </summary>
        private string? GetNullableString(NpgsqlDataReader reader, string column)
        {
            var ordinal = reader.GetOrdinal(column);
            return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
        }

        private DateTime? GetNullableDateTime(NpgsqlDataReader reader, string column)
        {
            var ordinal = reader.GetOrdinal(column);
            return reader.IsDBNull(ordinal) ? null : reader.GetDateTime(ordinal);
        }

        private Guid? GetNullableGuid(NpgsqlDataReader reader, string column)
        {
            var ordinal = reader.GetOrdinal(column);
            return reader.IsDBNull(ordinal) ? null : reader.GetGuid(ordinal);
        }

        /// <summary>
        /// NULL becomes 0, so a missing series or counter reads as 0 and is written back as 0, not
        /// NULL, the next time the record goes through AdicionarParametros.
        /// </summary>
        private int GetInt(NpgsqlDataReader reader, string column)
        {
            var ordinal = reader.GetOrdinal(column);
            return reader.IsDBNull(ordinal) ? 0 : reader.GetInt32(ordinal);
        }

        private byte[]? GetNullableBytes(NpgsqlDataReader reader, string column)
        {
            var ordinal = reader.GetOrdinal(column);
            // bytea columns come back from GetValue as byte[], so the cast works for logotipo and
            // certificado_digital_conteudo; a column of another type would raise
            // InvalidCastException.
            return reader.IsDBNull(ordinal) ? null : (byte[])reader.GetValue(ordinal);
        }

        /// <summary>
        /// Builds an Empresa from the reader's current row. Columns read with the plain getters
        /// (id, codigo, razao_social, sped_fiscal_obrigado_excecao, status) are treated as required
        /// and throw on NULL; the rest go through the nullable helpers, several with a fallback
        /// value.
        /// </summary>
        private Empresa MapearEmpresa(NpgsqlDataReader reader)
        {
            var empresa = new Empresa
            {
                Id = reader.GetGuid(reader.GetOrdinal("id")),
                Codigo = reader.GetInt32(reader.GetOrdinal("codigo")),
            };

            // The NULL fallbacks here and below ("01", "M", "", "generico", "2", "1") are applied
            // only in memory; the stored row keeps NULL until the record is saved again through
            // Atualizar.
            empresa.CodigoFilial = GetNullableString(reader, "codigo_filial") ?? "01";
            empresa.MatrizId = GetNullableGuid(reader, "matriz_id");
            empresa.TipoUnidade = GetNullableString(reader, "tipo_unidade") ?? "M";

            empresa.RazaoSocial = reader.GetString(reader.GetOrdinal("razao_social"));
            empresa.NomeFantasia = GetNullableString(reader, "nome_fantasia") ?? "";
            empresa.Cnpj = GetNullableString(reader, "cnpj");
            empresa.InscricaoEstadual = GetNullableString(reader, "inscricao_estadual");
            empresa.InscricaoMunicipal = GetNullableString(reader, "inscricao_municipal");

            empresa.Cep = GetNullableString(reader, "cep");
            empresa.Logradouro = GetNullableString(reader, "logradouro");
            empresa.Numero = GetNullableString(reader, "numero");
            empresa.Complemento = GetNullableString(reader, "complemento");
            empresa.Bairro = GetNullableString(reader, "bairro");
            empresa.Cidade = GetNullableString(reader, "cidade");
            empresa.Uf = GetNullableString(reader, "uf");
            empresa.Pais = GetNullableString(reader, "pais");
            empresa.CodigoIbge = GetNullableString(reader, "codigo_ibge");

            empresa.Telefone = GetNullableString(reader, "telefone");
            empresa.Celular = GetNullableString(reader, "celular");
            empresa.Email = GetNullableString(reader, "email");
            empresa.EmailNfe = GetNullableString(reader, "email_nfe");
            empresa.Website = GetNullableString(reader, "website");
            empresa.Contato = GetNullableString(reader, "contato");

            empresa.Cnae = GetNullableString(reader, "cnae");
            empresa.AtividadePrincipal = GetNullableString(reader, "atividade_principal");
            empresa.RegimeTributario = GetNullableString(reader, "regime_tributario");
            empresa.Suframa = GetNullableString(reader, "suframa");
            empresa.SegmentoEmpresaCodigo = GetNullableString(reader, "segmento_empresa") ?? "generico";

            empresa.CertificadoDigitalCaminho = GetNullableString(reader, "certificado_digital_caminho");
            empresa.CertificadoDigitalSenha = GetNullableString(reader, "certificado_digital_senha");
            empresa.CertificadoDigitalValidade = GetNullableDateTime(reader, "certificado_digital_validade");
            empresa.CertificadoDigitalTipo = GetNullableString(reader, "certificado_digital_tipo");
            empresa.CertificadoDigitalConteudo = GetNullableBytes(reader, "certificado_digital_conteudo");
            empresa.CertificadoDigitalNomeArquivo = GetNullableString(reader, "certificado_digital_nome_arquivo");
            empresa.CertificadoDigitalThumbprint = GetNullableString(reader, "certificado_digital_thumbprint");

            empresa.AmbienteNfe = GetNullableString(reader, "ambiente_nfe") ?? "2";
            empresa.SerieNfe = GetInt(reader, "serie_nfe");
            empresa.ProximoNumeroNfe = GetInt(reader, "proximo_numero_nfe");
            empresa.SerieNfce = GetInt(reader, "serie_nfce");
            empresa.ProximoNumeroNfce = GetInt(reader, "proximo_numero_nfce");
            empresa.CscIdNfce = GetNullableString(reader, "csc_id_nfce");
            empresa.CscTokenNfce = GetNullableString(reader, "csc_token_nfce");

            empresa.CodigoContabil = GetNullableString(reader, "codigo_contabil");
            empresa.CentroCusto = GetNullableString(reader, "centro_custo");
            empresa.ContadorNome = GetNullableString(reader, "contador_nome");
            empresa.ContadorCpf = GetNullableString(reader, "contador_cpf");
            empresa.ContadorCrc = GetNullableString(reader, "contador_crc");
            empresa.ContadorEmail = GetNullableString(reader, "contador_email");
            empresa.ContadorEmailCopia = GetNullableString(reader, "contador_email_copia");

            empresa.SpedFiscalObrigadoExcecao = reader.GetBoolean(reader.GetOrdinal("sped_fiscal_obrigado_excecao"));
            empresa.SpedFiscalMotivoExcecao = GetNullableString(reader, "sped_fiscal_motivo_excecao");
            empresa.SpedIndicadorAtividade = GetNullableString(reader, "sped_indicador_atividade") ?? "1";

            empresa.Logotipo = GetNullableBytes(reader, "logotipo");
            empresa.Status = reader.GetString(reader.GetOrdinal("status"));
            empresa.Observacoes = GetNullableString(reader, "observacoes");

            empresa.CreatedAt = GetNullableDateTime(reader, "created_at");
            empresa.UpdatedAt = GetNullableDateTime(reader, "updated_at");
            empresa.CriadoPor = GetNullableString(reader, "criado_por");
            empresa.AlteradoPor = GetNullableString(reader, "alterado_por");

            // ToLower makes the test case-insensitive, so "Ativo" and "ATIVO" both give true; any
            // other text, such as "inativo", gives false.
            empresa.IsAtivo = empresa.Status?.ToLower() == "ativo";

            return empresa;
        }

        /// <summary>
        /// Binds one parameter for each placeholder used by Inserir and Atualizar, replacing every
        /// nullable value that is null with DBNull.Value so NULL is sent to the column.
        /// </summary>
        private void AdicionarParametros(NpgsqlCommand command, Empresa e)
        {
            command.Parameters.AddWithValue("@id", e.Id);
            command.Parameters.AddWithValue("@codigo", e.Codigo);
            // The (object) cast gives both sides of ?? a common type; value types such as MatrizId
            // are boxed first with (object?) so a null Guid becomes DBNull.Value.
            command.Parameters.AddWithValue("@codigoFilial", e.CodigoFilial ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@matrizId", (object?)e.MatrizId ?? DBNull.Value);
            command.Parameters.AddWithValue("@tipoUnidade", e.TipoUnidade ?? (object)DBNull.Value);

            command.Parameters.AddWithValue("@razaoSocial", e.RazaoSocial);
            command.Parameters.AddWithValue("@nomeFantasia", e.NomeFantasia ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@cnpj", e.Cnpj ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@inscricaoEstadual", e.InscricaoEstadual ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@inscricaoMunicipal", e.InscricaoMunicipal ?? (object)DBNull.Value);

            command.Parameters.AddWithValue("@cep", e.Cep ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@logradouro", e.Logradouro ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@numero", e.Numero ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@complemento", e.Complemento ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@bairro", e.Bairro ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@cidade", e.Cidade ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@uf", e.Uf ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@pais", e.Pais ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@codigoIbge", e.CodigoIbge ?? (object)DBNull.Value);

            command.Parameters.AddWithValue("@telefone", e.Telefone ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@celular", e.Celular ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@email", e.Email ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@emailNfe", e.EmailNfe ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@website", e.Website ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@contato", e.Contato ?? (object)DBNull.Value);

            command.Parameters.AddWithValue("@cnae", e.Cnae ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@atividadePrincipal", e.AtividadePrincipal ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@regimeTributario", e.RegimeTributario ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@suframa", e.Suframa ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@segmentoEmpresa", e.SegmentoEmpresaCodigo);

            command.Parameters.AddWithValue("@certificadoDigitalCaminho", e.CertificadoDigitalCaminho ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@certificadoDigitalSenha", e.CertificadoDigitalSenha ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@certificadoDigitalValidade", (object?)e.CertificadoDigitalValidade ?? DBNull.Value);
            command.Parameters.AddWithValue("@certificadoDigitalTipo", e.CertificadoDigitalTipo ?? (object)DBNull.Value);
            // Created with an explicit Bytea type so the parameter still has a type when its value
            // is DBNull and none can be inferred; @logotipo does the same through the typed
            // AddWithValue overload.
            command.Parameters.Add(new NpgsqlParameter("@certificadoDigitalConteudo", NpgsqlTypes.NpgsqlDbType.Bytea)
            {
                Value = e.CertificadoDigitalConteudo ?? (object)DBNull.Value
            });
            command.Parameters.AddWithValue("@certificadoDigitalNomeArquivo", e.CertificadoDigitalNomeArquivo ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@certificadoDigitalThumbprint", e.CertificadoDigitalThumbprint ?? (object)DBNull.Value);

            command.Parameters.AddWithValue("@ambienteNfe", e.AmbienteNfe ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@serieNfe", e.SerieNfe);
            command.Parameters.AddWithValue("@proximoNumeroNfe", e.ProximoNumeroNfe);
            command.Parameters.AddWithValue("@serieNfce", e.SerieNfce);
            command.Parameters.AddWithValue("@proximoNumeroNfce", e.ProximoNumeroNfce);
            command.Parameters.AddWithValue("@cscIdNfce", e.CscIdNfce ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@cscTokenNfce", e.CscTokenNfce ?? (object)DBNull.Value);

            command.Parameters.AddWithValue("@codigoContabil", e.CodigoContabil ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@centroCusto", e.CentroCusto ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@contadorNome", e.ContadorNome ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@contadorCpf", e.ContadorCpf ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@contadorCrc", e.ContadorCrc ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@contadorEmail", e.ContadorEmail ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@contadorEmailCopia", e.ContadorEmailCopia ?? (object)DBNull.Value);

            command.Parameters.AddWithValue("@spedFiscalObrigadoExcecao", e.SpedFiscalObrigadoExcecao);
            command.Parameters.AddWithValue("@spedFiscalMotivoExcecao", e.SpedFiscalMotivoExcecao ?? (object)DBNull.Value);
            // Falls back to "1" as MapearEmpresa does, so a null is stored as "1" rather than
            // NULL, and the value is sent untyped like @status.
            command.Parameters.AddWithValue("@spedIndicadorAtividade", NpgsqlTypes.NpgsqlDbType.Unknown, e.SpedIndicadorAtividade ?? "1");

            command.Parameters.AddWithValue("@logotipo", NpgsqlTypes.NpgsqlDbType.Bytea, e.Logotipo ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@status", NpgsqlTypes.NpgsqlDbType.Unknown, e.Status);
            command.Parameters.AddWithValue("@observacoes", e.Observacoes ?? (object)DBNull.Value);

            // CreatedAt and UpdatedAt are stored as given, with null becoming NULL; Atualizar's
            // SQL uses only @updatedAt, so created_at changes only on insert.
            command.Parameters.AddWithValue("@createdAt", (object?)e.CreatedAt ?? DBNull.Value);
            command.Parameters.AddWithValue("@updatedAt", (object?)e.UpdatedAt ?? DBNull.Value);
            command.Parameters.AddWithValue("@criadoPor", e.CriadoPor ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@alteradoPor", e.AlteradoPor ?? (object)DBNull.Value);
        }

        #endregion
    }
}
