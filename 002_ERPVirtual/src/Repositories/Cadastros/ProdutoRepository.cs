/*
 * Reads and writes product records in the PostgreSQL "produtos" table, along with the extra
 * barcode rows and supplier links attached to each product, using Npgsql with parameterized
 * commands. Every public method builds its own connection from the stored connection string, runs
 * one or a few statements, and disposes the command, reader and connection through using
 * declarations. No state is shared between calls except that string. Query results become Produto
 * objects through Map, which depends on the column names that Select returns. Inserir and
 * Atualizar fill their statements through the same Params method. Status text is sent untyped and
 * cast to the status_registro enum inside the SQL.
 */
using ERP.Virtual.Data;
using ERP.Virtual.Models.Cadastros;
using Npgsql;
using NpgsqlTypes;
using System.Text;

namespace ERP.Virtual.Repositories.Cadastros
{
    /// <summary>Repositório de acesso a dados de Produto.</summary>
    public class ProdutoRepository : IProdutoRepository
    {
        /// <summary>
        /// Captured once in the constructor. Each method creates a fresh NpgsqlConnection from it,
        /// so the repository never holds an open connection between calls.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// The factory is consulted only here. The repository keeps the returned string and never
        /// calls the factory again.
        /// </summary>
        public ProdutoRepository(IDbConnectionFactory connectionFactory)
        {
            _connectionString = connectionFactory.GetConnectionString();
        }

        /// <summary>Lista todos os produtos do banco de dados.</summary>
        public async Task<IEnumerable<Produto>> ListarTodos()
        {
            var lista = new List<Produto>();
            // No WHERE clause, so products of every company are returned together.
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // The sort puts digit-only codes first in numeric order, then all other codes in text
            // order. For example, codes "10", "2", "A1", "B" come out as "2", "10", "A1", "B";
            // sorting the varchar alone would put "10" before "2". The integer cast sits in the
            // branch taken only when the regex matched, so non-numeric codes are not cast.
            using var cmd = new NpgsqlCommand(
                Select() + " ORDER BY CASE WHEN codigo ~ '^[0-9]+$' THEN 0 ELSE 1 END, CASE WHEN codigo ~ '^[0-9]+$' THEN codigo::integer ELSE NULL END, codigo", conn);
            // Each row goes through Map, which finds columns by name from Select's list. Map turns
            // a non-numeric or NULL codigo into 0, a NULL empresa_id into Guid.Empty and a NULL
            // status into "ativo". It sets ControlaEstoque to true on every product, whatever the
            // row holds.
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) lista.Add(Map(r));
            // All rows are read into the list before the using declarations close the reader and
            // connection, so the returned sequence no longer depends on the database.
            return lista;
        }

        /// <summary>Lista todos os produtos de uma empresa específica.</summary>
        public async Task<IEnumerable<Produto>> ListarPorEmpresa(Guid empresaId)
        {
            var lista = new List<Produto>();
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // Same ordering as ListarTodos, restricted to one company. Rows whose empresa_id is
            // NULL never equal the parameter, so they are not returned by this method.
            using var cmd = new NpgsqlCommand(
                Select() + " WHERE empresa_id = @empresaId ORDER BY CASE WHEN codigo ~ '^[0-9]+$' THEN 0 ELSE 1 END, CASE WHEN codigo ~ '^[0-9]+$' THEN codigo::integer ELSE NULL END, codigo", conn);
            // The Guid is sent as a uuid parameter. Guid.Empty is not treated specially and simply
            // matches no normal row.
            cmd.Parameters.AddWithValue("@empresaId", empresaId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) lista.Add(Map(r));
            return lista;
        }

        /// <summary>Obtém um produto específico pelo seu ID.</summary>
        public async Task<Produto?> ObterPorId(Guid id)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // Reuses the full Select column list so that Map can build a complete Produto from the
            // single row.
            using var cmd = new NpgsqlCommand(Select() + " WHERE id = @id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            // Select wraps many nullable columns in COALESCE, so some defaults are applied in SQL
            // before Map sees them. A NULL qtd_tributavel reads as 1 and a NULL
            // produto_ativo_venda reads as true, whereas Map's own Dec and Bool helpers would have
            // given 0 and false.
            using var r = await cmd.ExecuteReaderAsync();
            // Only the first row is read. When no row has the id, the result is null rather than
            // an exception, so callers must check it.
            return await r.ReadAsync() ? Map(r) : null;
        }

        /// <summary>Obtém o próximo código sequencial disponível para produtos (baseado no maior código numérico).</summary>
        public async Task<int> ObterProximoCodigo()
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // The next code is the largest digit-only codigo plus one, taken across all companies;
            // codes with any other character are ignored. For example, codes "7", "12" and "X9"
            // give 12 + 1 = 13. With no numeric code at all, COALESCE turns the NULL maximum into
            // 0 and the result is 1.
            using var cmd = new NpgsqlCommand(
                "SELECT COALESCE(MAX(codigo::integer), 0) + 1 FROM produtos WHERE codigo ~ '^[0-9]+$'", conn);
            var result = await cmd.ExecuteScalarAsync();
            // Integer plus one stays a PostgreSQL integer, so the scalar is a boxed int that
            // Convert.ToInt32 unwraps. The number is only read here, not reserved; it becomes
            // taken when a row carrying that code is inserted.
            return Convert.ToInt32(result);
        }

        /// <summary>Verifica se um código de barras já está em uso por outro produto.</summary>
        public async Task<bool> CodigoBarrasExiste(string codigoBarras, Guid? ignorarId = null)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // Looks at the codigo_barras column of every product, regardless of company.
            // CodigoBarrasAdicionalExiste, by contrast, checks the separate barcode table per
            // company.
            var sql = "SELECT COUNT(1) FROM produtos WHERE codigo_barras = @cb";
            // When editing, ignorarId leaves the product's own row out, so saving it with its
            // unchanged barcode is not counted as a clash. The SQL text and the parameter are both
            // added under the same HasValue test, which keeps them in step.
            if (ignorarId.HasValue) sql += " AND id != @ignorarId";
            using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@cb", codigoBarras);
            if (ignorarId.HasValue) cmd.Parameters.AddWithValue("@ignorarId", ignorarId.Value);
            // COUNT returns bigint, hence ToInt64. Any count above zero means the code is already
            // used by some other product.
            return Convert.ToInt64(await cmd.ExecuteScalarAsync()) > 0;
        }

        /// <summary>Insere um novo produto no banco de dados.</summary>
        public async Task Inserir(Produto p)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // p.Id is written exactly as given; this method does not generate an id when it is
            // Guid.Empty.
            using var cmd = new NpgsqlCommand(SqlInsert(), conn);
            // Params adds every parameter that either SqlInsert or SqlUpdate uses. This command
            // therefore also carries @updatedAt and @alteradoPor, which the INSERT text does not
            // reference.
            Params(cmd, p);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>Atualiza as informações de um produto existente.</summary>
        public async Task Atualizar(Produto p)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // SqlUpdate does not list codigo, empresa_id, created_at or criado_por, so those keep
            // their stored values. The row is chosen by p.Id; an Id that matches no row changes
            // nothing and raises no error.
            using var cmd = new NpgsqlCommand(SqlUpdate(), conn);
            // Same Params call as Inserir. Here @codigo, @empresaId, @createdAt and @criadoPor are
            // added but not referenced by the UPDATE text.
            Params(cmd, p);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>Altera o status de um produto (ativo, inativo, bloqueado).</summary>
        public async Task AlterarStatus(Guid id, string status)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // updated_at is taken from the application clock (DateTime.Now, local time) rather
            // than the database's NOW(). An unknown id updates nothing, and the method returns
            // without reporting it. A status text that is not a status_registro label makes
            // PostgreSQL reject the cast, and the call throws.
            using var cmd = new NpgsqlCommand(
                "UPDATE produtos SET status = @status::status_registro, updated_at = @updatedAt WHERE id = @id",
                conn);
            // Necessário porque o tipo na tabela é o enum do postgres status_registro
            // e o valor string sem cast explícito pode não ser mapeado corretamente
            cmd.Parameters.Add(new NpgsqlParameter("@status", NpgsqlDbType.Unknown) { Value = status });
            cmd.Parameters.AddWithValue("@updatedAt", DateTime.Now);
            // The id is the only row selector, so exactly the product with that key is affected.
            cmd.Parameters.AddWithValue("@id", id);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>Verifica se um produto está vinculado a outros registros do sistema.</summary>
        public async Task<bool> PossuiVinculos(Guid id)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            // Lista de tabelas e colunas que podem estar vinculadas a um produto
            var tabelasParaVerificar = new[] {
                ("pedidos_venda_itens", "produto_id"),
                ("pedidos_compra_itens", "produto_id"),
                ("notas_fiscais_itens", "produto_id"),
                ("estoque_movimentos", "produto_id"),
                ("orcamentos_itens", "produto_id")
            };

            // All the checks share one connection and stop at the first table that has a row for
            // the product. A query on a table that does not exist counts as "no link" for that
            // table, and the loop goes on; any other failure reaches the caller. Outside a
            // transaction, PostgreSQL lets the same connection keep running later statements.
            foreach (var (tabela, coluna) in tabelasParaVerificar)
            {
                try
                {
                    // Table and column names come only from the fixed tuples above. They are
                    // placed in the SQL text because identifiers cannot be bound as parameters;
                    // only the product id is a parameter. LIMIT 1 lets PostgreSQL stop at the
                    // first matching row.
                    using var cmd = new NpgsqlCommand($"SELECT 1 FROM {tabela} WHERE {coluna} = @id LIMIT 1", conn);
                    cmd.Parameters.AddWithValue("@id", id);
                    var result = await cmd.ExecuteScalarAsync();
                    // ExecuteScalarAsync gives null when the query returns no row, so any non-null
                    // result (the literal 1) means a link exists and the remaining tables are
                    // skipped.
                    if (result != null) return true;
                }
                catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UndefinedTable) { /* Ignora erros de tabela inexistente */ }
            }

            // Reached only when no checked table holds a row for the id, including the case where
            // every listed table is missing.
            return false;
        }

        /// <summary>Exclui logicamente (inativa) um produto.</summary>
        public async Task<bool> Excluir(Guid id)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // This is a soft delete: the row stays, with its status set to 'inativo' and
            // updated_at refreshed from the application clock. The method returns true when a row
            // matched and false for an unknown id. A second call on an already inactive product
            // still returns true, because the row still matches.
            using var cmd = new NpgsqlCommand(
                "UPDATE produtos SET status = 'inativo'::status_registro, updated_at = @updatedAt WHERE id = @id",
                conn);
            cmd.Parameters.AddWithValue("@updatedAt", DateTime.Now);
            cmd.Parameters.AddWithValue("@id", id);
            // ExecuteNonQueryAsync reports the affected row count, so "> 0" turns it into found or
            // not found.
            return await cmd.ExecuteNonQueryAsync() > 0;
        }

        /// <summary>Exclui fisicamente um produto do banco de dados.</summary>
        public async Task<bool> ExcluirFisico(Guid id)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // Removes the row itself. Rows in produto_codigos_barras and produto_fornecedores are
            // not touched by this method. The result is false when no row had that id.
            using var cmd = new NpgsqlCommand("DELETE FROM produtos WHERE id = @id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            return await cmd.ExecuteNonQueryAsync() > 0;
        }

        // ---------- SELECT completo ----------
        private static string Select() => @"
            SELECT id, codigo, empresa_id,
                   fornecedor_id,
                   nome, descricao, descricao_reduzida, descricao_detalhada, tipo_produto,
                   unidade_medida, grupo, subgrupo, marca, modelo, referencia, codigo_barras,
                   codigo_produto, filial, familia, fabricante,
                   localizacao, armazem_padrao,
                   grupo_id, subgrupo_id,
                   grupo_codigo, grupo_descricao, subgrupo_codigo, subgrupo_descricao,
                   url_imagem,
                   ncm, cest, origem_mercadoria, genero_ncm,
                   unidade_medida_entrada, unidade_medida_tributavel,
                   COALESCE(qtd_tributavel, 1) AS qtd_tributavel,
                   preco_venda, preco_custo, margem_lucro,
                   COALESCE(ultimo_custo, 0) AS ultimo_custo,
                   COALESCE(custo_padrao, 0) AS custo_padrao,
                   COALESCE(preco_venda2, 0) AS preco_venda2,
                   COALESCE(preco_venda3, 0) AS preco_venda3,
                   COALESCE(preco_maximo, 0) AS preco_maximo,
                   COALESCE(markup,       0) AS markup,
                   COALESCE(percentual_comissao,0) AS percentual_comissao,
                   COALESCE(desconto_maximo,    0) AS desconto_maximo,
                   tabela_preco,
                   estoque_atual, estoque_minimo, estoque_maximo,
                   COALESCE(estoque_seguranca, 0) AS estoque_seguranca,
                   COALESCE(estoque_reservado, 0) AS estoque_reservado,
                   COALESCE(estoque_transito,  0) AS estoque_transito,
                   COALESCE(ponto_pedido,      0) AS ponto_pedido,
                   COALESCE(lote_economico,    0) AS lote_economico,
                   COALESCE(lead_time,         0) AS lead_time,
                   COALESCE(controla_lote,     FALSE) AS controla_lote,
                   COALESCE(controla_serie,    FALSE) AS controla_serie,
                   COALESCE(controla_validade, FALSE) AS controla_validade,
                   COALESCE(dias_validade,       0)   AS dias_validade,
                   COALESCE(dias_alerta_validade,0)   AS dias_alerta_validade,
                   COALESCE(produto_ativo_venda, TRUE) AS produto_ativo_venda,
                   COALESCE(permite_venda_sem_estoque, FALSE) AS permite_venda_sem_estoque,
                   COALESCE(disponivel_ecommerce, FALSE) AS disponivel_ecommerce,
                   sku_ecommerce, palavras_chave, codigo_integracao,
                   COALESCE(produto_controlado, FALSE) AS produto_controlado,
                   registro_anvisa, validade_registro_anvisa,
                   motivo_isencao_anvisa, codigo_sngpc, lista_controlado,
                   COALESCE(bloqueado, FALSE) AS bloqueado, motivo_bloqueio,
                   data_ultima_compra, data_ultima_venda,
                   data_ultima_entrada, data_ultima_saida, data_ultimo_inventario,
                   COALESCE(peso,       0) AS peso,
                   COALESCE(peso_liquido,0) AS peso_liquido,
                   COALESCE(peso_bruto, 0) AS peso_bruto,
                   COALESCE(largura,    0) AS largura,
                   COALESCE(altura,     0) AS altura,
                   COALESCE(profundidade,0) AS profundidade,
                   COALESCE(comprimento,0) AS comprimento,
                   COALESCE(volume,     0) AS volume,
                   COALESCE(qtd_por_embalagem,1) AS qtd_por_embalagem,
                   tipo_embalagem,
                   tipo_item_mrp, COALESCE(item_fantasma,FALSE) AS item_fantasma,
                   COALESCE(tempo_padrao_producao,  0) AS tempo_padrao_producao,
                   COALESCE(lote_minimo_producao,   0) AS lote_minimo_producao,
                   COALESCE(lote_multiplo_producao, 0) AS lote_multiplo_producao,
                   centro_custo_producao, recurso_padrao, roteiro_padrao,
                   status, observacoes,
                   created_at, updated_at, criado_por, alterado_por
            FROM produtos";

        /// <summary>
        /// Compared with SqlUpdate, the insert also writes codigo, empresa_id, created_at and
        /// criado_por. Neither statement lists estoque_reservado, estoque_transito, the
        /// data_ultima_* dates, data_ultimo_inventario, validade_registro_anvisa,
        /// motivo_isencao_anvisa, lote_minimo_producao or lote_multiplo_producao. Those Produto
        /// fields are therefore read by Map but never written by Inserir or Atualizar.
        /// </summary>
        private static string SqlInsert() => @"
            INSERT INTO produtos (
                id, codigo, empresa_id, fornecedor_id,
                nome, descricao, descricao_reduzida, descricao_detalhada, tipo_produto,
                unidade_medida, grupo, subgrupo, marca, modelo, referencia, codigo_barras,
                codigo_produto, filial, familia, fabricante, localizacao, armazem_padrao,
                grupo_id, subgrupo_id,
                grupo_codigo, grupo_descricao, subgrupo_codigo, subgrupo_descricao,
                url_imagem,
                ncm, cest, origem_mercadoria, genero_ncm,
                unidade_medida_entrada, unidade_medida_tributavel, qtd_tributavel,
                preco_venda, preco_custo, margem_lucro,
                ultimo_custo, custo_padrao,
                preco_venda2, preco_venda3, preco_maximo,
                markup, percentual_comissao, desconto_maximo, tabela_preco,
                estoque_atual, estoque_minimo, estoque_maximo,
                estoque_seguranca, ponto_pedido, lote_economico, lead_time,
                controla_lote, controla_serie, controla_validade,
                dias_validade, dias_alerta_validade,
                produto_ativo_venda, permite_venda_sem_estoque,
                disponivel_ecommerce, sku_ecommerce, palavras_chave, codigo_integracao,
                produto_controlado, registro_anvisa, codigo_sngpc, lista_controlado,
                bloqueado, motivo_bloqueio,
                peso, peso_liquido, peso_bruto, largura, altura, profundidade, comprimento, volume,
                qtd_por_embalagem, tipo_embalagem,
                tipo_item_mrp, item_fantasma, tempo_padrao_producao,
                centro_custo_producao, recurso_padrao, roteiro_padrao,
                status, observacoes, created_at, criado_por
            ) VALUES (
                @id, @codigo, @empresaId, @fornecedorId,
                @nome, @descricao, @descricaoReduzida, @descricaoDetalhada, @tipoProduto,
                @unidadeMedida, @grupo, @subgrupo, @marca, @modelo, @referencia, @codigoBarras,
                @codigoProduto, @filial, @familia, @fabricante, @localizacao, @armazemPadrao,
                @grupoId, @subgrupoId,
                @grupoCodigo, @grupoDescricao, @subgrupoCodigo, @subgrupoDescricao,
                @urlImagem,
                @ncm, @cest, @origemMercadoria, @generoNcm,
                @undEntrada, @undTributavel, @qtdTributavel,
                @precoVenda, @precoCusto, @margemLucro,
                @ultimoCusto, @custoPadrao,
                @precoVenda2, @precoVenda3, @precoMaximo,
                @markup, @percComissao, @descontoMaximo, @tabelaPreco,
                @estoqueAtual, @estoqueMinimo, @estoqueMaximo,
                @estoqueSeguranca, @pontoPedido, @loteEconomico, @leadTime,
                @controlaLote, @controlaSerie, @controlaValidade,
                @diasValidade, @diasAlertaValidade,
                @produtoAtivoVenda, @permiteVendaSemEstoque,
                @disponivelEcommerce, @skuEcommerce, @palavrasChave, @codigoIntegracao,
                @produtoControlado, @registroAnvisa, @codigoSngpc, @listaControlado,
                @bloqueado, @motivoBloqueio,
                @peso, @pesoLiquido, @pesoBruto, @largura, @altura, @profundidade, @comprimento, @volume,
                @qtdPorEmbalagem, @tipoEmbalagem,
                @tipoItemMrp, @itemFantasma, @tempoPadraoProducao,
                @centroCustoProducao, @recursoPadrao, @roteiroPadrao,
                @status::status_registro, @observacoes, @createdAt, @criadoPor
            )";

        /// <summary>
        /// Every listed column is overwritten with the object's value, so this is a full replace
        /// rather than a merge: a field left null or zero on the Produto replaces what was stored.
        /// updated_at comes from p.UpdatedAt through Params, not from NOW(), so a null UpdatedAt
        /// stores NULL.
        /// </summary>
        private static string SqlUpdate() => @"
            UPDATE produtos SET
                fornecedor_id          = @fornecedorId,
                nome                   = @nome,
                descricao              = @descricao,
                descricao_reduzida     = @descricaoReduzida,
                descricao_detalhada    = @descricaoDetalhada,
                tipo_produto           = @tipoProduto,
                unidade_medida         = @unidadeMedida,
                grupo = @grupo, subgrupo = @subgrupo, marca = @marca, modelo = @modelo,
                referencia = @referencia, codigo_barras = @codigoBarras,
                codigo_produto = @codigoProduto, filial = @filial, familia = @familia,
                fabricante = @fabricante, localizacao = @localizacao, armazem_padrao = @armazemPadrao,
                grupo_id = @grupoId, subgrupo_id = @subgrupoId,
                grupo_codigo = @grupoCodigo, grupo_descricao = @grupoDescricao,
                subgrupo_codigo = @subgrupoCodigo, subgrupo_descricao = @subgrupoDescricao,
                url_imagem             = @urlImagem,
                ncm = @ncm, cest = @cest, origem_mercadoria = @origemMercadoria, genero_ncm = @generoNcm,
                unidade_medida_entrada = @undEntrada, unidade_medida_tributavel = @undTributavel,
                qtd_tributavel = @qtdTributavel,
                preco_venda = @precoVenda, preco_custo = @precoCusto, margem_lucro = @margemLucro,
                ultimo_custo = @ultimoCusto, custo_padrao = @custoPadrao,
                preco_venda2 = @precoVenda2, preco_venda3 = @precoVenda3, preco_maximo = @precoMaximo,
                markup = @markup, percentual_comissao = @percComissao,
                desconto_maximo = @descontoMaximo, tabela_preco = @tabelaPreco,
                estoque_atual = @estoqueAtual, estoque_minimo = @estoqueMinimo, estoque_maximo = @estoqueMaximo,
                estoque_seguranca = @estoqueSeguranca, ponto_pedido = @pontoPedido,
                lote_economico = @loteEconomico, lead_time = @leadTime,
                controla_lote = @controlaLote, controla_serie = @controlaSerie,
                controla_validade = @controlaValidade,
                dias_validade = @diasValidade, dias_alerta_validade = @diasAlertaValidade,
                produto_ativo_venda = @produtoAtivoVenda,
                permite_venda_sem_estoque = @permiteVendaSemEstoque,
                disponivel_ecommerce = @disponivelEcommerce,
                sku_ecommerce = @skuEcommerce, palavras_chave = @palavrasChave,
                codigo_integracao = @codigoIntegracao,
                produto_controlado = @produtoControlado, registro_anvisa = @registroAnvisa,
                codigo_sngpc = @codigoSngpc, lista_controlado = @listaControlado,
                bloqueado = @bloqueado, motivo_bloqueio = @motivoBloqueio,
                peso = @peso, peso_liquido = @pesoLiquido, peso_bruto = @pesoBruto,
                largura = @largura, altura = @altura, profundidade = @profundidade,
                comprimento = @comprimento, volume = @volume,
                qtd_por_embalagem = @qtdPorEmbalagem, tipo_embalagem = @tipoEmbalagem,
                tipo_item_mrp = @tipoItemMrp, item_fantasma = @itemFantasma,
                tempo_padrao_producao = @tempoPadraoProducao,
                centro_custo_producao = @centroCustoProducao,
                recurso_padrao = @recursoPadrao, roteiro_padrao = @roteiroPadrao,
                status     = @status::status_registro,
                observacoes = @observacoes,
                updated_at  = @updatedAt,
                alterado_por = @alteradoPor
            WHERE id = @id";

        // ---------- Mapeamento ----------
        private static Produto Map(NpgsqlDataReader r) => new Produto
        {
            Id                       = r.GetGuid(r.GetOrdinal("id")),
            Codigo                   = int.TryParse(Str("codigo", r), out var cod) ? cod : 0,
            EmpresaId                = r.IsDBNull(r.GetOrdinal("empresa_id")) ? Guid.Empty : r.GetGuid(r.GetOrdinal("empresa_id")),
            FornecedorId             = GetGuidN("fornecedor_id", r),
            Nome                     = r.GetString(r.GetOrdinal("nome")),
            Descricao                = Str("descricao", r),
            DescricaoReduzida        = Str("descricao_reduzida", r),
            DescricaoDetalhada       = Str("descricao_detalhada", r),
            TipoProduto              = Str("tipo_produto", r),
            UnidadeMedida            = Str("unidade_medida", r),
            Grupo                    = Str("grupo", r),
            Subgrupo                 = Str("subgrupo", r),
            Marca                    = Str("marca", r),
            Modelo                   = Str("modelo", r),
            Referencia               = Str("referencia", r),
            CodigoBarras             = Str("codigo_barras", r),
            CodigoProduto            = Str("codigo_produto", r),
            Filial                   = Str("filial", r),
            Familia                  = Str("familia", r),
            Fabricante               = Str("fabricante", r),
            Localizacao              = Str("localizacao", r),
            ArmazemPadrao            = Str("armazem_padrao", r),
            GrupoId                  = GetGuidN("grupo_id", r),
            SubgrupoId               = GetGuidN("subgrupo_id", r),
            GrupoCodigo              = Str("grupo_codigo", r),
            GrupoDescricao           = Str("grupo_descricao", r),
            SubgrupoCodigo           = Str("subgrupo_codigo", r),
            SubgrupoDescricao        = Str("subgrupo_descricao", r),
            ImagemUrl                = Str("url_imagem", r),
            Ncm                      = Str("ncm", r),
            Cest                     = Str("cest", r),
            OrigemMercadoria         = Str("origem_mercadoria", r),
            GeneroNcm                = Str("genero_ncm", r),
            UnidadeMedidaEntrada     = Str("unidade_medida_entrada", r),
            UnidadeMedidaTributavel  = Str("unidade_medida_tributavel", r),
            QtdTributavel            = Dec("qtd_tributavel", r),
            PrecoVenda               = Dec("preco_venda", r),
            PrecoCusto               = Dec("preco_custo", r),
            MargemLucro              = Dec("margem_lucro", r),
            UltimoCusto              = Dec("ultimo_custo", r),
            CustoPadrao              = Dec("custo_padrao", r),
            PrecoVenda2              = Dec("preco_venda2", r),
            PrecoVenda3              = Dec("preco_venda3", r),
            PrecoMaximo              = Dec("preco_maximo", r),
            Markup                   = Dec("markup", r),
            PercentualComissao       = Dec("percentual_comissao", r),
            DescontoMaximo           = Dec("desconto_maximo", r),
            TabelaPreco              = Str("tabela_preco", r),
            EstoqueAtual             = Dec("estoque_atual", r),
            EstoqueMinimo            = Dec("estoque_minimo", r),
            EstoqueMaximo            = Dec("estoque_maximo", r),
            EstoqueSeguranca         = Dec("estoque_seguranca", r),
            EstoqueReservado         = Dec("estoque_reservado", r),
            EstoqueTransito          = Dec("estoque_transito", r),
            PontoPedido              = Dec("ponto_pedido", r),
            LoteEconomico            = Dec("lote_economico", r),
            LeadTime                 = Int("lead_time", r),
            ControlaEstoque          = true, // Sempre True
            ControlaLote             = Bool("controla_lote", r),
            ControlaSerie            = Bool("controla_serie", r),
            ControlaValidade         = Bool("controla_validade", r),
            DiasValidade             = Int("dias_validade", r),
            DiasAlertaValidade       = Int("dias_alerta_validade", r),
            ProdutoAtivoVenda        = Bool("produto_ativo_venda", r),
            PermiteVendaSemEstoque   = Bool("permite_venda_sem_estoque", r),
            DisponivelEcommerce      = Bool("disponivel_ecommerce", r),
            SkuEcommerce             = Str("sku_ecommerce", r),
            PalavrasChave            = Str("palavras_chave", r),
            CodigoIntegracao         = Str("codigo_integracao", r),
            ProdutoControlado        = Bool("produto_controlado", r),
            RegistroAnvisa           = Str("registro_anvisa", r),
            CodigoSngpc              = Str("codigo_sngpc", r),
            ListaControlado          = Str("lista_controlado", r),
            Bloqueado                = Bool("bloqueado", r),
            MotivoBloqueio           = Str("motivo_bloqueio", r),
            DataUltimaCompra         = GetDateN("data_ultima_compra", r),
            DataUltimaVenda          = GetDateN("data_ultima_venda", r),
            DataUltimaEntrada        = GetDateN("data_ultima_entrada", r),
            DataUltimaSaida          = GetDateN("data_ultima_saida", r),
            DataUltimoInventario     = GetDateN("data_ultimo_inventario", r),
            Peso                     = Dec("peso", r),
            PesoLiquido              = Dec("peso_liquido", r),
            PesoBruto                = Dec("peso_bruto", r),
            Largura                  = Dec("largura", r),
            Altura                   = Dec("altura", r),
            Profundidade             = Dec("profundidade", r),
            Comprimento              = Dec("comprimento", r),
            Volume                   = Dec("volume", r),
            QtdPorEmbalagem          = Dec("qtd_por_embalagem", r),
            TipoEmbalagem            = Str("tipo_embalagem", r),
            TipoItemMrp              = Str("tipo_item_mrp", r),
            ItemFantasma             = Bool("item_fantasma", r),
            TempoPadraoProducao      = Dec("tempo_padrao_producao", r),
            CentroCustoProducao      = Str("centro_custo_producao", r),
            RecursoPadrao            = Str("recurso_padrao", r),
            RoteiroPadrao            = Str("roteiro_padrao", r),
            Status                   = Str("status", r) ?? "ativo",
            Observacoes              = Str("observacoes", r),
            CreatedAt                = GetDateN("created_at", r),
            UpdatedAt                = GetDateN("updated_at", r),
            CriadoPor                = Str("criado_por", r),
            AlteradoPor              = Str("alterado_por", r),
            IsAtivo                  = (Str("status", r) ?? "ativo").ToLower() == "ativo"        // calculado a partir de status
        };

        // ---------- Parâmetros SQL ----------
        private static void Params(NpgsqlCommand cmd, Produto p)
        {
            // "Não informado" no banco é NULL, nunca Guid.Empty — evita violar constraints de FK
            object NG(Guid g)          => g == Guid.Empty ? DBNull.Value : g;
            // A nullable Guid becomes SQL NULL both when it has no value and when it holds
            // Guid.Empty. For example, GrupoId = Guid.Empty is written as NULL, not as a zero
            // uuid.
            object NGN(Guid? g)        => g == null || g == Guid.Empty ? DBNull.Value : g!.Value;

            // The id is sent unchanged; neither statement generates one.
            cmd.Parameters.AddWithValue("@id",                  p.Id);
            // Map reads non-numeric codes as 0, so inserting a Produto that was loaded from such a
            // row would write "0". Atualizar never writes codigo, so an update leaves such a code
            // untouched.
            cmd.Parameters.AddWithValue("@codigo",              p.Codigo.ToString()); // Converte int para varchar do banco
            // EmpresaId is not nullable on the model. Map turns a NULL empresa_id into Guid.Empty,
            // and NG turns it back into NULL, so a read-then-save round trip keeps NULL.
            cmd.Parameters.AddWithValue("@empresaId",           NG(p.EmpresaId));
            cmd.Parameters.AddWithValue("@fornecedorId",        NGN(p.FornecedorId));
            cmd.Parameters.AddWithValue("@nome",                p.Nome);
            // Q converts a null string into DBNull.Value so the column receives SQL NULL. Empty
            // strings are not converted and are stored as empty strings.
            cmd.Parameters.AddWithValue("@descricao",           Q(p.Descricao));
            cmd.Parameters.AddWithValue("@descricaoReduzida",   Q(p.DescricaoReduzida));
            cmd.Parameters.AddWithValue("@descricaoDetalhada",  Q(p.DescricaoDetalhada));
            cmd.Parameters.AddWithValue("@tipoProduto",         Q(p.TipoProduto));
            // A null, empty or whitespace-only unit becomes "UN" before Q sees it. For example, "
            // " is stored as "UN", so this column never receives NULL from Params.
            cmd.Parameters.AddWithValue("@unidadeMedida",       Q(string.IsNullOrWhiteSpace(p.UnidadeMedida) ? "UN" : p.UnidadeMedida));
            cmd.Parameters.AddWithValue("@grupo",               Q(p.Grupo));
            cmd.Parameters.AddWithValue("@subgrupo",            Q(p.Subgrupo));
            cmd.Parameters.AddWithValue("@marca",               Q(p.Marca));
            cmd.Parameters.AddWithValue("@modelo",              Q(p.Modelo));
            cmd.Parameters.AddWithValue("@referencia",          Q(p.Referencia));
            cmd.Parameters.AddWithValue("@codigoBarras",        Q(p.CodigoBarras));
            cmd.Parameters.AddWithValue("@codigoProduto",       Q(p.CodigoProduto));
            cmd.Parameters.AddWithValue("@filial",              Q(p.Filial));
            cmd.Parameters.AddWithValue("@familia",             Q(p.Familia));
            cmd.Parameters.AddWithValue("@fabricante",          Q(p.Fabricante));
            cmd.Parameters.AddWithValue("@localizacao",         Q(p.Localizacao));
            cmd.Parameters.AddWithValue("@armazemPadrao",       Q(p.ArmazemPadrao));
            cmd.Parameters.AddWithValue("@grupoId",             NGN(p.GrupoId));
            cmd.Parameters.AddWithValue("@subgrupoId",          NGN(p.SubgrupoId));
            cmd.Parameters.AddWithValue("@grupoCodigo",         Q(p.GrupoCodigo));
            cmd.Parameters.AddWithValue("@grupoDescricao",      Q(p.GrupoDescricao));
            cmd.Parameters.AddWithValue("@subgrupoCodigo",      Q(p.SubgrupoCodigo));
            cmd.Parameters.AddWithValue("@subgrupoDescricao",   Q(p.SubgrupoDescricao));
            cmd.Parameters.AddWithValue("@urlImagem",           Q(p.ImagemUrl));
            cmd.Parameters.AddWithValue("@ncm",                 Q(p.Ncm));
            cmd.Parameters.AddWithValue("@cest",                Q(p.Cest));
            cmd.Parameters.AddWithValue("@origemMercadoria",    Q(p.OrigemMercadoria));
            cmd.Parameters.AddWithValue("@generoNcm",           Q(p.GeneroNcm));
            cmd.Parameters.AddWithValue("@undEntrada",          Q(p.UnidadeMedidaEntrada));
            cmd.Parameters.AddWithValue("@undTributavel",       Q(p.UnidadeMedidaTributavel));
            // A zero taxable quantity is stored as 1, the same default that Select applies on read
            // through COALESCE(qtd_tributavel, 1). Any non-zero value, negative ones included, is
            // stored as given.
            cmd.Parameters.AddWithValue("@qtdTributavel",       p.QtdTributavel == 0 ? 1 : p.QtdTributavel);
            // Prices, costs, stock figures and dimensions are non-nullable on the model. They are
            // always sent as values and never as NULL, so a zero on the object stores zero.
            cmd.Parameters.AddWithValue("@precoVenda",          p.PrecoVenda);
            cmd.Parameters.AddWithValue("@precoCusto",          p.PrecoCusto);
            cmd.Parameters.AddWithValue("@margemLucro",         p.MargemLucro);
            cmd.Parameters.AddWithValue("@ultimoCusto",         p.UltimoCusto);
            cmd.Parameters.AddWithValue("@custoPadrao",         p.CustoPadrao);
            cmd.Parameters.AddWithValue("@precoVenda2",         p.PrecoVenda2);
            cmd.Parameters.AddWithValue("@precoVenda3",         p.PrecoVenda3);
            cmd.Parameters.AddWithValue("@precoMaximo",         p.PrecoMaximo);
            cmd.Parameters.AddWithValue("@markup",              p.Markup);
            cmd.Parameters.AddWithValue("@percComissao",        p.PercentualComissao);
            cmd.Parameters.AddWithValue("@descontoMaximo",      p.DescontoMaximo);
            cmd.Parameters.AddWithValue("@tabelaPreco",         Q(p.TabelaPreco));
            cmd.Parameters.AddWithValue("@estoqueAtual",        p.EstoqueAtual);
            cmd.Parameters.AddWithValue("@estoqueMinimo",       p.EstoqueMinimo);
            cmd.Parameters.AddWithValue("@estoqueMaximo",       p.EstoqueMaximo);
            cmd.Parameters.AddWithValue("@estoqueSeguranca",    p.EstoqueSeguranca);
            cmd.Parameters.AddWithValue("@pontoPedido",         p.PontoPedido);
            cmd.Parameters.AddWithValue("@loteEconomico",       p.LoteEconomico);
            cmd.Parameters.AddWithValue("@leadTime",            p.LeadTime);
            // The boolean flags are sent directly, so the COALESCE defaults in Select only matter
            // for rows that hold NULL from elsewhere.
            cmd.Parameters.AddWithValue("@controlaLote",        p.ControlaLote);
            cmd.Parameters.AddWithValue("@controlaSerie",       p.ControlaSerie);
            cmd.Parameters.AddWithValue("@controlaValidade",    p.ControlaValidade);
            cmd.Parameters.AddWithValue("@diasValidade",        p.DiasValidade);
            cmd.Parameters.AddWithValue("@diasAlertaValidade",  p.DiasAlertaValidade);
            cmd.Parameters.AddWithValue("@produtoAtivoVenda",   p.ProdutoAtivoVenda);
            cmd.Parameters.AddWithValue("@permiteVendaSemEstoque", p.PermiteVendaSemEstoque);
            cmd.Parameters.AddWithValue("@disponivelEcommerce", p.DisponivelEcommerce);
            cmd.Parameters.AddWithValue("@skuEcommerce",        Q(p.SkuEcommerce));
            cmd.Parameters.AddWithValue("@palavrasChave",       Q(p.PalavrasChave));
            cmd.Parameters.AddWithValue("@codigoIntegracao",    Q(p.CodigoIntegracao));
            cmd.Parameters.AddWithValue("@produtoControlado",   p.ProdutoControlado);
            cmd.Parameters.AddWithValue("@registroAnvisa",      Q(p.RegistroAnvisa));
            cmd.Parameters.AddWithValue("@codigoSngpc",         Q(p.CodigoSngpc));
            cmd.Parameters.AddWithValue("@listaControlado",     Q(p.ListaControlado));
            cmd.Parameters.AddWithValue("@bloqueado",           p.Bloqueado);
            cmd.Parameters.AddWithValue("@motivoBloqueio",      Q(p.MotivoBloqueio));
            cmd.Parameters.AddWithValue("@peso",                p.Peso);
            cmd.Parameters.AddWithValue("@pesoLiquido",         p.PesoLiquido);
            cmd.Parameters.AddWithValue("@pesoBruto",           p.PesoBruto);
            cmd.Parameters.AddWithValue("@largura",             p.Largura);
            cmd.Parameters.AddWithValue("@altura",              p.Altura);
            cmd.Parameters.AddWithValue("@profundidade",        p.Profundidade);
            cmd.Parameters.AddWithValue("@comprimento",         p.Comprimento);
            cmd.Parameters.AddWithValue("@volume",              p.Volume);
            // Same rule as qtdTributavel: zero units per package is stored as 1, matching
            // COALESCE(qtd_por_embalagem,1) on read.
            cmd.Parameters.AddWithValue("@qtdPorEmbalagem",     p.QtdPorEmbalagem == 0 ? 1 : p.QtdPorEmbalagem);
            cmd.Parameters.AddWithValue("@tipoEmbalagem",       Q(p.TipoEmbalagem));
            cmd.Parameters.AddWithValue("@tipoItemMrp",         Q(p.TipoItemMrp));
            cmd.Parameters.AddWithValue("@itemFantasma",        p.ItemFantasma);
            cmd.Parameters.AddWithValue("@tempoPadraoProducao", p.TempoPadraoProducao);
            cmd.Parameters.AddWithValue("@centroCustoProducao", Q(p.CentroCustoProducao));
            cmd.Parameters.AddWithValue("@recursoPadrao",       Q(p.RecursoPadrao));
            cmd.Parameters.AddWithValue("@roteiroPadrao",       Q(p.RoteiroPadrao));
            // Necessário NpgsqlParameter explícito para o enum status_registro:
            // AddWithValue infere varchar, causando erro de tipo no Postgres
            cmd.Parameters.Add(new NpgsqlParameter("@status", NpgsqlDbType.Unknown) { Value = p.Status ?? "ativo" });
            // Observations go through Q like the other optional text fields.
            cmd.Parameters.AddWithValue("@observacoes",         Q(p.Observacoes));
            // CreatedAt is nullable; Q turns a missing value into NULL. Only SqlInsert references
            // it.
            cmd.Parameters.AddWithValue("@createdAt",           Q(p.CreatedAt));
            // Only SqlUpdate references this parameter. A null UpdatedAt writes NULL to
            // updated_at.
            cmd.Parameters.AddWithValue("@updatedAt",           Q(p.UpdatedAt));
            // Used only by SqlInsert, where it fills criado_por.
            cmd.Parameters.AddWithValue("@criadoPor",           Q(p.CriadoPor));
            // Used only by SqlUpdate, where it fills alterado_por.
            cmd.Parameters.AddWithValue("@alteradoPor",         Q(p.AlteradoPor));
        }

        /// <summary>Lista os produtos de uma empresa aplicando filtros opcionais.</summary>
        public async Task<IEnumerable<Produto>> ListarComFiltros(Guid empresaId, string? tipo = null, string? status = null, bool abaixoMinimo = false)
        {
            // The filter text is built in a StringBuilder starting from the company condition.
            // Each optional condition is appended only when its argument is usable. The matching
            // parameter is added further down under the identical test, so the SQL and the
            // parameter list stay paired.
            var lista = new List<Produto>();
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            var sql = new StringBuilder(@" WHERE empresa_id = @empresaId");
            
            // A null, empty or whitespace-only tipo adds no type filter at all. A non-blank value
            // must match tipo_produto exactly.
            if (!string.IsNullOrWhiteSpace(tipo)) sql.Append(" AND tipo_produto = @tipo");
            // The status text is cast to the enum in SQL, so an unknown label makes the query fail
            // instead of returning nothing.
            if (!string.IsNullOrWhiteSpace(status)) sql.Append(" AND status = @status::status_registro");
            // abaixo do mínimo (opcional)
            if (abaixoMinimo) sql.Append(" AND estoque_atual < estoque_minimo AND estoque_minimo > 0");

            // Concatenating the StringBuilder calls its ToString. The ordering is the same as
            // ListarTodos. The abaixoMinimo condition needs no parameter. With atual 3 and minimo
            // 5 the row is included; with minimo 0 it is excluded even if atual is -2; a NULL in
            // either column makes the comparison NULL and excludes the row.
            using var cmd = new NpgsqlCommand(Select() + sql + " ORDER BY CASE WHEN codigo ~ '^[0-9]+$' THEN 0 ELSE 1 END, CASE WHEN codigo ~ '^[0-9]+$' THEN codigo::integer ELSE NULL END, codigo", conn);
            
            cmd.Parameters.AddWithValue("@empresaId", empresaId);
            if (!string.IsNullOrWhiteSpace(tipo)) cmd.Parameters.AddWithValue("@tipo", tipo);
            // Unknown type again, so PostgreSQL accepts the text for the ::status_registro cast.
            if (!string.IsNullOrWhiteSpace(status)) cmd.Parameters.Add(new NpgsqlParameter("@status", NpgsqlDbType.Unknown) { Value = status });

            // Rows go through Map exactly as in the other list methods.
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) lista.Add(Map(r));
            return lista;
        }

        /// <summary>Cria uma cópia padrão de um produto existente no banco de dados.</summary>
        public async Task<Guid> Duplicar(Guid produtoOrigemId, Guid empresaId, string operador)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // The new id is created here rather than by the database, so the method can return it
            // without reading the row back.
            var novoId = Guid.NewGuid();
            // The code comes from ObterProximoCodigo, which opens its own connection and runs
            // before the INSERT ... SELECT. It therefore reflects the largest numeric code across
            // all companies at that moment.
            var novoCodigo = await ObterProximoCodigo();

            // Copia o produto com novo código, estoque zerado e status ativo
            using var cmd = new NpgsqlCommand(@"
                INSERT INTO produtos (
                    id, codigo, empresa_id, fornecedor_id,
                    nome, descricao, descricao_reduzida, descricao_detalhada, tipo_produto,
                    unidade_medida, grupo, subgrupo, marca, modelo, referencia,
                    codigo_produto, filial, familia, fabricante, localizacao, armazem_padrao,
                    grupo_id, subgrupo_id, grupo_codigo, grupo_descricao, subgrupo_codigo, subgrupo_descricao,
                    ncm, cest, origem_mercadoria, genero_ncm,
                    unidade_medida_entrada, unidade_medida_tributavel, qtd_tributavel,
                    preco_venda, preco_custo, margem_lucro, preco_venda2, preco_venda3,
                    preco_maximo, markup, percentual_comissao, desconto_maximo, tabela_preco,
                    estoque_atual, estoque_minimo, estoque_maximo, estoque_seguranca,
                    ponto_pedido, lote_economico, lead_time,
                    controla_lote, controla_serie, controla_validade,
                    dias_validade, dias_alerta_validade,
                    produto_ativo_venda, permite_venda_sem_estoque,
                    disponivel_ecommerce, palavras_chave,
                    produto_controlado, registro_anvisa,
                    peso, peso_liquido, peso_bruto, largura, altura, profundidade, comprimento, volume,
                    qtd_por_embalagem, tipo_embalagem,
                    tipo_item_mrp, item_fantasma, tempo_padrao_producao,
                    centro_custo_producao, recurso_padrao, roteiro_padrao,
                    status, observacoes, created_at, criado_por
                )
                SELECT
                    @novoId, @novoCodigo::text, empresa_id, fornecedor_id,
                    CONCAT('[CÓPIA] ', nome), descricao, descricao_reduzida, descricao_detalhada, tipo_produto,
                    unidade_medida, grupo, subgrupo, marca, modelo, referencia,
                    NULL, filial, familia, fabricante, localizacao, armazem_padrao,
                    grupo_id, subgrupo_id, grupo_codigo, grupo_descricao, subgrupo_codigo, subgrupo_descricao,
                    ncm, cest, origem_mercadoria, genero_ncm,
                    unidade_medida_entrada, unidade_medida_tributavel, qtd_tributavel,
                    preco_venda, preco_custo, margem_lucro, preco_venda2, preco_venda3,
                    preco_maximo, markup, percentual_comissao, desconto_maximo, tabela_preco,
                    0, estoque_minimo, estoque_maximo, estoque_seguranca,
                    ponto_pedido, lote_economico, lead_time,
                    controla_lote, controla_serie, controla_validade,
                    dias_validade, dias_alerta_validade,
                    produto_ativo_venda, permite_venda_sem_estoque,
                    disponivel_ecommerce, palavras_chave,
                    produto_controlado, registro_anvisa,
                    peso, peso_liquido, peso_bruto, largura, altura, profundidade, comprimento, volume,
                    qtd_por_embalagem, tipo_embalagem,
                    tipo_item_mrp, item_fantasma, tempo_padrao_producao,
                    centro_custo_producao, recurso_padrao, roteiro_padrao,
                    'ativo'::status_registro, observacoes, NOW(), @operador
                FROM produtos WHERE id = @origemId", conn);

            // The integer code is cast with ::text in the SQL because codigo is stored as text.
            cmd.Parameters.AddWithValue("@novoId", novoId);
            cmd.Parameters.AddWithValue("@novoCodigo", novoCodigo);
            // When no product has origemId, the SELECT yields no row and nothing is inserted. The
            // method still returns novoId.
            cmd.Parameters.AddWithValue("@origemId", produtoOrigemId);
            // The operator name fills criado_por. created_at uses the database's NOW() rather than
            // the application clock.
            cmd.Parameters.AddWithValue("@operador", operador);

            // The copy keeps the source's empresa_id and most fields. It prefixes the name with
            // "[CÓPIA] ", sets codigo_produto to NULL, zeroes estoque_atual and sets status to
            // ativo. codigo_barras, url_imagem, ultimo_custo, custo_padrao, sku_ecommerce,
            // codigo_integracao, codigo_sngpc, lista_controlado, bloqueado and motivo_bloqueio are
            // not in the column list, so they are not copied. Barcode and supplier child rows are
            // not copied either.
            await cmd.ExecuteNonQueryAsync();
            return novoId;
        }

        /// <summary>Lista os códigos de barras adicionais vinculados a um produto.</summary>
        public async Task<IEnumerable<ProdutoCodigoBarras>> ListarCodigosBarras(Guid produtoId)
        {
            var lista = new List<ProdutoCodigoBarras>();
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // Under DESC, TRUE sorts above FALSE, so the principal barcode comes first, followed
            // by the rest oldest first.
            using var cmd = new NpgsqlCommand(@"
                SELECT id, produto_id, empresa_id, codigo, tipo, descricao, principal, criado_em
                FROM produto_codigos_barras
                WHERE produto_id = @produtoId
                ORDER BY principal DESC, criado_em", conn);
            cmd.Parameters.AddWithValue("@produtoId", produtoId);
            // Values are read by position, so the getters below depend on the SELECT column order;
            // inserting a column in the middle shifts every index. Only descricao and criado_em
            // are checked for NULL; the other columns are read directly.
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                lista.Add(new ProdutoCodigoBarras
                {
                    Id        = r.GetGuid(0),
                    ProdutoId = r.GetGuid(1),
                    EmpresaId = r.GetGuid(2),
                    Codigo    = r.GetString(3),
                    Tipo      = r.GetString(4),
                    Descricao = r.IsDBNull(5) ? null : r.GetString(5),
                    Principal = r.GetBoolean(6),
                    CriadoEm  = r.IsDBNull(7) ? null : r.GetDateTime(7),
                });
            // An unknown product id yields an empty list, not null.
            return lista;
        }

        /// <summary>Insere um código de barras adicional para um produto (ignora duplicata global).</summary>
        public async Task InserirCodigoBarras(ProdutoCodigoBarras item)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // ON CONFLICT on (empresa_id, codigo) means a code already registered for the company
            // is skipped silently: no exception, no new row, and the caller gets no signal.
            // CodigoBarrasAdicionalExiste can be called beforehand to detect this.
            using var cmd = new NpgsqlCommand(@"
                INSERT INTO produto_codigos_barras
                    (id, produto_id, empresa_id, codigo, tipo, descricao, principal)
                VALUES
                    (@id, @produtoId, @empresaId, @codigo, @tipo, @descricao, @principal)
                ON CONFLICT (empresa_id, codigo) DO NOTHING", conn);
            // An empty Id is replaced by a new Guid for the row only. item.Id itself is left as
            // Guid.Empty, unlike SalvarFornecedor, which writes the new id back.
            cmd.Parameters.AddWithValue("@id",        item.Id == Guid.Empty ? Guid.NewGuid() : item.Id);
            cmd.Parameters.AddWithValue("@produtoId", item.ProdutoId);
            cmd.Parameters.AddWithValue("@empresaId", item.EmpresaId);
            cmd.Parameters.AddWithValue("@codigo",    item.Codigo);
            cmd.Parameters.AddWithValue("@tipo",      item.Tipo);
            // The cast to object? lets ?? combine a string with DBNull.Value, so a null
            // description is stored as NULL.
            cmd.Parameters.AddWithValue("@descricao", (object?)item.Descricao ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@principal", item.Principal);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>Exclui um código de barras adicional pelo seu ID.</summary>
        public async Task ExcluirCodigoBarras(Guid id)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // Deletes by the barcode row's own id. An unknown id deletes nothing and raises no
            // error.
            using var cmd = new NpgsqlCommand("DELETE FROM produto_codigos_barras WHERE id = @id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>Verifica se um código de barras adicional já existe na empresa (ignora o próprio ID ao editar).</summary>
        public async Task<bool> CodigoBarrasAdicionalExiste(string codigo, Guid empresaId, Guid? ignorarId = null)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // Scoped to one company: the same code registered in two different companies is not a
            // clash here.
            var sql = "SELECT COUNT(1) FROM produto_codigos_barras WHERE empresa_id = @eid AND codigo = @cod";
            // As in CodigoBarrasExiste, ignorarId leaves the row being edited out of the count,
            // and the SQL and parameter are added under the same test.
            if (ignorarId.HasValue) sql += " AND id != @ignorarId";
            using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@eid", empresaId);
            cmd.Parameters.AddWithValue("@cod", codigo);
            if (ignorarId.HasValue) cmd.Parameters.AddWithValue("@ignorarId", ignorarId.Value);
            // COUNT returns bigint; any positive count means the code is taken within that
            // company.
            return Convert.ToInt64(await cmd.ExecuteScalarAsync()) > 0;
        }

        /// <summary>Lista os fornecedores vinculados a um produto.</summary>
        public async Task<IEnumerable<ProdutoFornecedor>> ListarFornecedores(Guid produtoId)
        {
            var lista = new List<ProdutoFornecedor>();
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // The inner JOIN leaves out links whose fornecedor row does not exist. The displayed
            // name falls back to razao_social when nome_fantasia is NULL. ORDER BY can use the
            // output alias, so links are sorted principal first, then by that name.
            using var cmd = new NpgsqlCommand(@"
                SELECT pf.id, pf.produto_id, pf.fornecedor_id, pf.empresa_id,
                       pf.codigo_no_fornecedor, pf.preco_custo, pf.lead_time,
                       pf.lote_minimo, pf.principal, pf.data_ultima_compra,
                       pf.criado_em, pf.atualizado_em,
                       f.codigo::text AS fornecedor_codigo,
                       COALESCE(f.nome_fantasia, f.razao_social) AS fornecedor_nome
                FROM produto_fornecedores pf
                JOIN fornecedores f ON f.id = pf.fornecedor_id
                WHERE pf.produto_id = @produtoId
                ORDER BY pf.principal DESC, fornecedor_nome", conn);
            cmd.Parameters.AddWithValue("@produtoId", produtoId);
            using var r = await cmd.ExecuteReaderAsync();
            // Ordinal reads again follow the SELECT order. NULL defaults are an empty supplier
            // code, cost 0, lead time 0 and minimum lot 1.
            while (await r.ReadAsync())
                lista.Add(new ProdutoFornecedor
                {
                    Id                 = r.GetGuid(0),
                    ProdutoId          = r.GetGuid(1),
                    FornecedorId       = r.GetGuid(2),
                    EmpresaId          = r.GetGuid(3),
                    CodigoNoFornecedor = r.IsDBNull(4) ? "" : r.GetString(4),
                    PrecoCusto         = r.IsDBNull(5) ? 0 : r.GetDecimal(5),
                    LeadTime           = r.IsDBNull(6) ? 0 : r.GetInt32(6),
                    LoteMinimo         = r.IsDBNull(7) ? 1 : r.GetDecimal(7),
                    Principal          = r.GetBoolean(8),
                    DataUltimaCompra   = r.IsDBNull(9) ? (DateTime?)null : r.GetDateTime(9),
                    CriadoEm           = r.IsDBNull(10) ? (DateTime?)null : r.GetDateTime(10),
                    AtualizadoEm       = r.IsDBNull(11) ? (DateTime?)null : r.GetDateTime(11),
                    FornecedorCodigo   = r.IsDBNull(12) ? null : r.GetString(12),
                    FornecedorNome     = r.IsDBNull(13) ? null : r.GetString(13),
                });
            return lista;
        }

        /// <summary>Insere ou atualiza o vínculo de um fornecedor com um produto.</summary>
        public async Task SalvarFornecedor(ProdutoFornecedor item)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // A new id is written back into item before the insert, so the caller can see it after
            // the call. On a conflict, however, the existing row keeps its old id, and item.Id
            // then differs from the stored one.
            if (item.Id == Guid.Empty) item.Id = Guid.NewGuid();
            // The upsert relies on the pair (produto_id, fornecedor_id). A second save for the
            // same pair updates the code, cost, lead time, lot and principal flag and stamps
            // atualizado_em, while id and empresa_id stay as first stored. Saving principal TRUE
            // here does not clear the flag on other links; DefinirFornecedorPrincipal does that.
            using var cmd = new NpgsqlCommand(@"
                INSERT INTO produto_fornecedores
                    (id, produto_id, fornecedor_id, empresa_id, codigo_no_fornecedor,
                     preco_custo, lead_time, lote_minimo, principal)
                VALUES
                    (@id, @produtoId, @fornecedorId, @empresaId, @codigo,
                     @preco, @lead, @lote, @principal)
                ON CONFLICT (produto_id, fornecedor_id) DO UPDATE SET
                    codigo_no_fornecedor = EXCLUDED.codigo_no_fornecedor,
                    preco_custo          = EXCLUDED.preco_custo,
                    lead_time            = EXCLUDED.lead_time,
                    lote_minimo          = EXCLUDED.lote_minimo,
                    principal            = EXCLUDED.principal,
                    atualizado_em        = NOW()", conn);
            cmd.Parameters.AddWithValue("@id",           item.Id);
            cmd.Parameters.AddWithValue("@produtoId",    item.ProdutoId);
            cmd.Parameters.AddWithValue("@fornecedorId", item.FornecedorId);
            cmd.Parameters.AddWithValue("@empresaId",    item.EmpresaId);
            cmd.Parameters.AddWithValue("@codigo",       item.CodigoNoFornecedor);
            cmd.Parameters.AddWithValue("@preco",        item.PrecoCusto);
            cmd.Parameters.AddWithValue("@lead",         item.LeadTime);
            cmd.Parameters.AddWithValue("@lote",         item.LoteMinimo);
            cmd.Parameters.AddWithValue("@principal",    item.Principal);
            // No value is returned, so the caller cannot tell whether a row was inserted or
            // updated.
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>Exclui um vínculo produto-fornecedor pelo ID.</summary>
        public async Task ExcluirFornecedor(Guid id)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // Deletes one link by its own id, not by the product and supplier pair. An unknown id
            // deletes nothing.
            using var cmd = new NpgsqlCommand("DELETE FROM produto_fornecedores WHERE id = @id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>Define o fornecedor principal de um produto (todos os outros ficam como secundário).</summary>
        public async Task DefinirFornecedorPrincipal(Guid produtoId, Guid fornecedorId)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // Clearing first and then setting is required; the reverse order would clear the flag
            // just set. The two statements run separately without a transaction. If the second
            // fails, or no link has that fornecedorId, the product is left with no principal
            // supplier.
            using var cmd1 = new NpgsqlCommand(
                "UPDATE produto_fornecedores SET principal = FALSE WHERE produto_id = @pid", conn);
            cmd1.Parameters.AddWithValue("@pid", produtoId);
            await cmd1.ExecuteNonQueryAsync();
            using var cmd2 = new NpgsqlCommand(@"
                UPDATE produto_fornecedores SET principal = TRUE
                WHERE produto_id = @pid AND fornecedor_id = @fid", conn);
            cmd2.Parameters.AddWithValue("@pid", produtoId);
            cmd2.Parameters.AddWithValue("@fid", fornecedorId);
            // Matches on the product and supplier ids, so if duplicate rows existed for the pair,
            // all of them would be marked principal.
            await cmd2.ExecuteNonQueryAsync();
        }

        // ---------- Helpers ----------
        private static string? Str(string c, NpgsqlDataReader r)
        { int o = r.GetOrdinal(c); return r.IsDBNull(o) ? null : r.GetString(o); }
        /// <summary>
        /// Like Str above, each helper looks the column up by name, so an unknown name makes
        /// GetOrdinal throw. Dec maps NULL to 0, which is why Select's COALESCE is what decides
        /// non-zero defaults such as 1.
        /// </summary>
        private static decimal Dec(string c, NpgsqlDataReader r)
        { int o = r.GetOrdinal(c); return r.IsDBNull(o) ? 0 : r.GetDecimal(o); }
        /// <summary>
        /// NULL reads as false, so columns meant to default to true need COALESCE in Select, as
        /// produto_ativo_venda has.
        /// </summary>
        private static bool Bool(string c, NpgsqlDataReader r)
        { int o = r.GetOrdinal(c); return !r.IsDBNull(o) && r.GetBoolean(o); }
        /// <summary>
        /// NULL integers read as 0.
        /// </summary>
        private static int Int(string c, NpgsqlDataReader r)
        { int o = r.GetOrdinal(c); return r.IsDBNull(o) ? 0 : r.GetInt32(o); }
        /// <summary>
        /// Dates stay nullable, so an absent date is null rather than DateTime.MinValue.
        /// </summary>
        private static DateTime? GetDateN(string c, NpgsqlDataReader r)
        { int o = r.GetOrdinal(c); return r.IsDBNull(o) ? null : r.GetDateTime(o); }
        /// <summary>
        /// Nullable Guid reader. Map uses it for the optional foreign keys, while empresa_id is
        /// read inline and turned into Guid.Empty instead.
        /// </summary>
        private static Guid? GetGuidN(string c, NpgsqlDataReader r)
        { int o = r.GetOrdinal(c); return r.IsDBNull(o) ? null : r.GetGuid(o); }
        /// <summary>
        /// Used throughout Params: null becomes DBNull.Value, and anything else is passed through
        /// unchanged, including empty strings and boxed values. A Nullable with no value boxes to
        /// null, so it becomes DBNull.Value as well.
        /// </summary>
        internal static object Q(object? v) => v ?? DBNull.Value;
    }
}
