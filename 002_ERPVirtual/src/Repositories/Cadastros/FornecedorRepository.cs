/*
 * Reads and writes supplier rows in the PostgreSQL table fornecedores. Each public method opens
 * its own connection from the stored connection string, runs parameterized commands and disposes
 * the connection, command and reader on return. Reads share one column list from ObterQuerySelect
 * and turn each row into a Fornecedor through MapearFornecedor, which looks columns up by name.
 * Inserir and Atualizar fill their parameters through AdicionarParametros, so the SQL column
 * lists, the parameter names and the mapper have to change together. Excluir only changes the
 * status, ExcluirFisico deletes the row, and PossuiVinculos lets a caller look for references in
 * four other tables first.
 */
using Npgsql;
using NpgsqlTypes;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Cadastros;

namespace ERP.Virtual.Repositories.Cadastros;

/// <summary>
/// Implementação do repositório de fornecedores com PostgreSQL
/// </summary>
public class FornecedorRepository : IFornecedorRepository
{
    /// <summary>
    /// Only the connection string is kept between calls; no connection, command or transaction
    /// outlives a single method call.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// The string is read once here, so a different value returned by the factory later is not seen
    /// by this instance.
    /// </summary>
    public FornecedorRepository(IDbConnectionFactory connectionFactory)
    {
        _connectionString = connectionFactory.GetConnectionString();
    }

    /// <summary>
    /// Returns every row regardless of company or status, so inactive suppliers are included; an
    /// empty table gives an empty list rather than null.
    /// </summary>
    public async Task<IEnumerable<Fornecedor>> ListarTodos()
    {
        var fornecedores = new List<Fornecedor>();

        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync();

        // The text from ObterQuerySelect ends at FROM fornecedores with no WHERE, so each appended
        // clause needs its own leading space.
        var sql = ObterQuerySelect() + " ORDER BY codigo";

        await using var command = new NpgsqlCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            fornecedores.Add(MapearFornecedor(reader));
        }

        return fornecedores;
    }

    /// <summary>
    /// Only empresa_id filters the rows, so inactive suppliers come back too, sorted by
    /// razao_social instead of codigo.
    /// </summary>
    public async Task<IEnumerable<Fornecedor>> ListarPorEmpresa(Guid empresaId)
    {
        var fornecedores = new List<Fornecedor>();

        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync();

        var sql = ObterQuerySelect() + " WHERE empresa_id = @empresaId ORDER BY razao_social";

        await using var command = new NpgsqlCommand(sql, connection);
        command.Parameters.AddWithValue("@empresaId", empresaId);

        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            fornecedores.Add(MapearFornecedor(reader));
        }

        return fornecedores;
    }

    /// <summary>
    /// Only the first row is read; null is returned when no row has this id.
    /// </summary>
    public async Task<Fornecedor?> BuscarPorId(Guid id)
    {
        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync();

        var sql = ObterQuerySelect() + " WHERE id = @id";

        await using var command = new NpgsqlCommand(sql, connection);
        command.Parameters.AddWithValue("@id", id);

        await using var reader = await command.ExecuteReaderAsync();
        // MapearFornecedor runs while the reader is still on the row, before the reader and
        // connection are disposed at the end of the method.
        return await reader.ReadAsync() ? MapearFornecedor(reader) : null;
    }

    /// <summary>
    /// With no ORDER BY, if several rows share a codigo, whichever row PostgreSQL returns first is
    /// the one mapped.
    /// </summary>
    public async Task<Fornecedor?> BuscarPorCodigo(int codigo)
    {
        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync();

        var sql = ObterQuerySelect() + " WHERE codigo = @codigo";

        await using var command = new NpgsqlCommand(sql, connection);
        command.Parameters.AddWithValue("@codigo", codigo);

        await using var reader = await command.ExecuteReaderAsync();
        return await reader.ReadAsync() ? MapearFornecedor(reader) : null;
    }

    /// <summary>
    /// The comparison is an exact match on the stored text, so the caller must pass the same
    /// formatting that was used when saving; if several rows match, the first one returned is used.
    /// </summary>
    public async Task<Fornecedor?> BuscarPorCpfCnpj(string cpfCnpj)
    {
        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync();

        var sql = ObterQuerySelect() + " WHERE cpf_cnpj = @cpfCnpj";

        await using var command = new NpgsqlCommand(sql, connection);
        command.Parameters.AddWithValue("@cpfCnpj", cpfCnpj);

        await using var reader = await command.ExecuteReaderAsync();
        return await reader.ReadAsync() ? MapearFornecedor(reader) : null;
    }

    /// <summary>
    /// Returns at most 100 rows, inactive ones included, ordered by razao_social.
    /// </summary>
    public async Task<IEnumerable<Fornecedor>> Pesquisar(string termo)
    {
        var fornecedores = new List<Fornecedor>();

        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync();

        // LOWER on the columns plus ToLower on the term makes names and email match regardless of
        // case; cpf_cnpj and the code cast to text are compared as they are. Example: termo "Aco"
        // becomes "%aco%" and matches "ACO BRASIL", and termo "12" matches codigo 12, 112 and 120.
        // A % or _ inside termo acts as a LIKE wildcard.
        var sql = ObterQuerySelect() + @"
            WHERE LOWER(razao_social) LIKE @termo
                OR LOWER(nome_fantasia) LIKE @termo
                OR cpf_cnpj LIKE @termo
                OR LOWER(email) LIKE @termo
                OR CAST(codigo AS TEXT) LIKE @termo
            ORDER BY razao_social
            LIMIT 100";

        await using var command = new NpgsqlCommand(sql, connection);
        // A null termo throws here. An empty termo becomes "%%", and because the codigo cast is
        // never NULL, every row matches and the first 100 by razao_social are returned.
        command.Parameters.AddWithValue("@termo", $"%{termo.ToLower()}%");

        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            fornecedores.Add(MapearFornecedor(reader));
        }

        return fornecedores;
    }

    /// <summary>
    /// Passing excluirId leaves that row out of the count, so an update can check a number against
    /// everyone except itself. Example: if supplier X already holds n, CpfCnpjExiste(n, X) is false
    /// and CpfCnpjExiste(n) is true.
    /// </summary>
    public async Task<bool> CpfCnpjExiste(string cpfCnpj, Guid? excluirId = null)
    {
        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync();

        var sql = "SELECT COUNT(*) FROM fornecedores WHERE cpf_cnpj = @cpfCnpj";
        // This test and the one below must stay paired, so the @excluirId placeholder and its
        // parameter are always added together.
        if (excluirId.HasValue)
        {
            sql += " AND id != @excluirId";
        }

        await using var command = new NpgsqlCommand(sql, connection);
        command.Parameters.AddWithValue("@cpfCnpj", cpfCnpj);
        if (excluirId.HasValue)
        {
            command.Parameters.AddWithValue("@excluirId", excluirId.Value);
        }

        // COUNT(*) comes back as a PostgreSQL bigint, so it is converted to long and not to int.
        var count = Convert.ToInt64(await command.ExecuteScalarAsync());
        return count > 0;
    }

    /// <summary>
    /// Gives one more than the highest codigo, or 1 on an empty table; with codes up to 41 it
    /// returns 42. Nothing is reserved, so two callers can get the same number, and Inserir
    /// replaces a number that is already taken.
    /// </summary>
    public async Task<int> ObterProximoCodigo()
    {
        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync();

        // COALESCE turns the NULL that MAX returns on an empty table into 0, so the result is 1.
        await using var command = new NpgsqlCommand(
            "SELECT COALESCE(MAX(codigo), 0) + 1 FROM fornecedores", connection);

        var result = await command.ExecuteScalarAsync();
        return Convert.ToInt32(result);
    }

    /// <summary>
    /// Writes every column, including the id and code, as they are on the object; a code already
    /// taken is replaced by the next free one. Returns true when the row is inserted.
    /// </summary>
    public async Task<bool> Inserir(Fornecedor fornecedor)
    {
        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync();
        // The lock, the code choice and the insert all run in this transaction; if any step
        // throws, the transaction is disposed without a commit, its work is rolled back and the
        // lock is released.
        await using var transaction = await connection.BeginTransactionAsync();

        // Concurrent inserts wait on this lock, so a codigo already taken is replaced by the next free one.
        await using (var lockCommand = new NpgsqlCommand("LOCK TABLE fornecedores IN SHARE ROW EXCLUSIVE MODE", connection, transaction))
        {
            // SHARE ROW EXCLUSIVE conflicts with itself and with row changes, so a second Inserir
            // waits here until the first commits, while plain SELECTs can still run.
            await lockCommand.ExecuteNonQueryAsync();
        }
        // A free code is kept and a taken one becomes MAX+1. Example: with codes 1 to 5, a request
        // for 3 gives 6 and a request for 9 stays 9. The aggregate query still returns one row on
        // an empty table, where EXISTS is false and the requested code is kept.
        await using (var codigoCommand = new NpgsqlCommand(
            "SELECT CASE WHEN EXISTS (SELECT 1 FROM fornecedores WHERE codigo = @codigo) THEN COALESCE(MAX(codigo), 0) + 1 ELSE @codigo END FROM fornecedores",
            connection, transaction))
        {
            codigoCommand.Parameters.AddWithValue("@codigo", fornecedor.Codigo);
            // The chosen code is written back to the object the caller passed, so after the call
            // the caller sees the code that was actually stored.
            fornecedor.Codigo = Convert.ToInt32(await codigoCommand.ExecuteScalarAsync());
        }

        // The order of the columns must match the order of the VALUES placeholders, because they
        // pair up by position.
        var sql = @"INSERT INTO fornecedores (
                id, codigo, loja, empresa_id, tipo_pessoa, razao_social, nome_fantasia, cpf_cnpj,
                inscricao_estadual, inscricao_municipal,
                cep, logradouro, numero, complemento, bairro, cidade, uf, pais, codigo_ibge,
                cep_cob, logradouro_cob, numero_cob, complemento_cob, bairro_cob, cidade_cob, uf_cob,
                cep_ent, logradouro_ent, numero_ent, complemento_ent, bairro_ent, cidade_ent, uf_ent,
                telefone, celular, email, contato, website,
                condicao_pagamento, forma_pagamento, banco, agencia, conta, tipo_conta, chave_pix,
                natureza, limite_credito, prazo_medio, observacao_fiscal, bloqueio_pagto, retencoes,
                status, observacoes,
                created_at, updated_at, criado_por, alterado_por
            ) VALUES (
                @id, @codigo, @loja, @empresaId, @tipoPessoa, @razaoSocial, @nomeFantasia, @cpfCnpj,
                @inscricaoEstadual, @inscricaoMunicipal,
                @cep, @logradouro, @numero, @complemento, @bairro, @cidade, @uf, @pais, @codigoIbge,
                @cepCob, @logradouroCob, @numeroCob, @complementoCob, @bairroCob, @cidadeCob, @ufCob,
                @cepEnt, @logradouroEnt, @numeroEnt, @complementoEnt, @bairroEnt, @cidadeEnt, @ufEnt,
                @telefone, @celular, @email, @contato, @website,
                @condicaoPagamento, @formaPagamento, @banco, @agencia, @conta, @tipoConta, @chavePix,
                @natureza, @limiteCredito, @prazoMedio, @observacaoFiscal, @bloqueioPagto, @retencoes,
                @status, @observacoes,
                @createdAt, @updatedAt, @criadoPor, @alteradoPor
            )";

        await using var command = new NpgsqlCommand(sql, connection, transaction);
        // Parameters are filled only after Codigo has been replaced, so @codigo carries the final
        // value.
        AdicionarParametros(command, fornecedor);

        var rows = await command.ExecuteNonQueryAsync();
        // The commit comes only after the insert has run, so a failed insert leaves no row and no
        // change in code.
        await transaction.CommitAsync();
        return rows > 0;
    }

    /// <summary>
    /// codigo, empresa_id, created_at and criado_por are not in the SET list, so they keep their
    /// inserted values even though the object carries them. updated_at comes from the object rather
    /// than the clock, and false means no row has this id.
    /// </summary>
    public async Task<bool> Atualizar(Fornecedor fornecedor)
    {
        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync();

        var sql = @"UPDATE fornecedores SET
                loja = @loja, tipo_pessoa = @tipoPessoa, razao_social = @razaoSocial,
                nome_fantasia = @nomeFantasia, cpf_cnpj = @cpfCnpj,
                inscricao_estadual = @inscricaoEstadual, inscricao_municipal = @inscricaoMunicipal,
                cep = @cep, logradouro = @logradouro, numero = @numero, complemento = @complemento,
                bairro = @bairro, cidade = @cidade, uf = @uf, pais = @pais, codigo_ibge = @codigoIbge,
                cep_cob = @cepCob, logradouro_cob = @logradouroCob, numero_cob = @numeroCob,
                complemento_cob = @complementoCob, bairro_cob = @bairroCob,
                cidade_cob = @cidadeCob, uf_cob = @ufCob,
                cep_ent = @cepEnt, logradouro_ent = @logradouroEnt, numero_ent = @numeroEnt,
                complemento_ent = @complementoEnt, bairro_ent = @bairroEnt,
                cidade_ent = @cidadeEnt, uf_ent = @ufEnt,
                telefone = @telefone, celular = @celular, email = @email,
                contato = @contato, website = @website,
                condicao_pagamento = @condicaoPagamento, forma_pagamento = @formaPagamento,
                banco = @banco, agencia = @agencia, conta = @conta, tipo_conta = @tipoConta, chave_pix = @chavePix,
                natureza = @natureza, limite_credito = @limiteCredito, prazo_medio = @prazoMedio,
                observacao_fiscal = @observacaoFiscal, bloqueio_pagto = @bloqueioPagto, retencoes = @retencoes,
                status = @status, observacoes = @observacoes,
                updated_at = @updatedAt, alterado_por = @alteradoPor
            WHERE id = @id";

        await using var command = new NpgsqlCommand(sql, connection);
        AdicionarParametros(command, fornecedor);

        return await command.ExecuteNonQueryAsync() > 0;
    }

    /// <summary>
    /// Only status and updated_at change; updated_at gets the local time of this process and
    /// alterado_por is left as it is. False means no row has this id.
    /// </summary>
    public async Task<bool> AlterarStatus(Guid id, string status)
    {
        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync();

        var sql = "UPDATE fornecedores SET status = @status, updated_at = @updatedAt WHERE id = @id";

        await using var command = new NpgsqlCommand(sql, connection);
        command.Parameters.AddWithValue("@id", id);
        // NpgsqlDbType.Unknown sends the value untyped, so PostgreSQL takes the type from the
        // status column rather than from the parameter.
        command.Parameters.AddWithValue("@status", NpgsqlDbType.Unknown, status);
        command.Parameters.AddWithValue("@updatedAt", DateTime.Now);

        return await command.ExecuteNonQueryAsync() > 0;
    }

    /// <summary>
    /// The row keeps appearing in ListarTodos, ListarPorEmpresa and Pesquisar, since none of them
    /// filter on status.
    /// </summary>
    public async Task<bool> Excluir(Guid id)
    {
        // Exclusao logica - apenas marca como inativo
        return await AlterarStatus(id, "inativo");
    }

    /// <summary>
    /// Stops at the first table with a row that references the id; the order of the tables only
    /// changes how soon it can return true.
    /// </summary>
    public async Task<bool> PossuiVinculos(Guid id)
    {
        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync();

        // Verifica vinculos em pedidos de compra, notas fiscais, produtos e contas a pagar
        var tabelas = new[]
        {
            ("pedidos_compra", "fornecedor_id"),
            ("notas_fiscais", "fornecedor_id"),
            ("produtos", "fornecedor_id"),
            ("contas_pagar", "fornecedor_id")
        };

        // The four queries run one after another on the same connection, with no transaction.
        foreach (var (t, c) in tabelas)
        {
            // A table that does not exist is skipped and counts as having no links; any other
            // failure reaches the caller.
            try
            {
                // Table and column names are interpolated into the SQL text rather than bound, so
                // only the constant pairs from the array above may reach this line.
                await using var cmd = new NpgsqlCommand($"SELECT 1 FROM {t} WHERE {c} = @id LIMIT 1", connection);
                cmd.Parameters.AddWithValue("@id", id);
                var result = await cmd.ExecuteScalarAsync();
                // ExecuteScalarAsync returns null when the query yields no row, so any other value
                // means at least one reference exists.
                if (result != null)
                    return true;
            }
            catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UndefinedTable)
            {
                // Tabela pode nao existir ainda
            }
        }

        return false;
    }

    /// <summary>
    /// Deletes the row outright without calling PossuiVinculos itself; false means no row had this
    /// id.
    /// </summary>
    public async Task<bool> ExcluirFisico(Guid id)
    {
        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync();

        await using var cmd = new NpgsqlCommand("DELETE FROM fornecedores WHERE id = @id", connection);
        cmd.Parameters.AddWithValue("@id", id);

        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    #region Metodos auxiliares privados

    /// <summary>
    /// MapearFornecedor reads by column name, so the order here does not matter, but each column it
    /// reads must be listed here.
    /// </summary>
    private string ObterQuerySelect()
    {
        return @"SELECT id, codigo, loja, empresa_id, tipo_pessoa, razao_social, nome_fantasia, cpf_cnpj,
                inscricao_estadual, inscricao_municipal,
                cep, logradouro, numero, complemento, bairro, cidade, uf, pais, codigo_ibge,
                cep_cob, logradouro_cob, numero_cob, complemento_cob, bairro_cob, cidade_cob, uf_cob,
                cep_ent, logradouro_ent, numero_ent, complemento_ent, bairro_ent, cidade_ent, uf_ent,
                telefone, celular, email, contato, website,
                condicao_pagamento, forma_pagamento, banco, agencia, conta, tipo_conta, chave_pix,
                natureza, limite_credito, prazo_medio, observacao_fiscal, bloqueio_pagto, retencoes,
                status, observacoes,
                created_at, updated_at, criado_por, alterado_por
            FROM fornecedores";
    }

    /// <summary>
    /// This helper and the three below look the ordinal up by name on every call and turn a
    /// database NULL into a C# null instead of the exception a typed getter would raise.
    /// </summary>
    private string? GetNullableString(NpgsqlDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }

    /// <summary>
    /// Returns null for a NULL timestamp; any other value comes back from GetDateTime.
    /// </summary>
    private DateTime? GetNullableDateTime(NpgsqlDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetDateTime(ordinal);
    }

    /// <summary>
    /// Returns null for a NULL value; any other value comes back from GetDecimal.
    /// </summary>
    private decimal? GetNullableDecimal(NpgsqlDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetDecimal(ordinal);
    }

    /// <summary>
    /// Returns null for a NULL value; any other value comes back from GetInt32.
    /// </summary>
    private int? GetNullableInt(NpgsqlDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? null : reader.GetInt32(ordinal);
    }

    /// <summary>
    /// id, codigo, empresa_id, razao_social and status are read without a NULL check, so a NULL in
    /// any of them throws. loja, tipo_pessoa and nome_fantasia fall back to "01", "J" and "".
    /// Example: a row with loja NULL is read as "01", and saving it through Atualizar stores "01".
    /// </summary>
    private Fornecedor MapearFornecedor(NpgsqlDataReader reader)
    {
        return new Fornecedor
        {
            Id = reader.GetGuid(reader.GetOrdinal("id")),
            Codigo = reader.GetInt32(reader.GetOrdinal("codigo")),
            Loja = GetNullableString(reader, "loja") ?? "01",
            EmpresaId = reader.GetGuid(reader.GetOrdinal("empresa_id")),
            TipoPessoa = GetNullableString(reader, "tipo_pessoa") ?? "J",
            RazaoSocial = reader.GetString(reader.GetOrdinal("razao_social")),
            NomeFantasia = GetNullableString(reader, "nome_fantasia") ?? "",
            CpfCnpj = GetNullableString(reader, "cpf_cnpj"),
            InscricaoEstadual = GetNullableString(reader, "inscricao_estadual"),
            InscricaoMunicipal = GetNullableString(reader, "inscricao_municipal"),

            // Endereco Principal
            Cep = GetNullableString(reader, "cep"),
            Logradouro = GetNullableString(reader, "logradouro"),
            Numero = GetNullableString(reader, "numero"),
            Complemento = GetNullableString(reader, "complemento"),
            Bairro = GetNullableString(reader, "bairro"),
            Cidade = GetNullableString(reader, "cidade"),
            Uf = GetNullableString(reader, "uf"),
            Pais = GetNullableString(reader, "pais"),
            CodigoIbge = GetNullableString(reader, "codigo_ibge"),

            // Cobranca
            CepCob = GetNullableString(reader, "cep_cob"),
            LogradouroCob = GetNullableString(reader, "logradouro_cob"),
            NumeroCob = GetNullableString(reader, "numero_cob"),
            ComplementoCob = GetNullableString(reader, "complemento_cob"),
            BairroCob = GetNullableString(reader, "bairro_cob"),
            CidadeCob = GetNullableString(reader, "cidade_cob"),
            UfCob = GetNullableString(reader, "uf_cob"),

            // Entrega
            CepEnt = GetNullableString(reader, "cep_ent"),
            LogradouroEnt = GetNullableString(reader, "logradouro_ent"),
            NumeroEnt = GetNullableString(reader, "numero_ent"),
            ComplementoEnt = GetNullableString(reader, "complemento_ent"),
            BairroEnt = GetNullableString(reader, "bairro_ent"),
            CidadeEnt = GetNullableString(reader, "cidade_ent"),
            UfEnt = GetNullableString(reader, "uf_ent"),

            // Contato
            Telefone = GetNullableString(reader, "telefone"),
            Celular = GetNullableString(reader, "celular"),
            Email = GetNullableString(reader, "email"),
            Contato = GetNullableString(reader, "contato"),
            Website = GetNullableString(reader, "website"),

            // Financeiro
            CondicaoPagamento = GetNullableString(reader, "condicao_pagamento"),
            FormaPagamento = GetNullableString(reader, "forma_pagamento"),
            Banco = GetNullableString(reader, "banco"),
            Agencia = GetNullableString(reader, "agencia"),
            Conta = GetNullableString(reader, "conta"),
            TipoConta = GetNullableString(reader, "tipo_conta"),
            ChavePix = GetNullableString(reader, "chave_pix"),

            // Fiscal
            Natureza = GetNullableString(reader, "natureza"),
            LimiteCredito = GetNullableDecimal(reader, "limite_credito"),
            PrazoMedio = GetNullableInt(reader, "prazo_medio"),
            ObservacaoFiscal = GetNullableString(reader, "observacao_fiscal"),
            BloqueioPagto = GetNullableString(reader, "bloqueio_pagto"),
            Retencoes = GetNullableString(reader, "retencoes"),

            // Status
            Status = reader.GetString(reader.GetOrdinal("status")),
            Observacoes = GetNullableString(reader, "observacoes"),
            CreatedAt = GetNullableDateTime(reader, "created_at"),
            UpdatedAt = GetNullableDateTime(reader, "updated_at"),
            CriadoPor = GetNullableString(reader, "criado_por"),
            AlteradoPor = GetNullableString(reader, "alterado_por")
        };
    }

    private void AdicionarParametros(NpgsqlCommand command, Fornecedor f)
    {
        // Id, Codigo, EmpresaId and RazaoSocial are passed as they are, with no DBNull fallback.
        command.Parameters.AddWithValue("@id", f.Id);
        command.Parameters.AddWithValue("@codigo", f.Codigo);
        command.Parameters.AddWithValue("@loja", f.Loja ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@empresaId", f.EmpresaId);
        command.Parameters.AddWithValue("@tipoPessoa", f.TipoPessoa ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@razaoSocial", f.RazaoSocial);
        command.Parameters.AddWithValue("@nomeFantasia", f.NomeFantasia ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@cpfCnpj", f.CpfCnpj ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@inscricaoEstadual", f.InscricaoEstadual ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@inscricaoMunicipal", f.InscricaoMunicipal ?? (object)DBNull.Value);

        // Endereco Principal
        command.Parameters.AddWithValue("@cep", f.Cep ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@logradouro", f.Logradouro ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@numero", f.Numero ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@complemento", f.Complemento ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@bairro", f.Bairro ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@cidade", f.Cidade ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@uf", f.Uf ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@pais", f.Pais ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@codigoIbge", f.CodigoIbge ?? (object)DBNull.Value);

        // Cobranca
        command.Parameters.AddWithValue("@cepCob", f.CepCob ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@logradouroCob", f.LogradouroCob ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@numeroCob", f.NumeroCob ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@complementoCob", f.ComplementoCob ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@bairroCob", f.BairroCob ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@cidadeCob", f.CidadeCob ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@ufCob", f.UfCob ?? (object)DBNull.Value);

        // Entrega
        command.Parameters.AddWithValue("@cepEnt", f.CepEnt ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@logradouroEnt", f.LogradouroEnt ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@numeroEnt", f.NumeroEnt ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@complementoEnt", f.ComplementoEnt ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@bairroEnt", f.BairroEnt ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@cidadeEnt", f.CidadeEnt ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@ufEnt", f.UfEnt ?? (object)DBNull.Value);

        // Contato
        command.Parameters.AddWithValue("@telefone", f.Telefone ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@celular", f.Celular ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@email", f.Email ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@contato", f.Contato ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@website", f.Website ?? (object)DBNull.Value);

        // Financeiro
        command.Parameters.AddWithValue("@condicaoPagamento", f.CondicaoPagamento ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@formaPagamento", f.FormaPagamento ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@banco", f.Banco ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@agencia", f.Agencia ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@conta", f.Conta ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@tipoConta", f.TipoConta ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@chavePix", f.ChavePix ?? (object)DBNull.Value);

        // Fiscal
        command.Parameters.AddWithValue("@natureza", f.Natureza ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@limiteCredito", f.LimiteCredito ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@prazoMedio", f.PrazoMedio ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@observacaoFiscal", f.ObservacaoFiscal ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@bloqueioPagto", f.BloqueioPagto ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@retencoes", f.Retencoes ?? (object)DBNull.Value);

        // Status
        command.Parameters.AddWithValue("@status", NpgsqlDbType.Unknown, f.Status);
        command.Parameters.AddWithValue("@observacoes", f.Observacoes ?? (object)DBNull.Value);
        // The timestamps and author fields come from the object and are not stamped here; a null
        // sends an explicit NULL, which is stored instead of any column default.
        command.Parameters.AddWithValue("@createdAt", f.CreatedAt ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@updatedAt", f.UpdatedAt ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@criadoPor", f.CriadoPor ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@alteradoPor", f.AlteradoPor ?? (object)DBNull.Value);
    }

    #endregion
}
