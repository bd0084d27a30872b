/*
 * Reads and writes payment conditions and their installment rows in the condicoes_pagamento and
 * condicoes_pagamento_parcelas tables through Dapper, with SQL that selects every column and maps
 * snake_case names to the model's property names. Each method opens its own connection from the
 * injected factory, so no connection or transaction is shared between calls. Lookups are scoped by
 * company, except the ones keyed by id. Only BuscarPorId also loads installments, through
 * ListarParcelas. Inserir and Atualizar write the header and its installments in one transaction,
 * so a failure on any installment leaves neither saved.
 */
using ERP.Virtual.Data;
using ERP.Virtual.Models.Comercial;
using Dapper;

namespace ERP.Virtual.Repositories.Comercial
{
    public class CondicaoPagamentoRepository : ICondicaoPagamentoRepository
    {
        /// <summary>
        /// Source of a new connection for every call; the repository holds no other state.
        /// </summary>
        private readonly IDbConnectionFactory _dbFactory;

        public CondicaoPagamentoRepository(IDbConnectionFactory dbFactory)
        {
            _dbFactory = dbFactory;
        }

        /// <summary>
        /// Returns every condition of the company regardless of status, ordered by codigo as text,
        /// so "10" sorts before "9" unless codes are zero-padded. Installments are not loaded here.
        /// </summary>
        public async Task<IEnumerable<CondicaoPagamento>> ListarPorEmpresa(Guid empresaId)
        {
            using var conn = _dbFactory.CreateConnection();
            var sql = @"SELECT id, empresa_id AS EmpresaId, codigo, descricao, tipo,
                               quantidade_parcelas AS QuantidadeParcelas,
                               dias_entre_parcelas AS DiasEntreParcelas,
                               dias_primeira_parcela AS DiasPrimeiraParcela,
                               percentual_entrada AS PercentualEntrada,
                               percentual_acrescimo AS PercentualAcrescimo,
                               percentual_desconto AS PercentualDesconto,
                               forma_pagamento AS FormaPagamento,
                               status, observacao,
                               created_at AS CreatedAt, updated_at AS UpdatedAt,
                               criado_por AS CriadoPor, alterado_por AS AlteradoPor
                        FROM condicoes_pagamento
                        WHERE empresa_id = @EmpresaId
                        ORDER BY codigo";
            return await conn.QueryAsync<CondicaoPagamento>(sql, new { EmpresaId = empresaId });
        }

        /// <summary>
        /// Same projection and ordering as ListarPorEmpresa, but only rows whose status is exactly
        /// 'ativo' are returned.
        /// </summary>
        public async Task<IEnumerable<CondicaoPagamento>> ListarAtivas(Guid empresaId)
        {
            using var conn = _dbFactory.CreateConnection();
            var sql = @"SELECT id, empresa_id AS EmpresaId, codigo, descricao, tipo,
                               quantidade_parcelas AS QuantidadeParcelas,
                               dias_entre_parcelas AS DiasEntreParcelas,
                               dias_primeira_parcela AS DiasPrimeiraParcela,
                               percentual_entrada AS PercentualEntrada,
                               percentual_acrescimo AS PercentualAcrescimo,
                               percentual_desconto AS PercentualDesconto,
                               forma_pagamento AS FormaPagamento,
                               status, observacao,
                               created_at AS CreatedAt, updated_at AS UpdatedAt,
                               criado_por AS CriadoPor, alterado_por AS AlteradoPor
                        FROM condicoes_pagamento
                        WHERE empresa_id = @EmpresaId AND status = 'ativo'
                        ORDER BY codigo";
            return await conn.QueryAsync<CondicaoPagamento>(sql, new { EmpresaId = empresaId });
        }

        /// <summary>
        /// Filters active conditions of the company by tipo, and rows whose tipo is 'A' are
        /// returned whatever tipo is requested. For example, asking for "V" yields rows with tipo
        /// "V" plus rows with tipo "A", but never other tipos.
        /// </summary>
        public async Task<IEnumerable<CondicaoPagamento>> ListarPorTipo(Guid empresaId, string tipo)
        {
            using var conn = _dbFactory.CreateConnection();
            var sql = @"SELECT id, empresa_id AS EmpresaId, codigo, descricao, tipo,
                               quantidade_parcelas AS QuantidadeParcelas,
                               dias_entre_parcelas AS DiasEntreParcelas,
                               dias_primeira_parcela AS DiasPrimeiraParcela,
                               percentual_entrada AS PercentualEntrada,
                               percentual_acrescimo AS PercentualAcrescimo,
                               percentual_desconto AS PercentualDesconto,
                               forma_pagamento AS FormaPagamento,
                               status, observacao,
                               created_at AS CreatedAt, updated_at AS UpdatedAt,
                               criado_por AS CriadoPor, alterado_por AS AlteradoPor
                        FROM condicoes_pagamento
                        WHERE empresa_id = @EmpresaId
                          AND status = 'ativo'
                          AND (tipo = @Tipo OR tipo = 'A')
                        ORDER BY codigo";
            return await conn.QueryAsync<CondicaoPagamento>(sql, new { EmpresaId = empresaId, Tipo = tipo });
        }

        /// <summary>
        /// Loads one condition by id regardless of company or status, then fills Parcelas. Returns
        /// null when no row matches, and in that case no installment query runs.
        /// </summary>
        public async Task<CondicaoPagamento?> BuscarPorId(Guid id)
        {
            using var conn = _dbFactory.CreateConnection();
            var sql = @"SELECT id, empresa_id AS EmpresaId, codigo, descricao, tipo,
                               quantidade_parcelas AS QuantidadeParcelas,
                               dias_entre_parcelas AS DiasEntreParcelas,
                               dias_primeira_parcela AS DiasPrimeiraParcela,
                               percentual_entrada AS PercentualEntrada,
                               percentual_acrescimo AS PercentualAcrescimo,
                               percentual_desconto AS PercentualDesconto,
                               forma_pagamento AS FormaPagamento,
                               status, observacao,
                               created_at AS CreatedAt, updated_at AS UpdatedAt,
                               criado_por AS CriadoPor, alterado_por AS AlteradoPor
                        FROM condicoes_pagamento
                        WHERE id = @Id";
            
            var cond = await conn.QueryFirstOrDefaultAsync<CondicaoPagamento>(sql, new { Id = id });
            
            // ListarParcelas opens a second connection while this one is still in scope. Parcelas
            // is replaced with a new ObservableCollection, so any collection the model built
            // earlier is discarded.
            if (cond != null)
            {
                var parcelas = await ListarParcelas(cond.Id);
                cond.Parcelas = new System.Collections.ObjectModel.ObservableCollection<CondicaoPagamentoParcela>(parcelas);
            }
            
            return cond;
        }

        /// <summary>
        /// Looks up by codigo within one company. Parcelas is not filled here, unlike BuscarPorId.
        /// If several rows shared the same code, only the first one the database returns would be
        /// used.
        /// </summary>
        public async Task<CondicaoPagamento?> BuscarPorCodigo(string codigo, Guid empresaId)
        {
            using var conn = _dbFactory.CreateConnection();
            var sql = @"SELECT id, empresa_id AS EmpresaId, codigo, descricao, tipo,
                               quantidade_parcelas AS QuantidadeParcelas,
                               dias_entre_parcelas AS DiasEntreParcelas,
                               dias_primeira_parcela AS DiasPrimeiraParcela,
                               percentual_entrada AS PercentualEntrada,
                               percentual_acrescimo AS PercentualAcrescimo,
                               percentual_desconto AS PercentualDesconto,
                               forma_pagamento AS FormaPagamento,
                               status, observacao,
                               created_at AS CreatedAt, updated_at AS UpdatedAt,
                               criado_por AS CriadoPor, alterado_por AS AlteradoPor
                        FROM condicoes_pagamento
                        WHERE codigo = @Codigo AND empresa_id = @EmpresaId";
            
            return await conn.QueryFirstOrDefaultAsync<CondicaoPagamento>(sql, new { Codigo = codigo, EmpresaId = empresaId });
        }

        /// <summary>
        /// Tells whether a code is already taken in the company. When editing, pass the edited
        /// record's id as excluirId so its own code does not count as a clash. Passing null checks
        /// against every row.
        /// </summary>
        public async Task<bool> CodigoExiste(string codigo, Guid empresaId, Guid? excluirId = null)
        {
            using var conn = _dbFactory.CreateConnection();
            var sql = @"SELECT COUNT(*) FROM condicoes_pagamento
                        WHERE codigo = @Codigo AND empresa_id = @EmpresaId";
            
            // The extra condition is appended only when an id is given. ExcluirId is still sent as
            // a parameter when it is null, but then the SQL does not reference it.
            if (excluirId.HasValue)
                sql += " AND id != @ExcluirId";
            
            var count = await conn.ExecuteScalarAsync<int>(sql, new { Codigo = codigo, EmpresaId = empresaId, ExcluirId = excluirId });
            return count > 0;
        }

        /// <summary>
        /// Returns installments ordered by numero_parcela. The sequence is empty, not null, when
        /// the condition has none or does not exist.
        /// </summary>
        public async Task<IEnumerable<CondicaoPagamentoParcela>> ListarParcelas(Guid condicaoId)
        {
            using var conn = _dbFactory.CreateConnection();
            var sql = @"SELECT id, condicao_pagamento_id AS CondicaoPagamentoId,
                               numero_parcela AS NumeroParcela,
                               dias, percentual
                        FROM condicoes_pagamento_parcelas
                        WHERE condicao_pagamento_id = @CondicaoId
                        ORDER BY numero_parcela";
            return await conn.QueryAsync<CondicaoPagamentoParcela>(sql, new { CondicaoId = condicaoId });
        }

        /// <summary>
        /// Suggests the next code for a company by ignoring any code that is not entirely digits.
        /// Codes "001", "007" and "ABC" give MAX 7, so 8, formatted as "008". With no numeric codes
        /// COALESCE yields 0 + 1, so "001". The result is computed without a lock, so two callers
        /// can receive the same suggestion.
        /// </summary>
        public async Task<string> ObterProximoCodigo(Guid empresaId)
        {
            using var conn = _dbFactory.CreateConnection();
            conn.Open();
            
            // Busca o maior código numérico existente para a empresa
            var sql = @"SELECT COALESCE(MAX(CAST(codigo AS INTEGER)), 0) + 1
                        FROM condicoes_pagamento
                        WHERE empresa_id = @EmpresaId
                          AND codigo ~ '^\d+$'";
            
            var proximoNumero = await conn.ExecuteScalarAsync<int>(sql, new { EmpresaId = empresaId });
            // "D3" pads to at least three digits: 5 becomes "005", while 1234 stays "1234".
            return proximoNumero.ToString("D3");
        }

        /// <summary>
        /// Inserts the header and then each installment in one transaction. The condition's Id must
        /// already be set by the caller, because it is written as given and copied into every
        /// installment. Returns true on success; on any error it rolls back and rethrows, so false
        /// is never returned.
        /// </summary>
        public async Task<bool> Inserir(CondicaoPagamento condicao)
        {
            using var conn = _dbFactory.CreateConnection();
            conn.Open();
            // BeginTransaction needs an open connection, which is why Open is called first. Every
            // statement below passes tran so that it joins the transaction.
            using var tran = conn.BeginTransaction();
            try
            {
                var sql = @"INSERT INTO condicoes_pagamento
                            (id, empresa_id, codigo, descricao, tipo,
                             quantidade_parcelas, dias_entre_parcelas, dias_primeira_parcela,
                             percentual_entrada, percentual_acrescimo, percentual_desconto,
                             forma_pagamento, status, observacao,
                             created_at, criado_por)
                            VALUES
                            (@Id, @EmpresaId, @Codigo, @Descricao, @Tipo,
                             @QuantidadeParcelas, @DiasEntreParcelas, @DiasPrimeiraParcela,
                             @PercentualEntrada, @PercentualAcrescimo, @PercentualDesconto,
                             @FormaPagamento, @Status, @Observacao,
                             @CreatedAt, @CriadoPor)";
                
                // The header goes first so that the installment rows inserted next can point to
                // its id.
                await conn.ExecuteAsync(sql, condicao, tran);

                if (condicao.Parcelas != null)
                {
                    foreach (var parcela in condicao.Parcelas)
                    {
                        // The installment objects passed in are modified in place: they get the
                        // parent id, and a new Guid when their Id is empty. Callers therefore see
                        // the generated ids after the call.
                        parcela.CondicaoPagamentoId = condicao.Id;
                        if (parcela.Id == Guid.Empty)
                            parcela.Id = Guid.NewGuid();

                        var parcelaSql = @"INSERT INTO condicoes_pagamento_parcelas
                                        (id, condicao_pagamento_id, numero_parcela, dias, percentual)
                                        VALUES (@Id, @CondicaoPagamentoId, @NumeroParcela, @Dias, @Percentual)";
                        
                        await conn.ExecuteAsync(parcelaSql, parcela, tran);
                    }
                }

                tran.Commit();
                return true;
            }
            catch
            {
                // Undoes the header and any installments already inserted, then rethrows the
                // original exception to the caller.
                tran.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Updates the header's editable columns and replaces all of its installments in one
        /// transaction. codigo, empresa_id, created_at and criado_por are not in the SET list, so
        /// they keep their stored values. Returns true even when no row has the given Id, because
        /// the affected-row count is not checked.
        /// </summary>
        public async Task<bool> Atualizar(CondicaoPagamento condicao)
        {
            using var conn = _dbFactory.CreateConnection();
            conn.Open();
            using var tran = conn.BeginTransaction();
            try
            {
                var sql = @"UPDATE condicoes_pagamento SET
                                descricao = @Descricao,
                                tipo = @Tipo,
                                quantidade_parcelas = @QuantidadeParcelas,
                                dias_entre_parcelas = @DiasEntreParcelas,
                                dias_primeira_parcela = @DiasPrimeiraParcela,
                                percentual_entrada = @PercentualEntrada,
                                percentual_acrescimo = @PercentualAcrescimo,
                                percentual_desconto = @PercentualDesconto,
                                forma_pagamento = @FormaPagamento,
                                status = @Status,
                                observacao = @Observacao,
                                updated_at = @UpdatedAt,
                                alterado_por = @AlteradoPor
                            WHERE id = @Id";
                
                // The old installments are deleted before the current list is inserted again, so
                // installments removed from Parcelas disappear. When Parcelas is null, all stored
                // installments are deleted and none are added back.
                await conn.ExecuteAsync(sql, condicao, tran);

                // Remove parcelas antigas
                await conn.ExecuteAsync("DELETE FROM condicoes_pagamento_parcelas WHERE condicao_pagamento_id = @Id", 
                    new { Id = condicao.Id }, tran);

                // Adiciona novas parcelas
                if (condicao.Parcelas != null)
                {
                    foreach (var parcela in condicao.Parcelas)
                    {
                        parcela.CondicaoPagamentoId = condicao.Id;
                        // Installments that keep their existing Id are inserted again with the
                        // same Id. This works because their old rows were deleted earlier in the
                        // same transaction.
                        if (parcela.Id == Guid.Empty)
                            parcela.Id = Guid.NewGuid();

                        var parcelaSql = @"INSERT INTO condicoes_pagamento_parcelas
                                        (id, condicao_pagamento_id, numero_parcela, dias, percentual)
                                        VALUES (@Id, @CondicaoPagamentoId, @NumeroParcela, @Dias, @Percentual)";
                        
                        await conn.ExecuteAsync(parcelaSql, parcela, tran);
                    }
                }

                tran.Commit();
                return true;
            }
            catch
            {
                // Rolls back the header update and the installment delete together, so the stored
                // installments are left as they were.
                tran.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Deletes only the header row, without a transaction. It returns true when a row was
        /// removed, and false when the id does not exist.
        /// </summary>
        public async Task<bool> Excluir(Guid id)
        {
            using var conn = _dbFactory.CreateConnection();
            conn.Open();
            
            var sql = "DELETE FROM condicoes_pagamento WHERE id = @Id";
            var result = await conn.ExecuteAsync(sql, new { Id = id });
            return result > 0;
        }
    }
}
