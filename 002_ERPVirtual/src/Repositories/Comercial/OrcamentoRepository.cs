using ERP.Virtual.Data;
using ERP.Virtual.Models.Comercial;
using Npgsql;

namespace ERP.Virtual.Repositories.Comercial
{
    /// <summary>
    /// Repositório de Orçamentos — tabelas orcamentos + orcamentos_itens.
    /// </summary>
    public class OrcamentoRepository : IOrcamentoRepository
    {
        /// <summary>
        /// Read once in the constructor; each method builds a fresh NpgsqlConnection from it and
        /// disposes it on return, so the repository holds no open connection between calls.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Order repository used only by ConverterEmPedido, to get the next order number for the
        /// company and to save the generated order; this class itself never writes to the order
        /// tables.
        /// </summary>
        private readonly IPedidoVendaRepository _pedidoRepo;

        private const string QuerySelectOrcamento = @"
            SELECT id, numero, empresa_id,
                   cliente_id, cliente_codigo, cliente_nome, cliente_cpf_cnpj,
                   vendedor_id, vendedor_nome, transportadora_id, transportadora_nome,
                   tipo_pedido, tipo_frete, condicao_pagamento, tabela_preco, moeda,
                   data_emissao, data_validade, data_entrega,
                   revisao, motivo_perda, concorrente_perda, valor_concorrente,
                   pedido_gerado_id, pedido_gerado_numero,
                   valor_produtos, percentual_desconto, valor_desconto, valor_frete,
                   valor_seguro, valor_outras, valor_ipi, valor_icms_st, valor_total,
                   entrega_cep, entrega_logradouro, entrega_numero, entrega_complemento,
                   entrega_bairro, entrega_cidade, entrega_uf,
                   status, observacao, observacao_interna,
                   created_at, updated_at, criado_por, alterado_por
            FROM orcamentos";

        private const string QuerySelectItem = @"
            SELECT id, orcamento_id, item,
                   produto_id, produto_codigo, produto_nome, unidade,
                   quantidade,
                   preco_unitario, preco_tabela, percentual_desconto, valor_desconto, valor_total,
                   cfop, ncm, cst_icms, aliquota_icms, valor_icms, aliquota_ipi, valor_ipi,
                   armazem, data_entrega, status_item, observacao, created_at
            FROM orcamentos_itens";

        public OrcamentoRepository(IDbConnectionFactory connectionFactory, IPedidoVendaRepository pedidoRepo)
        {
            // GetConnectionString is called only here, so the string in use is the one the factory
            // returned at construction time.
            _connectionString = connectionFactory.GetConnectionString();
            _pedidoRepo = pedidoRepo;
        }

        #region Orçamentos

        /// <summary>
        /// Returns header rows only, with no items loaded, for one company, highest quotation
        /// number first; a company with no quotations yields an empty list rather than null.
        /// </summary>
        public async Task<IEnumerable<Orcamento>> ListarPorEmpresa(Guid empresaId)
        {
            var lista = new List<Orcamento>();
            await using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            const string sql = @"
            SELECT id, numero, empresa_id,
                   cliente_id, cliente_codigo, cliente_nome, cliente_cpf_cnpj,
                   vendedor_id, vendedor_nome, transportadora_id, transportadora_nome,
                   tipo_pedido, tipo_frete, condicao_pagamento, tabela_preco, moeda,
                   data_emissao, data_validade, data_entrega,
                   revisao, motivo_perda, concorrente_perda, valor_concorrente,
                   pedido_gerado_id, pedido_gerado_numero,
                   valor_produtos, percentual_desconto, valor_desconto, valor_frete,
                   valor_seguro, valor_outras, valor_ipi, valor_icms_st, valor_total,
                   entrega_cep, entrega_logradouro, entrega_numero, entrega_complemento,
                   entrega_bairro, entrega_cidade, entrega_uf,
                   status, observacao, observacao_interna,
                   created_at, updated_at, criado_por, alterado_por
            FROM orcamentos WHERE empresa_id = @empresaId ORDER BY numero DESC";

            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@empresaId", empresaId);
            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
                lista.Add(MapearOrcamento(reader));

            return lista;
        }

        /// <summary>
        /// Filters on cliente_id alone, with no empresa_id condition, so quotations for this client
        /// from every company come back together, highest number first and without items.
        /// </summary>
        public async Task<IEnumerable<Orcamento>> ListarPorCliente(Guid clienteId)
        {
            var lista = new List<Orcamento>();
            await using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            const string sql = @"
            SELECT id, numero, empresa_id,
                   cliente_id, cliente_codigo, cliente_nome, cliente_cpf_cnpj,
                   vendedor_id, vendedor_nome, transportadora_id, transportadora_nome,
                   tipo_pedido, tipo_frete, condicao_pagamento, tabela_preco, moeda,
                   data_emissao, data_validade, data_entrega,
                   revisao, motivo_perda, concorrente_perda, valor_concorrente,
                   pedido_gerado_id, pedido_gerado_numero,
                   valor_produtos, percentual_desconto, valor_desconto, valor_frete,
                   valor_seguro, valor_outras, valor_ipi, valor_icms_st, valor_total,
                   entrega_cep, entrega_logradouro, entrega_numero, entrega_complemento,
                   entrega_bairro, entrega_cidade, entrega_uf,
                   status, observacao, observacao_interna,
                   created_at, updated_at, criado_por, alterado_por
            FROM orcamentos WHERE cliente_id = @clienteId ORDER BY numero DESC";

            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@clienteId", clienteId);
            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
                lista.Add(MapearOrcamento(reader));

            return lista;
        }

        public async Task<IEnumerable<Orcamento>> ListarPorStatus(string status)
        {
            var lista = new List<Orcamento>();
            await using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            // Two queries share the same column list and ordering; they differ only in whether a
            // WHERE status = @status clause is present.
            string sql = status == "todos" ? @"
            SELECT id, numero, empresa_id,
                   cliente_id, cliente_codigo, cliente_nome, cliente_cpf_cnpj,
                   vendedor_id, vendedor_nome, transportadora_id, transportadora_nome,
                   tipo_pedido, tipo_frete, condicao_pagamento, tabela_preco, moeda,
                   data_emissao, data_validade, data_entrega,
                   revisao, motivo_perda, concorrente_perda, valor_concorrente,
                   pedido_gerado_id, pedido_gerado_numero,
                   valor_produtos, percentual_desconto, valor_desconto, valor_frete,
                   valor_seguro, valor_outras, valor_ipi, valor_icms_st, valor_total,
                   entrega_cep, entrega_logradouro, entrega_numero, entrega_complemento,
                   entrega_bairro, entrega_cidade, entrega_uf,
                   status, observacao, observacao_interna,
                   created_at, updated_at, criado_por, alterado_por
            FROM orcamentos ORDER BY numero DESC" : @"
            SELECT id, numero, empresa_id,
                   cliente_id, cliente_codigo, cliente_nome, cliente_cpf_cnpj,
                   vendedor_id, vendedor_nome, transportadora_id, transportadora_nome,
                   tipo_pedido, tipo_frete, condicao_pagamento, tabela_preco, moeda,
                   data_emissao, data_validade, data_entrega,
                   revisao, motivo_perda, concorrente_perda, valor_concorrente,
                   pedido_gerado_id, pedido_gerado_numero,
                   valor_produtos, percentual_desconto, valor_desconto, valor_frete,
                   valor_seguro, valor_outras, valor_ipi, valor_icms_st, valor_total,
                   entrega_cep, entrega_logradouro, entrega_numero, entrega_complemento,
                   entrega_bairro, entrega_cidade, entrega_uf,
                   status, observacao, observacao_interna,
                   created_at, updated_at, criado_por, alterado_por
            FROM orcamentos WHERE status = @status ORDER BY numero DESC";

            await using var cmd = new NpgsqlCommand(sql, conn);
            if (status != "todos") cmd.Parameters.AddWithValue("@status", status);
            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
                lista.Add(MapearOrcamento(reader));

            return lista;
        }

        /// <summary>
        /// Returns the full quotation, header plus items, or null when no row has this id; the item
        /// list is fetched by a second query on a separate connection.
        /// </summary>
        public async Task<Orcamento?> BuscarPorId(Guid id)
        {
            await using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            const string sql = @"
            SELECT id, numero, empresa_id,
                   cliente_id, cliente_codigo, cliente_nome, cliente_cpf_cnpj,
                   vendedor_id, vendedor_nome, transportadora_id, transportadora_nome,
                   tipo_pedido, tipo_frete, condicao_pagamento, tabela_preco, moeda,
                   data_emissao, data_validade, data_entrega,
                   revisao, motivo_perda, concorrente_perda, valor_concorrente,
                   pedido_gerado_id, pedido_gerado_numero,
                   valor_produtos, percentual_desconto, valor_desconto, valor_frete,
                   valor_seguro, valor_outras, valor_ipi, valor_icms_st, valor_total,
                   entrega_cep, entrega_logradouro, entrega_numero, entrega_complemento,
                   entrega_bairro, entrega_cidade, entrega_uf,
                   status, observacao, observacao_interna,
                   created_at, updated_at, criado_por, alterado_por
            FROM orcamentos WHERE id = @id";

            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@id", id);
            await using var reader = await cmd.ExecuteReaderAsync();

            // A missing id returns null at once, so the item query runs only when a header was
            // found.
            if (!await reader.ReadAsync()) return null;
            var orc = MapearOrcamento(reader);
            // Closes the reader before the item lookup runs; the mapped header is already a plain
            // object, so nothing more is read from this result set.
            await reader.CloseAsync();

            // Items are wrapped in an ObservableCollection and come in the order
            // ListarItensPorOrcamento returns them, sorted by the item column.
            orc.Itens = new System.Collections.ObjectModel.ObservableCollection<OrcamentoItem>(
                await ListarItensPorOrcamento(id));

            return orc;
        }

        /// <summary>
        /// Finds the quotation that points to a given sales order. Only the header is mapped and
        /// Itens is not filled here. If several rows share the same pedido_gerado_id, only the
        /// first row read is returned, and the query has no ORDER BY.
        /// </summary>
        public async Task<Orcamento?> BuscarPorPedidoGeradoId(Guid pedidoVendaId)
        {
            await using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            const string sql = @"
            SELECT id, numero, empresa_id,
                   cliente_id, cliente_codigo, cliente_nome, cliente_cpf_cnpj,
                   vendedor_id, vendedor_nome, transportadora_id, transportadora_nome,
                   tipo_pedido, tipo_frete, condicao_pagamento, tabela_preco, moeda,
                   data_emissao, data_validade, data_entrega,
                   revisao, motivo_perda, concorrente_perda, valor_concorrente,
                   pedido_gerado_id, pedido_gerado_numero,
                   valor_produtos, percentual_desconto, valor_desconto, valor_frete,
                   valor_seguro, valor_outras, valor_ipi, valor_icms_st, valor_total,
                   entrega_cep, entrega_logradouro, entrega_numero, entrega_complemento,
                   entrega_bairro, entrega_cidade, entrega_uf,
                   status, observacao, observacao_interna,
                   created_at, updated_at, criado_por, alterado_por
            FROM orcamentos WHERE pedido_gerado_id = @pedidoId";

            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@pedidoId", pedidoVendaId);
            await using var reader = await cmd.ExecuteReaderAsync();

            if (!await reader.ReadAsync()) return null;
            return MapearOrcamento(reader);
        }

        /// <summary>
        /// Quotation numbers are looked up together with the company, since the numbering produced
        /// by ObterProximoNumero restarts for each empresa_id.
        /// </summary>
        public async Task<Orcamento?> BuscarPorNumero(int numero, Guid empresaId)
        {
            await using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            const string sql = @"
            SELECT id, numero, empresa_id,
                   cliente_id, cliente_codigo, cliente_nome, cliente_cpf_cnpj,
                   vendedor_id, vendedor_nome, transportadora_id, transportadora_nome,
                   tipo_pedido, tipo_frete, condicao_pagamento, tabela_preco, moeda,
                   data_emissao, data_validade, data_entrega,
                   revisao, motivo_perda, concorrente_perda, valor_concorrente,
                   pedido_gerado_id, pedido_gerado_numero,
                   valor_produtos, percentual_desconto, valor_desconto, valor_frete,
                   valor_seguro, valor_outras, valor_ipi, valor_icms_st, valor_total,
                   entrega_cep, entrega_logradouro, entrega_numero, entrega_complemento,
                   entrega_bairro, entrega_cidade, entrega_uf,
                   status, observacao, observacao_interna,
                   created_at, updated_at, criado_por, alterado_por
            FROM orcamentos WHERE numero = @numero AND empresa_id = @empresaId";

            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@numero", numero);
            cmd.Parameters.AddWithValue("@empresaId", empresaId);
            await using var reader = await cmd.ExecuteReaderAsync();

            if (!await reader.ReadAsync()) return null;
            var orc = MapearOrcamento(reader);
            await reader.CloseAsync();

            // Uses the id read from the row, because the caller supplied only the number and
            // company.
            orc.Itens = new System.Collections.ObjectModel.ObservableCollection<OrcamentoItem>(
                await ListarItensPorOrcamento(orc.Id));

            return orc;
        }

        /// <summary>
        /// Computes the next quotation number for one company as the current maximum plus one;
        /// nothing is reserved or written, so the number is only claimed when a row using it is
        /// inserted.
        /// </summary>
        public async Task<int> ObterProximoNumero(Guid empresaId)
        {
            await using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            // COALESCE turns the NULL that MAX yields over zero rows into 0. A company with no
            // quotations gets 1; one whose highest number is 41 gets 42.
            const string sql = @"SELECT COALESCE(MAX(numero), 0) + 1
                                 FROM orcamentos WHERE empresa_id = @empresaId";
            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@empresaId", empresaId);

            var result = await cmd.ExecuteScalarAsync();
            // The scalar is taken directly when the driver returns an int; any other numeric type,
            // such as a 64-bit integer, goes through Convert.ToInt32.
            return result is int num ? num : Convert.ToInt32(result);
        }

        /// <summary>
        /// Inserts the header and then every item in orc.Itens in one transaction, so either all
        /// rows are written or none are. It returns true on success; a failure does not return
        /// false but rethrows after the rollback.
        /// </summary>
        public async Task<bool> Inserir(Orcamento orc)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // The transaction is passed to every command below; a command created without it on
            // this connection would not be part of the same unit of work.
            using var transaction = await conn.BeginTransactionAsync();
            try
            {
                const string sql = @"
                    INSERT INTO orcamentos (
                        id, numero, empresa_id,
                        cliente_id, cliente_codigo, cliente_nome, cliente_cpf_cnpj,
                        vendedor_id, vendedor_nome, transportadora_id, transportadora_nome,
                        tipo_pedido, tipo_frete, condicao_pagamento, tabela_preco, moeda,
                        data_emissao, data_validade, data_entrega,
                        revisao, motivo_perda, concorrente_perda, valor_concorrente,
                        valor_produtos, percentual_desconto, valor_desconto, valor_frete,
                        valor_seguro, valor_outras, valor_ipi, valor_icms_st, valor_total,
                        entrega_cep, entrega_logradouro, entrega_numero, entrega_complemento,
                        entrega_bairro, entrega_cidade, entrega_uf,
                        status, observacao, observacao_interna,
                        created_at, criado_por
                    ) VALUES (
                        @id, @numero, @empresaId,
                        @clienteId, @clienteCodigo, @clienteNome, @clienteCpfCnpj,
                        @vendedorId, @vendedorNome, @transportadoraId, @transportadoraNome,
                        @tipoPedido, @tipoFrete, @condicaoPagamento, @tabelaPreco, @moeda,
                        @dataEmissao, @dataValidade, @dataEntrega,
                        @revisao, @motivoPerda, @concorrentePerda, @valorConcorrente,
                        @valorProdutos, @percentualDesconto, @valorDesconto, @valorFrete,
                        @valorSeguro, @valorOutras, @valorIpi, @valorIcmsSt, @valorTotal,
                        @entregaCep, @entregaLogradouro, @entregaNumero, @entregaComplemento,
                        @entregaBairro, @entregaCidade, @entregaUf,
                        @status, @observacao, @observacaoInterna,
                        @createdAt, @criadoPor
                    )";

                await using (var cmd = new NpgsqlCommand(sql, conn, transaction))
                {
                    // Binds every header parameter, including @createdAt, which falls back to the
                    // current local time when CreatedAt is null. The insert leaves updated_at,
                    // alterado_por and the generated-order columns to the table's own defaults.
                    AdicionarParametros(cmd, orc);
                    await cmd.ExecuteNonQueryAsync();
                }

                // Each item's OrcamentoId is overwritten with the header id before insertion, so
                // the caller's item objects end up pointing to this quotation whatever they held
                // before.
                foreach (var i in orc.Itens)
                {
                    i.OrcamentoId = orc.Id;
                    await InserirItemInterno(conn, transaction, i);
                }

                await transaction.CommitAsync();
                return true;
            }
            catch { await transaction.RollbackAsync(); throw; }
        }

        /// <summary>
        /// Rewrites the header and replaces all of its items in one transaction. It returns true
        /// whenever no exception occurs, even if no header row matched orc.Id.
        /// </summary>
        public async Task<bool> Atualizar(Orcamento orc)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            using var transaction = await conn.BeginTransactionAsync();
            try
            {
                // The SET list leaves numero, empresa_id, created_at, criado_por, pedido_gerado_id
                // and pedido_gerado_numero untouched. AdicionarParametros still binds @numero,
                // @empresaId, @createdAt and @criadoPor, but this statement does not use them.
                const string sql = @"
                    UPDATE orcamentos SET
                        cliente_id = @clienteId, cliente_codigo = @clienteCodigo,
                        cliente_nome = @clienteNome, cliente_cpf_cnpj = @clienteCpfCnpj,
                        vendedor_id = @vendedorId, vendedor_nome = @vendedorNome,
                        transportadora_id = @transportadoraId, transportadora_nome = @transportadoraNome,
                        tipo_pedido = @tipoPedido, tipo_frete = @tipoFrete,
                        condicao_pagamento = @condicaoPagamento, tabela_preco = @tabelaPreco, moeda = @moeda,
                        data_emissao = @dataEmissao, data_validade = @dataValidade, data_entrega = @dataEntrega,
                        revisao = @revisao, motivo_perda = @motivoPerda,
                        concorrente_perda = @concorrentePerda, valor_concorrente = @valorConcorrente,
                        valor_produtos = @valorProdutos, percentual_desconto = @percentualDesconto,
                        valor_desconto = @valorDesconto, valor_frete = @valorFrete,
                        valor_seguro = @valorSeguro, valor_outras = @valorOutras,
                        valor_ipi = @valorIpi, valor_icms_st = @valorIcmsSt, valor_total = @valorTotal,
                        entrega_cep = @entregaCep, entrega_logradouro = @entregaLogradouro,
                        entrega_numero = @entregaNumero, entrega_complemento = @entregaComplemento,
                        entrega_bairro = @entregaBairro, entrega_cidade = @entregaCidade, entrega_uf = @entregaUf,
                        status = @status, observacao = @observacao, observacao_interna = @observacaoInterna,
                        updated_at = @updatedAt, alterado_por = @alteradoPor
                    WHERE id = @id";

                await using (var cmd = new NpgsqlCommand(sql, conn, transaction))
                {
                    AdicionarParametros(cmd, orc);
                    // A value already on the object, such as one read back by MapearOrcamento, is
                    // written back unchanged; only a null UpdatedAt gets the current local time.
                    cmd.Parameters.AddWithValue("@updatedAt", orc.UpdatedAt ?? DateTime.Now);
                    // A null AlteradoPor writes SQL NULL, unlike AlterarStatus, which keeps the
                    // stored user when none is given.
                    cmd.Parameters.AddWithValue("@alteradoPor", (object?)orc.AlteradoPor ?? DBNull.Value);
                    await cmd.ExecuteNonQueryAsync();
                }

                // Items are replaced rather than matched: every stored item of this quotation is
                // deleted first, so an item missing from orc.Itens is gone after commit, and an
                // empty Itens leaves the quotation with no items.
                const string sqlDel = @"DELETE FROM orcamentos_itens WHERE orcamento_id = @id";
                await using (var cmdDel = new NpgsqlCommand(sqlDel, conn, transaction))
                {
                    cmdDel.Parameters.AddWithValue("@id", orc.Id);
                    await cmdDel.ExecuteNonQueryAsync();
                }

                // Reinsertion keeps each item's existing Id when it is non-empty, so ids held
                // elsewhere stay valid across an update; items with an empty Id get a new Guid
                // that is not copied back to the object.
                foreach (var i in orc.Itens)
                {
                    i.OrcamentoId = orc.Id;
                    await InserirItemInterno(conn, transaction, i);
                }

                await transaction.CommitAsync();
                return true;
            }
            catch { await transaction.RollbackAsync(); throw; }
        }

        /// <summary>
        /// Sets a new status and timestamp on one quotation and returns true when a row was
        /// changed. It is used both by callers directly and by ConverterEmPedido to mark a
        /// quotation "convertido".
        /// </summary>
        public async Task<bool> AlterarStatus(Guid id, string novoStatus, string? motivo = null, string? usuario = null)
        {
            await using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            // COALESCE means a null argument keeps the stored value. With motivo null,
            // motivo_perda stays as it was; with motivo "preço", it becomes "preço". alterado_por
            // follows the same rule with usuario.
            const string sql = @"
            UPDATE orcamentos SET status = @status, motivo_perda = COALESCE(@motivo, motivo_perda),
                                  updated_at = @now, alterado_por = COALESCE(@usuario, alterado_por)
            WHERE id = @id";

            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@status", novoStatus);
            cmd.Parameters.AddWithValue("@motivo", (object?)motivo ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@now", DateTime.Now);
            cmd.Parameters.AddWithValue("@usuario", (object?)usuario ?? DBNull.Value);
            // Returns false only when no row has this id; the new status text is not checked
            // against any list.
            return await cmd.ExecuteNonQueryAsync() > 0;
        }

        /// <summary>
        /// Deletes a quotation only while its status is "rascunho" or "perdido"; for any other
        /// status, or an unknown id, nothing is deleted and false is returned. Item rows are not
        /// deleted by this statement.
        /// </summary>
        public async Task<bool> Excluir(Guid id)
        {
            await using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // The status condition is part of the DELETE itself, so the check and the removal
            // happen in one statement.
            const string sql = @"DELETE FROM orcamentos WHERE id = @id AND status IN ('rascunho','perdido')";
            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@id", id);
            return await cmd.ExecuteNonQueryAsync() > 0;
        }

        /// <summary>
        /// Clears the two columns that ConverterEmPedido fills and puts the status back to
        /// "aprovado", whatever the current status is. It returns true when a row was updated.
        /// </summary>
        public async Task<bool> DesvincularPedidoGerado(Guid orcamentoId, string? usuario = null)
        {
            await using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // As in AlterarStatus, a null usuario keeps the stored alterado_por.
            const string sql = @"
                UPDATE orcamentos
                SET pedido_gerado_id = NULL, pedido_gerado_numero = NULL,
                    status = 'aprovado', updated_at = @now, alterado_por = COALESCE(@usuario, alterado_por)
                WHERE id = @id";
            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@id", orcamentoId);
            cmd.Parameters.AddWithValue("@now", DateTime.Now);
            cmd.Parameters.AddWithValue("@usuario", (object?)usuario ?? DBNull.Value);
            return await cmd.ExecuteNonQueryAsync() > 0;
        }

        #endregion

        #region Itens

        /// <summary>
        /// Inserts one item in its own transaction. OrcamentoId is taken from the item as given, so
        /// the caller must set it; unlike Inserir and Atualizar, nothing stamps it here.
        /// </summary>
        public async Task<bool> InserirItem(OrcamentoItem item)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            using var transaction = await conn.BeginTransactionAsync();
            try
            {
                // A single insert wrapped in a transaction so it follows the same commit and
                // rollback path as the other write methods.
                await InserirItemInterno(conn, transaction, item);
                await transaction.CommitAsync();
                return true;
            }
            catch { await transaction.RollbackAsync(); throw; }
        }

        /// <summary>
        /// Writes one item row using the caller's connection and transaction, so it commits or
        /// rolls back together with whatever the caller runs in that transaction. It neither opens
        /// nor commits anything itself.
        /// </summary>
        private async Task InserirItemInterno(NpgsqlConnection conn, NpgsqlTransaction transaction, OrcamentoItem item)
        {
            const string sql = @"
                INSERT INTO orcamentos_itens (
                    id, orcamento_id, item,
                    produto_id, produto_codigo, produto_nome, unidade,
                    quantidade,
                    preco_unitario, preco_tabela, percentual_desconto, valor_desconto, valor_total,
                    cfop, ncm, cst_icms, aliquota_icms, valor_icms, aliquota_ipi, valor_ipi,
                    armazem, data_entrega, status_item, observacao, created_at
                ) VALUES (
                    @id, @orcamentoId, @item,
                    @produtoId, @produtoCodigo, @produtoNome, @unidade,
                    @quantidade,
                    @precoUnitario, @precoTabela, @percentualDesconto, @valorDesconto, @valorTotal,
                    @cfop, @ncm, @cstIcms, @aliquotaIcms, @valorIcms, @aliquotaIpi, @valorIpi,
                    @armazem, @dataEntrega, @statusItem, @observacao, @createdAt
                )";

            await using var cmd = new NpgsqlCommand(sql, conn, transaction);
            // An empty Id gets a fresh Guid for the row only; the item object keeps Guid.Empty, so
            // its stored id is unknown to the caller until the items are read back.
            cmd.Parameters.AddWithValue("@id", item.Id == Guid.Empty ? Guid.NewGuid() : item.Id);
            cmd.Parameters.AddWithValue("@orcamentoId", item.OrcamentoId);
            cmd.Parameters.AddWithValue("@item", item.Item);
            cmd.Parameters.AddWithValue("@produtoId", item.ProdutoId);
            cmd.Parameters.AddWithValue("@produtoCodigo", item.ProdutoCodigo);
            cmd.Parameters.AddWithValue("@produtoNome", item.ProdutoNome);
            cmd.Parameters.AddWithValue("@unidade", item.Unidade);
            cmd.Parameters.AddWithValue("@quantidade", item.Quantidade);
            cmd.Parameters.AddWithValue("@precoUnitario", item.PrecoUnitario);
            cmd.Parameters.AddWithValue("@precoTabela", item.PrecoTabela);
            cmd.Parameters.AddWithValue("@percentualDesconto", item.PercentualDesconto);
            cmd.Parameters.AddWithValue("@valorDesconto", item.ValorDesconto);
            cmd.Parameters.AddWithValue("@valorTotal", item.ValorTotal);
            cmd.Parameters.AddWithValue("@cfop", (object?)item.Cfop ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ncm", (object?)item.Ncm ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@cstIcms", (object?)item.CstIcms ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@aliquotaIcms", item.AliquotaIcms);
            cmd.Parameters.AddWithValue("@valorIcms", item.ValorIcms);
            cmd.Parameters.AddWithValue("@aliquotaIpi", item.AliquotaIpi);
            cmd.Parameters.AddWithValue("@valorIpi", item.ValorIpi);
            cmd.Parameters.AddWithValue("@armazem", (object?)item.Armazem ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@dataEntrega", (object?)item.DataEntrega ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@statusItem", item.StatusItem);
            cmd.Parameters.AddWithValue("@observacao", (object?)item.Observacao ?? DBNull.Value);
            // A null CreatedAt becomes the current local time. An item read back by MapearItem
            // keeps its original created_at when Atualizar reinserts it.
            cmd.Parameters.AddWithValue("@createdAt", item.CreatedAt ?? DateTime.Now);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Deletes the stored row with this id and runs the same insert that InserirItem uses,
        /// both inside its own transaction.
        /// </summary>
        public async Task<bool> AtualizarItem(OrcamentoItem item)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            using var t = await conn.BeginTransactionAsync();
            try
            {
                // Deleting by item.Id when the id is Guid.Empty removes nothing. In that case
                // InserirItemInterno then generates a new id, so the call adds a row instead of
                // replacing one.
                await using (var cmdDel = new NpgsqlCommand(@"DELETE FROM orcamentos_itens WHERE id = @id", conn, t))
                {
                    cmdDel.Parameters.AddWithValue("@id", item.Id);
                    await cmdDel.ExecuteNonQueryAsync();
                }
                // The insert uses the same transaction as the delete, so if the insert fails the
                // deleted row is restored by the rollback.
                await InserirItemInterno(conn, t, item); await t.CommitAsync(); return true;
            }
            catch { await t.RollbackAsync(); throw; }
        }

        /// <summary>
        /// Returns true when a row with this id existed and was deleted, false when none matched.
        /// </summary>
        public async Task<bool> RemoverItem(Guid itemId)
        {
            await using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            const string sql = @"DELETE FROM orcamentos_itens WHERE id = @id";
            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@id", itemId);
            return await cmd.ExecuteNonQueryAsync() > 0;
        }

        /// <summary>
        /// Returns true in every case that does not throw, including a quotation that had no items,
        /// because the deleted-row count is ignored.
        /// </summary>
        public async Task<bool> RemoverTodosItens(Guid orcamentoId)
        {
            await using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            const string sql = @"DELETE FROM orcamentos_itens WHERE orcamento_id = @id";
            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@id", orcamentoId);
            await cmd.ExecuteNonQueryAsync();
            return true;
        }

        /// <summary>
        /// Loads all items of one quotation on its own connection. BuscarPorId and BuscarPorNumero
        /// call it after closing their header reader.
        /// </summary>
        public async Task<IEnumerable<OrcamentoItem>> ListarItensPorOrcamento(Guid orcamentoId)
        {
            var lista = new List<OrcamentoItem>();
            await using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            // MapearItem reads item as a string, so this ORDER BY sorts it as text: codes "2" and
            // "10" come back as "10", "2", while zero-padded codes such as "002" and "010" keep
            // numeric order.
            const string sql = @"
            SELECT id, orcamento_id, item,
                   produto_id, produto_codigo, produto_nome, unidade,
                   quantidade,
                   preco_unitario, preco_tabela, percentual_desconto, valor_desconto, valor_total,
                   cfop, ncm, cst_icms, aliquota_icms, valor_icms, aliquota_ipi, valor_ipi,
                   armazem, data_entrega, status_item, observacao, created_at
            FROM orcamentos_itens WHERE orcamento_id = @orcamentoId ORDER BY item";

            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@orcamentoId", orcamentoId);
            await using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
                lista.Add(MapearItem(reader));

            return lista;
        }

        #endregion

        #region Converter em Pedido

        /// <summary>
        /// Turns a quotation into a new sales order and returns it, or null when the quotation does
        /// not exist or the order repository reports failure. The quotation's current status is not
        /// checked here.
        /// </summary>
        public async Task<PedidoVenda?> ConverterEmPedido(Guid orcamentoId, string usuario)
        {
            // BuscarPorId is used rather than a header-only query because the order items are
            // built from orc.Itens.
            var orc = await BuscarPorId(orcamentoId);
            if (orc == null) return null;

            // The order number comes from the order repository for the same company, so it follows
            // the order numbering and not the quotation numbering.
            var numeroPedido = await _pedidoRepo.ObterProximoNumero(orc.EmpresaId);

            // Header fields are copied across, except that DataEmissao becomes today, Status is
            // "aberto" and CriadoPor is the converting user. DataValidade, Revisao, the loss
            // fields and the quotation's own ObservacaoInterna are not carried over. Instead
            // ObservacaoInterna records the source: Numero 42 with Revisao 3 gives "Gerado do
            // Orçamento ORC-000042 (Rev. 03)". The totals are copied as stored and are not
            // recalculated from the items kept below.
            var pedido = new PedidoVenda
            {
                Id = Guid.NewGuid(),
                Numero = numeroPedido,
                EmpresaId = orc.EmpresaId,
                ClienteId = orc.ClienteId,
                ClienteCodigo = orc.ClienteCodigo,
                ClienteNome = orc.ClienteNome,
                ClienteCpfCnpj = orc.ClienteCpfCnpj,
                VendedorId = orc.VendedorId,
                VendedorNome = orc.VendedorNome,
                TransportadoraId = orc.TransportadoraId,
                TransportadoraNome = orc.TransportadoraNome,
                TipoPedido = orc.TipoPedido,
                TipoFrete = orc.TipoFrete,
                CondicaoPagamento = orc.CondicaoPagamento,
                TabelaPreco = orc.TabelaPreco,
                Moeda = orc.Moeda,
                DataEmissao = DateTime.Today,
                DataEntrega = orc.DataEntrega,
                ValorProdutos = orc.ValorProdutos,
                PercentualDesconto = orc.PercentualDesconto,
                ValorDesconto = orc.ValorDesconto,
                ValorFrete = orc.ValorFrete,
                ValorSeguro = orc.ValorSeguro,
                ValorOutras = orc.ValorOutras,
                ValorIpi = orc.ValorIpi,
                ValorIcmsSt = orc.ValorIcmsSt,
                ValorTotal = orc.ValorTotal,
                EntregaCep = orc.EntregaCep,
                EntregaLogradouro = orc.EntregaLogradouro,
                EntregaNumero = orc.EntregaNumero,
                EntregaComplemento = orc.EntregaComplemento,
                EntregaBairro = orc.EntregaBairro,
                EntregaCidade = orc.EntregaCidade,
                EntregaUf = orc.EntregaUf,
                Observacao = orc.Observacao,
                ObservacaoInterna = $"Gerado do Orçamento ORC-{orc.Numero:D6} (Rev. {orc.Revisao:D2})",
                Status = "aberto",
                CreatedAt = DateTime.Now,
                CriadoPor = usuario
            };

            // Each quotation item not cancelled becomes an order item with a fresh id, the same
            // item code and prices, and status "pendente". The item's own observation is not copied.
            foreach (var itemOrc in orc.Itens.Where(i => i.StatusItem != "cancelado"))
            {
                pedido.Itens.Add(new PedidoVendaItem
                {
                    Id = Guid.NewGuid(),
                    PedidoVendaId = pedido.Id,
                    Item = itemOrc.Item,
                    ProdutoId = itemOrc.ProdutoId,
                    ProdutoCodigo = itemOrc.ProdutoCodigo,
                    ProdutoNome = itemOrc.ProdutoNome,
                    Unidade = itemOrc.Unidade,
                    Quantidade = itemOrc.Quantidade,
                    PrecoUnitario = itemOrc.PrecoUnitario,
                    PrecoTabela = itemOrc.PrecoTabela,
                    PercentualDesconto = itemOrc.PercentualDesconto,
                    ValorDesconto = itemOrc.ValorDesconto,
                    ValorTotal = itemOrc.ValorTotal,
                    Cfop = itemOrc.Cfop,
                    Ncm = itemOrc.Ncm,
                    CstIcms = itemOrc.CstIcms,
                    AliquotaIcms = itemOrc.AliquotaIcms,
                    ValorIcms = itemOrc.ValorIcms,
                    AliquotaIpi = itemOrc.AliquotaIpi,
                    ValorIpi = itemOrc.ValorIpi,
                    Armazem = itemOrc.Armazem,
                    DataEntrega = itemOrc.DataEntrega,
                    StatusItem = "pendente",
                    CreatedAt = DateTime.Now
                });
            }

            // The order and its items are saved by the order repository; a false result returns
            // null before the quotation is touched.
            var sucesso = await _pedidoRepo.Inserir(pedido);
            if (!sucesso) return null;

            // Status change and the order link below are two separate statements, each run on its
            // own connection after the order already exists; the status is set first.
            await AlterarStatus(orcamentoId, "convertido", null, usuario);

            // The link columns are written by their own UPDATE because AlterarStatus only touches
            // status, motivo_perda, updated_at and alterado_por.
            await using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            const string sql = @"UPDATE orcamentos SET pedido_gerado_id = @pedidoId, pedido_gerado_numero = @pedidoNum WHERE id = @id";
            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@pedidoId", pedido.Id);
            cmd.Parameters.AddWithValue("@pedidoNum", pedido.Numero);
            cmd.Parameters.AddWithValue("@id", orcamentoId);
            await cmd.ExecuteNonQueryAsync();

            // Returns the in-memory order that was passed to the order repository, with the ids
            // and number assigned above.
            return pedido;
        }

        #endregion

        #region Helpers de Mapeamento

        /// <summary>
        /// Builds an Orcamento from the current reader row. Columns are located by name through
        /// GetOrdinal, so the SELECT column order does not matter but every named column must be
        /// present. Fields read with the plain getters throw on a NULL value; the nullable ones go
        /// through the helpers below. data_validade and data_entrega lose their time part, while
        /// data_emissao is read with its time and created_at and updated_at keep theirs.
        /// </summary>
        private Orcamento MapearOrcamento(NpgsqlDataReader r) => new()
        {
            Id = r.GetGuid(r.GetOrdinal("id")),
            Numero = r.GetInt32(r.GetOrdinal("numero")),
            EmpresaId = r.GetGuid(r.GetOrdinal("empresa_id")),
            ClienteId = r.GetGuid(r.GetOrdinal("cliente_id")),
            ClienteCodigo = r.GetInt32(r.GetOrdinal("cliente_codigo")),
            ClienteNome = r.GetString(r.GetOrdinal("cliente_nome")),
            ClienteCpfCnpj = GetNullableString(r, "cliente_cpf_cnpj"),
            VendedorId = GetNullableGuid(r, "vendedor_id"),
            VendedorNome = GetNullableString(r, "vendedor_nome"),
            TransportadoraId = GetNullableGuid(r, "transportadora_id"),
            TransportadoraNome = GetNullableString(r, "transportadora_nome"),
            TipoPedido = r.GetString(r.GetOrdinal("tipo_pedido")),
            TipoFrete = r.GetString(r.GetOrdinal("tipo_frete")),
            CondicaoPagamento = GetNullableString(r, "condicao_pagamento"),
            TabelaPreco = GetNullableString(r, "tabela_preco"),
            Moeda = r.GetString(r.GetOrdinal("moeda")),
            DataEmissao = r.GetDateTime(r.GetOrdinal("data_emissao")),
            DataValidade = GetNullableDate(r, "data_validade"),
            DataEntrega = GetNullableDate(r, "data_entrega"),
            Revisao = r.GetInt32(r.GetOrdinal("revisao")),
            MotivoPerda = GetNullableString(r, "motivo_perda"),
            ConcorrentePerda = GetNullableString(r, "concorrente_perda"),
            ValorConcorrente = GetNullableDecimal(r, "valor_concorrente"),
            PedidoGeradoId = GetNullableGuid(r, "pedido_gerado_id"),
            PedidoGeradoNumero = GetNullableInt(r, "pedido_gerado_numero"),
            ValorProdutos = r.GetDecimal(r.GetOrdinal("valor_produtos")),
            PercentualDesconto = r.GetDecimal(r.GetOrdinal("percentual_desconto")),
            ValorDesconto = r.GetDecimal(r.GetOrdinal("valor_desconto")),
            ValorFrete = r.GetDecimal(r.GetOrdinal("valor_frete")),
            ValorSeguro = r.GetDecimal(r.GetOrdinal("valor_seguro")),
            ValorOutras = r.GetDecimal(r.GetOrdinal("valor_outras")),
            ValorIpi = r.GetDecimal(r.GetOrdinal("valor_ipi")),
            ValorIcmsSt = r.GetDecimal(r.GetOrdinal("valor_icms_st")),
            ValorTotal = r.GetDecimal(r.GetOrdinal("valor_total")),
            EntregaCep = GetNullableString(r, "entrega_cep"),
            EntregaLogradouro = GetNullableString(r, "entrega_logradouro"),
            EntregaNumero = GetNullableString(r, "entrega_numero"),
            EntregaComplemento = GetNullableString(r, "entrega_complemento"),
            EntregaBairro = GetNullableString(r, "entrega_bairro"),
            EntregaCidade = GetNullableString(r, "entrega_cidade"),
            EntregaUf = GetNullableString(r, "entrega_uf"),
            Status = r.GetString(r.GetOrdinal("status")),
            Observacao = GetNullableString(r, "observacao"),
            ObservacaoInterna = GetNullableString(r, "observacao_interna"),
            CreatedAt = GetNullableDateTime(r, "created_at"),
            UpdatedAt = GetNullableDateTime(r, "updated_at"),
            CriadoPor = GetNullableString(r, "criado_por"),
            AlteradoPor = GetNullableString(r, "alterado_por"),
        };

        /// <summary>
        /// Builds an OrcamentoItem from the current reader row by column name. The non-nullable
        /// getters throw if the database holds NULL in those columns; data_entrega is cut to its
        /// date and created_at keeps its time.
        /// </summary>
        private OrcamentoItem MapearItem(NpgsqlDataReader r) => new()
        {
            Id = r.GetGuid(r.GetOrdinal("id")),
            OrcamentoId = r.GetGuid(r.GetOrdinal("orcamento_id")),
            Item = r.GetString(r.GetOrdinal("item")),
            ProdutoId = r.GetGuid(r.GetOrdinal("produto_id")),
            ProdutoCodigo = r.GetString(r.GetOrdinal("produto_codigo")),
            ProdutoNome = r.GetString(r.GetOrdinal("produto_nome")),
            Unidade = r.GetString(r.GetOrdinal("unidade")),
            Quantidade = r.GetDecimal(r.GetOrdinal("quantidade")),
            PrecoUnitario = r.GetDecimal(r.GetOrdinal("preco_unitario")),
            PrecoTabela = r.GetDecimal(r.GetOrdinal("preco_tabela")),
            PercentualDesconto = r.GetDecimal(r.GetOrdinal("percentual_desconto")),
            ValorDesconto = r.GetDecimal(r.GetOrdinal("valor_desconto")),
            ValorTotal = r.GetDecimal(r.GetOrdinal("valor_total")),
            Cfop = GetNullableString(r, "cfop"),
            Ncm = GetNullableString(r, "ncm"),
            CstIcms = GetNullableString(r, "cst_icms"),
            AliquotaIcms = r.GetDecimal(r.GetOrdinal("aliquota_icms")),
            ValorIcms = r.GetDecimal(r.GetOrdinal("valor_icms")),
            AliquotaIpi = r.GetDecimal(r.GetOrdinal("aliquota_ipi")),
            ValorIpi = r.GetDecimal(r.GetOrdinal("valor_ipi")),
            Armazem = GetNullableString(r, "armazem"),
            DataEntrega = GetNullableDate(r, "data_entrega"),
            StatusItem = r.GetString(r.GetOrdinal("status_item")),
            Observacao = GetNullableString(r, "observacao"),
            CreatedAt = GetNullableDateTime(r, "created_at"),
        };

        /// <summary>
        /// Binds the full header parameter set used by both the insert and the update. Each
        /// nullable property is sent as DBNull.Value when null so the column receives SQL NULL.
        /// </summary>
        private void AdicionarParametros(NpgsqlCommand cmd, Orcamento o)
        {
            cmd.Parameters.AddWithValue("@id", o.Id);
            cmd.Parameters.AddWithValue("@numero", o.Numero);
            cmd.Parameters.AddWithValue("@empresaId", o.EmpresaId);
            cmd.Parameters.AddWithValue("@clienteId", o.ClienteId);
            cmd.Parameters.AddWithValue("@clienteCodigo", o.ClienteCodigo);
            cmd.Parameters.AddWithValue("@clienteNome", o.ClienteNome);
            cmd.Parameters.AddWithValue("@clienteCpfCnpj", (object?)o.ClienteCpfCnpj ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@vendedorId", (object?)o.VendedorId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@vendedorNome", (object?)o.VendedorNome ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@transportadoraId", (object?)o.TransportadoraId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@transportadoraNome", (object?)o.TransportadoraNome ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@tipoPedido", o.TipoPedido);
            cmd.Parameters.AddWithValue("@tipoFrete", o.TipoFrete);
            cmd.Parameters.AddWithValue("@condicaoPagamento", (object?)o.CondicaoPagamento ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@tabelaPreco", (object?)o.TabelaPreco ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@moeda", o.Moeda);
            cmd.Parameters.AddWithValue("@dataEmissao", o.DataEmissao);
            // The cast is placed differently from the other lines but gives the same result: the
            // date when present, otherwise DBNull.Value.
            cmd.Parameters.AddWithValue("@dataValidade", o.DataValidade ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@dataEntrega", o.DataEntrega ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@revisao", o.Revisao);
            cmd.Parameters.AddWithValue("@motivoPerda", (object?)o.MotivoPerda ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@concorrentePerda", (object?)o.ConcorrentePerda ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@valorConcorrente", (object?)o.ValorConcorrente ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@valorProdutos", o.ValorProdutos);
            cmd.Parameters.AddWithValue("@percentualDesconto", o.PercentualDesconto);
            cmd.Parameters.AddWithValue("@valorDesconto", o.ValorDesconto);
            cmd.Parameters.AddWithValue("@valorFrete", o.ValorFrete);
            cmd.Parameters.AddWithValue("@valorSeguro", o.ValorSeguro);
            cmd.Parameters.AddWithValue("@valorOutras", o.ValorOutras);
            cmd.Parameters.AddWithValue("@valorIpi", o.ValorIpi);
            cmd.Parameters.AddWithValue("@valorIcmsSt", o.ValorIcmsSt);
            cmd.Parameters.AddWithValue("@valorTotal", o.ValorTotal);
            cmd.Parameters.AddWithValue("@entregaCep", (object?)o.EntregaCep ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@entregaLogradouro", (object?)o.EntregaLogradouro ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@entregaNumero", (object?)o.EntregaNumero ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@entregaComplemento", (object?)o.EntregaComplemento ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@entregaBairro", (object?)o.EntregaBairro ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@entregaCidade", (object?)o.EntregaCidade ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@entregaUf", (object?)o.EntregaUf ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@status", o.Status);
            cmd.Parameters.AddWithValue("@observacao", (object?)o.Observacao ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@observacaoInterna", (object?)o.ObservacaoInterna ?? DBNull.Value);
            // A null CreatedAt is replaced by the current local time; this value is only used by
            // the insert statement.
            cmd.Parameters.AddWithValue("@createdAt", o.CreatedAt ?? DateTime.Now);
            cmd.Parameters.AddWithValue("@criadoPor", (object?)o.CriadoPor ?? DBNull.Value);
        }

        /// <summary>
        /// These helpers return null for a SQL NULL and otherwise the typed value. Each looks up
        /// the column ordinal twice, once for the null check and once for the read.
        /// </summary>
        private static string? GetNullableString(NpgsqlDataReader r, string col)
            => r.IsDBNull(r.GetOrdinal(col)) ? null : r.GetString(r.GetOrdinal(col));

        private static Guid? GetNullableGuid(NpgsqlDataReader r, string col)
            => r.IsDBNull(r.GetOrdinal(col)) ? null : r.GetGuid(r.GetOrdinal(col));

        private static DateTime? GetNullableDateTime(NpgsqlDataReader r, string col)
            => r.IsDBNull(r.GetOrdinal(col)) ? null : r.GetDateTime(r.GetOrdinal(col));

        /// <summary>
        /// Unlike GetNullableDateTime, this keeps only the date part: a stored value of 10:30 on
        /// some day comes back as midnight of that day.
        /// </summary>
        private static DateTime? GetNullableDate(NpgsqlDataReader r, string col)
            => r.IsDBNull(r.GetOrdinal(col)) ? null : r.GetDateTime(r.GetOrdinal(col)).Date;

        private static decimal? GetNullableDecimal(NpgsqlDataReader r, string col)
            => r.IsDBNull(r.GetOrdinal(col)) ? null : r.GetDecimal(r.GetOrdinal(col));

        private static int? GetNullableInt(NpgsqlDataReader r, string col)
            => r.IsDBNull(r.GetOrdinal(col)) ? null : r.GetInt32(r.GetOrdinal(col));

        #endregion
    }
}
