/*
 * Reads and writes partnership contracts in PostgreSQL through Npgsql, together with their items
 * and addenda, which live in two child tables. Each public method opens its own connection from
 * the stored connection string and disposes it when it returns. Queries add WHERE and ORDER BY
 * clauses to the shared SELECT constants and turn each row into an object with MapearContrato.
 * BuscarPorId and BuscarPorNumero then load items and addenda over the same connection. Inserir
 * and Atualizar run in one transaction that writes the contract row, then its items, then its
 * addenda through GravarAditivos, and roll back and rethrow on any failure.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Npgsql;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Comercial;

namespace ERP.Virtual.Repositories.Comercial;

/// <summary>
/// Repository para operações com contratos de parceria comercial
/// </summary>
public class ContratoRepository : IContratoRepository
{
    /// <summary>
    /// Read once in the constructor. Every method builds a new NpgsqlConnection from this string,
    /// so no connection or transaction is shared between public calls.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// MapearContrato reads these columns by name through GetOrdinal, so a column it reads but this
    /// list drops makes every read fail at run time. The text ends right after FROM, so callers
    /// append clauses that start with a space or newline.
    /// </summary>
    private const string QuerySelect = @"
            SELECT id, numero, empresa_id,
                   cliente_id, cliente_codigo, cliente_nome, vendedor_id, vendedor_nome,
                   tipo_contrato, data_inicio, data_fim,
                   renovacao_automatica, dias_aviso_renovacao,
                   tabela_preco, condicao_pagamento,
                   percentual_desconto_global, meta_mensal, meta_anual,
                   percentual_comissao, limite_credito,
                   regiao_exclusiva, ufs_permitidas, cidades_permitidas,
                   status, motivo_encerramento, observacoes, clausulas_especiais,
                   created_at, updated_at, criado_por, alterado_por
            FROM contratos_parceria";

    /// <summary>
    /// The column names must match the ones ListarItens reads by name. There is no WHERE or ORDER
    /// BY here; ListarItens adds the filter.
    /// </summary>
    private const string QuerySelectItem = @"
            SELECT id, contrato_id, produto_id, produto_codigo, produto_nome,
                   preco_especial, quantidade_minima, percentual_desconto
            FROM contratos_parceria_itens";

    /// <summary>
    /// ListarAditivos reads these columns by name and adds its own filter and ordering.
    /// </summary>
    private const string QuerySelectAditivo = @"
            SELECT id, contrato_id, numero_aditivo, data_aditivo, descricao, clausulas
            FROM contratos_parceria_aditivos";

    /// <summary>
    /// The connection string is fetched once here, so later changes on the factory's side are not
    /// seen by this instance.
    /// </summary>
    public ContratoRepository(IDbConnectionFactory connectionFactory)
    {
        _connectionString = connectionFactory.GetConnectionString();
    }

    // ========== CONSULTAS ==========

    /// <summary>
    /// Lista todos os contratos de uma empresa
    /// </summary>
    public async Task<IEnumerable<ContratoParceria>> ListarPorEmpresa(Guid empresaId)
    {
        // If the company has no contracts, the list comes back empty rather than null.
        var lista = new List<ContratoParceria>();
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // Rows are sorted by numero descending, so the highest-numbered contract comes first.
        var sql = QuerySelect + " WHERE empresa_id = @empresaId ORDER BY numero DESC";
        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@empresaId", empresaId);

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            lista.Add(MapearContrato(reader));
        }

        return lista;
    }

    /// <summary>
    /// Lista todos os contratos de um cliente específico
    /// </summary>
    public async Task<IEnumerable<ContratoParceria>> ListarPorCliente(Guid clienteId)
    {
        // Filters on cliente_id only, so the result can include contracts from any company that
        // hold that client id.
        var lista = new List<ContratoParceria>();
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        var sql = QuerySelect + " WHERE cliente_id = @clienteId ORDER BY numero DESC";
        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@clienteId", clienteId);

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            lista.Add(MapearContrato(reader));
        }

        return lista;
    }

    /// <summary>
    /// Lista contratos por status
    /// </summary>
    public async Task<IEnumerable<ContratoParceria>> ListarPorStatus(string status)
    {
        var lista = new List<ContratoParceria>();
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        var sql = status == "todos"
            ? QuerySelect + " ORDER BY numero DESC"
            : QuerySelect + " WHERE status = @status ORDER BY numero DESC";

        using var cmd = new NpgsqlCommand(sql, conn);
        // The parameter is added only when the SQL text holds the @status placeholder, matching
        // the branch chosen above.
        if (status != "todos")
            cmd.Parameters.AddWithValue("@status", status);

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            lista.Add(MapearContrato(reader));
        }

        return lista;
    }

    /// <summary>
    /// Lista contratos vigentes que vencem em X dias
    /// </summary>
    public async Task<IEnumerable<ContratoParceria>> ListarVigentesComVencimentoProximo(Guid empresaId, int diasAntecedencia = 30)
    {
        var lista = new List<ContratoParceria>();
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // BETWEEN includes both ends. With the default of 30, a contract ending today or exactly
        // 30 days from today is included, and one that ended yesterday is not. A negative value
        // makes the lower bound greater than the upper one, so nothing matches. Results are sorted
        // by the soonest end date first.
        var sql = QuerySelect + @"
            WHERE empresa_id = @empresaId
              AND status = 'vigente'
              AND data_fim BETWEEN CURRENT_DATE AND CURRENT_DATE + @dias
            ORDER BY data_fim";

        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@empresaId", empresaId);
        cmd.Parameters.AddWithValue("@dias", diasAntecedencia);

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            lista.Add(MapearContrato(reader));
        }

        return lista;
    }

    /// <summary>
    /// Busca um contrato completo por ID (inclui itens e aditivos)
    /// </summary>
    public async Task<ContratoParceria?> BuscarPorId(Guid id)
    {
        // Returns null when no contract has this id. In that case the connection is disposed by
        // the using declarations without loading any children.
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        var sql = QuerySelect + " WHERE id = @id";
        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", id);

        using var reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
            return null;

        var contrato = MapearContrato(reader);
        // The reader must be closed before another command runs on this connection, because
        // ListarItens and ListarAditivos reuse it.
        await reader.CloseAsync();

        // Items and addenda are wrapped in new ObservableCollection instances, which replace
        // whatever collections the freshly mapped object held.
        contrato.Itens = new System.Collections.ObjectModel.ObservableCollection<ContratoItem>(
            await ListarItens(conn, id));
        contrato.Aditivos = new System.Collections.ObjectModel.ObservableCollection<ContratoAditivo>(
            await ListarAditivos(conn, id));

        return contrato;
    }

    /// <summary>
    /// Busca um contrato por número
    /// </summary>
    public async Task<ContratoParceria?> BuscarPorNumero(int numero, Guid empresaId)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // The number is matched within one company. If more than one row matched, only the first
        // one read would be returned.
        var sql = QuerySelect + " WHERE numero = @numero AND empresa_id = @empresaId";
        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@numero", numero);
        cmd.Parameters.AddWithValue("@empresaId", empresaId);

        using var reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
            return null;

        // The contract's own Id, taken from the row, is used to load the children, because the
        // caller supplied only the number.
        var contrato = MapearContrato(reader);
        await reader.CloseAsync();

        contrato.Itens = new System.Collections.ObjectModel.ObservableCollection<ContratoItem>(
            await ListarItens(conn, contrato.Id));
        contrato.Aditivos = new System.Collections.ObjectModel.ObservableCollection<ContratoAditivo>(
            await ListarAditivos(conn, contrato.Id));

        return contrato;
    }

    /// <summary>
    /// Obtém o próximo número de contrato disponível
    /// </summary>
    public async Task<int> ObterProximoNumero(Guid empresaId)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // COALESCE makes the first number 1 for a company with no contracts. If the highest
        // existing number is 41, the result is 42. The value is only computed, not stored, so
        // nothing is reserved until a contract with that number is inserted.
        var sql = "SELECT COALESCE(MAX(numero), 0) + 1 FROM contratos_parceria WHERE empresa_id = @empresaId";
        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@empresaId", empresaId);

        var resultado = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(resultado);
    }

    // ========== ITENS ==========

    private async Task<List<ContratoItem>> ListarItens(NpgsqlConnection conn, Guid contratoId)
    {
        // Runs on the caller's already-open connection with no transaction and no ORDER BY, so
        // item order is whatever PostgreSQL returns. Every column is read as non-null, so a NULL
        // in any of them would throw.
        var lista = new List<ContratoItem>();
        var sql = QuerySelectItem + " WHERE contrato_id = @id";

        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", contratoId);

        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            lista.Add(new ContratoItem
            {
                Id = r.GetGuid(r.GetOrdinal("id")),
                ContratoId = r.GetGuid(r.GetOrdinal("contrato_id")),
                ProdutoId = r.GetGuid(r.GetOrdinal("produto_id")),
                ProdutoCodigo = r.GetString(r.GetOrdinal("produto_codigo")),
                ProdutoNome = r.GetString(r.GetOrdinal("produto_nome")),
                PrecoEspecial = r.GetDecimal(r.GetOrdinal("preco_especial")),
                QuantidadeMinima = r.GetDecimal(r.GetOrdinal("quantidade_minima")),
                PercentualDesconto = r.GetDecimal(r.GetOrdinal("percentual_desconto"))
            });
        }

        return lista;
    }

    /// <summary>
    /// Uses the caller's connection, which must have no open reader. Addenda come back sorted by
    /// numero_aditivo, and clausulas is the only column allowed to be NULL.
    /// </summary>
    private async Task<List<ContratoAditivo>> ListarAditivos(NpgsqlConnection conn, Guid contratoId)
    {
        var lista = new List<ContratoAditivo>();
        var sql = QuerySelectAditivo + " WHERE contrato_id = @id ORDER BY numero_aditivo";

        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", contratoId);

        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            lista.Add(new ContratoAditivo
            {
                Id = r.GetGuid(r.GetOrdinal("id")),
                ContratoId = r.GetGuid(r.GetOrdinal("contrato_id")),
                NumeroAditivo = r.GetInt32(r.GetOrdinal("numero_aditivo")),
                DataAditivo = r.GetDateTime(r.GetOrdinal("data_aditivo")),
                Descricao = r.GetString(r.GetOrdinal("descricao")),
                Clausulas = r.IsDBNull(r.GetOrdinal("clausulas")) ? null : r.GetString(r.GetOrdinal("clausulas"))
            });
        }

        return lista;
    }

    // ========== COMANDOS ==========

    /// <summary>
    /// Insere um novo contrato com seus itens
    /// </summary>
    public async Task<bool> Inserir(ContratoParceria c)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        // The transaction covers the contract row, every item and every addendum. Either all of
        // them are committed, or the catch block undoes them all.
        using var t = await conn.BeginTransactionAsync();
        try
        {
            var sql = @"
                    INSERT INTO contratos_parceria (
                        id, numero, empresa_id, cliente_id, cliente_codigo, cliente_nome,
                        vendedor_id, vendedor_nome, tipo_contrato,
                        data_inicio, data_fim, renovacao_automatica, dias_aviso_renovacao,
                        tabela_preco, condicao_pagamento,
                        percentual_desconto_global, meta_mensal, meta_anual,
                        percentual_comissao, limite_credito,
                        regiao_exclusiva, ufs_permitidas, cidades_permitidas,
                        status, motivo_encerramento, observacoes, clausulas_especiais,
                        created_at, criado_por
                    ) VALUES (
                        @id, @numero, @empresaId, @clienteId, @clienteCodigo, @clienteNome,
                        @vendedorId, @vendedorNome, @tipoContrato,
                        @dataInicio, @dataFim, @renovacaoAutomatica, @diasAvisoRenovacao,
                        @tabelaPreco, @condicaoPagamento,
                        @percentualDesconto, @metaMensal, @metaAnual,
                        @percentualComissao, @limiteCredito,
                        @regiaoExclusiva, @ufsPermitidas, @cidadesPermitidas,
                        @status, @motivoEncerramento, @observacoes, @clausulasEspeciais,
                        @createdAt, @criadoPor
                    )";

            // The transaction is passed to each command so that the commands join it.
            using var cmd = new NpgsqlCommand(sql, conn, t);
            // Binds all the contract parameters, including @createdAt and @criadoPor, which this
            // INSERT uses.
            AdicionarParametros(cmd, c);
            await cmd.ExecuteNonQueryAsync();

            // Each item's ContratoId is overwritten with the contract's Id, so callers need not
            // set it. Any new Guid generated for an item with an empty Id is written to the
            // database but not back to the item object.
            foreach (var item in c.Itens)
            {
                item.ContratoId = c.Id;
                await InserirItemInterno(conn, t, item);
            }
            // On a new contract the delete inside GravarAditivos finds nothing, so this call
            // simply inserts every addendum in c.Aditivos.
            await GravarAditivos(conn, t, c);

            // This method returns true only after the commit. Failures reach the caller as
            // exceptions, never as a false result.
            await t.CommitAsync();
            return true;
        }
        catch
        {
            // Rolls back and then rethrows with a bare throw, which keeps the original exception
            // and its stack trace.
            await t.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Atualiza um contrato existente
    /// </summary>
    public async Task<bool> Atualizar(ContratoParceria c)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        using var t = await conn.BeginTransactionAsync();
        try
        {
            // numero, empresa_id, created_at and criado_por are not in the SET list. They keep
            // their stored values even though AdicionarParametros binds them.
            var sql = @"
                    UPDATE contratos_parceria SET
                        cliente_id = @clienteId, cliente_codigo = @clienteCodigo, cliente_nome = @clienteNome,
                        vendedor_id = @vendedorId, vendedor_nome = @vendedorNome,
                        tipo_contrato = @tipoContrato,
                        data_inicio = @dataInicio, data_fim = @dataFim,
                        renovacao_automatica = @renovacaoAutomatica, dias_aviso_renovacao = @diasAvisoRenovacao,
                        tabela_preco = @tabelaPreco, condicao_pagamento = @condicaoPagamento,
                        percentual_desconto_global = @percentualDesconto,
                        meta_mensal = @metaMensal, meta_anual = @metaAnual,
                        percentual_comissao = @percentualComissao, limite_credito = @limiteCredito,
                        regiao_exclusiva = @regiaoExclusiva, ufs_permitidas = @ufsPermitidas,
                        cidades_permitidas = @cidadesPermitidas,
                        status = @status, motivo_encerramento = @motivoEncerramento,
                        observacoes = @observacoes, clausulas_especiais = @clausulasEspeciais,
                        updated_at = @updatedAt, alterado_por = @alteradoPor
                    WHERE id = @id";

            using var cmd = new NpgsqlCommand(sql, conn, t);
            AdicionarParametros(cmd, c);
            // If the caller leaves UpdatedAt null, the local DateTime.Now at bind time is stored.
            cmd.Parameters.AddWithValue("@updatedAt", c.UpdatedAt ?? DateTime.Now);
            cmd.Parameters.AddWithValue("@alteradoPor", (object?)c.AlteradoPor ?? DBNull.Value);
            // The affected row count is not checked, so an id that matches nothing still goes on
            // to the item and addendum steps.
            await cmd.ExecuteNonQueryAsync();

            // Remove itens antigos e insere novos
            using var cmdDel = new NpgsqlCommand(
                "DELETE FROM contratos_parceria_itens WHERE contrato_id = @id", conn, t);
            // Deleting every stored item and re-inserting the current collection makes the saved
            // items exactly equal to c.Itens. An empty collection leaves the contract with no
            // items.
            cmdDel.Parameters.AddWithValue("@id", c.Id);
            await cmdDel.ExecuteNonQueryAsync();

            // Items that already have an Id are re-inserted under that same Id after the delete,
            // so their identifiers survive an update.
            foreach (var item in c.Itens)
            {
                item.ContratoId = c.Id;
                await InserirItemInterno(conn, t, item);
            }
            // Addenda are replaced the same way as items, inside the same transaction.
            await GravarAditivos(conn, t, c);

            await t.CommitAsync();
            return true;
        }
        catch
        {
            await t.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Altera o status de um contrato
    /// </summary>
    public async Task<bool> AlterarStatus(Guid id, string novoStatus, string? motivo = null, string? usuario = null)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // COALESCE keeps the stored motivo_encerramento and alterado_por when null is passed, so
        // this method cannot clear them. For example, calling it with only a new status keeps the
        // previous reason, while updated_at is always set to now.
        var sql = @"UPDATE contratos_parceria
                    SET status = @status,
                        motivo_encerramento = COALESCE(@motivo, motivo_encerramento),
                        updated_at = @now,
                        alterado_por = COALESCE(@usuario, alterado_por)
                    WHERE id = @id";

        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@status", novoStatus);
        cmd.Parameters.AddWithValue("@motivo", (object?)motivo ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@now", DateTime.Now);
        cmd.Parameters.AddWithValue("@usuario", (object?)usuario ?? DBNull.Value);

        // Returns true when a row with this id existed and was updated, and false when the id
        // matched nothing.
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    /// <summary>
    /// Exclui um contrato de rascunho
    /// </summary>
    public async Task<bool> Excluir(Guid id)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // Only contracts whose status is 'rascunho' are deleted. For any other status, or an
        // unknown id, zero rows are affected and the method returns false.
        var sql = "DELETE FROM contratos_parceria WHERE id = @id AND status = 'rascunho'";

        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", id);

        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    // ========== ITENS ==========

    public async Task<bool> InserirItem(ContratoItem item)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        // A single insert wrapped in its own transaction. item.ContratoId is not set here, so the
        // caller must fill it.
        using var t = await conn.BeginTransactionAsync();
        try
        {
            await InserirItemInterno(conn, t, item);
            await t.CommitAsync();
            return true;
        }
        catch
        {
            await t.RollbackAsync();
            throw;
        }
    }

    private async Task InserirItemInterno(NpgsqlConnection conn, NpgsqlTransaction t, ContratoItem item)
    {
        var sql = @"
                INSERT INTO contratos_parceria_itens (id, contrato_id, produto_id, produto_codigo, produto_nome,
                    preco_especial, quantidade_minima, percentual_desconto)
                VALUES (@id, @contratoId, @produtoId, @produtoCodigo, @produtoNome,
                    @precoEspecial, @quantidadeMinima, @percentualDesconto)";

        using var cmd = new NpgsqlCommand(sql, conn, t);
        // An empty Guid means a new item and gets a fresh id. Any other value is inserted as
        // given, which lets Atualizar re-insert items under their old ids.
        cmd.Parameters.AddWithValue("@id", item.Id == Guid.Empty ? Guid.NewGuid() : item.Id);
        cmd.Parameters.AddWithValue("@contratoId", item.ContratoId);
        cmd.Parameters.AddWithValue("@produtoId", item.ProdutoId);
        cmd.Parameters.AddWithValue("@produtoCodigo", item.ProdutoCodigo);
        cmd.Parameters.AddWithValue("@produtoNome", item.ProdutoNome);
        cmd.Parameters.AddWithValue("@precoEspecial", item.PrecoEspecial);
        cmd.Parameters.AddWithValue("@quantidadeMinima", item.QuantidadeMinima);
        cmd.Parameters.AddWithValue("@percentualDesconto", item.PercentualDesconto);

        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<bool> RemoverTodosItens(Guid contratoId)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        var sql = "DELETE FROM contratos_parceria_itens WHERE contrato_id = @id";
        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", contratoId);
        // Returns true whether or not any rows were deleted. Database errors surface as
        // exceptions.
        await cmd.ExecuteNonQueryAsync();
        return true;
    }

    // ========== ADITIVOS ==========

    public async Task<bool> InserirAditivo(ContratoAditivo a)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        // A null transaction means the insert runs in auto-commit mode on its own connection. The
        // caller must set a.ContratoId.
        return await InserirAditivoInterno(conn, null, a);
    }

    /// <summary>
    /// The addenda travel with the contract like its items: the saved set replaces the stored one
    /// in the same transaction.
    /// </summary>
    private async Task GravarAditivos(NpgsqlConnection conn, NpgsqlTransaction t, ContratoParceria c)
    {
        // The delete runs before the loop. An empty Aditivos collection therefore removes every
        // stored addendum of the contract, and addenda that carry an Id are re-inserted with it.
        using var cmdDel = new NpgsqlCommand("DELETE FROM contratos_parceria_aditivos WHERE contrato_id = @id", conn, t);
        cmdDel.Parameters.AddWithValue("@id", c.Id);
        await cmdDel.ExecuteNonQueryAsync();
        foreach (var aditivo in c.Aditivos)
        {
            // Forces each addendum onto this contract, whatever ContratoId it held before.
            aditivo.ContratoId = c.Id;
            await InserirAditivoInterno(conn, t, aditivo);
        }
    }

    /// <summary>
    /// t may be null, as it is from InserirAditivo, and then the command runs outside any
    /// transaction. Returns true when the insert affected at least one row.
    /// </summary>
    private async Task<bool> InserirAditivoInterno(NpgsqlConnection conn, NpgsqlTransaction? t, ContratoAditivo a)
    {
        var sql = @"INSERT INTO contratos_parceria_aditivos (id, contrato_id, numero_aditivo, data_aditivo, descricao, clausulas)
                    VALUES (@id, @contratoId, @numero, @data, @descricao, @clausulas)";

        using var cmd = new NpgsqlCommand(sql, conn, t);
        // An empty Guid gets a new id. The generated value is not copied back to the object.
        cmd.Parameters.AddWithValue("@id", a.Id == Guid.Empty ? Guid.NewGuid() : a.Id);
        cmd.Parameters.AddWithValue("@contratoId", a.ContratoId);
        cmd.Parameters.AddWithValue("@numero", a.NumeroAditivo);
        cmd.Parameters.AddWithValue("@data", a.DataAditivo);
        cmd.Parameters.AddWithValue("@descricao", a.Descricao);
        // A null Clausulas is sent as DBNull.Value so the column gets SQL NULL. This mirrors the
        // IsDBNull check in ListarAditivos.
        cmd.Parameters.AddWithValue("@clausulas", (object?)a.Clausulas ?? DBNull.Value);

        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    /// <summary>
    /// Deletes by addendum id alone, without checking which contract it belongs to. Returns false
    /// when no row had this id.
    /// </summary>
    public async Task<bool> RemoverAditivo(Guid aditivoId)
    {
        using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        var sql = "DELETE FROM contratos_parceria_aditivos WHERE id = @id";
        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", aditivoId);

        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    // ========== HELPERS ==========

    private ContratoParceria MapearContrato(NpgsqlDataReader r) => new()
    {
        Id = r.GetGuid(r.GetOrdinal("id")),
        Numero = r.GetInt32(r.GetOrdinal("numero")),
        EmpresaId = r.GetGuid(r.GetOrdinal("empresa_id")),
        ClienteId = r.GetGuid(r.GetOrdinal("cliente_id")),
        ClienteCodigo = r.GetInt32(r.GetOrdinal("cliente_codigo")),
        ClienteNome = r.GetString(r.GetOrdinal("cliente_nome")),
        VendedorId = GetNullableGuid(r, "vendedor_id"),
        VendedorNome = GetNullableString(r, "vendedor_nome"),
        TipoContrato = r.GetString(r.GetOrdinal("tipo_contrato")),
        DataInicio = r.GetDateTime(r.GetOrdinal("data_inicio")),
        DataFim = r.GetDateTime(r.GetOrdinal("data_fim")),
        RenovacaoAutomatica = r.GetBoolean(r.GetOrdinal("renovacao_automatica")),
        DiasAvisoRenovacao = r.GetInt32(r.GetOrdinal("dias_aviso_renovacao")),
        TabelaPreco = GetNullableString(r, "tabela_preco"),
        CondicaoPagamento = GetNullableString(r, "condicao_pagamento"),
        PercentualDescontoGlobal = r.GetDecimal(r.GetOrdinal("percentual_desconto_global")),
        MetaMensal = r.GetDecimal(r.GetOrdinal("meta_mensal")),
        MetaAnual = r.GetDecimal(r.GetOrdinal("meta_anual")),
        PercentualComissao = r.GetDecimal(r.GetOrdinal("percentual_comissao")),
        LimiteCredito = r.GetDecimal(r.GetOrdinal("limite_credito")),
        RegiaoExclusiva = GetNullableString(r, "regiao_exclusiva"),
        UfsPermitidas = GetNullableString(r, "ufs_permitidas"),
        CidadesPermitidas = GetNullableString(r, "cidades_permitidas"),
        Status = r.GetString(r.GetOrdinal("status")),
        MotivoEncerramento = GetNullableString(r, "motivo_encerramento"),
        Observacoes = GetNullableString(r, "observacoes"),
        ClausulasEspeciais = GetNullableString(r, "clausulas_especiais"),
        CreatedAt = GetNullableDateTime(r, "created_at"),
        UpdatedAt = GetNullableDateTime(r, "updated_at"),
        CriadoPor = GetNullableString(r, "criado_por"),
        AlteradoPor = GetNullableString(r, "alterado_por")
    };

    private void AdicionarParametros(NpgsqlCommand cmd, ContratoParceria c)
    {
        cmd.Parameters.AddWithValue("@id", c.Id);
        cmd.Parameters.AddWithValue("@numero", c.Numero);
        cmd.Parameters.AddWithValue("@empresaId", c.EmpresaId);
        cmd.Parameters.AddWithValue("@clienteId", c.ClienteId);
        cmd.Parameters.AddWithValue("@clienteCodigo", c.ClienteCodigo);
        cmd.Parameters.AddWithValue("@clienteNome", c.ClienteNome);
        cmd.Parameters.AddWithValue("@vendedorId", (object?)c.VendedorId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@vendedorNome", (object?)c.VendedorNome ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@tipoContrato", c.TipoContrato);
        cmd.Parameters.AddWithValue("@dataInicio", c.DataInicio);
        cmd.Parameters.AddWithValue("@dataFim", c.DataFim);
        cmd.Parameters.AddWithValue("@renovacaoAutomatica", c.RenovacaoAutomatica);
        cmd.Parameters.AddWithValue("@diasAvisoRenovacao", c.DiasAvisoRenovacao);
        cmd.Parameters.AddWithValue("@tabelaPreco", (object?)c.TabelaPreco ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@condicaoPagamento", (object?)c.CondicaoPagamento ?? DBNull.Value);
        // The parameter name differs from the column name. In both INSERT and UPDATE,
        // @percentualDesconto fills percentual_desconto_global.
        cmd.Parameters.AddWithValue("@percentualDesconto", c.PercentualDescontoGlobal);
        cmd.Parameters.AddWithValue("@metaMensal", c.MetaMensal);
        cmd.Parameters.AddWithValue("@metaAnual", c.MetaAnual);
        cmd.Parameters.AddWithValue("@percentualComissao", c.PercentualComissao);
        cmd.Parameters.AddWithValue("@limiteCredito", c.LimiteCredito);
        cmd.Parameters.AddWithValue("@regiaoExclusiva", (object?)c.RegiaoExclusiva ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ufsPermitidas", (object?)c.UfsPermitidas ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@cidadesPermitidas", (object?)c.CidadesPermitidas ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@status", c.Status);
        cmd.Parameters.AddWithValue("@motivoEncerramento", (object?)c.MotivoEncerramento ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@observacoes", (object?)c.Observacoes ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@clausulasEspeciais", (object?)c.ClausulasEspeciais ?? DBNull.Value);
        // A null CreatedAt is replaced by the local time at bind time, so new rows always get a
        // created_at value.
        cmd.Parameters.AddWithValue("@createdAt", c.CreatedAt ?? DateTime.Now);
        cmd.Parameters.AddWithValue("@criadoPor", (object?)c.CriadoPor ?? DBNull.Value);
    }

    /// <summary>
    /// Returns null for SQL NULL. Columns that MapearContrato reads without these helpers would
    /// throw on NULL, so only the columns allowed to be NULL go through them.
    /// </summary>
    private static string? GetNullableString(NpgsqlDataReader r, string col)
        => r.IsDBNull(r.GetOrdinal(col)) ? null : r.GetString(r.GetOrdinal(col));

    /// <summary>
    /// Same pattern for Guid columns. Here it is used for vendedor_id, so a contract without a
    /// salesperson maps to a null VendedorId.
    /// </summary>
    private static Guid? GetNullableGuid(NpgsqlDataReader r, string col)
        => r.IsDBNull(r.GetOrdinal(col)) ? null : r.GetGuid(r.GetOrdinal(col));

    /// <summary>
    /// Same pattern for timestamps. created_at and updated_at map to null when the column is NULL,
    /// for example updated_at on a contract that has never been updated.
    /// </summary>
    private static DateTime? GetNullableDateTime(NpgsqlDataReader r, string col)
        => r.IsDBNull(r.GetOrdinal(col)) ? null : r.GetDateTime(r.GetOrdinal(col));
}
