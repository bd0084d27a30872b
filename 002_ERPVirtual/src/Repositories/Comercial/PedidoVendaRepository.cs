/*
 * Stores and loads sales orders (pedidos_venda) and their line items (pedidos_venda_itens) in
 * PostgreSQL through Npgsql, turning rows into PedidoVenda and PedidoVendaItem objects. Every
 * public method opens its own connection from the string read once in the constructor and disposes
 * it before returning. Only Inserir and Atualizar use a transaction, writing the header and then
 * each item on that one connection. Reads share QuerySelectPedido and QuerySelectItem, append
 * their own WHERE and ORDER BY, and hand each row to MapearPedido or MapearItem, which find
 * columns by name. BuscarPorId and BuscarPorNumero also fill Itens with a second query on the same
 * connection, while the list and search methods return headers without filling Itens.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Npgsql;
using NpgsqlTypes;
using System.Collections.ObjectModel;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Comercial;

namespace ERP.Virtual.Repositories.Comercial
{
    /// <summary>
    /// Holds no state besides the connection string, so concurrent calls on one instance never
    /// share a connection or a transaction.
    /// </summary>
    public class PedidoVendaRepository : IPedidoVendaRepository
    {
        /// <summary>
        /// Read once and never changed; each method builds a fresh NpgsqlConnection from it.
        /// </summary>
        private readonly string _connectionString;

        public PedidoVendaRepository(IDbConnectionFactory connectionFactory)
        {
            // The factory is asked only here, so this instance keeps using whatever string the
            // factory returned at construction.
            _connectionString = connectionFactory.GetConnectionString();
        }

        // ================================================================
        // QUERIES BASE
        // ================================================================

        private const string QuerySelectPedido = @"
            SELECT id, numero, empresa_id, 
                   cliente_id, cliente_codigo, cliente_nome, cliente_cpf_cnpj,
                   vendedor_id, vendedor_nome, transportadora_id, transportadora_nome,
                   tipo_pedido, tipo_frete, condicao_pagamento, tabela_preco, moeda,
                   data_emissao, data_entrega, data_aprovacao, data_faturamento, data_cancelamento,
                   valor_produtos, percentual_desconto, valor_desconto, valor_frete,
                   valor_seguro, valor_outras, valor_ipi, valor_icms_st, valor_total,
                   entrega_cep, entrega_logradouro, entrega_numero, entrega_complemento,
                   entrega_bairro, entrega_cidade, entrega_uf,
                   status, motivo_bloqueio, motivo_cancelamento, numero_nf, COALESCE(gerado_financeiro, false) AS gerado_financeiro, aprovado_por,
                   observacao, observacao_interna,
                   created_at, updated_at, criado_por, alterado_por,
                   (SELECT c.id FROM condicoes_pagamento c
                     WHERE c.empresa_id = pedidos_venda.empresa_id
                       AND c.codigo = TRIM(SPLIT_PART(pedidos_venda.condicao_pagamento, ' - ', 1))
                     LIMIT 1) AS condicao_pagamento_id
            FROM pedidos_venda";

        /// <summary>
        /// MapearItem reads these columns by name. A column removed from this list makes GetOrdinal
        /// throw when the row is mapped, so both places must change together. Callers append the
        /// WHERE and ORDER BY clauses.
        /// </summary>
        private const string QuerySelectItem = @"
            SELECT id, pedido_venda_id, item,
                   produto_id, produto_codigo, produto_nome, unidade,
                   quantidade, quantidade_entregue, quantidade_cancelada,
                   preco_unitario, preco_tabela, percentual_desconto, valor_desconto, valor_total,
                   cfop, ncm, cst_icms, aliquota_icms, valor_icms, aliquota_ipi, valor_ipi,
                   armazem, data_entrega, status_item, observacao, created_at, tes_id
            FROM pedidos_venda_itens";

        // ================================================================
        // LEITURA
        // ================================================================

        public async Task<IEnumerable<PedidoVenda>> ListarTodos()
        {
            // All list methods follow this pattern. Rows come newest number first (numero DESC),
            // and no matching rows gives an empty list, never null.
            var lista = new List<PedidoVenda>();
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // Besides stored columns, QuerySelectPedido computes condicao_pagamento_id. It takes
            // the text before the first ' - ' in condicao_pagamento, trims it, and looks up a
            // condicoes_pagamento row of the same company with that codigo. For example, '30 -
            // Boleto' gives codigo '30'. Text with no ' - ' is used whole. A NULL condition or no
            // match yields NULL, and LIMIT 1 keeps a single id when several rows match.
            using var cmd = new NpgsqlCommand($"{QuerySelectPedido} ORDER BY numero DESC", conn);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync()) lista.Add(MapearPedido(reader));
            return lista;
        }

        public async Task<IEnumerable<PedidoVenda>> ListarPorEmpresa(Guid empresaId)
        {
            var lista = new List<PedidoVenda>();
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // Filters only by company; orders of every status are returned.
            using var cmd = new NpgsqlCommand($"{QuerySelectPedido} WHERE empresa_id = @empresaId ORDER BY numero DESC", conn);
            cmd.Parameters.AddWithValue("@empresaId", empresaId);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync()) lista.Add(MapearPedido(reader));
            return lista;
        }

        public async Task<IEnumerable<PedidoVenda>> ListarPorCliente(Guid clienteId)
        {
            var lista = new List<PedidoVenda>();
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // Returns orders of this client across all companies, since no empresa_id filter is
            // applied.
            using var cmd = new NpgsqlCommand($"{QuerySelectPedido} WHERE cliente_id = @clienteId ORDER BY numero DESC", conn);
            cmd.Parameters.AddWithValue("@clienteId", clienteId);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync()) lista.Add(MapearPedido(reader));
            return lista;
        }

        public async Task<IEnumerable<PedidoVenda>> ListarPorStatus(string status)
        {
            var lista = new List<PedidoVenda>();
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // The status is matched with plain =, so the value must equal the stored text exactly,
            // with no trimming or case folding.
            using var cmd = new NpgsqlCommand($"{QuerySelectPedido} WHERE status = @status ORDER BY numero DESC", conn);
            cmd.Parameters.AddWithValue("@status", status);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync()) lista.Add(MapearPedido(reader));
            return lista;
        }

        public async Task<IEnumerable<PedidoVenda>> ListarPorPeriodo(DateTime inicio, DateTime fim)
        {
            var lista = new List<PedidoVenda>();
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // BETWEEN includes both bounds, so orders emitted exactly at inicio or at fim are
            // returned.
            using var cmd = new NpgsqlCommand($"{QuerySelectPedido} WHERE data_emissao BETWEEN @inicio AND @fim ORDER BY numero DESC", conn);
            cmd.Parameters.AddWithValue("@inicio", inicio);
            cmd.Parameters.AddWithValue("@fim", fim);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync()) lista.Add(MapearPedido(reader));
            return lista;
        }

        public async Task<PedidoVenda?> BuscarPorId(Guid id)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            // When no row matches, the method returns null before any item query runs.
            using var cmd = new NpgsqlCommand($"{QuerySelectPedido} WHERE id = @id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            using var reader = await cmd.ExecuteReaderAsync();

            if (!await reader.ReadAsync()) return null;

            var pedido = MapearPedido(reader);
            // The reader must be closed before the item query. A connection can't run a second
            // command while a reader is still open on it.
            reader.Close();

            // Replaces whatever Itens held with a new collection of the stored items, in item
            // order.
            pedido.Itens = new ObservableCollection<PedidoVendaItem>(
                await ListarItensPorPedidoInterno(conn, pedido.Id));

            return pedido;
        }

        public async Task<PedidoVenda?> BuscarPorNumero(int numero, Guid empresaId)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            using var cmd = new NpgsqlCommand(
                $"{QuerySelectPedido} WHERE numero = @numero AND empresa_id = @empresaId", conn);
            cmd.Parameters.AddWithValue("@numero", numero);
            cmd.Parameters.AddWithValue("@empresaId", empresaId);
            using var reader = await cmd.ExecuteReaderAsync();

            if (!await reader.ReadAsync()) return null;

            var pedido = MapearPedido(reader);
            reader.Close();

            pedido.Itens = new ObservableCollection<PedidoVendaItem>(
                await ListarItensPorPedidoInterno(conn, pedido.Id));

            return pedido;
        }

        public async Task<IEnumerable<PedidoVenda>> Pesquisar(string termo)
        {
            var lista = new List<PedidoVenda>();
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // Matches the term anywhere in the order number as text, or in the upper-cased client
            // or seller name. For example, '12' matches orders 12, 112 and 1203. An empty term
            // becomes '%%' and matches every row, so the result is the 100 highest numbers.
            using var cmd = new NpgsqlCommand($@"
            {QuerySelectPedido} WHERE CAST(numero AS TEXT) LIKE @termo 
                   OR UPPER(cliente_nome) LIKE @termoUpper
                   OR UPPER(vendedor_nome) LIKE @termoUpper
                   ORDER BY numero DESC LIMIT 100", conn);
            cmd.Parameters.AddWithValue("@termo", $"%{termo}%");
            // Both name columns and the term are upper-cased, so the name match ignores case. A
            // null termo throws here, at ToUpperInvariant.
            cmd.Parameters.AddWithValue("@termoUpper", $"%{termo.ToUpperInvariant()}%");
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync()) lista.Add(MapearPedido(reader));
            return lista;
        }

        public async Task<IEnumerable<PedidoVendaItem>> ListarItensPorPedido(Guid pedidoId)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // Opens a dedicated connection for the items alone; the header is not read.
            return await ListarItensPorPedidoInterno(conn, pedidoId);
        }

        /// <summary>
        /// Runs on the caller's already open connection and leaves it open. The caller must not
        /// have another reader open on it, and passes no transaction.
        /// </summary>
        private async Task<List<PedidoVendaItem>> ListarItensPorPedidoInterno(NpgsqlConnection conn, Guid pedidoId)
        {
            var lista = new List<PedidoVendaItem>();
            // The item column is text (MapearItem reads it with GetString), so ORDER BY item sorts
            // textually. For example, unpadded values '10' come before '2'.
            using var cmd = new NpgsqlCommand($"{QuerySelectItem} WHERE pedido_venda_id = @pedidoId ORDER BY item", conn);
            cmd.Parameters.AddWithValue("@pedidoId", pedidoId);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync()) lista.Add(MapearItem(reader));
            return lista;
        }

        public async Task<int> ObterProximoNumero(Guid empresaId)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = new NpgsqlCommand(
                "SELECT COALESCE(MAX(numero), 0) + 1 FROM pedidos_venda WHERE empresa_id = @empresaId", conn);
            cmd.Parameters.AddWithValue("@empresaId", empresaId);
            // The scalar is never NULL because of the COALESCE, so the conversion always has a
            // number.
            return Convert.ToInt32(await cmd.ExecuteScalarAsync());
        }

        // ================================================================
        // ESCRITA
        // ================================================================

        public async Task<bool> Inserir(PedidoVenda p)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // The header and all items are written in this one transaction, so an order is never
            // left with only part of its items.
            using var tx = await conn.BeginTransactionAsync();
            try
            {
                const string sqlPedido = @"
                    INSERT INTO pedidos_venda (
                        id, numero, empresa_id,
                        cliente_id, cliente_codigo, cliente_nome, cliente_cpf_cnpj,
                        vendedor_id, vendedor_nome, transportadora_id, transportadora_nome,
                        tipo_pedido, tipo_frete, condicao_pagamento, tabela_preco, moeda,
                        data_emissao, data_entrega,
                        valor_produtos, percentual_desconto, valor_desconto, valor_frete,
                        valor_seguro, valor_outras, valor_ipi, valor_icms_st, valor_total,
                        entrega_cep, entrega_logradouro, entrega_numero, entrega_complemento,
                        entrega_bairro, entrega_cidade, entrega_uf,
                        status, motivo_bloqueio, observacao, observacao_interna,
                        created_at, criado_por
                    ) VALUES (
                        @id, @numero, @empresaId,
                        @clienteId, @clienteCodigo, @clienteNome, @clienteCpfCnpj,
                        @vendedorId, @vendedorNome, @transportadoraId, @transportadoraNome,
                        @tipoPedido, @tipoFrete, @condicaoPagamento, @tabelaPreco, @moeda,
                        @dataEmissao, @dataEntrega,
                        @valorProdutos, @percentualDesconto, @valorDesconto, @valorFrete,
                        @valorSeguro, @valorOutras, @valorIpi, @valorIcmsSt, @valorTotal,
                        @entregaCep, @entregaLogradouro, @entregaNumero, @entregaComplemento,
                        @entregaBairro, @entregaCidade, @entregaUf,
                        @status, @motivoBloqueio, @observacao, @observacaoInterna,
                        @createdAt, @criadoPor
                    )";

                using var cmd = new NpgsqlCommand(sqlPedido, conn, tx);
                // The shared helper binds created_at and criado_por from the object; updated_at
                // and alterado_por are not written on insert.
                AdicionarParametrosCabecalho(cmd, p);
                await cmd.ExecuteNonQueryAsync();

                // Mutates the caller's items: each gets this order's id, and any item without an
                // id gets a new Guid. After the call, the objects carry the ids that were saved.
                // An empty Itens inserts only the header.
                foreach (var i in p.Itens)
                {
                    i.PedidoVendaId = p.Id;
                    if (i.Id == Guid.Empty) i.Id = Guid.NewGuid();
                    // Passing tx keeps every item insert inside the transaction, so a failing item
                    // also rolls back the header.
                    await InserirItemInterno(conn, tx, i);
                }

                await tx.CommitAsync();
                // Returns true on commit; any failure is rethrown after rollback, so this method
                // never returns false.
                return true;
            }
            catch { await tx.RollbackAsync(); throw; }
        }

        public async Task<bool> Atualizar(PedidoVenda p)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            using var tx = await conn.BeginTransactionAsync();
            try
            {
                // numero, empresa_id, created_at and criado_por are not in the SET list, so they
                // keep their stored values even though the helper binds them. Columns such as
                // motivo_cancelamento, numero_nf, data_aprovacao, data_faturamento,
                // data_cancelamento, aprovado_por and gerado_financeiro are also left alone and
                // change only through AlterarStatus, AtualizarNfGerada and
                // AtualizarFinanceiroGerado.
                const string sqlPedido = @"
                    UPDATE pedidos_venda SET
                        cliente_id = @clienteId, cliente_codigo = @clienteCodigo, 
                        cliente_nome = @clienteNome, cliente_cpf_cnpj = @clienteCpfCnpj,
                        vendedor_id = @vendedorId, vendedor_nome = @vendedorNome,
                        transportadora_id = @transportadoraId, transportadora_nome = @transportadoraNome,
                        tipo_pedido = @tipoPedido, tipo_frete = @tipoFrete,
                        condicao_pagamento = @condicaoPagamento, tabela_preco = @tabelaPreco, moeda = @moeda,
                        data_emissao = @dataEmissao, data_entrega = @dataEntrega,
                        valor_produtos = @valorProdutos, percentual_desconto = @percentualDesconto,
                        valor_desconto = @valorDesconto, valor_frete = @valorFrete,
                        valor_seguro = @valorSeguro, valor_outras = @valorOutras,
                        valor_ipi = @valorIpi, valor_icms_st = @valorIcmsSt, valor_total = @valorTotal,
                        entrega_cep = @entregaCep, entrega_logradouro = @entregaLogradouro,
                        entrega_numero = @entregaNumero, entrega_complemento = @entregaComplemento,
                        entrega_bairro = @entregaBairro, entrega_cidade = @entregaCidade, entrega_uf = @entregaUf,
                        status = @status, motivo_bloqueio = @motivoBloqueio,
                        observacao = @observacao, observacao_interna = @observacaoInterna,
                        updated_at = @updatedAt, alterado_por = @alteradoPor
                    WHERE id = @id";

                using var cmd = new NpgsqlCommand(sqlPedido, conn, tx);
                AdicionarParametrosCabecalho(cmd, p);
                // updated_at comes from the object, so a null UpdatedAt writes NULL, unlike
                // AlterarStatus, which stamps NOW().
                cmd.Parameters.AddWithValue("@updatedAt", p.UpdatedAt ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@alteradoPor", p.AlteradoPor ?? (object)DBNull.Value);
                // The affected-row count of the header update is not checked, so an unknown id
                // does not stop the method before the item steps.
                await cmd.ExecuteNonQueryAsync();

                // Remove itens antigos e insere novos
                using (var cmdDel = new NpgsqlCommand("DELETE FROM pedidos_venda_itens WHERE pedido_venda_id = @pedidoId", conn, tx))
                {
                    // Items are replaced wholesale. Any stored item missing from p.Itens is
                    // deleted, and items that are kept are reinserted with their ids but a new
                    // created_at of NOW() from InserirItemInterno.
                    cmdDel.Parameters.AddWithValue("@pedidoId", p.Id);
                    await cmdDel.ExecuteNonQueryAsync();
                }

                foreach (var i in p.Itens)
                {
                    i.PedidoVendaId = p.Id;
                    // Same id assignment as in Inserir; new items get their Guid written back to
                    // the caller's object before insertion.
                    if (i.Id == Guid.Empty) i.Id = Guid.NewGuid();
                    await InserirItemInterno(conn, tx, i);
                }

                await tx.CommitAsync();
                // As in Inserir, success returns true and failure is rethrown after rollback.
                return true;
            }
            catch { await tx.RollbackAsync(); throw; }
        }

        public async Task<bool> AlterarStatus(Guid id, string novoStatus, string? motivo = null, string? usuario = null)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            // The match is on exact lowercase strings, so 'Aprovado' falls into the default case.
            // Only the four listed statuses set extra columns.
            string extraCampos = novoStatus switch
            {
                "aprovado" => ", data_aprovacao = NOW(), aprovado_por = @usuario",
                "cancelado" => ", data_cancelamento = NOW(), motivo_cancelamento = @motivo",
                "bloqueado" => ", motivo_bloqueio = @motivo",
                "faturado" => ", data_faturamento = NOW()",
                _ => ""
            };

            using var cmd = new NpgsqlCommand(
                $"UPDATE pedidos_venda SET status = @status, updated_at = NOW(), alterado_por = @usuario {extraCampos} WHERE id = @id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@status", novoStatus);
            // @motivo is always bound, even for statuses whose statement does not use it.
            cmd.Parameters.AddWithValue("@motivo", (object?)motivo ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@usuario", (object?)usuario ?? DBNull.Value);
            // Returns false when no order has this id; the status value itself is not checked
            // against any list.
            return await cmd.ExecuteNonQueryAsync() > 0;
        }

        public async Task<bool> AtualizarNfGerada(Guid id, string numeroNf, string? usuario = null)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = new NpgsqlCommand(
                "UPDATE pedidos_venda SET numero_nf = @nf, updated_at = NOW(), alterado_por = @usuario WHERE id = @id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@nf", numeroNf);
            cmd.Parameters.AddWithValue("@usuario", (object?)usuario ?? DBNull.Value);
            return await cmd.ExecuteNonQueryAsync() > 0;
        }

        public async Task<bool> AtualizarFinanceiroGerado(Guid id, bool gerado, string? usuario = null)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // Only a missing column is swallowed and reported as success. Any other failure of
            // this update reaches the caller.
            try
            {
                using var cmd = new NpgsqlCommand(
                    "UPDATE pedidos_venda SET gerado_financeiro = @v, updated_at = NOW(), alterado_por = @usuario WHERE id = @id", conn);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@v", gerado);
                cmd.Parameters.AddWithValue("@usuario", (object?)usuario ?? DBNull.Value);
                // False means no order with this id exists.
                return await cmd.ExecuteNonQueryAsync() > 0;
            }
            catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UndefinedColumn)
            {
                // Coluna pode não existir ainda (v2.2.0 sem migração de apêndice).
                return true;
            }
        }

        public async Task<bool> Excluir(Guid id)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // Deletes only orders whose status is exactly 'aberto'. A missing id and an order in
            // any other status both return false. Items are not deleted by this statement.
            using var cmd = new NpgsqlCommand("DELETE FROM pedidos_venda WHERE id = @id AND status = 'aberto'", conn);
            cmd.Parameters.AddWithValue("@id", id);
            return await cmd.ExecuteNonQueryAsync() > 0;
        }

        // ================================================================
        // ITENS
        // ================================================================

        public async Task<bool> InserirItem(PedidoVendaItem item)
        {
            // Inserts a single item on its own connection with no transaction. The caller must
            // already have set PedidoVendaId and Item on the object.
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            return await InserirItemInterno(conn, null, item);
        }

        /// <summary>
        /// Shared by InserirItem (tx null) and by Inserir and Atualizar (their transaction).
        /// created_at is always stamped with NOW() by the database, not taken from the object.
        /// </summary>
        private async Task<bool> InserirItemInterno(NpgsqlConnection conn, NpgsqlTransaction? tx, PedidoVendaItem i)
        {
            const string sql = @"
                INSERT INTO pedidos_venda_itens (
                    id, pedido_venda_id, item,
                    produto_id, produto_codigo, produto_nome, unidade,
                    quantidade, quantidade_entregue, quantidade_cancelada,
                    preco_unitario, preco_tabela, percentual_desconto, valor_desconto, valor_total,
                    cfop, ncm, cst_icms, aliquota_icms, valor_icms, aliquota_ipi, valor_ipi,
                    armazem, data_entrega, status_item, observacao, created_at, tes_id
                ) VALUES (
                    @id, @pedidoVendaId, @item,
                    @produtoId, @produtoCodigo, @produtoNome, @unidade,
                    @quantidade, @quantidadeEntregue, @quantidadeCancelada,
                    @precoUnitario, @precoTabela, @percentualDesconto, @valorDesconto, @valorTotal,
                    @cfop, @ncm, @cstIcms, @aliquotaIcms, @valorIcms, @aliquotaIpi, @valorIpi,
                    @armazem, @dataEntrega, @statusItem, @observacao, NOW(), @tesId
                )";

            using var cmd = new NpgsqlCommand(sql, conn, tx);
            // An empty id gets a new Guid here only for the parameter; it is not written back to
            // the item. Inserir and Atualizar assign the id first, so their objects match the
            // stored row, while InserirItem leaves the caller's object with Guid.Empty.
            cmd.Parameters.AddWithValue("@id", i.Id == Guid.Empty ? Guid.NewGuid() : i.Id);
            cmd.Parameters.AddWithValue("@pedidoVendaId", i.PedidoVendaId);
            cmd.Parameters.AddWithValue("@item", i.Item);
            cmd.Parameters.AddWithValue("@produtoId", i.ProdutoId);
            cmd.Parameters.AddWithValue("@produtoCodigo", i.ProdutoCodigo);
            cmd.Parameters.AddWithValue("@produtoNome", i.ProdutoNome);
            cmd.Parameters.AddWithValue("@unidade", i.Unidade);
            cmd.Parameters.AddWithValue("@quantidade", i.Quantidade);
            cmd.Parameters.AddWithValue("@quantidadeEntregue", i.QuantidadeEntregue);
            cmd.Parameters.AddWithValue("@quantidadeCancelada", i.QuantidadeCancelada);
            cmd.Parameters.AddWithValue("@precoUnitario", i.PrecoUnitario);
            cmd.Parameters.AddWithValue("@precoTabela", i.PrecoTabela);
            cmd.Parameters.AddWithValue("@percentualDesconto", i.PercentualDesconto);
            cmd.Parameters.AddWithValue("@valorDesconto", i.ValorDesconto);
            cmd.Parameters.AddWithValue("@valorTotal", i.ValorTotal);
            // Nullable fields go in as DBNull when null so they store SQL NULL; the rest are bound
            // as they are.
            cmd.Parameters.AddWithValue("@cfop", (object?)i.Cfop ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ncm", (object?)i.Ncm ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@cstIcms", (object?)i.CstIcms ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@aliquotaIcms", i.AliquotaIcms);
            cmd.Parameters.AddWithValue("@valorIcms", i.ValorIcms);
            cmd.Parameters.AddWithValue("@aliquotaIpi", i.AliquotaIpi);
            cmd.Parameters.AddWithValue("@valorIpi", i.ValorIpi);
            cmd.Parameters.AddWithValue("@armazem", (object?)i.Armazem ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@dataEntrega", (object?)i.DataEntrega ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@statusItem", i.StatusItem);
            cmd.Parameters.AddWithValue("@observacao", (object?)i.Observacao ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@tesId", (object?)i.TesId ?? DBNull.Value);
            // A successful insert affects one row, so this is true; a constraint or database error
            // is thrown instead of returning false.
            return await cmd.ExecuteNonQueryAsync() > 0;
        }

        public async Task<bool> AtualizarItem(PedidoVendaItem i)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // Updates a subset of columns only. pedido_venda_id, item, preco_tabela,
            // quantidade_entregue, quantidade_cancelada, cst_icms, aliquota_icms, valor_icms,
            // aliquota_ipi, valor_ipi and tes_id keep their stored values whatever the object
            // holds.
            const string sql = @"
                UPDATE pedidos_venda_itens SET
                    produto_id = @produtoId, produto_codigo = @produtoCodigo, produto_nome = @produtoNome,
                    unidade = @unidade, quantidade = @quantidade,
                    preco_unitario = @precoUnitario, percentual_desconto = @percentualDesconto,
                    valor_desconto = @valorDesconto, valor_total = @valorTotal,
                    cfop = @cfop, ncm = @ncm, armazem = @armazem,
                    data_entrega = @dataEntrega, status_item = @statusItem, observacao = @observacao
                WHERE id = @id";

            using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@id", i.Id);
            cmd.Parameters.AddWithValue("@produtoId", i.ProdutoId);
            cmd.Parameters.AddWithValue("@produtoCodigo", i.ProdutoCodigo);
            cmd.Parameters.AddWithValue("@produtoNome", i.ProdutoNome);
            cmd.Parameters.AddWithValue("@unidade", i.Unidade);
            cmd.Parameters.AddWithValue("@quantidade", i.Quantidade);
            cmd.Parameters.AddWithValue("@precoUnitario", i.PrecoUnitario);
            cmd.Parameters.AddWithValue("@percentualDesconto", i.PercentualDesconto);
            cmd.Parameters.AddWithValue("@valorDesconto", i.ValorDesconto);
            cmd.Parameters.AddWithValue("@valorTotal", i.ValorTotal);
            cmd.Parameters.AddWithValue("@cfop", (object?)i.Cfop ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ncm", (object?)i.Ncm ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@armazem", (object?)i.Armazem ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@dataEntrega", (object?)i.DataEntrega ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@statusItem", i.StatusItem);
            cmd.Parameters.AddWithValue("@observacao", (object?)i.Observacao ?? DBNull.Value);
            // False when no item has this id.
            return await cmd.ExecuteNonQueryAsync() > 0;
        }

        public async Task<bool> RemoverItem(Guid itemId)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = new NpgsqlCommand("DELETE FROM pedidos_venda_itens WHERE id = @id", conn);
            cmd.Parameters.AddWithValue("@id", itemId);
            // False when the id does not exist.
            return await cmd.ExecuteNonQueryAsync() > 0;
        }

        public async Task<bool> RemoverTodosItens(Guid pedidoId)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = new NpgsqlCommand("DELETE FROM pedidos_venda_itens WHERE pedido_venda_id = @pedidoId", conn);
            cmd.Parameters.AddWithValue("@pedidoId", pedidoId);
            // Also false for an order that simply has no items, so false does not by itself mean
            // an error.
            return await cmd.ExecuteNonQueryAsync() > 0;
        }

        // ================================================================
        // DASHBOARD / RELATÓRIOS
        // ================================================================

        public async Task<decimal> TotalVendasPeriodo(DateTime inicio, DateTime fim, Guid? empresaId = null)
        {
            // Sums valor_total of orders emitted within the inclusive range. Every status except
            // 'cancelado' counts, so 'aberto' and 'bloqueado' orders are included. For example,
            // orders of 100, 250 (cancelado) and 50 give 150. With no matching rows, COALESCE
            // returns 0.
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            string where = "WHERE data_emissao BETWEEN @inicio AND @fim AND status NOT IN ('cancelado')";
            // A null empresaId leaves out this filter and its parameter, so the total covers all
            // companies.
            if (empresaId.HasValue) where += " AND empresa_id = @empresaId";
            using var cmd = new NpgsqlCommand($"SELECT COALESCE(SUM(valor_total), 0) FROM pedidos_venda {where}", conn);
            cmd.Parameters.AddWithValue("@inicio", inicio);
            cmd.Parameters.AddWithValue("@fim", fim);
            if (empresaId.HasValue) cmd.Parameters.AddWithValue("@empresaId", empresaId.Value);
            return Convert.ToDecimal(await cmd.ExecuteScalarAsync());
        }

        public async Task<int> ContarPedidosPorStatus(string status, Guid? empresaId = null)
        {
            // Counts with the same exact status match as ListarPorStatus; a null empresaId counts
            // across all companies. COUNT(*) yields 0, not NULL, when nothing matches.
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            string where = "WHERE status = @status";
            if (empresaId.HasValue) where += " AND empresa_id = @empresaId";
            using var cmd = new NpgsqlCommand($"SELECT COUNT(*) FROM pedidos_venda {where}", conn);
            cmd.Parameters.AddWithValue("@status", status);
            if (empresaId.HasValue) cmd.Parameters.AddWithValue("@empresaId", empresaId.Value);
            return Convert.ToInt32(await cmd.ExecuteScalarAsync());
        }

        // ================================================================
        // MAPEAMENTO
        // ================================================================

        private PedidoVenda MapearPedido(NpgsqlDataReader r) => new()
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
            CondicaoPagamentoId = GetNullableGuid(r, "condicao_pagamento_id"),
            TabelaPreco = GetNullableString(r, "tabela_preco"),
            Moeda = r.GetString(r.GetOrdinal("moeda")),
            DataEmissao = r.GetDateTime(r.GetOrdinal("data_emissao")),
            DataEntrega = GetNullableDate(r, "data_entrega"),
            DataAprovacao = GetNullableDateTime(r, "data_aprovacao"),
            DataFaturamento = GetNullableDateTime(r, "data_faturamento"),
            DataCancelamento = GetNullableDateTime(r, "data_cancelamento"),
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
            MotivoBloqueio = GetNullableString(r, "motivo_bloqueio"),
            MotivoCancelamento = GetNullableString(r, "motivo_cancelamento"),
            NumeroNf = GetNullableString(r, "numero_nf"),
            AprovadoPor = GetNullableString(r, "aprovado_por"),
            Observacao = GetNullableString(r, "observacao"),
            ObservacaoInterna = GetNullableString(r, "observacao_interna"),
            CreatedAt = GetNullableDateTime(r, "created_at"),
            UpdatedAt = GetNullableDateTime(r, "updated_at"),
            CriadoPor = GetNullableString(r, "criado_por"),
            AlteradoPor = GetNullableString(r, "alterado_por"),
            GeradoFinanceiro = GetNullableBool(r, "gerado_financeiro") ?? false,
        };

        /// <summary>
        /// Columns read with direct getters are expected to be non-NULL; a NULL in any of them
        /// makes the getter throw and aborts the whole list. Item is read as a string.
        /// </summary>
        private PedidoVendaItem MapearItem(NpgsqlDataReader r) => new()
        {
            Id = r.GetGuid(r.GetOrdinal("id")),
            PedidoVendaId = r.GetGuid(r.GetOrdinal("pedido_venda_id")),
            Item = r.GetString(r.GetOrdinal("item")),
            ProdutoId = r.GetGuid(r.GetOrdinal("produto_id")),
            ProdutoCodigo = r.GetString(r.GetOrdinal("produto_codigo")),
            ProdutoNome = r.GetString(r.GetOrdinal("produto_nome")),
            Unidade = r.GetString(r.GetOrdinal("unidade")),
            Quantidade = r.GetDecimal(r.GetOrdinal("quantidade")),
            QuantidadeEntregue = r.GetDecimal(r.GetOrdinal("quantidade_entregue")),
            QuantidadeCancelada = r.GetDecimal(r.GetOrdinal("quantidade_cancelada")),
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
            TesId = GetNullableGuid(r, "tes_id"),
        };

        private void AdicionarParametrosCabecalho(NpgsqlCommand cmd, PedidoVenda p)
        {
            cmd.Parameters.AddWithValue("@id", p.Id);
            cmd.Parameters.AddWithValue("@numero", p.Numero);
            cmd.Parameters.AddWithValue("@empresaId", p.EmpresaId);
            cmd.Parameters.AddWithValue("@clienteId", p.ClienteId);
            cmd.Parameters.AddWithValue("@clienteCodigo", p.ClienteCodigo);
            cmd.Parameters.AddWithValue("@clienteNome", p.ClienteNome);
            cmd.Parameters.AddWithValue("@clienteCpfCnpj", (object?)p.ClienteCpfCnpj ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@vendedorId", (object?)p.VendedorId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@vendedorNome", (object?)p.VendedorNome ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@transportadoraId", (object?)p.TransportadoraId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@transportadoraNome", (object?)p.TransportadoraNome ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@tipoPedido", p.TipoPedido);
            cmd.Parameters.AddWithValue("@tipoFrete", p.TipoFrete);
            cmd.Parameters.AddWithValue("@condicaoPagamento", (object?)p.CondicaoPagamento ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@tabelaPreco", (object?)p.TabelaPreco ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@moeda", p.Moeda);
            cmd.Parameters.AddWithValue("@dataEmissao", p.DataEmissao);
            cmd.Parameters.AddWithValue("@dataEntrega", (object?)p.DataEntrega ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@valorProdutos", p.ValorProdutos);
            cmd.Parameters.AddWithValue("@percentualDesconto", p.PercentualDesconto);
            cmd.Parameters.AddWithValue("@valorDesconto", p.ValorDesconto);
            cmd.Parameters.AddWithValue("@valorFrete", p.ValorFrete);
            cmd.Parameters.AddWithValue("@valorSeguro", p.ValorSeguro);
            cmd.Parameters.AddWithValue("@valorOutras", p.ValorOutras);
            cmd.Parameters.AddWithValue("@valorIpi", p.ValorIpi);
            cmd.Parameters.AddWithValue("@valorIcmsSt", p.ValorIcmsSt);
            cmd.Parameters.AddWithValue("@valorTotal", p.ValorTotal);
            cmd.Parameters.AddWithValue("@entregaCep", (object?)p.EntregaCep ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@entregaLogradouro", (object?)p.EntregaLogradouro ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@entregaNumero", (object?)p.EntregaNumero ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@entregaComplemento", (object?)p.EntregaComplemento ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@entregaBairro", (object?)p.EntregaBairro ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@entregaCidade", (object?)p.EntregaCidade ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@entregaUf", (object?)p.EntregaUf ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@status", p.Status);
            cmd.Parameters.AddWithValue("@motivoBloqueio", (object?)p.MotivoBloqueio ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@observacao", (object?)p.Observacao ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@observacaoInterna", (object?)p.ObservacaoInterna ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@createdAt", p.CreatedAt ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@criadoPor", (object?)p.CriadoPor ?? DBNull.Value);
        }

        /// <summary>
        /// Looks the column up by name, so it throws if the column is missing from the result set;
        /// a NULL value returns null.
        /// </summary>
        private static string? GetNullableString(NpgsqlDataReader r, string col) =>
            r.IsDBNull(r.GetOrdinal(col)) ? null : r.GetString(r.GetOrdinal(col));

        private static DateTime? GetNullableDateTime(NpgsqlDataReader r, string col) =>
            r.IsDBNull(r.GetOrdinal(col)) ? null : r.GetDateTime(r.GetOrdinal(col));

        /// <summary>
        /// Reads through GetFieldValue&lt;DateTime&gt; rather than GetDateTime; used for
        /// data_entrega in both the header and the item mapping.
        /// </summary>
        private static DateTime? GetNullableDate(NpgsqlDataReader r, string col) =>
            r.IsDBNull(r.GetOrdinal(col)) ? null : r.GetFieldValue<DateTime>(r.GetOrdinal(col));

        /// <summary>
        /// Used for optional references such as vendedor_id, transportadora_id, tes_id and the
        /// computed condicao_pagamento_id.
        /// </summary>
        private static Guid? GetNullableGuid(NpgsqlDataReader r, string col) =>
            r.IsDBNull(r.GetOrdinal(col)) ? null : r.GetGuid(r.GetOrdinal(col));

        /// <summary>
        /// Unlike the other helpers, this swallows every exception, so a missing column or an
        /// unreadable value both yield null, which MapearPedido turns into false for
        /// GeradoFinanceiro.
        /// </summary>
        private static bool? GetNullableBool(NpgsqlDataReader r, string col)
        {
            try
            {
                var idx = r.GetOrdinal(col);
                return r.IsDBNull(idx) ? (bool?)null : r.GetBoolean(idx);
            }
            catch
            {
                return null; // coluna não existe no resultado
            }
        }
    }
}
