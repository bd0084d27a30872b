/*
 * Reads and writes service orders in PostgreSQL through Npgsql, including their product items,
 * service lines, status history and an optional workshop detail that a separate repository stores.
 * Each public method opens its own connection from the stored connection string, except
 * AtualizarMovimentacaoEstoqueItem, which needs the caller's connection and transaction, and
 * AlterarStatus, which can use either. Inserir and Atualizar write the header, the child rows and
 * the workshop detail in one transaction and roll all of it back if any step throws. Reads share
 * one SELECT text, ObterQuerySelect, and one row mapper, MapearOrdemServico, so a column added to
 * one must be added to the other. AdicionarParametrosCabecalho is the matching write side for the
 * header.
 */
using System.Data;
using Npgsql;
using ERP.Virtual.Data;
using ERP.Virtual.Models.OrdemServico;
using ERP.Virtual.Models.OrdemServico.Segmentos;
using ERP.Virtual.Repositories.OrdemServico.Segmentos;

namespace ERP.Virtual.Repositories.OrdemServico;

public class OrdemServicoRepository : IOrdemServicoRepository
{
    /// <summary>
    /// Read once in the constructor; every connection this class opens itself is built from this
    /// string.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Loads and saves the workshop detail. Inserir and Atualizar pass it this class's connection
    /// and transaction so the detail commits or rolls back with the order.
    /// </summary>
    private readonly IOrdemServicoDetalheOficinaRepository _detalheOficinaRepo;

    public OrdemServicoRepository(IDbConnectionFactory connectionFactory, IOrdemServicoDetalheOficinaRepository detalheOficinaRepo)
    {
        _connectionString = connectionFactory.GetConnectionString();
        _detalheOficinaRepo = detalheOficinaRepo;
    }

    /// <summary>
    /// Returns only header data, with client and technician names from the joins. Itens, Servicos
    /// and DetalheOficina are not loaded; BuscarPorId does that. Each filter left null adds no
    /// condition, so with only empresaId every order of the company comes back, highest number
    /// first.
    /// </summary>
    public async Task<IEnumerable<Models.OrdemServico.OrdemServico>> ListarPorEmpresa(
        Guid empresaId, StatusOrdemServico? status = null, TipoOrdemServico? tipo = null,
        Guid? tecnicoId = null, Guid? clienteId = null, DateTime? dataInicio = null, DateTime? dataFim = null)
    {
        var lista = new List<Models.OrdemServico.OrdemServico>();
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        // The WHERE clause is built by appending fixed text only, and each appended condition gets
        // a matching parameter below. The two blocks must stay in step: a condition without its
        // parameter makes the query fail.
        var sql = ObterQuerySelect() + " WHERE o.empresa_id = @empresaId";
        // The status parameter is sent as text and cast to the status_ordem_servico database type,
        // so ParaBanco must return a label that type accepts.
        if (status.HasValue) sql += " AND o.status = @status::status_ordem_servico";
        if (tipo.HasValue) sql += " AND o.tipo = @tipo";
        if (tecnicoId.HasValue) sql += " AND o.tecnico_id = @tecnicoId";
        if (clienteId.HasValue) sql += " AND o.cliente_id = @clienteId";
        if (dataInicio.HasValue) sql += " AND o.data_entrada >= @dataInicio";
        // Strictly less than, paired with the day added to dataFim below.
        if (dataFim.HasValue) sql += " AND o.data_entrada < @dataFim";
        sql += " ORDER BY o.numero DESC";

        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@empresaId", empresaId);
        if (status.HasValue) cmd.Parameters.AddWithValue("@status", status.Value.ParaBanco());
        if (tipo.HasValue) cmd.Parameters.AddWithValue("@tipo", tipo.Value.ParaBanco());
        if (tecnicoId.HasValue) cmd.Parameters.AddWithValue("@tecnicoId", tecnicoId.Value);
        if (clienteId.HasValue) cmd.Parameters.AddWithValue("@clienteId", clienteId.Value);
        // Dia final inclusivo: intervalo semiaberto [dataInicio, dataFim+1d).
        if (dataInicio.HasValue) cmd.Parameters.AddWithValue("@dataInicio", DateTime.SpecifyKind(dataInicio.Value.Date, DateTimeKind.Local));
        // Worked case: dataFim on the 31st at 18:30 is cut to 00:00 on the 31st, then moved to
        // 00:00 on the 1st of the next month, so every entry made at any hour on the 31st passes
        // the < test. dataInicio is cut to midnight the same way, so the whole first day is
        // included.
        if (dataFim.HasValue) cmd.Parameters.AddWithValue("@dataFim", DateTime.SpecifyKind(dataFim.Value.Date.AddDays(1), DateTimeKind.Local));

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            lista.Add(MapearOrdemServico(reader));
        }

        return lista;
    }

    /// <summary>
    /// Returns null when no row has this id. Otherwise it loads the header, then the product items
    /// and service lines in sequencia order, then the workshop detail, so the returned object is
    /// complete.
    /// </summary>
    public async Task<Models.OrdemServico.OrdemServico?> BuscarPorId(Guid id)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        await using var cmd = new NpgsqlCommand(ObterQuerySelect() + " WHERE o.id = @id", conn);
        cmd.Parameters.AddWithValue("@id", id);
        await using var reader = await cmd.ExecuteReaderAsync();

        if (!await reader.ReadAsync()) return null;

        var os = MapearOrdemServico(reader);

        // The reader must be closed before the same connection runs the item and service queries,
        // since Npgsql does not run a second command while a reader is still open on that
        // connection.
        await reader.CloseAsync();

        // Itens e serviços
        var itens = await ListarItensInterno(conn, os.Id);
        foreach (var item in itens) os.Itens.Add(item);

        var servicos = await ListarServicosInterno(conn, os.Id);
        foreach (var s in servicos) os.Servicos.Add(s);

        // Fetched through the other repository, not on this connection; the result may be null and
        // is assigned as is.
        os.DetalheOficina = await _detalheOficinaRepo.BuscarPorOrdemServicoId(os.Id);

        return os;
    }

    /// <summary>
    /// Looks up by the company-scoped number, not the id. Like ListarPorEmpresa it returns only the
    /// header, without items, services or workshop detail.
    /// </summary>
    public async Task<Models.OrdemServico.OrdemServico?> BuscarPorNumero(Guid empresaId, int numero)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(ObterQuerySelect() + " WHERE o.empresa_id = @empresaId AND o.numero = @numero", conn);
        cmd.Parameters.AddWithValue("@empresaId", empresaId);
        cmd.Parameters.AddWithValue("@numero", numero);
        await using var reader = await cmd.ExecuteReaderAsync();
        return await reader.ReadAsync() ? MapearOrdemServico(reader) : null;
    }

    /// <summary>
    /// Computes the next number as the highest existing number of the company plus one. For numbers
    /// 1 to 41 it returns 42. For a company with no orders MAX is null, COALESCE turns it into 0,
    /// and the result is 1. Nothing is reserved or written, so the number is only a candidate until
    /// Inserir stores it.
    /// </summary>
    public async Task<int> ObterProximoNumero(Guid empresaId)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand("SELECT COALESCE(MAX(numero), 0) + 1 FROM ordens_servico WHERE empresa_id = @empresaId", conn);
        cmd.Parameters.AddWithValue("@empresaId", empresaId);
        var result = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(result);
    }

    /// <summary>
    /// Either returns true after the commit or throws after the rollback; it never returns false.
    /// The caller's object is changed: an empty Id, item Ids and service Ids get new Guids, and
    /// every item and service gets a new Sequencia.
    /// </summary>
    public async Task<bool> Inserir(Models.OrdemServico.OrdemServico os)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        await using var tx = await conn.BeginTransactionAsync();

        try
        {
            // Done before the header parameters are read, so the header, the child rows and the
            // workshop detail all use the same id.
            if (os.Id == Guid.Empty) os.Id = Guid.NewGuid();

            const string sql = """
                    INSERT INTO ordens_servico (
                        id, empresa_id, cliente_id, tecnico_id, numero, status, prioridade, tipo,
                        equipamento_tipo, equipamento_marca, equipamento_modelo, equipamento_serie, equipamento_cor, equipamento_senha,
                        acessorios, defeito_relatado, defeito_constatado, solucao_aplicada,
                        valor_servicos, valor_pecas, desconto, valor_total,
                        data_entrada, data_previsao, data_aprovacao, data_conclusao, data_entrega, data_faturamento,
                        garantia_dias, garantia_ate,
                        observacoes, observacoes_internas,
                        endereco_atendimento_cep, endereco_atendimento_logradouro, endereco_atendimento_numero,
                        endereco_atendimento_complemento, endereco_atendimento_bairro, endereco_atendimento_cidade, endereco_atendimento_uf,
                        criado_por
                    ) VALUES (
                        @id, @empresaId, @clienteId, @tecnicoId, @numero, @status::status_ordem_servico, @prioridade::prioridade_os, @tipo,
                        @equipamentoTipo, @equipamentoMarca, @equipamentoModelo, @equipamentoSerie, @equipamentoCor, @equipamentoSenha,
                        @acessorios, @defeitoRelatado, @defeitoConstatado, @solucaoAplicada,
                        @valorServicos, @valorPecas, @desconto, @valorTotal,
                        @dataEntrada, @dataPrevisao, @dataAprovacao, @dataConclusao, @dataEntrega, @dataFaturamento,
                        @garantiaDias, @garantiaAte,
                        @observacoes, @observacoesInternas,
                        @cep, @logradouro, @numeroEnd, @complemento, @bairro, @cidade, @uf,
                        @criadoPor
                    )
                    """;

            // The transaction is passed to every command and to the detail repository; a command
            // outside it would not be undone by the rollback.
            await using var cmd = new NpgsqlCommand(sql, conn, tx);
            AdicionarParametrosCabecalho(cmd, os);
            await cmd.ExecuteNonQueryAsync();

            // Itens
            var sequencia = 1;
            foreach (var item in os.Itens)
            {
                // Sequencia values from the caller are overwritten. Items are numbered 1, 2, 3 in
                // the collection's order, and service lines get their own series starting again at
                // 1.
                item.Sequencia = sequencia++;
                await InserirItemInterno(conn, tx, os.Id, item);
            }

            // Serviços
            sequencia = 1;
            foreach (var servico in os.Servicos)
            {
                servico.Sequencia = sequencia++;
                await InserirServicoInterno(conn, tx, os.Id, servico);
            }

            // Detalhe de oficina
            if (os.DetalheOficina != null)
            {
                // The foreign key is set here so the caller does not have to know the new order
                // id.
                os.DetalheOficina.OrdemServicoId = os.Id;
                await _detalheOficinaRepo.Salvar(os.DetalheOficina, conn, tx);
            }

            await tx.CommitAsync();
            return true;
        }
        catch
        {
            // Undoes the header and any child rows already inserted, then rethrows the original
            // exception unchanged.
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Rewrites the header, replaces all product items and service lines with the ones in the
    /// object, and saves the workshop detail, all in one transaction. empresa_id, numero,
    /// data_entrada and criado_por are not in the SET list, so they keep their stored values.
    /// </summary>
    public async Task<bool> Atualizar(Models.OrdemServico.OrdemServico os)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        await using var tx = await conn.BeginTransactionAsync();

        try
        {
            var sql = """
                    UPDATE ordens_servico SET
                        cliente_id = @clienteId, tecnico_id = @tecnicoId, status = @status::status_ordem_servico,
                        prioridade = @prioridade::prioridade_os, tipo = @tipo,
                        equipamento_tipo = @equipamentoTipo, equipamento_marca = @equipamentoMarca,
                        equipamento_modelo = @equipamentoModelo, equipamento_serie = @equipamentoSerie,
                        equipamento_cor = @equipamentoCor, equipamento_senha = @equipamentoSenha,
                        acessorios = @acessorios, defeito_relatado = @defeitoRelatado,
                        defeito_constatado = @defeitoConstatado, solucao_aplicada = @solucaoAplicada,
                        valor_servicos = @valorServicos, valor_pecas = @valorPecas, desconto = @desconto, valor_total = @valorTotal,
                        data_previsao = @dataPrevisao, data_aprovacao = @dataAprovacao,
                        data_conclusao = @dataConclusao, data_entrega = @dataEntrega, data_faturamento = @dataFaturamento,
                        garantia_dias = @garantiaDias, garantia_ate = @garantiaAte,
                        observacoes = @observacoes, observacoes_internas = @observacoesInternas,
                        endereco_atendimento_cep = @cep, endereco_atendimento_logradouro = @logradouro,
                        endereco_atendimento_numero = @numeroEnd, endereco_atendimento_complemento = @complemento,
                        endereco_atendimento_bairro = @bairro, endereco_atendimento_cidade = @cidade, endereco_atendimento_uf = @uf,
                        alterado_por = @alteradoPor
                    WHERE id = @id
                    """;

            await using var cmd = new NpgsqlCommand(sql, conn, tx);
            // Reuses the insert parameter set, which also adds @alteradoPor's neighbours; only the
            // names that appear in the UPDATE text take part in the statement.
            AdicionarParametrosCabecalho(cmd, os);
            cmd.Parameters.AddWithValue("@alteradoPor", (object?)os.AlteradoPor ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();

            // Itens: remove e reinsere
            await using var cmdDelItens = new NpgsqlCommand("DELETE FROM itens_produto_os WHERE ordem_servico_id = @osId", conn, tx);
            cmdDelItens.Parameters.AddWithValue("@osId", os.Id);
            await cmdDelItens.ExecuteNonQueryAsync();

            await using var cmdDelServicos = new NpgsqlCommand("DELETE FROM itens_servico_os WHERE ordem_servico_id = @osId", conn, tx);
            cmdDelServicos.Parameters.AddWithValue("@osId", os.Id);
            await cmdDelServicos.ExecuteNonQueryAsync();

            // Renumbering from 1 makes sequencia match the current order of the lists after any
            // removals, for example items 1, 3, 4 left after a delete become 1, 2, 3.
            var sequencia = 1;
            foreach (var item in os.Itens)
            {
                item.Sequencia = sequencia++;
                await InserirItemInterno(conn, tx, os.Id, item);
            }

            sequencia = 1;
            foreach (var servico in os.Servicos)
            {
                servico.Sequencia = sequencia++;
                await InserirServicoInterno(conn, tx, os.Id, servico);
            }

            // Detalhe de oficina
            if (os.DetalheOficina != null)
            {
                os.DetalheOficina.OrdemServicoId = os.Id;
                await _detalheOficinaRepo.Salvar(os.DetalheOficina, conn, tx);
            }

            await tx.CommitAsync();
            return true;
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Changes only the status, its date column and alterado_por, then adds a history row. When
    /// both conn and tx are null it opens, commits and disposes its own connection and transaction.
    /// When the caller passes them, the two writes join the caller's transaction and committing is
    /// left to the caller.
    /// </summary>
    public async Task<bool> AlterarStatus(Guid id, StatusOrdemServico novoStatus, Guid? usuarioId = null,
        string? usuarioNome = null, string? observacao = null,
        IDbConnection? conn = null, IDbTransaction? tx = null)
    {
        // The current status is read through BuscarPorId, which opens its own connection, before
        // any write happens here.
        var atual = await BuscarPorId(id)
            ?? throw new InvalidOperationException("Ordem de Serviço não encontrada.");

        // Kept before the transition call on the same object, so the history row records the
        // status that was stored.
        var statusAnterior = atual.Status;

        // Valida transicao (lanca excecao se invalida)
        atual.TransicionarPara(novoStatus);

        // Se nao recebeu conexao externa, usa conexao propria
        var conexaoPropria = conn == null;
        // An external connection must be an NpgsqlConnection; any other IDbConnection throws an
        // InvalidCastException here.
        var npgConn = conexaoPropria ? new NpgsqlConnection(_connectionString) : (NpgsqlConnection)conn!;
        var transacaoPropria = tx == null;
        var npgTx = tx as NpgsqlTransaction;

        try
        {
            if (conexaoPropria) await npgConn.OpenAsync();
            if (transacaoPropria) npgTx = await npgConn.BeginTransactionAsync();

            var agora = DateTime.Now;
            // Picks which date column is stamped with agora. For example, Concluida writes
            // data_conclusao and Faturada writes data_faturamento; any status without its own case
            // only changes status and alterado_por.
            var sql = novoStatus switch
            {
                StatusOrdemServico.Aprovada =>
                    "UPDATE ordens_servico SET status = @status::status_ordem_servico, data_aprovacao = @agora, alterado_por = @usuario WHERE id = @id",
                StatusOrdemServico.Concluida =>
                    "UPDATE ordens_servico SET status = @status::status_ordem_servico, data_conclusao = @agora, alterado_por = @usuario WHERE id = @id",
                StatusOrdemServico.Entregue =>
                    "UPDATE ordens_servico SET status = @status::status_ordem_servico, data_entrega = @agora, alterado_por = @usuario WHERE id = @id",
                StatusOrdemServico.Faturada =>
                    "UPDATE ordens_servico SET status = @status::status_ordem_servico, data_faturamento = @agora, alterado_por = @usuario WHERE id = @id",
                _ =>
                    "UPDATE ordens_servico SET status = @status::status_ordem_servico, alterado_por = @usuario WHERE id = @id"
            };

            await using (var cmd = new NpgsqlCommand(sql, npgConn, npgTx))
            {
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@status", novoStatus.ParaBanco());
                cmd.Parameters.AddWithValue("@agora", agora);
                // alterado_por receives the user's name, while the history row below stores the
                // user's id; either may be null.
                cmd.Parameters.AddWithValue("@usuario", (object?)usuarioNome ?? DBNull.Value);
                await cmd.ExecuteNonQueryAsync();
            }

            // Registra historico
            await using (var cmd = new NpgsqlCommand("""
                    INSERT INTO historico_os (id, ordem_servico_id, usuario_id, status_anterior, status_novo, observacao)
                    VALUES (@id, @osId, @usuarioId, @statusAnterior::status_ordem_servico, @statusNovo::status_ordem_servico, @observacao)
                    """, npgConn, npgTx))
            {
                cmd.Parameters.AddWithValue("@id", Guid.NewGuid());
                cmd.Parameters.AddWithValue("@osId", id);
                cmd.Parameters.AddWithValue("@usuarioId", (object?)usuarioId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@statusAnterior", statusAnterior.ParaBanco());
                cmd.Parameters.AddWithValue("@statusNovo", novoStatus.ParaBanco());
                cmd.Parameters.AddWithValue("@observacao", (object?)observacao ?? DBNull.Value);
                await cmd.ExecuteNonQueryAsync();
            }

            // Only a transaction opened here is committed; a caller's transaction stays open.
            if (transacaoPropria) await npgTx!.CommitAsync();
            return true;
        }
        catch
        {
            // A transaction opened here is rolled back; a caller's transaction is left for the
            // caller to roll back. The exception is rethrown in both cases.
            if (transacaoPropria && npgTx != null) await npgTx.RollbackAsync();
            throw;
        }
        finally
        {
            // A caller's connection is never disposed here, only one this method created.
            if (conexaoPropria) await npgConn.DisposeAsync();
        }
    }

    /// <summary>
    /// Links a product item to a stock movement, or removes the link when movimentacaoEstoqueId is
    /// null. It has no connection of its own, so it runs inside whatever transaction the caller
    /// passes, and both arguments must be the Npgsql types or the casts throw.
    /// </summary>
    public async Task AtualizarMovimentacaoEstoqueItem(Guid itemId, Guid? movimentacaoEstoqueId,
        IDbConnection conn, IDbTransaction tx)
    {
        await using var cmd = new NpgsqlCommand("UPDATE itens_produto_os SET movimentacao_estoque_id = @movId WHERE id = @itemId",
            (NpgsqlConnection)conn, (NpgsqlTransaction)tx);
        cmd.Parameters.AddWithValue("@movId", (object?)movimentacaoEstoqueId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@itemId", itemId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns the status changes of one order, oldest first by created_at. The user name comes
    /// from a LEFT JOIN, so it is null when the stored user id is null or has no matching user.
    /// </summary>
    public async Task<IEnumerable<HistoricoOs>> ListarHistorico(Guid ordemServicoId)
    {
        var lista = new List<HistoricoOs>();
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        await using var cmd = new NpgsqlCommand("""
                SELECT h.id, h.ordem_servico_id, h.usuario_id, u.nome AS usuario_nome,
                       h.status_anterior::text AS status_anterior, h.status_novo::text AS status_novo,
                       h.observacao, h.created_at
                FROM historico_os h
                LEFT JOIN usuarios u ON u.id = h.usuario_id
                WHERE h.ordem_servico_id = @osId
                ORDER BY h.created_at
                """, conn);
        cmd.Parameters.AddWithValue("@osId", ordemServicoId);

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // status_anterior may be null in the table, so it is checked before parsing;
            // status_novo is parsed without a null check.
            var statusAnteriorOrd = reader.GetOrdinal("status_anterior");
            lista.Add(new HistoricoOs
            {
                Id = reader.GetGuid(reader.GetOrdinal("id")),
                OrdemServicoId = reader.GetGuid(reader.GetOrdinal("ordem_servico_id")),
                UsuarioId = reader.IsDBNull(reader.GetOrdinal("usuario_id")) ? null : reader.GetGuid(reader.GetOrdinal("usuario_id")),
                UsuarioNome = reader.IsDBNull(reader.GetOrdinal("usuario_nome")) ? null : reader.GetString(reader.GetOrdinal("usuario_nome")),
                StatusAnterior = reader.IsDBNull(statusAnteriorOrd) ? null : StatusOrdemServicoExtensions.Parse(reader.GetString(statusAnteriorOrd)),
                StatusNovo = StatusOrdemServicoExtensions.Parse(reader.GetString(reader.GetOrdinal("status_novo"))),
                Observacao = reader.IsDBNull(reader.GetOrdinal("observacao")) ? null : reader.GetString(reader.GetOrdinal("observacao")),
                CreatedAt = reader.GetDateTime(reader.GetOrdinal("created_at")).ToLocalTime()
            });
        }

        return lista;
    }

    /// <summary>
    /// Returns false when no row had this id. Only the header row is deleted here.
    /// </summary>
    public async Task<bool> Excluir(Guid id)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        await using var cmd = new NpgsqlCommand("DELETE FROM ordens_servico WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", id);
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    // ─── Helpers Internos ───────────────────────────────────────────────

    private async Task<bool> InserirItemInterno(NpgsqlConnection conn, NpgsqlTransaction tx, Guid ordemServicoId, OrdemServicoItem item)
    {
        const string sql = """
                INSERT INTO itens_produto_os (
                    id, ordem_servico_id, produto_id, sequencia, quantidade, valor_unitario, valor_total,
                    movimentacao_estoque_id, baixa_estoque
                ) VALUES (
                    @id, @osId, @produtoId, @sequencia, @quantidade, @valorUnitario, @valorTotal,
                    @movimentacaoEstoqueId, @baixaEstoque
                )
                """;

        await using var cmd = new NpgsqlCommand(sql, conn, tx);
        if (item.Id == Guid.Empty) item.Id = Guid.NewGuid();
        cmd.Parameters.AddWithValue("@id", item.Id);
        cmd.Parameters.AddWithValue("@osId", ordemServicoId);
        cmd.Parameters.AddWithValue("@produtoId", item.ProdutoId);
        cmd.Parameters.AddWithValue("@sequencia", item.Sequencia);
        cmd.Parameters.AddWithValue("@quantidade", item.Quantidade);
        cmd.Parameters.AddWithValue("@valorUnitario", item.ValorUnitario);
        cmd.Parameters.AddWithValue("@valorTotal", item.ValorTotal);
        cmd.Parameters.AddWithValue("@movimentacaoEstoqueId", (object?)item.MovimentacaoEstoqueId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@baixaEstoque", item.BaixaEstoque);

        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    /// <summary>
    /// Same pattern as InserirItemInterno for service lines. servico_id may be null, so a line can
    /// be stored without a catalog service, while descricao is always sent.
    /// </summary>
    private async Task<bool> InserirServicoInterno(NpgsqlConnection conn, NpgsqlTransaction tx, Guid ordemServicoId, OrdemServicoServico servico)
    {
        const string sql = """
                INSERT INTO itens_servico_os (
                    id, ordem_servico_id, servico_id, sequencia, descricao, quantidade, valor_unitario, valor_total
                ) VALUES (
                    @id, @osId, @servicoId, @sequencia, @descricao, @quantidade, @valorUnitario, @valorTotal
                )
                """;

        await using var cmd = new NpgsqlCommand(sql, conn, tx);
        if (servico.Id == Guid.Empty) servico.Id = Guid.NewGuid();
        cmd.Parameters.AddWithValue("@id", servico.Id);
        cmd.Parameters.AddWithValue("@osId", ordemServicoId);
        cmd.Parameters.AddWithValue("@servicoId", (object?)servico.ServicoId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@sequencia", servico.Sequencia);
        cmd.Parameters.AddWithValue("@descricao", servico.Descricao);
        cmd.Parameters.AddWithValue("@quantidade", servico.Quantidade);
        cmd.Parameters.AddWithValue("@valorUnitario", servico.ValorUnitario);
        cmd.Parameters.AddWithValue("@valorTotal", servico.ValorTotal);

        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    /// <summary>
    /// Reads on the given connection without a transaction, so it expects the reader from the
    /// header query to be closed. ProdutoNome is null when the product row is missing, because of
    /// the LEFT JOIN.
    /// </summary>
    private async Task<List<OrdemServicoItem>> ListarItensInterno(NpgsqlConnection conn, Guid ordemServicoId)
    {
        var lista = new List<OrdemServicoItem>();
        await using var cmd = new NpgsqlCommand("""
                SELECT i.id, i.ordem_servico_id, i.produto_id, i.sequencia, i.quantidade, i.valor_unitario, i.valor_total,
                       i.movimentacao_estoque_id, i.baixa_estoque, i.created_at, p.nome AS produto_nome
                FROM itens_produto_os i
                LEFT JOIN produtos p ON p.id = i.produto_id
                WHERE i.ordem_servico_id = @osId ORDER BY i.sequencia
                """, conn);
        cmd.Parameters.AddWithValue("@osId", ordemServicoId);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            lista.Add(new OrdemServicoItem
            {
                Id = reader.GetGuid(reader.GetOrdinal("id")),
                OrdemServicoId = reader.GetGuid(reader.GetOrdinal("ordem_servico_id")),
                ProdutoId = reader.GetGuid(reader.GetOrdinal("produto_id")),
                ProdutoNome = GetNullableString(reader, "produto_nome"),
                Sequencia = reader.GetInt32(reader.GetOrdinal("sequencia")),
                Quantidade = reader.GetDecimal(reader.GetOrdinal("quantidade")),
                ValorUnitario = reader.GetDecimal(reader.GetOrdinal("valor_unitario")),
                ValorTotal = reader.GetDecimal(reader.GetOrdinal("valor_total")),
                MovimentacaoEstoqueId = reader.IsDBNull(reader.GetOrdinal("movimentacao_estoque_id")) ? null : reader.GetGuid(reader.GetOrdinal("movimentacao_estoque_id")),
                BaixaEstoque = reader.GetBoolean(reader.GetOrdinal("baixa_estoque")),
                CreatedAt = reader.IsDBNull(reader.GetOrdinal("created_at")) ? null : reader.GetDateTime(reader.GetOrdinal("created_at")).ToLocalTime()
            });
        }
        return lista;
    }

    /// <summary>
    /// Returns the service lines in sequencia order, the same order in which Inserir and Atualizar
    /// numbered them.
    /// </summary>
    private async Task<List<OrdemServicoServico>> ListarServicosInterno(NpgsqlConnection conn, Guid ordemServicoId)
    {
        var lista = new List<OrdemServicoServico>();
        await using var cmd = new NpgsqlCommand("""
                SELECT id, ordem_servico_id, servico_id, sequencia, descricao, quantidade, valor_unitario, valor_total, created_at
                FROM itens_servico_os WHERE ordem_servico_id = @osId ORDER BY sequencia
                """, conn);
        cmd.Parameters.AddWithValue("@osId", ordemServicoId);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            lista.Add(new OrdemServicoServico
            {
                Id = reader.GetGuid(reader.GetOrdinal("id")),
                OrdemServicoId = reader.GetGuid(reader.GetOrdinal("ordem_servico_id")),
                ServicoId = reader.IsDBNull(reader.GetOrdinal("servico_id")) ? null : reader.GetGuid(reader.GetOrdinal("servico_id")),
                Sequencia = reader.GetInt32(reader.GetOrdinal("sequencia")),
                Descricao = reader.GetString(reader.GetOrdinal("descricao")),
                Quantidade = reader.GetDecimal(reader.GetOrdinal("quantidade")),
                ValorUnitario = reader.GetDecimal(reader.GetOrdinal("valor_unitario")),
                ValorTotal = reader.GetDecimal(reader.GetOrdinal("valor_total")),
                CreatedAt = reader.IsDBNull(reader.GetOrdinal("created_at")) ? null : reader.GetDateTime(reader.GetOrdinal("created_at")).ToLocalTime()
            });
        }
        return lista;
    }

    /// <summary>
    /// Has no WHERE clause; each caller appends its own. The enum columns status and prioridade are
    /// cast to text so the mapper can read them with GetString, and the client and technician names
    /// come from LEFT JOINs, so they are null when the linked row is missing.
    /// </summary>
    private static string ObterQuerySelect() => """
            SELECT o.id, o.empresa_id, o.cliente_id, o.tecnico_id, o.numero,
                   o.status::text AS status, o.prioridade::text AS prioridade, o.tipo,
                   o.equipamento_tipo, o.equipamento_marca, o.equipamento_modelo, o.equipamento_serie,
                   o.equipamento_cor, o.equipamento_senha, o.acessorios,
                   o.defeito_relatado, o.defeito_constatado, o.solucao_aplicada,
                   o.valor_servicos, o.valor_pecas, o.desconto, o.valor_total,
                   o.data_entrada, o.data_previsao, o.data_aprovacao, o.data_conclusao, o.data_entrega, o.data_faturamento,
                   o.garantia_dias, o.garantia_ate,
                   o.observacoes, o.observacoes_internas,
                   o.endereco_atendimento_cep, o.endereco_atendimento_logradouro, o.endereco_atendimento_numero,
                   o.endereco_atendimento_complemento, o.endereco_atendimento_bairro, o.endereco_atendimento_cidade, o.endereco_atendimento_uf,
                   o.created_at, o.updated_at, o.criado_por, o.alterado_por,
                   c.razao_social AS cliente_nome, u.nome AS tecnico_nome
            FROM ordens_servico o
            LEFT JOIN clientes c ON c.id = o.cliente_id
            LEFT JOIN usuarios u ON u.id = o.tecnico_id
            """;

    /// <summary>
    /// Shared by Inserir and Atualizar, so parameter names must match both SQL texts. Some model
    /// names differ from the columns: TecnicoResponsavelId goes to tecnico_id, DataAbertura to
    /// data_entrada and DataFechamento to data_entrega.
    /// </summary>
    private static void AdicionarParametrosCabecalho(NpgsqlCommand cmd, Models.OrdemServico.OrdemServico os)
    {
        cmd.Parameters.AddWithValue("@id", os.Id);
        cmd.Parameters.AddWithValue("@empresaId", os.EmpresaId);
        cmd.Parameters.AddWithValue("@clienteId", os.ClienteId);
        cmd.Parameters.AddWithValue("@tecnicoId", (object?)os.TecnicoResponsavelId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@numero", os.Numero);
        cmd.Parameters.AddWithValue("@status", os.Status.ParaBanco());
        cmd.Parameters.AddWithValue("@prioridade", os.Prioridade.ParaBanco());
        cmd.Parameters.AddWithValue("@tipo", os.Tipo.ParaBanco());
        cmd.Parameters.AddWithValue("@equipamentoTipo", (object?)os.EquipamentoTipo ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@equipamentoMarca", (object?)os.EquipamentoMarca ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@equipamentoModelo", (object?)os.EquipamentoModelo ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@equipamentoSerie", (object?)os.EquipamentoNumeroSerie ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@equipamentoCor", (object?)os.EquipamentoCor ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@equipamentoSenha", (object?)os.EquipamentoSenha ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@acessorios", (object?)os.Acessorios ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@defeitoRelatado", os.DefeitoRelatado);
        cmd.Parameters.AddWithValue("@defeitoConstatado", (object?)os.DefeitoConstatado ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@solucaoAplicada", (object?)os.SolucaoAplicada ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@valorServicos", os.ValorServicos);
        cmd.Parameters.AddWithValue("@valorPecas", os.ValorPecas);
        cmd.Parameters.AddWithValue("@desconto", os.Desconto);
        cmd.Parameters.AddWithValue("@valorTotal", os.ValorTotal);
        cmd.Parameters.AddWithValue("@dataEntrada", AsLocal(os.DataAbertura));
        cmd.Parameters.AddWithValue("@dataPrevisao", AsLocal(os.DataPrevisao));
        cmd.Parameters.AddWithValue("@dataAprovacao", AsLocal(os.DataAprovacao));
        cmd.Parameters.AddWithValue("@dataConclusao", AsLocal(os.DataConclusao));
        cmd.Parameters.AddWithValue("@dataEntrega", AsLocal(os.DataFechamento));
        // Unlike the other dates above, DataFaturamento and GarantiaAte are passed with their own
        // DateTimeKind instead of going through AsLocal.
        cmd.Parameters.AddWithValue("@dataFaturamento", (object?)os.DataFaturamento ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@garantiaDias", (object?)os.GarantiaDias ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@garantiaAte", (object?)os.GarantiaAte ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@observacoes", (object?)os.Observacoes ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@observacoesInternas", (object?)os.ObservacoesInternas ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@cep", (object?)os.EnderecoAtendimentoCep ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@logradouro", (object?)os.EnderecoAtendimentoLogradouro ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@numeroEnd", (object?)os.EnderecoAtendimentoNumero ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@complemento", (object?)os.EnderecoAtendimentoComplemento ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@bairro", (object?)os.EnderecoAtendimentoBairro ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@cidade", (object?)os.EnderecoAtendimentoCidade ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@uf", (object?)os.EnderecoAtendimentoUf ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@criadoPor", (object?)os.CriadoPor ?? DBNull.Value);
    }

    /// <summary>
    /// Expects a reader already moved to a row and produced by ObterQuerySelect, since it looks up
    /// every column by name and throws if one is absent. It sets only header fields; the child
    /// lists keep whatever the model initializes them to.
    /// </summary>
    private static Models.OrdemServico.OrdemServico MapearOrdemServico(NpgsqlDataReader r)
    {
        return new Models.OrdemServico.OrdemServico
        {
            Id = r.GetGuid(r.GetOrdinal("id")),
            EmpresaId = r.GetGuid(r.GetOrdinal("empresa_id")),
            ClienteId = r.GetGuid(r.GetOrdinal("cliente_id")),
            ClienteNome = GetNullableString(r, "cliente_nome"),
            TecnicoResponsavelId = r.IsDBNull(r.GetOrdinal("tecnico_id")) ? null : r.GetGuid(r.GetOrdinal("tecnico_id")),
            TecnicoNome = GetNullableString(r, "tecnico_nome"),
            Numero = r.GetInt32(r.GetOrdinal("numero")),
            Status = StatusOrdemServicoExtensions.Parse(r.GetString(r.GetOrdinal("status"))),
            Prioridade = PrioridadeOsExtensions.Parse(r.GetString(r.GetOrdinal("prioridade"))),
            Tipo = TipoOrdemServicoExtensions.Parse(r.GetString(r.GetOrdinal("tipo"))),
            EquipamentoTipo = GetNullableString(r, "equipamento_tipo"),
            EquipamentoMarca = GetNullableString(r, "equipamento_marca"),
            EquipamentoModelo = GetNullableString(r, "equipamento_modelo"),
            EquipamentoNumeroSerie = GetNullableString(r, "equipamento_serie"),
            EquipamentoCor = GetNullableString(r, "equipamento_cor"),
            EquipamentoSenha = GetNullableString(r, "equipamento_senha"),
            Acessorios = GetNullableString(r, "acessorios"),
            DefeitoRelatado = r.GetString(r.GetOrdinal("defeito_relatado")),
            DefeitoConstatado = GetNullableString(r, "defeito_constatado"),
            SolucaoAplicada = GetNullableString(r, "solucao_aplicada"),
            ValorServicos = r.GetDecimal(r.GetOrdinal("valor_servicos")),
            ValorPecas = r.GetDecimal(r.GetOrdinal("valor_pecas")),
            Desconto = r.GetDecimal(r.GetOrdinal("desconto")),
            ValorTotal = r.GetDecimal(r.GetOrdinal("valor_total")),
            DataAbertura = GetDateTimeTz(r, "data_entrada"),
            DataPrevisao = GetNullableDateTimeTz(r, "data_previsao"),
            DataAprovacao = GetNullableDateTimeTz(r, "data_aprovacao"),
            DataConclusao = GetNullableDateTimeTz(r, "data_conclusao"),
            DataFechamento = GetNullableDateTimeTz(r, "data_entrega"),
            DataFaturamento = GetNullableDateTime(r, "data_faturamento"),
            GarantiaDias = r.IsDBNull(r.GetOrdinal("garantia_dias")) ? null : r.GetInt32(r.GetOrdinal("garantia_dias")),
            GarantiaAte = GetNullableDateTime(r, "garantia_ate"),
            Observacoes = GetNullableString(r, "observacoes"),
            ObservacoesInternas = GetNullableString(r, "observacoes_internas"),
            EnderecoAtendimentoCep = GetNullableString(r, "endereco_atendimento_cep"),
            EnderecoAtendimentoLogradouro = GetNullableString(r, "endereco_atendimento_logradouro"),
            EnderecoAtendimentoNumero = GetNullableString(r, "endereco_atendimento_numero"),
            EnderecoAtendimentoComplemento = GetNullableString(r, "endereco_atendimento_complemento"),
            EnderecoAtendimentoBairro = GetNullableString(r, "endereco_atendimento_bairro"),
            EnderecoAtendimentoCidade = GetNullableString(r, "endereco_atendimento_cidade"),
            EnderecoAtendimentoUf = GetNullableString(r, "endereco_atendimento_uf"),
            CreatedAt = GetNullableDateTimeTz(r, "created_at"),
            UpdatedAt = GetNullableDateTimeTz(r, "updated_at"),
            CriadoPor = GetNullableString(r, "criado_por"),
            AlteradoPor = GetNullableString(r, "alterado_por")
        };
    }

    /// <summary>
    /// Turns a database null into a C# null; any non-null value must be readable as a string.
    /// </summary>
    private static string? GetNullableString(NpgsqlDataReader r, string coluna)
    {
        var ord = r.GetOrdinal(coluna);
        return r.IsDBNull(ord) ? null : r.GetString(ord);
    }

    /// <summary>
    /// Returns the stored value as Npgsql gives it, with no time zone conversion.
    /// </summary>
    private static DateTime? GetNullableDateTime(NpgsqlDataReader r, string coluna)
    {
        var ord = r.GetOrdinal(coluna);
        return r.IsDBNull(ord) ? null : r.GetDateTime(ord);
    }

    // Converte o valor lido para o fuso local.
    private static DateTime? GetNullableDateTimeTz(NpgsqlDataReader r, string coluna)
    {
        var ord = r.GetOrdinal(coluna);
        return r.IsDBNull(ord) ? null : r.GetDateTime(ord).ToLocalTime();
    }

    /// <summary>
    /// Non-nullable counterpart of GetNullableDateTimeTz; it throws when the column is null.
    /// </summary>
    private static DateTime GetDateTimeTz(NpgsqlDataReader r, string coluna)
    {
        return r.GetDateTime(r.GetOrdinal(coluna)).ToLocalTime();
    }

    /// <summary>
    /// SpecifyKind only relabels the value as Local and does not shift the clock time; a null
    /// becomes DBNull so the column is written as null.
    /// </summary>
    private static object AsLocal(DateTime? dt) => dt.HasValue ? DateTime.SpecifyKind(dt.Value, DateTimeKind.Local) : DBNull.Value;
}
