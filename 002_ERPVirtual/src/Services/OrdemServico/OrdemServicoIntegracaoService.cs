/*
 * Moves a service order to Concluded, Cancelled or Invoiced and keeps stock and service invoices
 * in step with it. Concluding first checks stock for every part still to be deducted, with no
 * connection open. It then posts outbound movements, links each one to its item and changes the
 * status, all inside one Npgsql transaction. Cancelling posts a matching inbound reversal for
 * every item that has a linked movement, also in one transaction. Invoicing runs in three calls:
 * MontarRascunhoNfseAsync builds an unsaved draft, SalvarRascunhoAsync validates and stores it,
 * and EmitirEFaturarAsync sends the stored draft and marks the order Faturada only after an
 * authorized response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Estoque;
using ERP.Virtual.Models.Fiscal;
using ERP.Virtual.Models.OrdemServico;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Estoque;
using ERP.Virtual.Repositories.Fiscal;
using ERP.Virtual.Repositories.OrdemServico;
using ERP.Virtual.Services.Fiscal;

namespace ERP.Virtual.Services.OrdemServico;

public class OrdemServicoIntegracaoService : IOrdemServicoIntegracaoService
{
    private readonly IOrdemServicoRepository     _osRepo;
    private readonly IEstoqueRepository          _estoqueRepo;
    private readonly IArmazemRepository          _armazemRepo;
    private readonly IProdutoRepository          _produtoRepo;
    private readonly IClienteRepository          _clienteRepo;
    private readonly INfseRepository             _nfseRepo;
    private readonly INfseNacionalService        _nfseNacionalService;
    /// <summary>
    /// The connections it creates are cast to NpgsqlConnection further down, so this factory has to
    /// produce Npgsql connections.
    /// </summary>
    private readonly Data.IDbConnectionFactory   _dbFactory;

    public OrdemServicoIntegracaoService(
        IOrdemServicoRepository osRepo,
        IEstoqueRepository estoqueRepo,
        IArmazemRepository armazemRepo,
        IProdutoRepository produtoRepo,
        IClienteRepository clienteRepo,
        INfseRepository nfseRepo,
        INfseNacionalService nfseNacionalService,
        Data.IDbConnectionFactory dbFactory)
    {
        _osRepo              = osRepo;
        _estoqueRepo         = estoqueRepo;
        _armazemRepo         = armazemRepo;
        _produtoRepo         = produtoRepo;
        _clienteRepo         = clienteRepo;
        _nfseRepo            = nfseRepo;
        _nfseNacionalService = nfseNacionalService;
        _dbFactory           = dbFactory;
    }

    /// <summary>
    /// Returns (false, message) for business failures instead of throwing. The guards run in order:
    /// order not found, a status that cannot move to Concluida, and an order with neither parts nor
    /// services.
    /// </summary>
    public async Task<(bool Ok, string? Mensagem)> ConcluirComBaixaEstoqueAsync(
        Guid ordemServicoId, Guid? usuarioId, string? usuarioNome)
    {
        var os = await _osRepo.BuscarPorId(ordemServicoId);
        if (os is null) return (false, "Ordem de Serviço não encontrada.");
        if (!os.Status.PodeTransicionarPara(StatusOrdemServico.Concluida))
            return (false, $"Não é possível concluir a partir do status \"{os.Status.Descricao()}\".");
        if (os.Itens.Count == 0 && os.Servicos.Count == 0)
            return (false, "Não é possível concluir a OS sem ao menos 1 peça ou 1 serviço vinculado.");

        // ── Pré-validação (sem transação) — evita abrir conexão/transação se vai falhar ─────────
        var itensParaBaixar = os.Itens.Where(i => i.BaixaEstoque && i.MovimentacaoEstoqueId is null).ToList();
        // These maps are keyed by item Id and carry each item's warehouse and unit cost from the
        // pre-check into the transaction, so neither is looked up again there.
        var armazemPorItem  = new Dictionary<Guid, Armazem>();
        var custoPorItem    = new Dictionary<Guid, decimal>();

        if (itensParaBaixar.Count > 0)
        {
            // Only warehouses with status "ativo" count. The repository's listing order decides
            // which one becomes the default.
            var armazens = (await _armazemRepo.ListarPorEmpresa(os.EmpresaId)).Where(a => a.Status == "ativo").ToList();
            if (armazens.Count == 0)
                return (false, "Nenhum armazém ativo encontrado — não é possível baixar o estoque.");

            // Keyed by Codigo, so two active warehouses with the same Codigo make ToDictionary
            // throw before any transaction starts.
            var armazemPorCodigo = armazens.ToDictionary(a => a.Codigo);
            var armazemPadrao    = armazens[0];

            // All products of the company are loaded once and keyed by Id, so each item needs no
            // lookup of its own.
            var produtos = (await _produtoRepo.ListarPorEmpresa(os.EmpresaId)).ToDictionary(p => p.Id);

            var faltantes = new List<string>();
            foreach (var item in itensParaBaixar)
            {
                // Armazém: o do produto (Produto.ArmazemPadrao → código numérico) ou o 1º ativo da empresa.
                Armazem armazem = armazemPadrao;
                // Example: ArmazemPadrao "3" parses to 3, and if an active warehouse has Codigo 3
                // it is used. A blank value, a non-numeric value such as "A1", or a code with no
                // active warehouse all leave the first active warehouse in place.
                if (produtos.TryGetValue(item.ProdutoId, out var prod)
                    && !string.IsNullOrWhiteSpace(prod.ArmazemPadrao)
                    && int.TryParse(prod.ArmazemPadrao, out var cod)
                    && armazemPorCodigo.TryGetValue(cod, out var doProduto))
                {
                    armazem = doProduto;
                }
                armazemPorItem[item.Id] = armazem;

                // A missing balance counts as zero available and zero average cost.
                var saldo = await _estoqueRepo.ObterSaldo(item.ProdutoId, armazem.Id, null, null, null);
                // A baixa sai pelo custo médio desse saldo.
                custoPorItem[item.Id] = saldo?.CustoMedio ?? 0;
                decimal disponivel = saldo?.Disponivel ?? 0;

                // Example: Quantidade 5 against Disponivel 3.5 adds a line naming the product,
                // both amounts with two decimals, and the warehouse. The loop collects every
                // shortage before returning, so the user sees all of them at once.
                if (item.Quantidade > disponivel)
                    faltantes.Add($"{item.ProdutoNome ?? item.ProdutoId.ToString()}: disponível {disponivel:N2}, necessário {item.Quantidade:N2} (armazém {armazem.CodigoDescricao})");
            }

            // Returns before any connection is opened, so a shortage writes nothing.
            if (faltantes.Count > 0)
                return (false, $"Saldo insuficiente para concluir a OS:\n- {string.Join("\n- ", faltantes)}");
        }

        // ── Executa TUDO dentro de UMA transação: baixas + status Concluída ──────────────────────
        using var conn = (Npgsql.NpgsqlConnection)_dbFactory.CreateConnection();
        await conn.OpenAsync();
        using var tx = await conn.BeginTransactionAsync();
        try
        {
            // In this block the list gathers descriptions of the movements posted, which go into
            // the status note.
            var faltantes = new List<string>();

            foreach (var item in itensParaBaixar)
            {
                var armazem = armazemPorItem[item.Id];
                // Tipo "S" is an outbound movement. It uses the warehouse and average cost fixed
                // in the pre-check and refers to the order through DocumentoTipo "OS" and its Id
                // and number.
                var mov = new EstoqueMovimento
                {
                    EmpresaId       = os.EmpresaId,
                    ProdutoId       = item.ProdutoId,
                    ArmazemId       = armazem.Id,
                    Tipo            = "S",
                    Quantidade      = item.Quantidade,
                    CustoUnitario   = custoPorItem[item.Id],
                    DocumentoTipo   = "OS",
                    DocumentoId     = os.Id,
                    DocumentoNumero = os.Numero.ToString(),
                    DataMovimento   = DateTime.Now,
                    UsuarioId       = usuarioId,
                    UsuarioNome     = usuarioNome,
                    Observacoes     = $"Saída automática - OS #{os.Numero}"
                };
                // ProcessarMovimento recebe a conexão/transação já abertas — tudo (baixa + status)
                // é confirmado junto aqui.
                await _estoqueRepo.ProcessarMovimento(mov, conn, tx);
                // Storing the movement Id on the item keeps later conclusions from deducting that
                // item again. It is also how cancellation finds which movements to reverse.
                await _osRepo.AtualizarMovimentacaoEstoqueItem(item.Id, mov.Id, conn, tx);
                faltantes.Add($"mov #{mov.Numero} ({item.ProdutoNome ?? item.ProdutoId.ToString()}, -{item.Quantidade:N2})");
            }

            // Example: two parts give "Baixa de estoque: mov #.. (..., -2,00); mov #.. (...)".
            // With nothing to deduct, the fixed sentence is used instead.
            var obs = faltantes.Count > 0 ? "Baixa de estoque: " + string.Join("; ", faltantes) : "Concluída sem itens de peça a baixar.";
            await _osRepo.AlterarStatus(os.Id, StatusOrdemServico.Concluida, usuarioId, usuarioNome, obs, conn, tx);

            // Commit happens only after every movement, item link and the status change are
            // written. Any exception before this point undoes all of them together.
            await tx.CommitAsync();
            return (true, null);
        }
        catch (Exception ex)
        {
            // The exception is not rethrown; its message goes back to the caller inside the tuple.
            await tx.RollbackAsync();
            return (false, "Erro ao concluir a OS: " + ex.Message);
        }
    }

    // ─────────────────────────────────────────────────────────────────────────────────────────
    // Cancelar: cancela + estorna as peças que tinham sido baixadas.
    // ─────────────────────────────────────────────────────────────────────────────────────────
    public async Task<(bool Ok, string? Mensagem)> CancelarComEstornoAsync(
        Guid ordemServicoId, Guid? usuarioId, string? usuarioNome, string? motivo)
    {
        // Unlike concluding, there is no stock pre-check here, because reversals only add stock
        // back.
        var os = await _osRepo.BuscarPorId(ordemServicoId);
        if (os is null) return (false, "Ordem de Serviço não encontrada.");
        if (!os.Status.PodeTransicionarPara(StatusOrdemServico.Cancelada))
            return (false, $"Não é possível cancelar a partir do status \"{os.Status.Descricao()}\".");

        // Itens que TIVERAM a baixa gerada (MovimentacaoEstoqueId preenchido).
        var itensParaEstornar = os.Itens.Where(i => i.MovimentacaoEstoqueId is not null).ToList();

        // Every reversal and the status change share this one connection and transaction.
        using var conn = (Npgsql.NpgsqlConnection)_dbFactory.CreateConnection();
        await conn.OpenAsync();
        using var tx = await conn.BeginTransactionAsync();
        try
        {
            var estornosGerados = new List<string>();
            foreach (var item in itensParaEstornar)
            {
                // The original movement is read without the open connection or transaction. An
                // item whose movement no longer exists is skipped without any message.
                var movOriginal = await _estoqueRepo.ObterMovimentoPorId(item.MovimentacaoEstoqueId!.Value);
                if (movOriginal is null) continue;

                // Estorno = entrada (E) de mesma quantidade, mesmo produto/armazém, identificado
                // como doc tipo OS e referenciado via Observacoes.
                var estorno = new EstoqueMovimento
                {
                    EmpresaId       = os.EmpresaId,
                    ProdutoId       = movOriginal.ProdutoId,
                    ArmazemId       = movOriginal.ArmazemId,
                    Tipo            = "E",
                    Quantidade      = movOriginal.Quantidade,
                    CustoUnitario   = movOriginal.CustoUnitario,
                    DocumentoTipo   = "OS",
                    DocumentoId     = os.Id,
                    DocumentoNumero = os.Numero.ToString(),
                    DataMovimento   = DateTime.Now,
                    UsuarioId       = usuarioId,
                    UsuarioNome     = usuarioNome,
                    Observacoes     = $"Estorno da baixa (mov #{movOriginal.Numero}) - OS #{os.Numero} cancelada"
                };
                // Tipo "E" puts back the same quantity at the original unit cost, into the same
                // product and warehouse as the original outbound movement.
                await _estoqueRepo.ProcessarMovimento(estorno, conn, tx);
                estornosGerados.Add($"estorno mov #{estorno.Numero} (reverte mov #{movOriginal.Numero}, +{estorno.Quantidade:N2})");
            }

            // Example: motivo "cliente desistiu" with one reversal gives "Motivo: cliente
            // desistiu. Estorno de estoque: estorno mov #.. (reverte mov #.., +1,00)". A blank
            // motivo drops the prefix.
            var obs = (string.IsNullOrWhiteSpace(motivo) ? "" : "Motivo: " + motivo + ". ")
                      + (estornosGerados.Count > 0 ? "Estorno de estoque: " + string.Join("; ", estornosGerados) : "Sem estoque a estornar.");
            await _osRepo.AlterarStatus(os.Id, StatusOrdemServico.Cancelada, usuarioId, usuarioNome, obs, conn, tx);

            await tx.CommitAsync();
            return (true, null);
        }
        catch (Exception ex)
        {
            // Rolls back every reversal along with the status change, so stock and status stay
            // consistent.
            await tx.RollbackAsync();
            return (false, "Erro ao cancelar a OS: " + ex.Message);
        }
    }

    // ─────────────────────────────────────────────────────────────────────────────────────────
    // Faturar: fluxo em 2 etapas (montar/salvar rascunho NFS-e, depois emitir).
    // ─────────────────────────────────────────────────────────────────────────────────────────
    // Passo 1 do fluxo em 2 etapas do Faturar: monta o rascunho de NFS-e a partir dos serviços da OS, para o
    // operador revisar/editar (código de tributação, alíquota, etc.) antes de efetivar a emissão.
    public async Task<NotaFiscalServico> MontarRascunhoNfseAsync(Guid ordemServicoId, Empresa empresa)
    {
        // This step throws rather than returning a tuple. A missing order surfaces as
        // InvalidOperationException.
        var os = await _osRepo.BuscarPorId(ordemServicoId)
                 ?? throw new InvalidOperationException("Ordem de Serviço não encontrada.");
        // The client may be missing. Then the Tomador fields stay null and the name falls back to
        // the order's ClienteNome, or to an empty string.
        var cliente = await _clienteRepo.BuscarPorId(os.ClienteId);

        var nfseId   = Guid.NewGuid();
        // Both numbers are taken from the repository while the draft is built, before anything is
        // saved. Series "1" here matches the Serie set below.
        var numero   = await _nfseRepo.ObterProximoNumero(empresa.Id, "1");
        var numeroDps = await _nfseRepo.ObterProximoNumeroDps(empresa.Id);

        // Ambiente falls back to "2" when the company has none. The draft starts in status
        // "digitacao", and the tax code and ISS rate are left empty for the operator to fill in.
        var nfse = new NotaFiscalServico
        {
            Id              = nfseId,
            EmpresaId       = empresa.Id,
            Numero          = numero,
            Serie           = "1",
            NumeroDps       = numeroDps,
            Ambiente        = empresa.AmbienteNfe ?? "2",
            Status          = "digitacao",
            DataEmissao     = DateTime.Now,
            DataCompetencia = DateTime.Today,
            OrdemServicoId  = os.Id,
            ClienteId       = cliente?.Id,
            TomadorNome       = cliente?.RazaoSocial ?? os.ClienteNome ?? "",
            TomadorCpfCnpj    = cliente?.CpfCnpj,
            TomadorIm         = cliente?.InscricaoMunicipal,
            TomadorEmail      = cliente?.Email,
            TomadorLogradouro = cliente?.Logradouro,
            TomadorNumero     = cliente?.Numero,
            TomadorComplemento = cliente?.Complemento,
            TomadorBairro     = cliente?.Bairro,
            TomadorCidade     = cliente?.Cidade,
            TomadorUf         = cliente?.Uf,
            TomadorCep        = cliente?.Cep,
            TomadorCodigoIbge = cliente?.CodigoIbge,
            TomadorFone       = cliente?.Telefone,
            Cnae                  = empresa.Cnae,
            CodigoIbgeLocalPrestacao = empresa.CodigoIbge,
            CidadeLocalPrestacao  = empresa.Cidade,
            DescricaoServico = $"Serviços referentes à Ordem de Serviço #{os.Numero} ({os.Tipo.Descricao()})",
            InformacoesComplementares = MontarInformacoesComplementares(os),
            CriadoEm  = DateTime.Now,
            CriadoPor = os.AlteradoPor ?? os.CriadoPor
        };

        // Itens do serviço NFS-e derivados de OrdemServicoServico.
        var ordemItem = 1;
        // Only the order's services become invoice items, in their listed order and numbered from
        // 1. Parts are never copied.
        foreach (var s in os.Servicos)
        {
            nfse.Itens.Add(new ItemServico
            {
                Id            = Guid.NewGuid(),
                NfseId        = nfseId,
                Ordem         = ordemItem++,
                Descricao     = s.Descricao,
                Quantidade    = s.Quantidade,
                ValorUnitario = s.ValorUnitario
            });
        }

        // Valor do servico NFS-e = soma dos serviços (mão de obra).
        nfse.ValorServico = os.ValorServicos;

        // ValorServico is copied from os.ValorServicos rather than summed from the items, and the
        // draft is returned without being saved.
        return nfse;
    }

    /// <summary>
    /// Example: parts worth 150,00 add a warning that the 150,00 in parts is not covered by this
    /// NFS-e.
    /// </summary>
    private static string? MontarInformacoesComplementares(Models.OrdemServico.OrdemServico os)
    {
        string s = $"Referente à Ordem de Serviço #{os.Numero}.";
        if (os.ValorPecas > 0)
            s += $" ATENÇÃO: esta NFS-e cobre apenas os SERVIÇOS (R$ {os.ValorServicos:N2}) — as peças " +
                 $"utilizadas (R$ {os.ValorPecas:N2}) NÃO estão incluídas. O módulo NFS-e não distingue " +
                 $"peça de serviço hoje; considere emitir uma NF-e separada para as peças, se aplicável.";
        return s;
    }

    // Salvar rascunho: persiste o NotaFiscalServico montado em MontarRascunhoNfseAsync (status digitacao)
    // junto com seus itens — sem emitir.
    public async Task<(bool Ok, string? Mensagem)> SalvarRascunhoAsync(NotaFiscalServico rascunho)
    {
        // Validações mínimas antes de persistir o rascunho.
        if (string.IsNullOrWhiteSpace(rascunho.CodigoTributacaoNacional))
            return (false, "Informe o Código de Tributação Nacional (LC 116) antes de salvar o rascunho.");
        // The draft builder never sets the national tax code or the ISS rate, so both must be
        // filled in before the first save succeeds. A rate of zero is rejected.
        if (rascunho.AliquotaIss <= 0)
            return (false, "Informe a Alíquota de ISS antes de salvar o rascunho.");
        if (rascunho.Itens.Count == 0)
            return (false, "A OS não tem nenhum serviço vinculado — não há o que faturar em NFS-e.");

        // The header is inserted before its items. These calls take no connection or transaction.
        await _nfseRepo.Inserir(rascunho);
        foreach (var i in rascunho.Itens)
            await _nfseRepo.InserirItem(i);

        return (true, null);
    }

    // Passo 2 (Emitir): emite a NFS-e do rascunho já persistido, grava o retorno do emissor e,
    // se autorizada, passa a OS para Faturada.
    public async Task<(bool Ok, string? Mensagem, NfseResult? Resultado)> EmitirEFaturarAsync(
        Guid ordemServicoId, Guid nfseId, Empresa empresa, Guid? usuarioId, string? usuarioNome)
    {
        // Returns (Ok, message, emitter result). The result is null only when the call fails
        // before emission.
        var os = await _osRepo.BuscarPorId(ordemServicoId);
        if (os is null) return (false, "Ordem de Serviço não encontrada.", null);
        if (!os.Status.PodeTransicionarPara(StatusOrdemServico.Faturada))
            return (false, $"Não é possível faturar a partir do status \"{os.Status.Descricao()}\".", null);

        var nfse = await _nfseRepo.ObterPorId(nfseId);
        if (nfse is null) return (false, "Rascunho de NFS-e não encontrado.", null);
        // The draft must belong to this order, to the given company and to the order's company. A
        // draft from another order or company is refused before anything is sent.
        if (nfse.OrdemServicoId != os.Id || nfse.EmpresaId != empresa.Id || nfse.EmpresaId != os.EmpresaId)
            return (false, "Rascunho de NFS-e não pertence a esta Ordem de Serviço.", null);
        // A draft already marked "autorizada" is refused so it is not sent to the emitter a second
        // time.
        if (nfse.Status == "autorizada")
            return (false, "Esta NFS-e já foi autorizada; atualize o status da OS manualmente.", null);

        var resultado = await _nfseNacionalService.EmitirAsync(nfse, empresa);

        // The emitter's response is stored whether emission succeeded or not. The status is
        // "autorizada" or "rejeitada", and a null status code is stored as an empty string.
        await _nfseRepo.SalvarRetornoEmissor(
            nfse.Id,
            resultado.CodigoStatus ?? "",
            resultado.Sucesso ? "autorizada" : "rejeitada",
            resultado.NumeroNfse,
            resultado.ChaveAcesso,
            resultado.CodigoVerificacao,
            resultado.XmlNfse,
            resultado.QrCode,
            resultado.UrlNfse,
            resultado.RetornoRaw);

        // A rejection still returns the emitter result, so the caller can show the details.
        if (!resultado.Sucesso)
            return (false, resultado.Mensagem ?? "Falha na emissão da NFS-e.", resultado);

        // só avança status depois de registrar a NFSe como autorizada
        try
        {
            // The null connection and transaction make this a standalone status change. If it
            // fails, the invoice already stored as authorized is not undone.
            await _osRepo.AlterarStatus(os.Id, StatusOrdemServico.Faturada, usuarioId, usuarioNome,
                $"NFS-e emitida: nº {resultado.NumeroNfse ?? "—"}, chave {resultado.ChaveAcesso ?? "—"}", null, null);
        }
        catch (Exception ex)
        {
            // Reports success of the emission together with failure of the status change, and asks
            // for a manual check.
            return (false, $"NFS-e emitida com sucesso (protocolo {resultado.CodigoStatus}), mas falhou ao atualizar o status da OS: {ex.Message}. Verifique manualmente.", resultado);
        }

        return (true, null, resultado);
    }
}
