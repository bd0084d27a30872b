/*
 * Stores purchase order headers in the pedidos_compra table and their lines in
 * pedidos_compra_itens, using PostgreSQL through Npgsql. Every public method opens its own
 * connection from the one stored connection string and disposes it before returning. Reads fetch
 * header rows first and then load each header's lines through a shared internal helper. Inserir
 * and Atualizar write the header and all of its lines in one transaction. Atualizar replaces the
 * lines by deleting them all and inserting them again. Status changes are a single UPDATE that
 * also stamps the matching date, reason and user columns.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Npgsql;
using ERP.Virtual.Models.Compras;
using ERP.Virtual.Data;

namespace ERP.Virtual.Repositories.Compras
{
    /// <summary>
    /// Repository with no cached state beyond the connection string, so instances can be shared
    /// between callers; each call builds fresh NpgsqlConnection objects.
    /// </summary>
    public class PedidoCompraRepository : IPedidoCompraRepository
    {
        /// <summary>
        /// Set once by either constructor and used by every method to open a new connection.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Takes a ready Npgsql connection string and stores it without checking it; a bad string
        /// only fails when a method first opens a connection.
        /// </summary>
        public PedidoCompraRepository(string connectionString) { _connectionString = connectionString; }

        /// <summary>
        /// Borrows a connection from the factory only to read its connection string. The connection
        /// is never opened here.
        /// </summary>
        public PedidoCompraRepository(ERP.Virtual.Data.IDbConnectionFactory dbFactory)
        {
            // The as-cast yields null when the factory returns anything other than an
            // NpgsqlConnection, and the null-conditional operators below then leave the string
            // empty.
            var conn = dbFactory.CreateConnection() as NpgsqlConnection;
            _connectionString = conn?.ConnectionString ?? "";
            // Only the string is kept, so the borrowed connection object is disposed at once.
            conn?.Dispose();
        }

        /// <summary>
        /// Builds a header from the reader's current row by column name. Every column listed in
        /// SelectCab must be present. Columns read without an IsDBNull check (id, numero,
        /// empresa_id, fornecedor ids and names, tipo_pedido, tipo_frete, moeda, data_emissao,
        /// status) throw if the database returns NULL. Nullable text and dates become null,
        /// nullable amounts become 0, and nullable flags become false.
        /// </summary>
        private PedidoCompra MapearPedido(NpgsqlDataReader r) => new()
        {
            Id = r.GetGuid(r.GetOrdinal("id")),
            Numero = r.GetInt32(r.GetOrdinal("numero")),
            EmpresaId = r.GetGuid(r.GetOrdinal("empresa_id")),
            FornecedorId = r.GetGuid(r.GetOrdinal("fornecedor_id")),
            FornecedorCodigo = r.GetInt32(r.GetOrdinal("fornecedor_codigo")),
            FornecedorNome = r.GetString(r.GetOrdinal("fornecedor_nome")),
            FornecedorCpfCnpj = r.IsDBNull(r.GetOrdinal("fornecedor_cpf_cnpj")) ? null : r.GetString(r.GetOrdinal("fornecedor_cpf_cnpj")),
            Comprador = r.IsDBNull(r.GetOrdinal("comprador")) ? null : r.GetString(r.GetOrdinal("comprador")),
            TransportadoraId = r.IsDBNull(r.GetOrdinal("transportadora_id")) ? null : r.GetGuid(r.GetOrdinal("transportadora_id")),
            TransportadoraNome = r.IsDBNull(r.GetOrdinal("transportadora_nome")) ? null : r.GetString(r.GetOrdinal("transportadora_nome")),
            TipoPedido = r.GetString(r.GetOrdinal("tipo_pedido")),
            TipoFrete = r.GetString(r.GetOrdinal("tipo_frete")),
            CondicaoPagamento = r.IsDBNull(r.GetOrdinal("condicao_pagamento")) ? null : r.GetString(r.GetOrdinal("condicao_pagamento")),
            Moeda = r.GetString(r.GetOrdinal("moeda")),
            DataEmissao = r.GetDateTime(r.GetOrdinal("data_emissao")),
            DataEntrega = r.IsDBNull(r.GetOrdinal("data_entrega")) ? null : r.GetDateTime(r.GetOrdinal("data_entrega")),
            DataNecessidade = r.IsDBNull(r.GetOrdinal("data_necessidade")) ? null : r.GetDateTime(r.GetOrdinal("data_necessidade")),
            DataAprovacao = r.IsDBNull(r.GetOrdinal("data_aprovacao")) ? null : r.GetDateTime(r.GetOrdinal("data_aprovacao")),
            DataRecebimento = r.IsDBNull(r.GetOrdinal("data_recebimento")) ? null : r.GetDateTime(r.GetOrdinal("data_recebimento")),
            DataCancelamento = r.IsDBNull(r.GetOrdinal("data_cancelamento")) ? null : r.GetDateTime(r.GetOrdinal("data_cancelamento")),
            ValorProdutos = r.IsDBNull(r.GetOrdinal("valor_produtos")) ? 0 : r.GetDecimal(r.GetOrdinal("valor_produtos")),
            PercentualDesconto = r.IsDBNull(r.GetOrdinal("percentual_desconto")) ? 0 : r.GetDecimal(r.GetOrdinal("percentual_desconto")),
            ValorDesconto = r.IsDBNull(r.GetOrdinal("valor_desconto")) ? 0 : r.GetDecimal(r.GetOrdinal("valor_desconto")),
            ValorFrete = r.IsDBNull(r.GetOrdinal("valor_frete")) ? 0 : r.GetDecimal(r.GetOrdinal("valor_frete")),
            ValorSeguro = r.IsDBNull(r.GetOrdinal("valor_seguro")) ? 0 : r.GetDecimal(r.GetOrdinal("valor_seguro")),
            ValorOutras = r.IsDBNull(r.GetOrdinal("valor_outras")) ? 0 : r.GetDecimal(r.GetOrdinal("valor_outras")),
            ValorIpi = r.IsDBNull(r.GetOrdinal("valor_ipi")) ? 0 : r.GetDecimal(r.GetOrdinal("valor_ipi")),
            ValorIcmsSt = r.IsDBNull(r.GetOrdinal("valor_icms_st")) ? 0 : r.GetDecimal(r.GetOrdinal("valor_icms_st")),
            ValorTotal = r.IsDBNull(r.GetOrdinal("valor_total")) ? 0 : r.GetDecimal(r.GetOrdinal("valor_total")),
            Status = r.GetString(r.GetOrdinal("status")),
            MotivoBloqueio = r.IsDBNull(r.GetOrdinal("motivo_bloqueio")) ? null : r.GetString(r.GetOrdinal("motivo_bloqueio")),
            MotivoCancelamento = r.IsDBNull(r.GetOrdinal("motivo_cancelamento")) ? null : r.GetString(r.GetOrdinal("motivo_cancelamento")),
            NumeroNf = r.IsDBNull(r.GetOrdinal("numero_nf")) ? null : r.GetString(r.GetOrdinal("numero_nf")),
            GeradoFinanceiro = !r.IsDBNull(r.GetOrdinal("gerado_financeiro")) && r.GetBoolean(r.GetOrdinal("gerado_financeiro")),
            GeradoEstoque = !r.IsDBNull(r.GetOrdinal("gerado_estoque")) && r.GetBoolean(r.GetOrdinal("gerado_estoque")),
            AprovadoPor = r.IsDBNull(r.GetOrdinal("aprovado_por")) ? null : r.GetString(r.GetOrdinal("aprovado_por")),
            Observacoes = r.IsDBNull(r.GetOrdinal("observacoes")) ? null : r.GetString(r.GetOrdinal("observacoes")),
            ObservacoesInternas = r.IsDBNull(r.GetOrdinal("observacoes_internas")) ? null : r.GetString(r.GetOrdinal("observacoes_internas")),
            CreatedAt = r.IsDBNull(r.GetOrdinal("created_at")) ? null : r.GetDateTime(r.GetOrdinal("created_at")),
            UpdatedAt = r.IsDBNull(r.GetOrdinal("updated_at")) ? null : r.GetDateTime(r.GetOrdinal("updated_at")),
            CriadoPor = r.IsDBNull(r.GetOrdinal("criado_por")) ? null : r.GetString(r.GetOrdinal("criado_por")),
            AlteradoPor = r.IsDBNull(r.GetOrdinal("alterado_por")) ? null : r.GetString(r.GetOrdinal("alterado_por")),
        };

        /// <summary>
        /// Builds an item from the current row by column name. The item query uses SELECT *, so
        /// every named column must exist in the table. id, pedido_compra_id, item, produto fields,
        /// unidade and status_item must be non-NULL. Nullable quantities and amounts read as 0, and
        /// other nullable fields read as null.
        /// </summary>
        private PedidoCompraItem MapearItem(NpgsqlDataReader r) => new()
        {
            Id = r.GetGuid(r.GetOrdinal("id")),
            PedidoCompraId = r.GetGuid(r.GetOrdinal("pedido_compra_id")),
            Item = r.GetInt32(r.GetOrdinal("item")),
            ProdutoId = r.GetGuid(r.GetOrdinal("produto_id")),
            ProdutoCodigo = r.GetString(r.GetOrdinal("produto_codigo")),
            ProdutoNome = r.GetString(r.GetOrdinal("produto_nome")),
            Unidade = r.GetString(r.GetOrdinal("unidade")),
            Quantidade = r.IsDBNull(r.GetOrdinal("quantidade")) ? 0 : r.GetDecimal(r.GetOrdinal("quantidade")),
            QuantidadeRecebida = r.IsDBNull(r.GetOrdinal("quantidade_recebida")) ? 0 : r.GetDecimal(r.GetOrdinal("quantidade_recebida")),
            QuantidadeCancelada = r.IsDBNull(r.GetOrdinal("quantidade_cancelada")) ? 0 : r.GetDecimal(r.GetOrdinal("quantidade_cancelada")),
            PrecoUnitario = r.IsDBNull(r.GetOrdinal("preco_unitario")) ? 0 : r.GetDecimal(r.GetOrdinal("preco_unitario")),
            PercentualDesconto = r.IsDBNull(r.GetOrdinal("percentual_desconto")) ? 0 : r.GetDecimal(r.GetOrdinal("percentual_desconto")),
            ValorDesconto = r.IsDBNull(r.GetOrdinal("valor_desconto")) ? 0 : r.GetDecimal(r.GetOrdinal("valor_desconto")),
            ValorIpi = r.IsDBNull(r.GetOrdinal("valor_ipi")) ? 0 : r.GetDecimal(r.GetOrdinal("valor_ipi")),
            PercentualIpi = r.IsDBNull(r.GetOrdinal("percentual_ipi")) ? 0 : r.GetDecimal(r.GetOrdinal("percentual_ipi")),
            ValorTotal = r.IsDBNull(r.GetOrdinal("valor_total")) ? 0 : r.GetDecimal(r.GetOrdinal("valor_total")),
            Cfop = r.IsDBNull(r.GetOrdinal("cfop")) ? null : r.GetString(r.GetOrdinal("cfop")),
            Ncm = r.IsDBNull(r.GetOrdinal("ncm")) ? null : r.GetString(r.GetOrdinal("ncm")),
            CstIcms = r.IsDBNull(r.GetOrdinal("cst_icms")) ? null : r.GetString(r.GetOrdinal("cst_icms")),
            TesId = r.IsDBNull(r.GetOrdinal("tes_id")) ? null : r.GetGuid(r.GetOrdinal("tes_id")),
            ArmazemDestino = r.IsDBNull(r.GetOrdinal("armazem_destino")) ? null : r.GetString(r.GetOrdinal("armazem_destino")),
            StatusItem = r.GetString(r.GetOrdinal("status_item")),
            DataEntregaPrevista = r.IsDBNull(r.GetOrdinal("data_entrega_prevista")) ? null : r.GetDateTime(r.GetOrdinal("data_entrega_prevista")),
            Observacoes = r.IsDBNull(r.GetOrdinal("observacoes")) ? null : r.GetString(r.GetOrdinal("observacoes")),
            CreatedAt = r.IsDBNull(r.GetOrdinal("created_at")) ? null : r.GetDateTime(r.GetOrdinal("created_at")),
            UpdatedAt = r.IsDBNull(r.GetOrdinal("updated_at")) ? null : r.GetDateTime(r.GetOrdinal("updated_at")),
        };

        /// <summary>
        /// Shared header SELECT with no WHERE clause. Callers append their own filter, so the text
        /// must end right after the table name. Its column list must stay in step with what
        /// MapearPedido reads.
        /// </summary>
        private const string SelectCab = @"
            SELECT id, numero, empresa_id, fornecedor_id, fornecedor_codigo, fornecedor_nome, fornecedor_cpf_cnpj,
                   comprador, transportadora_id, transportadora_nome,
                   tipo_pedido, tipo_frete, condicao_pagamento, moeda,
                   data_emissao, data_entrega, data_necessidade, data_aprovacao, data_recebimento, data_cancelamento,
                   valor_produtos, percentual_desconto, valor_desconto, valor_frete, valor_seguro, valor_outras,
                   valor_ipi, valor_icms_st, valor_total,
                   status, motivo_bloqueio, motivo_cancelamento, numero_nf, gerado_financeiro, gerado_estoque,
                   aprovado_por, observacoes, observacoes_internas,
                   created_at, updated_at, criado_por, alterado_por
            FROM pedidos_compra";

        /// <summary>
        /// Returns a company's orders with their lines, highest numero first. The work runs in two
        /// phases: one connection reads every header and is closed, then a second connection runs
        /// one item query per order. For example, 3 orders cost 1 header query plus 3 item queries.
        /// An empty company returns an empty list and runs no item queries.
        /// </summary>
        public async Task<IEnumerable<PedidoCompra>> ListarPorEmpresa(Guid empresaId)
        {
            var lista = new List<PedidoCompra>();
            // The block scope disposes the reader and the first connection before the item phase
            // begins, so no header reader is still open when item commands run.
            using (var conn = new NpgsqlConnection(_connectionString))
            {
                await conn.OpenAsync();
                // The descending sort puts the newest numbers first, since ObterProximoNumero
                // hands out numbers in increasing order.
                using var cmd = new NpgsqlCommand(SelectCab + " WHERE empresa_id = @e ORDER BY numero DESC", conn);
                cmd.Parameters.AddWithValue("@e", empresaId);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync()) lista.Add(MapearPedido(r));
            }

            // A single connection serves all item queries in sequence. This works because the
            // helper closes its reader before returning.
            using var connItens = new NpgsqlConnection(_connectionString);
            await connItens.OpenAsync();
            foreach (var p in lista)
            {
                var itens = await ListarItensPorPedidoInterno(connItens, p.Id);
                // Replaces whatever collection the mapped header had with an ObservableCollection
                // holding the loaded lines in item order.
                p.Itens = new System.Collections.ObjectModel.ObservableCollection<PedidoCompraItem>(itens);
            }
            return lista;
        }

        /// <summary>
        /// Loads one order with its lines, or returns null when no header has that id. Header and
        /// items share one connection.
        /// </summary>
        public async Task<PedidoCompra?> BuscarPorId(Guid id)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = new NpgsqlCommand(SelectCab + " WHERE id = @id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            using var r = await cmd.ExecuteReaderAsync();
            // On no match the method returns before any item query, and the using declarations
            // dispose the reader and connection.
            if (!await r.ReadAsync()) return null;
            var p = MapearPedido(r);
            // Npgsql allows only one open reader per connection, so the header reader must be
            // closed before the item query on the same connection.
            await r.CloseAsync();
            var itens = await ListarItensPorPedidoInterno(conn, p.Id);
            p.Itens = new System.Collections.ObjectModel.ObservableCollection<PedidoCompraItem>(itens);
            return p;
        }

        /// <summary>
        /// Public entry for loading lines alone, on a connection of its own that is disposed once
        /// the list is built.
        /// </summary>
        public async Task<IEnumerable<PedidoCompraItem>> ListarItensPorPedido(Guid pedidoId)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            return await ListarItensPorPedidoInterno(conn, pedidoId);
        }

        /// <summary>
        /// Runs on the caller's already-open connection and never opens or closes it. The caller
        /// must not hold another open reader on it. Lines come back ordered by the item column, and
        /// no transaction is attached.
        /// </summary>
        private async Task<List<PedidoCompraItem>> ListarItensPorPedidoInterno(NpgsqlConnection conn, Guid pedidoId)
        {
            var lista = new List<PedidoCompraItem>();
            using var cmd = new NpgsqlCommand("SELECT * FROM pedidos_compra_itens WHERE pedido_compra_id = @pid ORDER BY item", conn);
            cmd.Parameters.AddWithValue("@pid", pedidoId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) lista.Add(MapearItem(r));
            // Closes the reader explicitly so the connection is free for the caller's next command
            // as soon as this returns.
            await r.CloseAsync();
            return lista;
        }

        /// <summary>
        /// Proposes the next order number per company as the highest existing numero plus one. A
        /// company with no orders gets 1, and one whose highest is 41 gets 42.
        /// </summary>
        public async Task<int> ObterProximoNumero(Guid empresaId)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // COALESCE turns the NULL that MAX returns over zero rows into 0, so the first number
            // becomes 1 instead of NULL.
            using var cmd = new NpgsqlCommand("SELECT COALESCE(MAX(numero), 0) + 1 FROM pedidos_compra WHERE empresa_id = @e", conn);
            cmd.Parameters.AddWithValue("@e", empresaId);
            return Convert.ToInt32(await cmd.ExecuteScalarAsync());
        }

        /// <summary>
        /// Inserts the header and then every line inside one transaction, committing only if all
        /// succeed. Returns true on success; any failure is rethrown, never reported as false. Only
        /// the listed columns are written, so approval, receipt, cancellation and flag columns are
        /// left to the table's defaults.
        /// </summary>
        public async Task<bool> Inserir(PedidoCompra p)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            using var tx = await conn.BeginTransactionAsync();
            // The catch after this block rolls back and rethrows, so a failing line also undoes
            // the header insert and the caller still gets the original exception.
            try
            {
                using var cmd = new NpgsqlCommand(@"INSERT INTO pedidos_compra
                    (id, numero, empresa_id, fornecedor_id, fornecedor_codigo, fornecedor_nome, fornecedor_cpf_cnpj,
                     comprador, transportadora_id, transportadora_nome,
                     tipo_pedido, tipo_frete, condicao_pagamento, moeda,
                     data_emissao, data_entrega, data_necessidade,
                     valor_produtos, percentual_desconto, valor_desconto, valor_frete, valor_seguro, valor_outras,
                     valor_ipi, valor_icms_st, valor_total,
                     status, observacoes, observacoes_internas, criado_por)
                    VALUES
                    (@id, @numero, @empresaId, @fornecedorId, @fornecedorCodigo, @fornecedorNome, @fornecedorCpfCnpj,
                     @comprador, @transportadoraId, @transportadoraNome,
                     @tipoPedido, @tipoFrete, @condicaoPagamento, @moeda,
                     @dataEmissao, @dataEntrega, @dataNecessidade,
                     @valorProdutos, @percentualDesconto, @valorDesconto, @valorFrete, @valorSeguro, @valorOutras,
                     @valorIpi, @valorIcmsSt, @valorTotal,
                     @status, @observacoes, @observacoesInternas, @criadoPor)", conn, tx);
                cmd.Parameters.AddWithValue("@id", p.Id);
                cmd.Parameters.AddWithValue("@numero", p.Numero);
                cmd.Parameters.AddWithValue("@empresaId", p.EmpresaId);
                cmd.Parameters.AddWithValue("@fornecedorId", p.FornecedorId);
                cmd.Parameters.AddWithValue("@fornecedorCodigo", p.FornecedorCodigo);
                cmd.Parameters.AddWithValue("@fornecedorNome", p.FornecedorNome);
                // Optional values map to DBNull.Value, which is what sends SQL NULL for the
                // parameter.
                cmd.Parameters.AddWithValue("@fornecedorCpfCnpj", (object?)p.FornecedorCpfCnpj ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@comprador", (object?)p.Comprador ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@transportadoraId", (object?)p.TransportadoraId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@transportadoraNome", (object?)p.TransportadoraNome ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@tipoPedido", p.TipoPedido);
                cmd.Parameters.AddWithValue("@tipoFrete", p.TipoFrete);
                cmd.Parameters.AddWithValue("@condicaoPagamento", (object?)p.CondicaoPagamento ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@moeda", p.Moeda);
                cmd.Parameters.AddWithValue("@dataEmissao", p.DataEmissao);
                cmd.Parameters.AddWithValue("@dataEntrega", (object?)p.DataEntrega ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@dataNecessidade", (object?)p.DataNecessidade ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@valorProdutos", p.ValorProdutos);
                cmd.Parameters.AddWithValue("@percentualDesconto", p.PercentualDesconto);
                cmd.Parameters.AddWithValue("@valorDesconto", p.ValorDesconto);
                cmd.Parameters.AddWithValue("@valorFrete", p.ValorFrete);
                cmd.Parameters.AddWithValue("@valorSeguro", p.ValorSeguro);
                cmd.Parameters.AddWithValue("@valorOutras", p.ValorOutras);
                cmd.Parameters.AddWithValue("@valorIpi", p.ValorIpi);
                cmd.Parameters.AddWithValue("@valorIcmsSt", p.ValorIcmsSt);
                cmd.Parameters.AddWithValue("@valorTotal", p.ValorTotal);
                cmd.Parameters.AddWithValue("@status", p.Status);
                cmd.Parameters.AddWithValue("@observacoes", (object?)p.Observacoes ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@observacoesInternas", (object?)p.ObservacoesInternas ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@criadoPor", (object?)p.CriadoPor ?? DBNull.Value);
                await cmd.ExecuteNonQueryAsync();
                // Lines are inserted in the order of p.Itens. Each one goes through the same
                // helper that InserirItem uses, but here it is bound to this transaction.
                foreach (var i in p.Itens)
                {
                    // Overwrites each line's parent id on the caller's own objects, so any value
                    // set beforehand is replaced by the header's id.
                    i.PedidoCompraId = p.Id;
                    await InserirItemInterno(conn, tx, i);
                }
                await tx.CommitAsync();
                return true;
            }
            catch { await tx.RollbackAsync(); throw; }
        }

        /// <summary>
        /// Rewrites the editable header columns and replaces all lines in one transaction. numero,
        /// empresa_id, moeda, status, the approval, receipt and cancellation columns, and
        /// criado_por are left unchanged. The UPDATE's row count is not checked, so the result is
        /// true whenever nothing throws.
        /// </summary>
        public async Task<bool> Atualizar(PedidoCompra p)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            using var tx = await conn.BeginTransactionAsync();
            try
            {
                // updated_at comes from the database clock through NOW(), not from the model.
                using var cmd = new NpgsqlCommand(@"UPDATE pedidos_compra SET
                    fornecedor_id = @fornecedorId, fornecedor_codigo = @fornecedorCodigo, fornecedor_nome = @fornecedorNome,
                    fornecedor_cpf_cnpj = @fornecedorCpfCnpj, comprador = @comprador,
                    transportadora_id = @transportadoraId, transportadora_nome = @transportadoraNome,
                    tipo_pedido = @tipoPedido, tipo_frete = @tipoFrete, condicao_pagamento = @condicaoPagamento,
                    data_emissao = @dataEmissao, data_entrega = @dataEntrega, data_necessidade = @dataNecessidade,
                    valor_produtos = @valorProdutos, percentual_desconto = @percentualDesconto, valor_desconto = @valorDesconto,
                    valor_frete = @valorFrete, valor_seguro = @valorSeguro, valor_outras = @valorOutras,
                    valor_ipi = @valorIpi, valor_icms_st = @valorIcmsSt, valor_total = @valorTotal,
                    observacoes = @observacoes, observacoes_internas = @observacoesInternas,
                    alterado_por = @alteradoPor, updated_at = NOW()
                    WHERE id = @id", conn, tx);
                cmd.Parameters.AddWithValue("@id", p.Id);
                cmd.Parameters.AddWithValue("@fornecedorId", p.FornecedorId);
                cmd.Parameters.AddWithValue("@fornecedorCodigo", p.FornecedorCodigo);
                cmd.Parameters.AddWithValue("@fornecedorNome", p.FornecedorNome);
                cmd.Parameters.AddWithValue("@fornecedorCpfCnpj", (object?)p.FornecedorCpfCnpj ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@comprador", (object?)p.Comprador ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@transportadoraId", (object?)p.TransportadoraId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@transportadoraNome", (object?)p.TransportadoraNome ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@tipoPedido", p.TipoPedido);
                cmd.Parameters.AddWithValue("@tipoFrete", p.TipoFrete);
                cmd.Parameters.AddWithValue("@condicaoPagamento", (object?)p.CondicaoPagamento ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@dataEmissao", p.DataEmissao);
                cmd.Parameters.AddWithValue("@dataEntrega", (object?)p.DataEntrega ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@dataNecessidade", (object?)p.DataNecessidade ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@valorProdutos", p.ValorProdutos);
                cmd.Parameters.AddWithValue("@percentualDesconto", p.PercentualDesconto);
                cmd.Parameters.AddWithValue("@valorDesconto", p.ValorDesconto);
                cmd.Parameters.AddWithValue("@valorFrete", p.ValorFrete);
                cmd.Parameters.AddWithValue("@valorSeguro", p.ValorSeguro);
                cmd.Parameters.AddWithValue("@valorOutras", p.ValorOutras);
                cmd.Parameters.AddWithValue("@valorIpi", p.ValorIpi);
                cmd.Parameters.AddWithValue("@valorIcmsSt", p.ValorIcmsSt);
                cmd.Parameters.AddWithValue("@valorTotal", p.ValorTotal);
                cmd.Parameters.AddWithValue("@observacoes", (object?)p.Observacoes ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@observacoesInternas", (object?)p.ObservacoesInternas ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@alteradoPor", (object?)p.AlteradoPor ?? DBNull.Value);
                await cmd.ExecuteNonQueryAsync();

                // Deletes every stored line of the order before the lines in p.Itens are
                // reinserted. A line missing from the collection is gone after commit, and a kept
                // line is written back with every value its object carries, including its received
                // and cancelled quantities.
                using var del = new NpgsqlCommand("DELETE FROM pedidos_compra_itens WHERE pedido_compra_id = @pid", conn, tx);
                del.Parameters.AddWithValue("@pid", p.Id);
                await del.ExecuteNonQueryAsync();
                // Lines with a non-empty Id keep it on reinsert. Lines with Guid.Empty get a fresh
                // id from the helper.
                foreach (var i in p.Itens)
                {
                    i.PedidoCompraId = p.Id;
                    await InserirItemInterno(conn, tx, i);
                }
                await tx.CommitAsync();
                return true;
            }
            catch { await tx.RollbackAsync(); throw; }
        }

        public async Task<bool> AlterarStatus(Guid id, string novoStatus, string? motivo, string? usuario)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // Each CASE falls back to the column's own value, so earlier reasons and dates survive
            // later changes. For example, approving and then cancelling keeps data_aprovacao and
            // adds data_cancelamento. The comparisons are exact text matches against the
            // parameter.
            using var cmd = new NpgsqlCommand(@"UPDATE pedidos_compra SET
                status = @status, motivo_cancelamento = CASE WHEN @status = 'cancelado' THEN @motivo ELSE motivo_cancelamento END,
                motivo_bloqueio = CASE WHEN @status = 'bloqueado' THEN @motivo ELSE motivo_bloqueio END,
                data_aprovacao = CASE WHEN @status = 'aprovado' THEN NOW() ELSE data_aprovacao END,
                data_recebimento = CASE WHEN @status = 'recebido' THEN NOW() ELSE data_recebimento END,
                data_cancelamento = CASE WHEN @status = 'cancelado' THEN NOW() ELSE data_cancelamento END,
                aprovado_por = CASE WHEN @status = 'aprovado' THEN @usuario ELSE aprovado_por END,
                alterado_por = @usuario, updated_at = NOW()
                WHERE id = @id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@status", novoStatus);
            cmd.Parameters.AddWithValue("@motivo", (object?)motivo ?? DBNull.Value);
            // alterado_por is always overwritten, and becomes NULL when usuario is null.
            cmd.Parameters.AddWithValue("@usuario", (object?)usuario ?? DBNull.Value);
            return await cmd.ExecuteNonQueryAsync() > 0;
        }

        /// <summary>
        /// Sets both the financial and the stock flag to the same value and records the user.
        /// Returns false when no row matches, and also when the database reports an undefined
        /// column. A connection failure is raised before the try block and still throws.
        /// </summary>
        public async Task<bool> AtualizarFinanceiroGerado(Guid id, bool gerado, string? usuario = null)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            try
            {
                // The single @v parameter drives both flags, so they cannot be set apart through
                // this method.
                using var cmd = new NpgsqlCommand("UPDATE pedidos_compra SET gerado_financeiro = @v, gerado_estoque = @v, updated_at = NOW(), alterado_por = @usuario WHERE id = @id", conn);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@v", gerado);
                cmd.Parameters.AddWithValue("@usuario", (object?)usuario ?? DBNull.Value);
                return await cmd.ExecuteNonQueryAsync() > 0;
            }
            catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UndefinedColumn) { return false; }
        }

        /// <summary>
        /// Deletes only the header row by id and returns whether one was removed. This method
        /// issues no delete against the items table.
        /// </summary>
        public async Task<bool> Excluir(Guid id)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = new NpgsqlCommand("DELETE FROM pedidos_compra WHERE id = @id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            return await cmd.ExecuteNonQueryAsync() > 0;
        }

        /// <summary>
        /// Inserts one line on the given connection. A transaction is passed from Inserir and
        /// Atualizar; InserirItem passes null, so the insert then commits on its own. created_at
        /// and updated_at are not written here.
        /// </summary>
        private async Task InserirItemInterno(NpgsqlConnection conn, NpgsqlTransaction? tx, PedidoCompraItem i)
        {
            using var cmd = new NpgsqlCommand(@"INSERT INTO pedidos_compra_itens
                (id, pedido_compra_id, item, produto_id, produto_codigo, produto_nome, unidade,
                 quantidade, quantidade_recebida, quantidade_cancelada,
                 preco_unitario, percentual_desconto, valor_desconto, valor_ipi, percentual_ipi, valor_total,
                 cfop, ncm, cst_icms, tes_id, armazem_destino, status_item, data_entrega_prevista, observacoes)
                VALUES
                (@id, @pedidoId, @item, @produtoId, @produtoCodigo, @produtoNome, @unidade,
                 @quantidade, @quantidadeRecebida, @quantidadeCancelada,
                 @precoUnitario, @percentualDesconto, @valorDesconto, @valorIpi, @percentualIpi, @valorTotal,
                 @cfop, @ncm, @cstIcms, @tesId, @armazemDestino, @statusItem, @dataEntregaPrevista, @observacoes)", conn, tx);
            // Guid.Empty is swapped for a new Guid only in the parameter. The generated id is not
            // copied back to the object, so the caller still sees Guid.Empty afterwards.
            cmd.Parameters.AddWithValue("@id", i.Id == Guid.Empty ? Guid.NewGuid() : i.Id);
            cmd.Parameters.AddWithValue("@pedidoId", i.PedidoCompraId);
            cmd.Parameters.AddWithValue("@item", i.Item);
            cmd.Parameters.AddWithValue("@produtoId", i.ProdutoId);
            cmd.Parameters.AddWithValue("@produtoCodigo", i.ProdutoCodigo);
            cmd.Parameters.AddWithValue("@produtoNome", i.ProdutoNome);
            cmd.Parameters.AddWithValue("@unidade", i.Unidade);
            cmd.Parameters.AddWithValue("@quantidade", i.Quantidade);
            cmd.Parameters.AddWithValue("@quantidadeRecebida", i.QuantidadeRecebida);
            cmd.Parameters.AddWithValue("@quantidadeCancelada", i.QuantidadeCancelada);
            cmd.Parameters.AddWithValue("@precoUnitario", i.PrecoUnitario);
            cmd.Parameters.AddWithValue("@percentualDesconto", i.PercentualDesconto);
            cmd.Parameters.AddWithValue("@valorDesconto", i.ValorDesconto);
            cmd.Parameters.AddWithValue("@valorIpi", i.ValorIpi);
            cmd.Parameters.AddWithValue("@percentualIpi", i.PercentualIpi);
            cmd.Parameters.AddWithValue("@valorTotal", i.ValorTotal);
            cmd.Parameters.AddWithValue("@cfop", (object?)i.Cfop ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ncm", (object?)i.Ncm ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@cstIcms", (object?)i.CstIcms ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@tesId", (object?)i.TesId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@armazemDestino", (object?)i.ArmazemDestino ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@statusItem", i.StatusItem);
            cmd.Parameters.AddWithValue("@dataEntregaPrevista", (object?)i.DataEntregaPrevista ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@observacoes", (object?)i.Observacoes ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Adds a single line outside any transaction on its own connection. The caller must have
        /// set PedidoCompraId first, since this path does not assign it. The header's totals are
        /// not recalculated. Returns true or throws.
        /// </summary>
        public async Task<bool> InserirItem(PedidoCompraItem item)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            await InserirItemInterno(conn, null, item);
            return true;
        }

        /// <summary>
        /// Updates the editable columns of one line by its id and stamps updated_at. The product
        /// fields, unidade, item number, parent id, and received and cancelled quantities are never
        /// changed here. Returns false when no row has the id, for example for an object still
        /// holding Guid.Empty after its line was inserted.
        /// </summary>
        public async Task<bool> AtualizarItem(PedidoCompraItem i)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = new NpgsqlCommand(@"UPDATE pedidos_compra_itens SET
                quantidade = @quantidade, preco_unitario = @precoUnitario,
                percentual_desconto = @percentualDesconto, valor_desconto = @valorDesconto,
                valor_ipi = @valorIpi, percentual_ipi = @percentualIpi, valor_total = @valorTotal,
                cfop = @cfop, ncm = @ncm, cst_icms = @cstIcms, tes_id = @tesId,
                armazem_destino = @armazemDestino, status_item = @statusItem,
                data_entrega_prevista = @dataEntregaPrevista, observacoes = @observacoes, updated_at = NOW()
                WHERE id = @id", conn);
            cmd.Parameters.AddWithValue("@id", i.Id);
            cmd.Parameters.AddWithValue("@quantidade", i.Quantidade);
            cmd.Parameters.AddWithValue("@precoUnitario", i.PrecoUnitario);
            cmd.Parameters.AddWithValue("@percentualDesconto", i.PercentualDesconto);
            cmd.Parameters.AddWithValue("@valorDesconto", i.ValorDesconto);
            cmd.Parameters.AddWithValue("@valorIpi", i.ValorIpi);
            cmd.Parameters.AddWithValue("@percentualIpi", i.PercentualIpi);
            cmd.Parameters.AddWithValue("@valorTotal", i.ValorTotal);
            cmd.Parameters.AddWithValue("@cfop", (object?)i.Cfop ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ncm", (object?)i.Ncm ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@cstIcms", (object?)i.CstIcms ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@tesId", (object?)i.TesId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@armazemDestino", (object?)i.ArmazemDestino ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@statusItem", i.StatusItem);
            cmd.Parameters.AddWithValue("@dataEntregaPrevista", (object?)i.DataEntregaPrevista ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@observacoes", (object?)i.Observacoes ?? DBNull.Value);
            return await cmd.ExecuteNonQueryAsync() > 0;
        }

        /// <summary>
        /// Deletes one line by id and returns whether a row was removed. The header's stored totals
        /// are not touched.
        /// </summary>
        public async Task<bool> RemoverItem(Guid itemId)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = new NpgsqlCommand("DELETE FROM pedidos_compra_itens WHERE id = @id", conn);
            cmd.Parameters.AddWithValue("@id", itemId);
            return await cmd.ExecuteNonQueryAsync() > 0;
        }
    }
}
