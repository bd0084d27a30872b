/*
 * Runs a warehouse stock count through its stages: creating a planned count, freezing the current
 * system balances as count items, recording counted quantities, posting adjustment movements and
 * cancelling. Counted quantities can be entered one item at a time or through a
 * semicolon-separated CSV file that this class both exports and imports. The status string moves
 * from planejado to em_contagem, then em_conferencia, then ajustado, or to cancelado. Every write
 * method except creation first loads the inventory and checks its status. Multi-step writes run in
 * one ReadCommitted unit of work and roll back, then rethrow, on any exception.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Estoque;
using ERP.Virtual.Repositories.Estoque;
using ERP.Virtual.Services.Estoque;
using Microsoft.Extensions.Logging;

namespace ERP.Virtual.Services.Estoque
{
    public class InventarioService : IInventarioService
    {
        private readonly IInventarioRepository _invRepo;
        private readonly IEstoqueRepository _estoqueRepo;
        /// <summary>
        /// Used only by CongelarSnapshotAsync, to read balances on its own connection outside the
        /// unit of work.
        /// </summary>
        private readonly IDbConnectionFactory _dbFactory;
        /// <summary>
        /// Supplies the transactions. Each write method creates its own unit of work and disposes
        /// it when the method ends.
        /// </summary>
        private readonly IUnitOfWorkFactory _uowFactory;
        private readonly ILogger<InventarioService> _logger;

        public InventarioService(
            IInventarioRepository invRepo,
            IEstoqueRepository estoqueRepo,
            IDbConnectionFactory dbFactory,
            IUnitOfWorkFactory uowFactory,
            ILogger<InventarioService> logger)
        {
            _invRepo = invRepo;
            _estoqueRepo = estoqueRepo;
            _dbFactory = dbFactory;
            _uowFactory = uowFactory;
            _logger = logger;
        }

        /// <summary>
        /// Fails when the inventory is invalid or when the same warehouse already has an active
        /// inventory. In that case nothing is inserted.
        /// </summary>
        public async Task<Inventario> CriarAsync(Inventario inv, string usuario)
        {
            if (inv == null) throw new ArgumentNullException(nameof(inv));
            if (!inv.IsValid()) throw new InvalidOperationException("Inventário inválido: descrição e armazém são obrigatórios.");

            if (await _invRepo.ExisteInventarioAtivoNoArmazem(inv.ArmazemId))
                throw new InvalidOperationException("Já existe um inventário em andamento neste armazém. Finalize ou cancele antes de criar outro.");

            // Any Status or CriadoPor set by the caller is overwritten, so a new inventory always
            // starts as planejado.
            inv.Status = "planejado";
            inv.CriadoPor = usuario;

            await _invRepo.Inserir(inv);
            // Numero and Id are logged after Inserir, from the same instance that is returned to
            // the caller.
            _logger.LogInformation("Inventário criado nº {Num} ({Id}) — armazém {Arm}", inv.Numero, inv.Id, inv.ArmazemId);
            return inv;
        }

        /// <summary>
        /// Freezes the warehouse balances as inventory items and returns the number of items
        /// created. It can run only once per inventory, because it requires planejado and then
        /// moves the status to em_contagem.
        /// </summary>
        public async Task<int> CongelarSnapshotAsync(Guid inventarioId, string usuario)
        {
            var inv = await _invRepo.ObterPorId(inventarioId)
                ?? throw new InvalidOperationException("Inventário não encontrado.");

            if (inv.Status != "planejado")
                throw new InvalidOperationException($"Snapshot só pode ser feito em inventário 'planejado'. Status atual: {inv.Status}");

            // Buscar saldos do armazém com custo médio
            const string sqlSaldos = @"SELECT s.produto_id, s.quantidade, s.custo_medio, s.lote, s.localizacao
                  FROM estoque_saldos s
                  WHERE s.armazem_id = @ArmazemId AND s.empresa_id = @EmpresaId";

            using var conn = _dbFactory.CreateConnection();
            // The balance rows are read before the transaction starts and outside it. Only the
            // item inserts and the status change are atomic.
            var saldos = await conn.QueryAsync<(Guid ProdutoId, decimal Quantidade, decimal CustoMedio, string? Lote, string? Localizacao)>(
                sqlSaldos, new { ArmazemId = inv.ArmazemId, EmpresaId = inv.EmpresaId });

            var listaSaldos = saldos.ToList();
            // An empty warehouse is allowed. It only logs a warning, then still moves the status
            // to em_contagem with zero items and returns 0.
            if (listaSaldos.Count == 0)
                _logger.LogWarning("Snapshot solicitado em armazém vazio (inv {Id})", inventarioId);

            await using var uow = _uowFactory.Create();
            await uow.BeginAsync(IsolationLevel.ReadCommitted);
            try
            {
                // Each balance row becomes one item with a new Guid. Its quantity and average cost
                // are copied at this moment, and ProcessarAjustesAsync later values the
                // adjustments with that frozen cost.
                var itens = listaSaldos.Select(s => new InventarioItem
                {
                    Id = Guid.NewGuid(),
                    InventarioId = inventarioId,
                    ProdutoId = s.ProdutoId,
                    QtdSistema = s.Quantidade,
                    CustoMedioSistema = s.CustoMedio,
                    Lote = s.Lote,
                    Localizacao = s.Localizacao,
                }).ToList();

                // The batch insert is skipped for an empty list, but the status change and the
                // totals recalculation below still run.
                if (itens.Count > 0)
                    await _invRepo.InserirItensLote(itens, uow);

                await _invRepo.AlterarStatus(inventarioId, "em_contagem", usuario, null, uow);
                await _invRepo.RecalcularTotais(inventarioId, uow);

                await uow.CommitAsync();
                _logger.LogInformation("Snapshot do inventário {Id} concluído ({N} linhas)", inventarioId, itens.Count);
                return itens.Count;
            }
            catch (Exception ex)
            {
                await uow.RollbackAsync();
                _logger.LogError(ex, "Falha ao congelar snapshot do inventário {Id}", inventarioId);
                throw;
            }
        }

        /// <summary>
        /// A negative quantity is rejected before any database access. The itemId is passed
        /// straight to the repository update.
        /// </summary>
        public async Task RegistrarContagemItemAsync(Guid inventarioId, Guid itemId, decimal qtdContada, string usuario, string? observacoes = null)
        {
            if (qtdContada < 0)
                throw new InvalidOperationException("Quantidade contada não pode ser negativa.");

            var inv = await _invRepo.ObterPorId(inventarioId)
                ?? throw new InvalidOperationException("Inventário não encontrado.");

            if (!inv.PodeContagem)
                throw new InvalidOperationException($"Inventário no status '{inv.Status}' não aceita contagem.");

            await using var uow = _uowFactory.Create();
            await uow.BeginAsync(IsolationLevel.ReadCommitted);
            try
            {
                await _invRepo.AtualizarContagemItem(itemId, qtdContada, usuario, observacoes, uow);

                // The first count recorded while the status is em_contagem moves it to
                // em_conferencia. Later counts leave the status unchanged.
                if (inv.Status == "em_contagem")
                    await _invRepo.AlterarStatus(inventarioId, "em_conferencia", usuario, null, uow);

                // Totals are recalculated in the same transaction as the count, so they never
                // commit apart from it.
                await _invRepo.RecalcularTotais(inventarioId, uow);
                await uow.CommitAsync();
            }
            catch
            {
                // This path rolls back and rethrows without logging, unlike the other
                // transactional methods.
                await uow.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Exporta itens do inventário como planilha CSV para contagem offline em campo.
        /// O usuário imprime, conta fisicamente, e depois reimporta via ImportarPlanilhaCsvAsync.
        /// </summary>
        public async Task<string> ExportarPlanilhaCsvAsync(Guid inventarioId)
        {
            var inv = await _invRepo.ObterPorId(inventarioId, incluirItens: true)
                ?? throw new InvalidOperationException("Inventário não encontrado.");

            // The seven columns written here match the positions the import reads: code at 0, lot
            // at 3 and counted quantity at 6.
            var sb = new StringBuilder();
            // Cabeçalho
            sb.AppendLine("codigo;descricao;unidade;lote;localizacao;qtd_sistema;qtd_contada");

            // Rows are sorted by product code, then by lot, with a null lot sorting as an empty
            // string.
            foreach (var it in inv.Itens.OrderBy(i => i.ProdutoCodigo).ThenBy(i => i.Lote ?? ""))
            {
                sb.Append(EscaparCsv(it.ProdutoCodigo)).Append(';');
                sb.Append(EscaparCsv(it.ProdutoDescricao)).Append(';');
                sb.Append(EscaparCsv(it.ProdutoUnidade)).Append(';');
                sb.Append(EscaparCsv(it.Lote ?? string.Empty)).Append(';');
                sb.Append(EscaparCsv(it.Localizacao ?? string.Empty)).Append(';');
                // Quantities use the invariant culture with four decimals, so 12.5 is written as
                // 12.5000, whatever the server culture.
                sb.Append(it.QtdSistema.ToString("0.0000", CultureInfo.InvariantCulture)).Append(';');
                // An item not yet counted gets an empty last column, which the import counts as
                // Ignorados instead of as an error.
                sb.AppendLine(it.QtdContada?.ToString("0.0000", CultureInfo.InvariantCulture) ?? "");
            }

            _logger.LogInformation("CSV de inventário {Id} gerado ({N} linhas)", inventarioId, inv.Itens.Count);
            return sb.ToString();
        }

        /// <summary>
        /// Importa contagem offline em lote a partir de CSV. Atualiza qtd_contada por produto.
        /// </summary>
        public async Task<ImportacaoContagemResultado> ImportarPlanilhaCsvAsync(Guid inventarioId, string caminhoArquivo, string usuario)
        {
            // The file's existence is checked before the inventory is loaded, so a missing file
            // fails without touching the database.
            if (!File.Exists(caminhoArquivo))
                throw new FileNotFoundException("Arquivo CSV não encontrado.", caminhoArquivo);

            var inv = await _invRepo.ObterPorId(inventarioId, incluirItens: true)
                ?? throw new InvalidOperationException("Inventário não encontrado.");

            if (!inv.PodeContagem)
                throw new InvalidOperationException($"Inventário no status '{inv.Status}' não aceita importação de contagem.");

            var resultado = new ImportacaoContagemResultado();
            // The whole file is read into memory as UTF-8 lines. A quoted field that spans lines
            // would be split across two lines here.
            var linhas = await File.ReadAllLinesAsync(caminhoArquivo, Encoding.UTF8);

            // Indexa itens por (produto_codigo, lote) — a mesma peça pode aparecer duas vezes
            // se tiver lote diferente, então a chave tem que ser composta.
            var indexPorCodigoLote = inv.Itens.ToLookup(i =>
                (i.ProdutoCodigo?.Trim() ?? string.Empty, (i.Lote ?? string.Empty).Trim()));

            await using var uow = _uowFactory.Create();
            await uow.BeginAsync(IsolationLevel.ReadCommitted);
            try
            {
                bool primeiraLinha = true;
                // Every line ends in one of three counters: Ignorados, Erros or Atualizados. A bad
                // line is recorded and skipped, so it never aborts the import.
                for (int idx = 0; idx < linhas.Length; idx++)
                {
                    var linha = linhas[idx]?.Trim();
                    // Blank lines are ignored but leave primeiraLinha true, so a header preceded
                    // by blank lines is still recognised.
                    if (string.IsNullOrWhiteSpace(linha)) { resultado.Ignorados++; continue; }

                    // Pula cabeçalho
                    if (primeiraLinha && linha != null && linha.StartsWith("codigo", StringComparison.OrdinalIgnoreCase))
                    {
                        primeiraLinha = false;
                        resultado.Ignorados++;
                        continue;
                    }
                    // Only the first non-blank line can be taken as the header. A later line that
                    // starts with codigo is parsed as data.
                    primeiraLinha = false;

                    var partes = DividirCsv(linha!);
                    if (partes.Length < 7)
                    {
                        resultado.Erros++;
                        resultado.MensagensErro.Add($"Linha {idx + 1}: colunas insuficientes.");
                        continue;
                    }

                    // Quotes were already removed by DividirCsv. Trimming quote characters again
                    // also strips stray quotes left at the edges of a field.
                    var codigo = partes[0].Trim().Trim('"');
                    var lote = partes[3].Trim().Trim('"');
                    var qtdTexto = partes[6].Trim().Trim('"');

                    if (string.IsNullOrEmpty(qtdTexto)) { resultado.Ignorados++; continue; }

                    // A comma becomes a dot before parsing with the invariant culture, so both 2,5
                    // and 2.5 parse to 2.5.
                    if (!decimal.TryParse(qtdTexto.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var qtd))
                    {
                        resultado.Erros++;
                        resultado.MensagensErro.Add($"Linha {idx + 1}: quantidade '{qtdTexto}' inválida (cód {codigo}).");
                        continue;
                    }

                    if (qtd < 0)
                    {
                        resultado.Erros++;
                        resultado.MensagensErro.Add($"Linha {idx + 1}: quantidade negativa não permitida (cód {codigo}).");
                        continue;
                    }

                    // A key that is not present yields an empty sequence, so FirstOrDefault
                    // returns null. If two items share the same code and lot, only the first one
                    // receives the count.
                    var item = indexPorCodigoLote[(codigo, lote)].FirstOrDefault();
                    if (item == null)
                    {
                        resultado.Erros++;
                        // The lot appears in the message only when it is not empty, which tells
                        // apart a wrong code from a wrong lot.
                        resultado.MensagensErro.Add($"Linha {idx + 1}: produto '{codigo}'" + (string.IsNullOrEmpty(lote) ? "" : $" lote '{lote}'") + " não encontrado no snapshot.");
                        continue;
                    }

                    await _invRepo.AtualizarContagemItem(item.Id, qtd, usuario, null, uow);
                    resultado.Atualizados++;
                }

                // Se algum item foi atualizado e estávamos em em_contagem, avança pra em_conferencia
                if (inv.Status == "em_contagem" && resultado.Atualizados > 0)
                    await _invRepo.AlterarStatus(inventarioId, "em_conferencia", usuario, null, uow);

                // Totals are recalculated even when no line updated anything, because this runs
                // unconditionally inside the transaction.
                await _invRepo.RecalcularTotais(inventarioId, uow);
                await uow.CommitAsync();
            }
            catch (Exception ex)
            {
                await uow.RollbackAsync();
                _logger.LogError(ex, "Falha ao importar contagem do inventário {Id}", inventarioId);
                throw;
            }

            // The summary is logged only after a successful commit. Line-level errors are returned
            // to the caller, not thrown.
            _logger.LogInformation("Importação inv {Id}: atualizados={U} ignorados={I} erros={E}", inventarioId, resultado.Atualizados, resultado.Ignorados, resultado.Erros);
            return resultado;
        }

        /// <summary>
        /// Fecha o inventário: para cada item com divergência, gera um EstoqueMovimento
        /// de ajuste (entrada se diferença positiva, saída se negativa) pelo custo médio congelado.
        /// </summary>
        public async Task<int> ProcessarAjustesAsync(Guid inventarioId, string usuario)
        {
            // Reads the items outside the transaction and generates one stock movement per
            // divergent item. It returns the number of movements.
            var inv = await _invRepo.ObterPorId(inventarioId, incluirItens: true)
                ?? throw new InvalidOperationException("Inventário não encontrado.");

            if (!inv.PodeAjustar)
                throw new InvalidOperationException($"Inventário no status '{inv.Status}' não pode ser ajustado. É preciso estar em 'em_conferencia'.");

            // Items never counted (QtdContada null) and items with zero difference are skipped, so
            // they produce no movement.
            var itensComDivergencia = inv.Itens.Where(i => i.QtdContada.HasValue && i.Diferenca != 0).ToList();
            // With nothing to adjust, the inventory goes straight to ajustado in a short
            // transaction. Totals are not recalculated on this path.
            if (itensComDivergencia.Count == 0)
            {
                // Inventário sem divergências: só fecha
                await using var uowFechar = _uowFactory.Create();
                await uowFechar.BeginAsync(IsolationLevel.ReadCommitted);
                try
                {
                    await _invRepo.AlterarStatus(inventarioId, "ajustado", usuario, null, uowFechar);
                    await uowFechar.CommitAsync();
                    _logger.LogInformation("Inventário {Id} fechado sem divergências.", inventarioId);
                    return 0;
                }
                catch { await uowFechar.RollbackAsync(); throw; }
            }

            int movsGerados = 0;
            await using var uow = _uowFactory.Create();
            await uow.BeginAsync(IsolationLevel.ReadCommitted);
            try
            {
                foreach (var it in itensComDivergencia)
                {
                    // The sign of Diferenca picks the movement type, and the quantity is its
                    // absolute value. For example, a Diferenca of -3 gives Tipo S with Quantidade
                    // 3, valued at CustoMedioSistema.
                    var mov = new EstoqueMovimento
                    {
                        EmpresaId = inv.EmpresaId,
                        ProdutoId = it.ProdutoId,
                        ArmazemId = inv.ArmazemId,
                        Tipo = it.Diferenca > 0 ? "E" : "S",
                        Quantidade = Math.Abs(it.Diferenca),
                        CustoUnitario = it.CustoMedioSistema,
                        DocumentoTipo = "IN",
                        DocumentoId = inv.Id,
                        DocumentoNumero = inv.Numero.ToString(),
                        Lote = it.Lote,
                        Observacoes = $"Ajuste de inventário {inv.Numero} — {inv.Descricao}",
                        DataMovimento = DateTime.Now,
                        UsuarioNome = usuario,
                    };

                    // O movimento é gravado na transação da UoW: uma falha posterior desfaz também
                    // os movimentos, e o ajuste pode ser repetido.
                    await _estoqueRepo.ProcessarMovimento(mov, uow.Connection, uow.Transaction);
                    // Counted before linking so that, if anything after this point throws, the
                    // error log reports how many stock movements were rolled back.
                    movsGerados++;

                    // Liga o movimento ao item do inventário (preserva rastreabilidade)
                    await _invRepo.LigarMovimentoAjuste(it.Id, mov.Id, uow);
                }

                // The status change and the totals are written in the same transaction as the
                // movements, so the inventory and the stock commit together.
                await _invRepo.AlterarStatus(inventarioId, "ajustado", usuario, null, uow);
                await _invRepo.RecalcularTotais(inventarioId, uow);
                await uow.CommitAsync();

                _logger.LogInformation("Inventário {Id} ajustado: {N} movimentos gerados", inventarioId, movsGerados);
                return movsGerados;
            }
            catch (Exception ex)
            {
                await uow.RollbackAsync();
                // Rolling back here undoes the movements together with the links, status and
                // totals.
                _logger.LogError(ex, "FALHA ao ajustar inventário {Id}; os {N} movimentos gerados foram desfeitos.", inventarioId, movsGerados);
                throw;
            }
        }

        /// <summary>
        /// The reason is validated before any lookup. An empty or whitespace-only reason fails
        /// without reading the inventory.
        /// </summary>
        public async Task CancelarAsync(Guid inventarioId, string motivo, string usuario)
        {
            if (string.IsNullOrWhiteSpace(motivo))
                throw new InvalidOperationException("Motivo do cancelamento é obrigatório.");

            var inv = await _invRepo.ObterPorId(inventarioId)
                ?? throw new InvalidOperationException("Inventário não encontrado.");

            // Any status that EstaFinalizado reports as final blocks cancellation. Every other
            // status, including planejado and the counting stages, can be cancelled.
            if (inv.EstaFinalizado)
                throw new InvalidOperationException($"Inventário no status '{inv.Status}' não pode ser cancelado.");

            // This is a single repository call with no unit of work passed, so no transaction is
            // opened here.
            await _invRepo.AlterarStatus(inventarioId, "cancelado", usuario, motivo);
            _logger.LogInformation("Inventário {Id} cancelado. Motivo: {Motivo}", inventarioId, motivo);
        }

        // ----- Helpers -----

        private static string EscaparCsv(string s)
        {
            // Null and empty both give an empty field, which is why the export can pass nullable
            // names without checks.
            if (string.IsNullOrEmpty(s)) return string.Empty;
            if (s.Contains(';') || s.Contains('"') || s.Contains('\n'))
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        /// <summary>
        /// Splits one line on semicolons while honouring double-quoted fields, undoing EscaparCsv:
        /// "a;b";c gives a;b and c.
        /// </summary>
        private static string[] DividirCsv(string linha)
        {
            var campos = new List<string>();
            var atual = new StringBuilder();
            bool entreAspas = false;
            for (int i = 0; i < linha.Length; i++)
            {
                var c = linha[i];
                // Inside quotes, a semicolon is kept as text. A doubled quote adds one literal
                // quote and skips the second quote character.
                if (entreAspas)
                {
                    if (c == '"')
                    {
                        if (i + 1 < linha.Length && linha[i + 1] == '"') { atual.Append('"'); i++; }
                        else entreAspas = false;
                    }
                    else atual.Append(c);
                }
                else if (c == '"') entreAspas = true;
                else if (c == ';') { campos.Add(atual.ToString()); atual.Clear(); }
                else atual.Append(c);
            }
            // The last field is always added, so an empty line gives one empty field and a
            // trailing semicolon gives a final empty field.
            campos.Add(atual.ToString());
            return campos.ToArray();
        }
    }
}
