/*
 * Reads and writes client records in a PostgreSQL clientes table through Npgsql, opening a new
 * connection for each call from a connection string read once at construction. Every query that
 * returns clients starts from the column list in ObterQuerySelect and turns each row into a
 * Cliente through MapearCliente. Inserir and Atualizar both fill their placeholders through
 * AdicionarParametros, so these three members must change together when a column is added. Inserir
 * runs under a table lock and may overwrite the caller's Codigo with a free value. Removal is
 * either a status change to inactive or a physical delete, and PossuiVinculos can check linked
 * tables before the delete.
 */
using Npgsql;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Cadastros;

namespace ERP.Virtual.Repositories.Cadastros;

/// <summary>
/// Repositorio de Clientes usando PostgreSQL
/// </summary>
public class ClienteRepository : IClienteRepository
{
    /// <summary>
    /// Read once in the constructor and reused by every method; each call builds, opens and
    /// disposes its own connection from it, so no connection or transaction is shared between
    /// calls.
    /// </summary>
    private readonly string _connectionString;

    public ClienteRepository(IDbConnectionFactory connectionFactory)
    {
        // The factory is only asked for the string here. A change to the connection settings after
        // construction is not seen by this instance.
        _connectionString = connectionFactory.GetConnectionString();
    }

    /// <summary>
    /// Lista todos os clientes cadastrados
    /// </summary>
    public async Task<IEnumerable<Cliente>> ListarTodos()
    {
        // Filled row by row and returned as a list; an empty table gives an empty list, never
        // null.
        var clientes = new List<Cliente>();

        using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync();

        // Sorted by codigo, unlike ListarPorEmpresa and Pesquisar, which sort by razao_social.
        var sql = ObterQuerySelect() + " ORDER BY codigo";

        using var command = new NpgsqlCommand(sql, connection);
        using var reader = await command.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            // The reader is positioned on the current row, and MapearCliente reads every column
            // from it by name before the next ReadAsync moves on.
            clientes.Add(MapearCliente(reader));
        }

        return clientes;
    }

    /// <summary>
    /// Lista clientes filtrados por empresa
    /// </summary>
    public async Task<IEnumerable<Cliente>> ListarPorEmpresa(Guid empresaId)
    {
        var clientes = new List<Cliente>();

        using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync();

        // Only clients whose empresa_id equals the given Guid are returned. An unknown empresa
        // gives an empty list rather than an error.
        var sql = ObterQuerySelect() + " WHERE empresa_id = @empresaId ORDER BY razao_social";

        using var command = new NpgsqlCommand(sql, connection);
        command.Parameters.AddWithValue("@empresaId", empresaId);

        using var reader = await command.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            clientes.Add(MapearCliente(reader));
        }

        return clientes;
    }

    /// <summary>
    /// Busca um cliente por ID
    /// </summary>
    public async Task<Cliente?> BuscarPorId(Guid id)
    {
        using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync();

        // Only the first row is read. With id as the lookup there is at most one match, and no
        // match returns null.
        var sql = ObterQuerySelect() + " WHERE id = @id";

        using var command = new NpgsqlCommand(sql, connection);
        command.Parameters.AddWithValue("@id", id);

        using var reader = await command.ExecuteReaderAsync();

        if (await reader.ReadAsync())
        {
            return MapearCliente(reader);
        }

        return null;
    }

    /// <summary>
    /// Busca um cliente por codigo
    /// </summary>
    public async Task<Cliente?> BuscarPorCodigo(int codigo)
    {
        using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync();

        // If more than one row shares a codigo, only the first row the database returns is mapped;
        // the rest are ignored.
        var sql = ObterQuerySelect() + " WHERE codigo = @codigo";

        using var command = new NpgsqlCommand(sql, connection);
        command.Parameters.AddWithValue("@codigo", codigo);

        using var reader = await command.ExecuteReaderAsync();

        if (await reader.ReadAsync())
        {
            return MapearCliente(reader);
        }

        return null;
    }

    /// <summary>
    /// Busca um cliente por CPF/CNPJ
    /// </summary>
    public async Task<Cliente?> BuscarPorCpfCnpj(string cpfCnpj)
    {
        using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync();

        // The comparison is exact. A value stored with punctuation will not match the same digits
        // given without it, and vice versa.
        var sql = ObterQuerySelect() + " WHERE cpf_cnpj = @cpfCnpj";

        using var command = new NpgsqlCommand(sql, connection);
        command.Parameters.AddWithValue("@cpfCnpj", cpfCnpj);

        using var reader = await command.ExecuteReaderAsync();

        if (await reader.ReadAsync())
        {
            return MapearCliente(reader);
        }

        return null;
    }

    /// <summary>
    /// Pesquisa clientes por termo (razao social, nome fantasia, cpf/cnpj)
    /// </summary>
    public async Task<IEnumerable<Cliente>> Pesquisar(string termo)
    {
        // The result is capped at 100 rows by the query, so callers cannot tell whether more rows
        // matched.
        var clientes = new List<Cliente>();

        using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync();

        // Text columns are lowered so the match ignores case, while cpf_cnpj is compared as
        // stored. codigo is cast to text, so a term of digits also finds clients whose code
        // contains those digits.
        var sql = ObterQuerySelect() + @"
            WHERE LOWER(razao_social) LIKE @termo
               OR LOWER(nome_fantasia) LIKE @termo
               OR cpf_cnpj LIKE @termo
               OR LOWER(email) LIKE @termo
               OR CAST(codigo AS TEXT) LIKE @termo
            ORDER BY razao_social
            LIMIT 100";

        using var command = new NpgsqlCommand(sql, connection);
        // The term is wrapped for a contains match. For termo "Silva" the parameter is "%silva%",
        // which matches "JOSE DA SILVA LTDA" after LOWER. An empty termo becomes "%%", and because
        // CAST(codigo AS TEXT) is never null it matches every client, up to the 100-row limit. A
        // null termo throws at ToLower before any query runs. Any % or _ typed by the user keeps
        // its LIKE meaning.
        command.Parameters.AddWithValue("@termo", $"%{termo.ToLower()}%");

        using var reader = await command.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            clientes.Add(MapearCliente(reader));
        }

        return clientes;
    }

    /// <summary>
    /// Verifica se ja existe um cliente com o CPF/CNPJ informado
    /// </summary>
    public async Task<bool> CpfCnpjExiste(string cpfCnpj, Guid? excluirId = null)
    {
        using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync();

        // COUNT(*) always returns exactly one row, so ExecuteScalarAsync never returns null here.
        var sql = @"SELECT COUNT(*) FROM clientes WHERE cpf_cnpj = @cpfCnpj";
        // The SQL text and its parameter list are extended under the same condition. The
        // @excluirId placeholder and its value must be added together, or the command fails.
        if (excluirId.HasValue)
        {
            // When editing, passing the client's own id keeps its current CPF/CNPJ from counting
            // as a duplicate. For example, a client being saved with an unchanged document gives a
            // count of 0 and returns false.
            sql += " AND id != @excluirId";
        }

        using var command = new NpgsqlCommand(sql, connection);
        command.Parameters.AddWithValue("@cpfCnpj", cpfCnpj);
        if (excluirId.HasValue)
        {
            command.Parameters.AddWithValue("@excluirId", excluirId.Value);
        }

        var result = await command.ExecuteScalarAsync();
        // PostgreSQL returns COUNT as bigint, so the value is converted to long before the
        // comparison.
        return Convert.ToInt64(result) > 0;
    }

    /// <summary>
    /// Obtem o proximo codigo disponivel
    /// </summary>
    public async Task<int> ObterProximoCodigo()
    {
        using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync();

        // COALESCE gives 1 for an empty table. With existing codes 1, 2 and 7 the result is 8,
        // because gaps are not reused. The number is only a suggestion, because another insert can
        // take it before this caller saves. Inserir checks it again under its lock.
        var sql = "SELECT COALESCE(MAX(codigo), 0) + 1 FROM clientes";

        using var command = new NpgsqlCommand(sql, connection);
        var result = await command.ExecuteScalarAsync();

        return Convert.ToInt32(result);
    }

    /// <summary>
    /// Insere um novo cliente
    /// </summary>
    public async Task<bool> Inserir(Cliente cliente)
    {
        using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync();
        // The lock, the codigo check and the INSERT share this transaction. If any step throws,
        // the transaction is disposed without a commit, and the lock is released with it.
        using var transaction = await connection.BeginTransactionAsync();

        // Concurrent inserts wait on this lock, so a codigo already taken is replaced by the next free one.
        using (var lockCommand = new NpgsqlCommand("LOCK TABLE clientes IN SHARE ROW EXCLUSIVE MODE", connection, transaction))
        {
            // SHARE ROW EXCLUSIVE conflicts with itself, so a second Inserir waits here until the
            // first commits. The codigo check that follows always sees the other insert's row.
            await lockCommand.ExecuteNonQueryAsync();
        }
        // The query aggregates without GROUP BY, so it yields one row even on an empty table. If
        // the requested codigo is free, it is kept. If it is taken, MAX+1 is used instead:
        // requesting 5 when 5 exists and the highest code is 12 gives 13. On an empty table,
        // EXISTS is false and the requested value is kept.
        using (var codigoCommand = new NpgsqlCommand(
            "SELECT CASE WHEN EXISTS (SELECT 1 FROM clientes WHERE codigo = @codigo) THEN COALESCE(MAX(codigo), 0) + 1 ELSE @codigo END FROM clientes",
            connection, transaction))
        {
            codigoCommand.Parameters.AddWithValue("@codigo", cliente.Codigo);
            // The passed Cliente is changed in place, so after the call the caller's object holds
            // the codigo that was actually stored.
            cliente.Codigo = Convert.ToInt32(await codigoCommand.ExecuteScalarAsync());
        }

        var sql = @"INSERT INTO clientes (
                id, codigo, loja, empresa_id, tipo_pessoa, razao_social, nome_fantasia, cpf_cnpj,
                inscricao_estadual, inscricao_municipal, contribuinte_icms, suframa, tipo_cliente,
                cep, logradouro, numero, complemento, bairro, cidade, uf, pais, codigo_ibge,
                cep_cob, logradouro_cob, numero_cob, complemento_cob, bairro_cob, cidade_cob, uf_cob,
                cep_ent, logradouro_ent, numero_ent, complemento_ent, bairro_ent, cidade_ent, uf_ent,
                telefone, telefone_comercial, celular, fax,
                email, email_nfe, email_financeiro, contato, website,
                condicao_pagamento, nome_condicao_pagamento, tabela_preco, nome_tabela_preco,
                codigo_vendedor, nome_vendedor, codigo_transportadora, nome_transportadora,
                limite_credito, saldo_credito, data_vencimento_credito, risco_credito,
                regiao, atividade, cnae,
                rg, orgao_emissor, data_nascimento, sexo,
                status, observacoes, data_primeira_compra, data_ultima_compra,
                created_at, updated_at, criado_por, alterado_por,
                eh_condominio
            ) VALUES (
                @id, @codigo, @loja, @empresaId, @tipoPessoa, @razaoSocial, @nomeFantasia, @cpfCnpj,
                @inscricaoEstadual, @inscricaoMunicipal, @contribuinteIcms, @suframa, @tipoCliente,
                @cep, @logradouro, @numero, @complemento, @bairro, @cidade, @uf, @pais, @codigoIbge,
                @cepCob, @logradouroCob, @numeroCob, @complementoCob, @bairroCob, @cidadeCob, @ufCob,
                @cepEnt, @logradouroEnt, @numeroEnt, @complementoEnt, @bairroEnt, @cidadeEnt, @ufEnt,
                @telefone, @telefoneComercial, @celular, @fax,
                @email, @emailNfe, @emailFinanceiro, @contato, @website,
                @condicaoPagamento, @nomeCondicaoPagamento, @tabelaPreco, @nomeTabelaPreco,
                @codigoVendedor, @nomeVendedor, @codigoTransportadora, @nomeTransportadora,
                @limiteCredito, @saldoCredito, @dataVencimentoCredito, @riscoCredito,
                @regiao, @atividade, @cnae,
                @rg, @orgaoEmissor, @dataNascimento, @sexo,
                @status, @observacoes, @dataPrimeiraCompra, @dataUltimaCompra,
                @createdAt, @updatedAt, @criadoPor, @alteradoPor,
                @ehCondominio
            )";

        using var command = new NpgsqlCommand(sql, connection, transaction);
        // Every placeholder in the INSERT must have a matching parameter name in
        // AdicionarParametros; a placeholder without a parameter makes the command fail.
        AdicionarParametros(command, cliente);

        var rows = await command.ExecuteNonQueryAsync();
        // The commit comes after the row count is read. A zero count is still committed and
        // reported as false.
        await transaction.CommitAsync();
        return rows > 0;
    }

    /// <summary>
    /// Atualiza um cliente existente
    /// </summary>
    public async Task<bool> Atualizar(Cliente cliente)
    {
        using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync();

        // The SET list leaves codigo, empresa_id, created_at and criado_por out, so those keep
        // their inserted values whatever the Cliente holds. updated_at and alterado_por are taken
        // from the object as given rather than set here.
        var sql = @"UPDATE clientes SET
                loja = @loja, tipo_pessoa = @tipoPessoa, razao_social = @razaoSocial,
                nome_fantasia = @nomeFantasia, cpf_cnpj = @cpfCnpj,
                inscricao_estadual = @inscricaoEstadual, inscricao_municipal = @inscricaoMunicipal,
                contribuinte_icms = @contribuinteIcms, suframa = @suframa, tipo_cliente = @tipoCliente,
                cep = @cep, logradouro = @logradouro, numero = @numero, complemento = @complemento,
                bairro = @bairro, cidade = @cidade, uf = @uf, pais = @pais, codigo_ibge = @codigoIbge,
                cep_cob = @cepCob, logradouro_cob = @logradouroCob, numero_cob = @numeroCob,
                complemento_cob = @complementoCob, bairro_cob = @bairroCob,
                cidade_cob = @cidadeCob, uf_cob = @ufCob,
                cep_ent = @cepEnt, logradouro_ent = @logradouroEnt, numero_ent = @numeroEnt,
                complemento_ent = @complementoEnt, bairro_ent = @bairroEnt,
                cidade_ent = @cidadeEnt, uf_ent = @ufEnt,
                telefone = @telefone, telefone_comercial = @telefoneComercial,
                celular = @celular, fax = @fax,
                email = @email, email_nfe = @emailNfe, email_financeiro = @emailFinanceiro,
                contato = @contato, website = @website,
                condicao_pagamento = @condicaoPagamento, nome_condicao_pagamento = @nomeCondicaoPagamento,
                tabela_preco = @tabelaPreco, nome_tabela_preco = @nomeTabelaPreco,
                codigo_vendedor = @codigoVendedor, nome_vendedor = @nomeVendedor,
                codigo_transportadora = @codigoTransportadora, nome_transportadora = @nomeTransportadora,
                limite_credito = @limiteCredito, saldo_credito = @saldoCredito,
                data_vencimento_credito = @dataVencimentoCredito, risco_credito = @riscoCredito,
                regiao = @regiao, atividade = @atividade, cnae = @cnae,
                rg = @rg, orgao_emissor = @orgaoEmissor, data_nascimento = @dataNascimento, sexo = @sexo,
                status = @status, observacoes = @observacoes,
                data_primeira_compra = @dataPrimeiraCompra, data_ultima_compra = @dataUltimaCompra,
                updated_at = @updatedAt, alterado_por = @alteradoPor,
                eh_condominio = @ehCondominio
            WHERE id = @id";

        using var command = new NpgsqlCommand(sql, connection);
        AdicionarParametros(command, cliente);

        var rows = await command.ExecuteNonQueryAsync();
        // False means no row had the given id. No exception is raised for a missing client.
        return rows > 0;
    }

    /// <summary>
    /// Altera o status de um cliente
    /// </summary>
    public async Task<bool> AlterarStatus(Guid id, string status)
    {
        using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync();

        var sql = "UPDATE clientes SET status = @status, updated_at = @updatedAt WHERE id = @id";

        using var command = new NpgsqlCommand(sql, connection);
        command.Parameters.AddWithValue("@id", id);
        // The Unknown type sends the string without a declared type, so the server converts it to
        // whatever type the status column has. AdicionarParametros sends status the same way.
        command.Parameters.AddWithValue("@status", NpgsqlTypes.NpgsqlDbType.Unknown, status);
        // Local server time from DateTime.Now is written, not UTC.
        command.Parameters.AddWithValue("@updatedAt", DateTime.Now);

        var rows = await command.ExecuteNonQueryAsync();
        return rows > 0;
    }

    /// <summary>
    /// Exclui um cliente (soft delete - muda status para inativo)
    /// </summary>
    public async Task<bool> Excluir(Guid id)
    {
        // A soft delete: the row stays in the table and is still returned by the lists and
        // lookups, with status "inativo". Only AlterarStatus fields change.
        return await AlterarStatus(id, "inativo");
    }

    /// <summary>
    /// Verifica se um cliente possui vinculos (pedidos, notas fiscais, orcamentos, etc.)
    /// </summary>
    public async Task<bool> PossuiVinculos(Guid id)
    {
        using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync();

        // The table and column names are interpolated into the SQL below, so they must come from
        // this fixed list and never from input. The id itself is still passed as a parameter.
        var tabelasVinculadas = new[]
        {
            ("pedidos_venda", "cliente_id"),
            ("notas_fiscais", "cliente_id"),
            ("orcamentos", "cliente_id"),
            ("contas_receber", "cliente_id"),
            ("pedidos_compra", "cliente_id")
        };

        // The tables are checked in order, and the loop stops at the first that holds a row for
        // the client. For example, a client with only receivables returns true on the fourth
        // query.
        foreach (var (tabela, coluna) in tabelasVinculadas)
        {
            // A table or column that does not exist is skipped and the loop moves to the next one;
            // any other failure reaches the caller.
            try
            {
                // No transaction is open, so each query stands alone. A query that fails with a
                // caught error does not stop the next one from running on the same connection.
                using var cmd = new NpgsqlCommand($"SELECT 1 FROM {tabela} WHERE {coluna} = @id LIMIT 1", connection);
                cmd.Parameters.AddWithValue("@id", id);
                var result = await cmd.ExecuteScalarAsync();
                // ExecuteScalarAsync gives null when the query returns no row, so any non-null
                // result means at least one linked row exists.
                if (result != null) return true;
            }
            catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UndefinedTable || ex.SqlState == PostgresErrorCodes.UndefinedColumn)
            {
                // Tabela pode nao existir, continua para a proxima
            }
        }

        // False means no link was found in the tables and columns that exist.
        return false;
    }

    /// <summary>
    /// Exclui fisicamente um cliente do banco de dados
    /// </summary>
    public async Task<bool> ExcluirFisico(Guid id)
    {
        using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync();

        // The row is removed outright. This method does not call PossuiVinculos, so a caller that
        // must refuse deletion of linked clients has to call it first.
        var sql = "DELETE FROM clientes WHERE id = @id";

        using var cmd = new NpgsqlCommand(sql, connection);
        cmd.Parameters.AddWithValue("@id", id);

        var rows = await cmd.ExecuteNonQueryAsync();
        // False means no row had this id.
        return rows > 0;
    }

    #region Metodos auxiliares

    /// <summary>
    /// The shared SELECT that every read method extends with its own WHERE, ORDER BY or LIMIT. The
    /// aliases and column names here are the names MapearCliente looks up.
    /// </summary>
    private string ObterQuerySelect()
    {
        // The COALESCE makes eh_condominio false rather than NULL for rows where it was never set.
        return @"SELECT id, codigo, loja, empresa_id, tipo_pessoa, razao_social, nome_fantasia, cpf_cnpj,
                inscricao_estadual, inscricao_municipal, contribuinte_icms, suframa, tipo_cliente,
                cep, logradouro, numero, complemento, bairro, cidade, uf, pais, codigo_ibge,
                cep_cob, logradouro_cob, numero_cob, complemento_cob, bairro_cob, cidade_cob, uf_cob,
                cep_ent, logradouro_ent, numero_ent, complemento_ent, bairro_ent, cidade_ent, uf_ent,
                telefone, telefone_comercial, celular, fax,
                email, email_nfe, email_financeiro, contato, website,
                condicao_pagamento, nome_condicao_pagamento, tabela_preco, nome_tabela_preco,
                codigo_vendedor, nome_vendedor, codigo_transportadora, nome_transportadora,
                limite_credito, saldo_credito, data_vencimento_credito, risco_credito,
                regiao, atividade, cnae,
                rg, orgao_emissor, data_nascimento, sexo,
                status, observacoes, data_primeira_compra, data_ultima_compra,
                created_at, updated_at, criado_por, alterado_por,
                COALESCE(eh_condominio, FALSE) AS eh_condominio
            FROM clientes";
    }

    /// <summary>
    /// Turns a NULL column into null. A column missing from the result is also treated as null,
    /// when GetOrdinal signals it with IndexOutOfRangeException. The other getters have no such
    /// catch, so a missing column throws there.
    /// </summary>
    private string? GetNullableString(NpgsqlDataReader reader, string column)
    {
        try
        {
            var ordinal = reader.GetOrdinal(column);
            return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
        }
        catch (IndexOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// NULL gives null. The column must be present in the result, or GetOrdinal throws.
    /// </summary>
    private DateTime? GetNullableDateTime(NpgsqlDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        if (!reader.IsDBNull(ordinal))
        {
            return reader.GetDateTime(ordinal);
        }
        return null;
    }

    /// <summary>
    /// NULL gives 0, so a credit value never set reads as 0. Saving the object back then writes 0
    /// rather than NULL, because AdicionarParametros sends the decimal as is.
    /// </summary>
    private decimal GetDecimal(NpgsqlDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        if (!reader.IsDBNull(ordinal))
        {
            return reader.GetDecimal(ordinal);
        }
        return 0;
    }

    /// <summary>
    /// Columns read with GetGuid, GetInt32 or GetString directly (id, codigo, empresa_id,
    /// razao_social, status) throw if the value is NULL. All others go through the helpers and
    /// tolerate NULL.
    /// </summary>
    private Cliente MapearCliente(NpgsqlDataReader reader)
    {
        // NULL loja, tipo_pessoa and nome_fantasia are replaced by "01", "J" and "" on read.
        // Saving such a client writes those defaults back instead of NULL.
        return new Cliente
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
            ContribuinteIcms = GetNullableString(reader, "contribuinte_icms"),
            Suframa = GetNullableString(reader, "suframa"),
            TipoCliente = GetNullableString(reader, "tipo_cliente"),
            // Endereco
            Cep = GetNullableString(reader, "cep"),
            Logradouro = GetNullableString(reader, "logradouro"),
            Numero = GetNullableString(reader, "numero"),
            Complemento = GetNullableString(reader, "complemento"),
            Bairro = GetNullableString(reader, "bairro"),
            Cidade = GetNullableString(reader, "cidade"),
            Uf = GetNullableString(reader, "uf"),
            Pais = GetNullableString(reader, "pais"),
            CodigoIbge = GetNullableString(reader, "codigo_ibge"),
            // Endereco de Cobranca
            CepCob = GetNullableString(reader, "cep_cob"),
            LogradouroCob = GetNullableString(reader, "logradouro_cob"),
            NumeroCob = GetNullableString(reader, "numero_cob"),
            ComplementoCob = GetNullableString(reader, "complemento_cob"),
            BairroCob = GetNullableString(reader, "bairro_cob"),
            CidadeCob = GetNullableString(reader, "cidade_cob"),
            UfCob = GetNullableString(reader, "uf_cob"),
            // Endereco de Entrega Alternativo
            CepEnt = GetNullableString(reader, "cep_ent"),
            LogradouroEnt = GetNullableString(reader, "logradouro_ent"),
            NumeroEnt = GetNullableString(reader, "numero_ent"),
            ComplementoEnt = GetNullableString(reader, "complemento_ent"),
            BairroEnt = GetNullableString(reader, "bairro_ent"),
            CidadeEnt = GetNullableString(reader, "cidade_ent"),
            UfEnt = GetNullableString(reader, "uf_ent"),
            // Contatos
            Telefone = GetNullableString(reader, "telefone"),
            TelefoneComercial = GetNullableString(reader, "telefone_comercial"),
            Celular = GetNullableString(reader, "celular"),
            Fax = GetNullableString(reader, "fax"),
            Email = GetNullableString(reader, "email"),
            EmailNfe = GetNullableString(reader, "email_nfe"),
            EmailFinanceiro = GetNullableString(reader, "email_financeiro"),
            Contato = GetNullableString(reader, "contato"),
            Website = GetNullableString(reader, "website"),
            // Dados Comerciais
            CondicaoPagamento = GetNullableString(reader, "condicao_pagamento"),
            NomeCondicaoPagamento = GetNullableString(reader, "nome_condicao_pagamento"),
            TabelaPreco = GetNullableString(reader, "tabela_preco"),
            NomeTabelaPreco = GetNullableString(reader, "nome_tabela_preco"),
            CodigoVendedor = GetNullableString(reader, "codigo_vendedor"),
            NomeVendedor = GetNullableString(reader, "nome_vendedor"),
            CodigoTransportadora = GetNullableString(reader, "codigo_transportadora"),
            NomeTransportadora = GetNullableString(reader, "nome_transportadora"),
            LimiteCredito = GetDecimal(reader, "limite_credito"),
            SaldoCredito = GetDecimal(reader, "saldo_credito"),
            DataVencimentoCredito = GetNullableDateTime(reader, "data_vencimento_credito"),
            RiscoCredito = GetNullableString(reader, "risco_credito"),
            Regiao = GetNullableString(reader, "regiao"),
            Atividade = GetNullableString(reader, "atividade"),
            Cnae = GetNullableString(reader, "cnae"),
            Rg = GetNullableString(reader, "rg"),
            OrgaoEmissor = GetNullableString(reader, "orgao_emissor"),
            DataNascimento = GetNullableDateTime(reader, "data_nascimento"),
            Sexo = GetNullableString(reader, "sexo"),
            // Controle
            Status = reader.GetString(reader.GetOrdinal("status")),
            Observacoes = GetNullableString(reader, "observacoes"),
            DataPrimeiraCompra = GetNullableDateTime(reader, "data_primeira_compra"),
            DataUltimaCompra = GetNullableDateTime(reader, "data_ultima_compra"),
            CreatedAt = GetNullableDateTime(reader, "created_at"),
            UpdatedAt = GetNullableDateTime(reader, "updated_at"),
            CriadoPor = GetNullableString(reader, "criado_por"),
            AlteradoPor = GetNullableString(reader, "alterado_por"),
            // Condominio
            EhCondominio = !reader.IsDBNull(reader.GetOrdinal("eh_condominio")) &&
                           reader.GetBoolean(reader.GetOrdinal("eh_condominio"))
        };
    }

    /// <summary>
    /// Used by both Inserir and Atualizar. Every nullable value is turned into DBNull.Value so the
    /// database receives NULL instead of a missing value. Value types such as Id, Codigo,
    /// EmpresaId, the credit decimals and EhCondominio are sent as they are.
    /// </summary>
    private void AdicionarParametros(NpgsqlCommand command, Cliente c)
    {
        command.Parameters.AddWithValue("@id", c.Id);
        command.Parameters.AddWithValue("@codigo", c.Codigo);
        command.Parameters.AddWithValue("@loja", c.Loja ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@empresaId", c.EmpresaId);
        command.Parameters.AddWithValue("@tipoPessoa", c.TipoPessoa ?? (object)DBNull.Value);
        // RazaoSocial is passed without a null substitute, unlike the optional text fields above
        // and below it.
        command.Parameters.AddWithValue("@razaoSocial", c.RazaoSocial);
        command.Parameters.AddWithValue("@nomeFantasia", c.NomeFantasia ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@cpfCnpj", c.CpfCnpj ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@inscricaoEstadual", c.InscricaoEstadual ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@inscricaoMunicipal", c.InscricaoMunicipal ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@contribuinteIcms", c.ContribuinteIcms ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@suframa", c.Suframa ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@tipoCliente", c.TipoCliente ?? (object)DBNull.Value);
        // Endereco
        command.Parameters.AddWithValue("@cep", c.Cep ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@logradouro", c.Logradouro ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@numero", c.Numero ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@complemento", c.Complemento ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@bairro", c.Bairro ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@cidade", c.Cidade ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@uf", c.Uf ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@pais", c.Pais ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@codigoIbge", c.CodigoIbge ?? (object)DBNull.Value);
        // Endereco de Cobranca
        command.Parameters.AddWithValue("@cepCob", c.CepCob ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@logradouroCob", c.LogradouroCob ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@numeroCob", c.NumeroCob ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@complementoCob", c.ComplementoCob ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@bairroCob", c.BairroCob ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@cidadeCob", c.CidadeCob ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@ufCob", c.UfCob ?? (object)DBNull.Value);
        // Endereco de Entrega Alternativo
        command.Parameters.AddWithValue("@cepEnt", c.CepEnt ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@logradouroEnt", c.LogradouroEnt ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@numeroEnt", c.NumeroEnt ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@complementoEnt", c.ComplementoEnt ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@bairroEnt", c.BairroEnt ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@cidadeEnt", c.CidadeEnt ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@ufEnt", c.UfEnt ?? (object)DBNull.Value);
        // Contatos
        command.Parameters.AddWithValue("@telefone", c.Telefone ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@telefoneComercial", c.TelefoneComercial ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@celular", c.Celular ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@fax", c.Fax ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@email", c.Email ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@emailNfe", c.EmailNfe ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@emailFinanceiro", c.EmailFinanceiro ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@contato", c.Contato ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@website", c.Website ?? (object)DBNull.Value);
        // Dados Comerciais
        command.Parameters.AddWithValue("@condicaoPagamento", c.CondicaoPagamento ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@nomeCondicaoPagamento", c.NomeCondicaoPagamento ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@tabelaPreco", c.TabelaPreco ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@nomeTabelaPreco", c.NomeTabelaPreco ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@codigoVendedor", c.CodigoVendedor ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@nomeVendedor", c.NomeVendedor ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@codigoTransportadora", c.CodigoTransportadora ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@nomeTransportadora", c.NomeTransportadora ?? (object)DBNull.Value);
        // Sent even when zero, so a NULL in the database becomes 0 after a round trip through
        // MapearCliente.
        command.Parameters.AddWithValue("@limiteCredito", c.LimiteCredito);
        command.Parameters.AddWithValue("@saldoCredito", c.SaldoCredito);
        command.Parameters.AddWithValue("@dataVencimentoCredito", c.DataVencimentoCredito ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@riscoCredito", c.RiscoCredito ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@regiao", c.Regiao ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@atividade", c.Atividade ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@cnae", c.Cnae ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@rg", c.Rg ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@orgaoEmissor", c.OrgaoEmissor ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@dataNascimento", c.DataNascimento ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@sexo", c.Sexo ?? (object)DBNull.Value);
        // Controle
        command.Parameters.AddWithValue("@status", NpgsqlTypes.NpgsqlDbType.Unknown, c.Status);
        command.Parameters.AddWithValue("@observacoes", c.Observacoes ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@dataPrimeiraCompra", c.DataPrimeiraCompra ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@dataUltimaCompra", c.DataUltimaCompra ?? (object)DBNull.Value);
        // Condominio
        command.Parameters.AddWithValue("@ehCondominio", c.EhCondominio);

        // CreatedAt is used only by the INSERT; the UPDATE does not reference @createdAt, so an
        // update never changes it.
        command.Parameters.AddWithValue("@createdAt", c.CreatedAt ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@updatedAt", c.UpdatedAt ?? (object)DBNull.Value);

        // criado_por is written only on insert; alterado_por is written on both insert and update.
        command.Parameters.AddWithValue("@criadoPor", c.CriadoPor ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@alteradoPor", c.AlteradoPor ?? (object)DBNull.Value);
    }

    #endregion
}
