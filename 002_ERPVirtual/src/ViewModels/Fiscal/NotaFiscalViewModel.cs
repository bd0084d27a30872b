/*
 * Lists, edits and sends electronic invoices (NF-e) for the current company, binding the list, the
 * edit form and the item grid to WPF views. The repositories load and persist notes and their
 * items, and the SEFAZ, correction-letter, e-mail and validation services handle the external
 * steps. Notes move through the status strings digitacao, validada, transmitida, then autorizada,
 * rejeitada or denegada, and later cancelada; each action checks the current status before acting.
 * Persistent changes go to the repository first and are then mirrored on the in-memory note on the
 * UI thread. Most actions end by reloading the list through CarregarDados.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Comercial;
using ERP.Virtual.Models.Fiscal;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Comercial;
using ERP.Virtual.Repositories.Fiscal;
using ERP.Virtual.Repositories.Financeiro;
using ERP.Virtual.Views.Comercial;
using ERP.Virtual.Views.Fiscal;
using ERP.Virtual.Services.Fiscal;
using ERP.Virtual.Services.Reports;

namespace ERP.Virtual.ViewModels.Fiscal;

/// <summary>
/// Screen state for the NF-e list and form: one instance holds the filtered list, the note under
/// edit and its item grid, and routes every command through the status checks below.
/// </summary>
public class NotaFiscalViewModel : BaseViewModel
{
    /// <summary>
    /// Repositories and services come in through the constructor and are the only way this class
    /// reaches the database, SEFAZ, e-mail and XSD validation.
    /// </summary>
    private readonly INotaFiscalRepository _nfRepo;
    private readonly IClienteRepository _clienteRepo;
    private readonly IProdutoRepository _produtoRepo;
    private readonly IEmpresaRepository _empresaRepo;
    private readonly IPedidoVendaRepository _pedidoVendaRepo;
    private readonly IContaReceberRepository _crRepo;
    private readonly ISefazService _sefazService;
    private readonly ICartaCorrecaoService _cceService;
    private readonly INfeEmailService _nfeEmailService;
    private readonly INfeValidacaoService _validacaoService;
    private readonly ICfopTributoRepository _cfopRepo;
    /// <summary>
    /// Set by CarregarTesAsync from the company's RegimeTributario ("1" or "2" gives true);
    /// AplicarTesAoItem uses it to fill either CST or CSOSN, never both.
    /// </summary>
    private bool _isSimples;
    /// <summary>
    /// Holds every note loaded for the company; NotasFiltradas is rebuilt from it by AplicarFiltros
    /// and is what the grid and the batch send work on.
    /// </summary>
    private ObservableCollection<NotaFiscal> _notas = new();
    private ObservableCollection<NotaFiscal> _notasFiltradas = new();
    /// <summary>
    /// NotaSelecionada is the grid selection that the action commands act on; NotaAtual is the note
    /// bound to the form, and in Alterar it is the same instance as the selection.
    /// </summary>
    private NotaFiscal? _notaSelecionada;
    private NotaFiscal? _notaAtual;
    private string _searchText = string.Empty;
    private string _filtroStatus = "todos";
    private bool _isFormularioVisivel;
    private bool _isIncluindo;
    private bool _isVisualizando;
    /// <summary>
    /// Items of the note in the form; Salvar persists this collection and RecalcularTotaisNota sums
    /// over it.
    /// </summary>
    private ObservableCollection<NotaFiscalItem> _itens = new();
    private NotaFiscalItem? _itemSelecionado;
    /// <summary>
    /// TES (CFOP and tax rule) records for the company; AplicarTesAoItem finds an item's TesId
    /// here, so until CarregarTesAsync finishes a TES choice changes nothing.
    /// </summary>
    private ObservableCollection<CfopTributo> _tesOptions = new();

    public ObservableCollection<NotaFiscal> Notas
    {
        get => _notas;
        set => SetProperty(ref _notas, value);
    }

    public ObservableCollection<NotaFiscal> NotasFiltradas
    {
        get => _notasFiltradas;
        set => SetProperty(ref _notasFiltradas, value);
    }

    public NotaFiscal? NotaSelecionada
    {
        get => _notaSelecionada;
        set
        {
            // TemSelecao is computed from this property, so its change notice is raised by hand to
            // refresh bindings that depend on it.
            SetProperty(ref _notaSelecionada, value);
            OnPropertyChanged(nameof(TemSelecao));
        }
    }

    public NotaFiscal? NotaAtual
    {
        get => _notaAtual;
        set => SetProperty(ref _notaAtual, value);
    }

    public bool TemSelecao => NotaSelecionada is not null;

    public string SearchText

    {
        get => _searchText;
        set
        {
            // Refiltering happens only when SetProperty reports a change, so setting the same text
            // again does not rebuild NotasFiltradas.
            if (SetProperty(ref _searchText, value))
                AplicarFiltros();
        }
    }

    public string FiltroStatus
    {
        get => _filtroStatus;
        set
        {
            // Same rule as SearchText: a new status value rebuilds the filtered list at once.
            if (SetProperty(ref _filtroStatus, value))
                AplicarFiltros();
        }
    }

    /// <summary>
    /// IsFormularioVisivel switches between list and form; IsIncluindo tells Salvar to insert
    /// rather than update; IsVisualizando marks read-only viewing.
    /// </summary>
    public bool IsFormularioVisivel
    {
        get => _isFormularioVisivel;
        set => SetProperty(ref _isFormularioVisivel, value);
    }

    public bool IsIncluindo
    {
        get => _isIncluindo;
        set => SetProperty(ref _isIncluindo, value);
    }

    public bool IsVisualizando
    {
        get => _isVisualizando;
        set => SetProperty(ref _isVisualizando, value);
    }

    public ObservableCollection<NotaFiscalItem> Itens
    {
        get => _itens;
        set => SetProperty(ref _itens, value);
    }

    public NotaFiscalItem? ItemSelecionado
    {
        get => _itemSelecionado;
        set => SetProperty(ref _itemSelecionado, value);
    }

    public ObservableCollection<CfopTributo> TesOptions
    {
        get => _tesOptions;
        set => SetProperty(ref _tesOptions, value);
    }

    /// <summary>
    /// Commands built in the constructor; where a second lambda is given, it is the can-execute
    /// predicate, mostly TemSelecao.
    /// </summary>
    public ICommand CarregarCommand { get; }
    public ICommand IncluirCommand { get; }
    public ICommand AlterarCommand { get; }
    public ICommand VisualizarCommand { get; }
    public ICommand ExcluirCommand { get; }
    public ICommand SalvarCommand { get; }
    public ICommand VoltarListaCommand { get; }
    public ICommand VoltarMenuCommand { get; }
    public ICommand AdicionarItemCommand { get; }
    public ICommand RemoverItemCommand { get; }
    public ICommand SelecionarDestinatarioCommand { get; }
    public ICommand ValidarCommand { get; }
    public ICommand TransmitirCommand { get; }
    public ICommand CancelarNfeCommand { get; }
    public ICommand GerarFromPvCommand { get; }
    public ICommand CartaCorrecaoCommand { get; }
    public ICommand GerarDanfeCommand { get; }
    public ICommand ConsultarStatusSefazCommand { get; }
    public ICommand EnviarEmailCommand { get; }
    public ICommand ValidarXmlCommand { get; }
    public ICommand TransmitirLoteCommand { get; }
    /// <summary>
    /// Banner shown after a SEFAZ status query; text, colour and visibility are all set together by
    /// ExecutarConsultarStatusSefaz.
    /// </summary>
    private string _statusSefazTexto = string.Empty;
    private string _statusSefazCor = "#6B7280";
    private bool _statusSefazVisivel;

    public string StatusSefazTexto { get => _statusSefazTexto; set => SetProperty(ref _statusSefazTexto, value); }
    public string StatusSefazCor { get => _statusSefazCor; set => SetProperty(ref _statusSefazCor, value); }
    public bool StatusSefazVisivel { get => _statusSefazVisivel; set => SetProperty(ref _statusSefazVisivel, value); }

    /// <summary>
    /// A logged-in user's EmpresaId wins even if it is empty; without a user the current company's
    /// Id is used, and Guid.Empty when neither exists, which CarregarTesAsync treats as nothing to
    /// load.
    /// </summary>
    public Guid EmpresaId => App.UsuarioLogado is { } usuario ? usuario.EmpresaId : App.EmpresaAtual?.Id ?? Guid.Empty;

    /// <summary>
    /// Stores the dependencies, wires each command to its handler, and starts loading the note list
    /// and TES options without awaiting either, so both may arrive after the view is bound.
    /// </summary>
    public NotaFiscalViewModel(
        INotaFiscalRepository nfRepo,
        IClienteRepository clienteRepo,
        IProdutoRepository produtoRepo,
        IEmpresaRepository empresaRepo,
        IPedidoVendaRepository pedidoVendaRepo,
        IContaReceberRepository crRepo,
        ISefazService sefazService,
        ICartaCorrecaoService cceService,
        INfeEmailService nfeEmailService,
        INfeValidacaoService validacaoService,
        ICfopTributoRepository cfopRepo)
    {
        _nfRepo = nfRepo;
        _clienteRepo = clienteRepo;
        _produtoRepo = produtoRepo;
        _empresaRepo = empresaRepo;
        _pedidoVendaRepo = pedidoVendaRepo;
        _crRepo = crRepo;
        _sefazService = sefazService;
        _cceService = cceService;
        _nfeEmailService = nfeEmailService;
        _validacaoService = validacaoService;
        _cfopRepo = cfopRepo;

        CarregarCommand = new AsyncRelayCommand(async _ => await CarregarDados());
        IncluirCommand = new AsyncRelayCommand(async _ => await ExecutarIncluir());
        AlterarCommand = new AsyncRelayCommand(async _ => await ExecutarAlterar(), _ => TemSelecao);
        VisualizarCommand = new AsyncRelayCommand(async _ => await ExecutarVisualizar(), _ => TemSelecao);
        ExcluirCommand = new AsyncRelayCommand(async _ => await ExecutarExcluir(), _ => TemSelecao);
        SalvarCommand = new AsyncRelayCommand(async _ => await ExecutarSalvar());
        // Closes the form and reloads the list without awaiting, so the grid shows what the
        // repository holds rather than unsaved edits.
        VoltarListaCommand = new RelayCommand(_ => { Voltar(); _ = CarregarDados(); });
        VoltarMenuCommand = new RelayCommand(_ =>
        {
            // Goes back in navigation history when possible; with no history the dashboard is
            // opened instead.
            if (NavigationService.CanGoBack)
                NavigationService.GoBack();
            else
                NavigationService.NavigateTo<DashboardViewModel>();
        });
        AdicionarItemCommand = new AsyncRelayCommand(async _ => await AdicionarItem());
        RemoverItemCommand = new RelayCommand(_ => RemoverItem(), _ => ItemSelecionado is not null);
        SelecionarDestinatarioCommand = new AsyncRelayCommand(async _ => await ExecutarSelecionarDestinatario());
        // Validate, transmit and cancel share AlterarStatusNfe, which branches on the target
        // status string passed here.
        ValidarCommand = new AsyncRelayCommand(async _ => await AlterarStatusNfe("validada"), _ => TemSelecao);
        TransmitirCommand = new AsyncRelayCommand(async _ => await AlterarStatusNfe("autorizada"), _ => TemSelecao);
        CancelarNfeCommand = new AsyncRelayCommand(async _ => await AlterarStatusNfe("cancelada"), _ => TemSelecao);
        GerarFromPvCommand = new AsyncRelayCommand(async _ => await ExecutarGerarFromPv());
        GerarDanfeCommand = new AsyncRelayCommand(async _ => await ExecutarGerarDanfe(), _ => TemSelecao);
        // A correction letter and an e-mail are offered only for an authorized note; the predicate
        // reads the in-memory status.
        CartaCorrecaoCommand = new AsyncRelayCommand(async _ => await ExecutarCartaCorrecao(),
            _ => TemSelecao && NotaSelecionada?.Status == "autorizada");
        ConsultarStatusSefazCommand = new AsyncRelayCommand(async _ => await ExecutarConsultarStatusSefaz());
        EnviarEmailCommand = new AsyncRelayCommand(async _ => await ExecutarEnviarEmail(),
            _ => TemSelecao && NotaSelecionada?.Status == "autorizada");
        ValidarXmlCommand = new AsyncRelayCommand(async _ => await ExecutarValidarXml(), _ => TemSelecao);
        TransmitirLoteCommand = new AsyncRelayCommand(async _ => await ExecutarTransmitirLote());

        // Fire-and-forget: the constructor returns before either load finishes.
        _ = CarregarDados();
        _ = CarregarTesAsync();
    }

    /// <summary>
    /// Loads the active TES list and the company's tax regime. ConfigureAwait(false) lets the
    /// continuation run off the UI thread, which is why TesOptions is assigned through RunOnUI; any
    /// failure is only written to the debug output and TesOptions keeps its previous contents.
    /// </summary>
    private async Task CarregarTesAsync()
    {
        try
        {
            var empresaId = EmpresaId;
            if (empresaId == Guid.Empty) return;
            var lista = await _cfopRepo.ListarAtivos(empresaId).ConfigureAwait(false);
            var empresa = await _empresaRepo.BuscarPorId(empresaId).ConfigureAwait(false);
            // A missing company or any regime other than "1" or "2" leaves _isSimples false, so
            // items get a CST instead of a CSOSN.
            _isSimples = empresa?.RegimeTributario == "1" || empresa?.RegimeTributario == "2";
            RunOnUI(() => TesOptions = new ObservableCollection<CfopTributo>(lista));
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[NotaFiscal TES] {ex.Message}");
            RunOnUI(() => { });
        }
    }

    /// <summary>
    /// Attaches a handler that reapplies the TES whenever an item's TesId changes. Items loaded by
    /// Alterar and Visualizar and items added by AdicionarItem get it; other items do not react to
    /// a TES change.
    /// </summary>
    private void SubscreverItem(NotaFiscalItem item)
    {
        item.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(NotaFiscalItem.TesId) && s is NotaFiscalItem changed)
                AplicarTesAoItem(changed);
        };
    }

    /// <summary>
    /// Copies CFOP and tax fields from the chosen TES onto the item. Resale CST/CSOSN values take
    /// precedence over final-consumer ones. ICMS and IPI rates are always overwritten, even with
    /// zero, while PIS and COFINS rates are taken only when positive: a TES with PIS 0 leaves an
    /// item's 1.65 untouched, but its ICMS 0 sets the item's ICMS rate to 0. A TesId not found in
    /// TesOptions leaves the item unchanged.
    /// </summary>
    private void AplicarTesAoItem(NotaFiscalItem item)
    {
        if (item.TesId is null) return;
        var tes = TesOptions.FirstOrDefault(t => t.Id == item.TesId);
        if (tes is null) return;
        item.Cfop         = tes.Cfop;
        item.Cst          = _isSimples ? null : (tes.CstIcmsRevenda ?? tes.CstIcmsConsFinal);
        item.Csosn        = _isSimples ? (tes.CsosnRevenda ?? tes.CsosnConsFinal) : null;
        item.AliquotaIcms = tes.AliquotaIcms;
        item.AliquotaPis  = tes.AliquotaPis > 0 ? tes.AliquotaPis : item.AliquotaPis;
        item.AliquotaCofins = tes.AliquotaCofins > 0 ? tes.AliquotaCofins : item.AliquotaCofins;
        item.AliquotaIpi  = tes.AliquotaIpi;
        // Blank PIS/COFINS CSTs on the TES keep whatever the item already had.
        if (!string.IsNullOrWhiteSpace(tes.CstPis))    item.CstPis    = tes.CstPis;
        if (!string.IsNullOrWhiteSpace(tes.CstCofins)) item.CstCofins = tes.CstCofins;
    }

    /// <summary>
    /// Replaces Notas with a fresh collection from the repository and refilters on the UI thread,
    /// so NotasFiltradas always matches the newly loaded data; ExecuteAsync shows the loading
    /// message while it runs.
    /// </summary>
    private async Task CarregarDados()
    {
        await ExecuteAsync(async () =>
        {
            var notas = await _nfRepo.ListarPorEmpresa(EmpresaId);
            RunOnUI(() =>
            {
                Notas = new ObservableCollection<NotaFiscal>(notas);
                AplicarFiltros();
            });
        }, "Carregando notas fiscais...");
    }

    /// <summary>
    /// Status filter first, then text search. The search text is trimmed and lower-cased; the
    /// recipient name is matched case-insensitively, while number and access key use ordinal
    /// Contains against the lower-cased text. Typing "  123 " matches any note whose formatted
    /// number or key contains "123". A new collection is assigned each time, so the grid rebinds.
    /// </summary>
    private void AplicarFiltros()
    {
        var resultado = Notas.AsEnumerable();

        if (!string.IsNullOrEmpty(FiltroStatus) && FiltroStatus != "todos")
            resultado = resultado.Where(n => n.Status == FiltroStatus);

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var filtro = SearchText.Trim().ToLowerInvariant();
            resultado = resultado.Where(n =>
                n.NumeroFormatado.Contains(filtro) ||
                (n.DestinatarioNome?.Contains(filtro, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (n.ChaveAcesso?.Contains(filtro) ?? false));
        }

        NotasFiltradas = new ObservableCollection<NotaFiscal>(resultado);
    }

    /// <summary>
    /// Prepares an unsaved note in the form; nothing is written until Salvar, which inserts it
    /// because IsIncluindo is set here.
    /// </summary>
    private async Task ExecutarIncluir()
    {
        // Falls back to the head-office company when the current company is not found.
        var empresa = await _empresaRepo.BuscarPorId(EmpresaId) ?? await _empresaRepo.BuscarMatriz();
        // A missing company or a series of zero or less gives series "1"; series 3 gives "3". The
        // lifted comparison on a null company evaluates to false.
        string serieNfe = empresa?.SerieNfe > 0 ? empresa.SerieNfe.ToString() : "1";
        // The next number is asked for this company, series and model "55", the same model stored
        // on the note below.
        int proximoNumero = await _nfRepo.ObterProximoNumeroEfetivo(EmpresaId, serieNfe, "55");

        NotaAtual = new NotaFiscal
        {
            Numero = proximoNumero,
            Serie = serieNfe,
            EmpresaId = EmpresaId,
            CriadoPor = App.UsuarioLogado?.Nome,
            Modelo = "55",
            Status = "digitacao",
            TipoOperacao = "1",
            NaturezaOperacao = "VENDA DE MERCADORIAS"
        };
        Itens = new ObservableCollection<NotaFiscalItem>();
        IsIncluindo = true;
        IsVisualizando = false;
        IsFormularioVisivel = true;
    }

    /// <summary>
    /// Only notes in digitacao or rejeitada can be edited. NotaAtual becomes the selected instance
    /// itself, so form edits also show in the list before saving. Items are read from the
    /// repository and each one is subscribed for TES changes before being shown.
    /// </summary>
    private async Task ExecutarAlterar()
    {
        if (NotaSelecionada is null) return;
        if (NotaSelecionada.Status != "digitacao" && NotaSelecionada.Status != "rejeitada")
        {
            MessageService.ShowWarning("Apenas notas em digitacao ou rejeitadas podem ser alteradas.", "Aviso");
            return;
        }
        NotaAtual = NotaSelecionada;
        NotaAtual.AlteradoPor = App.UsuarioLogado?.Nome;
        var itens = await _nfRepo.ListarItensPorNota(NotaAtual.Id);
        foreach (var it in itens) SubscreverItem(it);
        Itens = new ObservableCollection<NotaFiscalItem>(itens);
        IsIncluindo = false;
        IsVisualizando = false;
        IsFormularioVisivel = true;
    }

    /// <summary>
    /// Opens any note regardless of status, loading and subscribing its items the same way Alterar
    /// does.
    /// </summary>
    private async Task ExecutarVisualizar()
    {
        if (NotaSelecionada is null) return;
        NotaAtual = NotaSelecionada;
        var itens = await _nfRepo.ListarItensPorNota(NotaAtual.Id);
        foreach (var it in itens) SubscreverItem(it);
        Itens = new ObservableCollection<NotaFiscalItem>(itens);
        IsVisualizando = true;
        IsFormularioVisivel = true;
    }

    /// <summary>
    /// Requires a recipient name and at least one item, recomputes totals, then persists. Inserting
    /// and updating both end by writing the items numbered 1..n in grid order, so stored item
    /// numbers are always contiguous; three items become 1, 2 and 3. After success the form is
    /// closed and the list reloaded.
    /// </summary>
    private async Task ExecutarSalvar()
    {
        if (NotaAtual is null) return;
        if (string.IsNullOrWhiteSpace(NotaAtual.DestinatarioNome))
        {
            MessageService.ShowWarning("Informe o destinatario da nota fiscal.", "Aviso");
            return;
        }
        if (!Itens.Any())
        {
            MessageService.ShowWarning("Adicione ao menos um produto a nota fiscal.", "Aviso");
            return;
        }

        // Totals are recomputed right before saving so the stored header matches the item grid
        // even if item values were edited without a recalculation.
        RecalcularTotaisNota();

        await ExecuteAsync(async () =>
        {
            if (IsIncluindo)
            {
                // The note is inserted before its items so its Id is available to set each item's
                // NotaFiscalId.
                await _nfRepo.Inserir(NotaAtual);
                int seq = 1;
                foreach (var item in Itens)
                {
                    item.NotaFiscalId = NotaAtual.Id;
                    item.Item = seq++;
                    await _nfRepo.InserirItem(item);
                }
            }
            else
            {
                // On update the stored items are deleted and all current items inserted again,
                // rather than matched one by one.
                await _nfRepo.Atualizar(NotaAtual);
                await _nfRepo.RemoverItensPorNota(NotaAtual.Id);
                int seq = 1;
                foreach (var item in Itens)
                {
                    item.NotaFiscalId = NotaAtual.Id;
                    item.Item = seq++;
                    await _nfRepo.InserirItem(item);
                }
            }

            RunOnUI(() =>
            {
                MessageService.ShowSuccess("NF-e salva com sucesso!", "Sucesso");
            });
            Voltar();
            await CarregarDados();
        }, "Salvando NF-e...");
    }

    /// <summary>
    /// Deletes a note in digitacao or rejeitada after a confirmation that spells out every side
    /// effect, then undoes what its sales order (PV) link created: the receivables titles when the
    /// order had them, and the order's status when no other live note remains. A PV Id that no
    /// longer resolves leaves pedido null, so only the note itself is deleted.
    /// </summary>
    private async Task ExecutarExcluir()
    {
        if (NotaSelecionada is null) return;

        if (NotaSelecionada.Status != "digitacao" && NotaSelecionada.Status != "rejeitada")
        {
            MessageService.ShowWarning("Apenas notas em digitação ou rejeitadas podem ser excluídas.", "Aviso");
            return;
        }

        // Se a NF-e veio de um PV, busca o pedido para saber se geramos financeiro
        // que precisa ser desfeito pra o PV poder ser refaturado.
        PedidoVenda? pedido = null;
        bool temFinanceiro = false;
        if (NotaSelecionada.DocumentoTipo == "PV" && NotaSelecionada.DocumentoId.HasValue)
        {
            pedido = await _pedidoVendaRepo.BuscarPorId(NotaSelecionada.DocumentoId.Value);
            // A missing order counts as having no receivables to remove.
            temFinanceiro = pedido?.GeradoFinanceiro ?? false;
        }

        // Mensagem mais expressiva: avisa o que será desfeito (PV + financeiro)
        var msg = new System.Text.StringBuilder();
        msg.Append($"Excluir NF-e #{NotaSelecionada.NumeroFormatado}? Esta ação não pode ser desfeita.");
        if (pedido is not null)
        {
            msg.Append($"\n\nO Pedido #{pedido.NumeroFormatado} voltará ao status 'Aprovado' para poder ser refaturado.");
            if (temFinanceiro)
                msg.Append("\n\nOs títulos de Contas a Receber em aberto gerados para este pedido também serão excluídos.");
        }

        // Declining the confirmation stops here, before anything is written.
        if (!MessageService.Confirm(msg.ToString(), "Confirmar"))
            return;

        // 1) Exclui a NF-e primeiro (evita conflito de FK com títulos do financeiro)
        await _nfRepo.Excluir(NotaSelecionada.Id);

        // 2) Reverte vínculos com o pedido de venda (financeiro + status)
        if (pedido is not null)
        {
            // Falls back to "Sistema" when no user is logged in.
            var usuario = App.UsuarioLogado?.Nome ?? "Sistema";

            // a) Exclui os títulos CR gerados por este PV
            if (temFinanceiro)
            {
                // Titles are deleted by the "PV" document type and order Id, then the order's flag
                // is cleared so it can generate receivables again.
                await _crRepo.ExcluirPorDocumento("PV", pedido.Id);
                await _pedidoVendaRepo.AtualizarFinanceiroGerado(pedido.Id, false, usuario);
            }

            // b) Devolve o PV ao status "aprovado" para poder ser faturado de novo.
            //    Só faz isso se não sobrar outra NF-e ativa para o mesmo PV.
            var outrasNfs = Notas.Any(n => n.Id != NotaSelecionada.Id
                && n.DocumentoId == pedido.Id
                && n.Status != "rejeitada" && n.Status != "cancelada");
            // The check runs on the in-memory Notas list, which still holds the deleted note,
            // hence the Id exclusion; rejeitada and cancelada notes do not count. Example: the
            // order also has a validada note, so it stays faturado_aguardando; with only a
            // rejeitada one it returns to aprovado. An order in any other status is not changed.
            if (!outrasNfs && pedido.Status == "faturado_aguardando")
            {
                await _pedidoVendaRepo.AlterarStatus(
                    pedido.Id,
                    "aprovado",
                    motivo: "NF-e excluída — pedido liberado para refaturamento.",
                    usuario: usuario);
            }
        }

        await CarregarDados();
    }

    /// <summary>
    /// Clears the form state; Itens is cleared in place rather than replaced.
    /// </summary>
    private void Voltar()
    {
        IsFormularioVisivel = false;
        NotaAtual = null;
        Itens.Clear();
    }

    /// <summary>
    /// Lets the user pick a product and appends it as a new item. The lookup window is shown
    /// through the dispatcher; the TaskCompletionSource carries the selection, or an exception
    /// thrown while building or showing the window, back to this method. Closing the window without
    /// a choice gives null and adds nothing.
    /// </summary>
    private async Task AdicionarItem()
    {
        if (NotaAtual is null) return;
        var produtos = (await _produtoRepo.ListarPorEmpresa(EmpresaId)).ToList();
        var tcs = new TaskCompletionSource<Produto?>();
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            try
            {
                var janela = new LookupProdutoWindow(produtos);
                janela.ShowDialog();
                tcs.SetResult(janela.ProdutoSelecionado);
            }
            catch (Exception ex) { tcs.SetException(ex); }
        });
        var produto = await tcs.Task;

        if (produto is null) return;

        // Starts at quantity 1 with the product's sale price and no discount, so a product priced
        // 25.50 gives ValorTotal 25.50. Item number Count + 1 is provisional: Salvar and
        // RemoverItem renumber. For a new note, Salvar sets NotaFiscalId again after the insert.
        var novoItem = new NotaFiscalItem
        {
            NotaFiscalId = NotaAtual.Id,
            Item = Itens.Count + 1,
            ProdutoId = produto.Id,
            ProdutoCodigo = produto.Codigo.ToString(),
            ProdutoNome = produto.Descricao ?? produto.DescricaoReduzida ?? "",
            Unidade = produto.UnidadeMedida ?? "UN",
            Ncm = produto.Ncm,
            Cest = produto.Cest,
            Origem = produto.OrigemMercadoria,
            Quantidade = 1,
            ValorUnitario = produto.PrecoVenda,
            ValorDesconto = 0
        };
        novoItem.ValorTotal = novoItem.Quantidade * novoItem.ValorUnitario;

        // Tax fields stay empty until a TES is chosen, which triggers AplicarTesAoItem through
        // this subscription.
        SubscreverItem(novoItem);
        RunOnUI(() =>
        {
            Itens.Add(novoItem);
            RecalcularTotaisNota();
        });
    }

    /// <summary>
    /// Removes the selected item and renumbers the rest from 1, so items 1, 2, 3 with 2 removed
    /// become 1 and 2; totals are then recomputed.
    /// </summary>
    private void RemoverItem()
    {
        if (ItemSelecionado is null) return;
        Itens.Remove(ItemSelecionado);
        ItemSelecionado = null;

        int novoSeq = 1;
        foreach (var item in Itens)
            item.Item = novoSeq++;

        RecalcularTotaisNota();
    }

    /// <summary>
    /// ValorProdutos sums quantity times unit price, not each item's ValorTotal. The note total is
    /// products minus discount plus ST, IPI and the note's own freight, insurance and other
    /// charges; ICMS, PIS, COFINS and the interstate ICMS/FCP sums are stored but not added.
    /// Example: items 2×10 and 1×5 with discount 1, IPI 2 and freight 3 give products 25 and total
    /// 25 − 1 + 2 + 3 = 29. Nothing happens when no note is open.
    /// </summary>
    private void RecalcularTotaisNota()
    {
        if (NotaAtual is null) return;
        NotaAtual.ValorProdutos = Itens.Sum(i => i.Quantidade * i.ValorUnitario);
        NotaAtual.ValorDesconto = Itens.Sum(i => i.ValorDesconto);
        NotaAtual.ValorIcms = Itens.Sum(i => i.ValorIcms);
        NotaAtual.ValorIcmsSt = Itens.Sum(i => i.ValorIcmsSt);
        NotaAtual.ValorIpi = Itens.Sum(i => i.ValorIpi);
        NotaAtual.ValorPis = Itens.Sum(i => i.ValorPis);
        NotaAtual.ValorCofins = Itens.Sum(i => i.ValorCofins);
        NotaAtual.ValorFcpUfDest = Itens.Sum(i => i.ValorFcpUfDest);
        NotaAtual.ValorIcmsUfDest = Itens.Sum(i => i.ValorIcmsUfDest);
        NotaAtual.ValorIcmsUfRemet = Itens.Sum(i => i.ValorIcmsUfRemet);
        NotaAtual.ValorTotal = NotaAtual.ValorProdutos - NotaAtual.ValorDesconto
            + NotaAtual.ValorIcmsSt + NotaAtual.ValorIpi + NotaAtual.ValorFrete
            + NotaAtual.ValorSeguro + NotaAtual.ValorOutras;
    }

    /// <summary>
    /// Only active clients are offered. A confirmed choice copies the client's identity and address
    /// onto the note's recipient fields.
    /// </summary>
    private async Task ExecutarSelecionarDestinatario()
    {
        if (NotaAtual is null) return;
        var clientes = (await _clienteRepo.ListarPorEmpresa(EmpresaId))
            .Where(c => c.Status == "ativo").ToList();

        var janela = new LookupClienteWindow(clientes);
        if (janela.ShowDialog() == true && janela.ClienteSelecionado is not null)
        {
            var cli = janela.ClienteSelecionado;
            NotaAtual.ClienteId = cli.Id;
            // Name falls back from company name to trade name to an empty string, which Salvar
            // then rejects.
            NotaAtual.DestinatarioNome = cli.RazaoSocial ?? cli.NomeFantasia ?? "";
            NotaAtual.DestinatarioCpfCnpj = cli.CpfCnpj;
            NotaAtual.DestinatarioIe = cli.InscricaoEstadual;
            // Street and number are joined as "Rua A, 100"; a blank number leaves just "Rua A".
            var end = cli.Logradouro ?? "";
            if (!string.IsNullOrWhiteSpace(cli.Numero))
                end += $", {cli.Numero}";
            NotaAtual.DestinatarioEndereco = end;
            NotaAtual.DestinatarioBairro = cli.Bairro;
            NotaAtual.DestinatarioCidade = cli.Cidade;
            NotaAtual.DestinatarioUf = cli.Uf;
            NotaAtual.DestinatarioCep = cli.Cep;
            NotaAtual.DestinatarioFone = cli.Telefone;
            NotaAtual.DestinatarioCodigoIbge = cli.CodigoIbge;
            // Raised for NotaAtual as a whole so bindings on its recipient fields read the new
            // values.
            OnPropertyChanged(nameof(NotaAtual));
        }
    }

    /// <summary>
    /// Builds a note from a chosen sales order. Only orders in aprovado or faturado_parcial are
    /// offered. A live note already tied to the order stops generation and can be opened instead;
    /// otherwise the repository builds the note with taxed items, and the note and its items are
    /// inserted and shown for review.
    /// </summary>
    private async Task ExecutarGerarFromPv()
    {
        await ExecuteAsync(async () =>
        {
            var pvList = (await _pedidoVendaRepo.ListarPorEmpresa(EmpresaId)).ToList();
            var aprovados = pvList.Where(p => p.Status == "aprovado" || p.Status == "faturado_parcial").ToList();

            if (!aprovados.Any())
            {
                RunOnUI(() => MessageService.ShowWarning("Não há Pedidos de Venda aprovados disponíveis para faturamento.", "Aviso"));
                return;
            }

            PedidoVenda? pedidoEscolhido = null;
            // The dialog runs through RunOnUI and pedidoEscolhido is read right after RunOnUI
            // returns, so a cancelled dialog leaves it null and ends here.
            RunOnUI(() =>
            {
                var janela = new LookupPedidoVendaFaturarWindow(aprovados)
                {
                    Owner = System.Windows.Application.Current.MainWindow
                };
                if (janela.ShowDialog() == true)
                    pedidoEscolhido = janela.PedidoSelecionado;
            });

            if (pedidoEscolhido is null)
                return;

            // Verifica se já existe NF-e ativa (não cancelada/denegada) vinculada a este PV.
            // Evita gerar duplicata silenciosamente e permite reabrir a NF-e existente.
            var nfs = await _nfRepo.ListarPorEmpresa(EmpresaId);
            // The check uses a fresh repository list, not the cached Notas; a rejeitada note still
            // counts as existing, while cancelada and denegada ones do not.
            var nfExistente = nfs.FirstOrDefault(n =>
                n.DocumentoId == pedidoEscolhido.Id
                && n.Status != "cancelada" && n.Status != "denegada");

            if (nfExistente is not null)
            {
                bool abrir = false;
                RunOnUI(() => abrir = MessageService.Confirm(
                    $"Já existe NF-e #{nfExistente.NumeroFormatado} vinculada a este pedido " +
                    $"(status: {nfExistente.StatusTexto}).\n\nDeseja abri-la para revisão?",
                    "Confirmar"));
                // Opening the existing note sets only the selection and view flags; NotaAtual and
                // Itens are not loaded here.
                if (abrir)
                {
                    RunOnUI(() =>
                    {
                        NotaSelecionada = nfExistente;
                        IsVisualizando = true;
                        IsFormularioVisivel = true;
                    });
                }
                return;
            }

            var empresaConfig = await _empresaRepo.BuscarPorId(EmpresaId) ?? await _empresaRepo.BuscarMatriz();
            // Same series rule as ExecutarIncluir: series "1" unless the company has a positive
            // SerieNfe.
            string serieNfe = empresaConfig?.SerieNfe > 0 ? empresaConfig.SerieNfe.ToString() : "1";
            string modelo = "55";
            var nf = await _nfRepo.GerarNfeFromPedidoVenda(pedidoEscolhido.Id, EmpresaId, serieNfe, modelo);

            // A null note or one with no items means nothing is inserted.
            if (nf is null || !nf.Itens.Any())
            {
                RunOnUI(() => MessageService.ShowWarning("Pedido sem itens ativos ou dados inválidos.", "Aviso"));
                return;
            }

            nf.CriadoPor = App.UsuarioLogado?.Nome;
            nf.Status = "digitacao";

            // A key is computed and stored already, using an empty Empresa when none was found; a
            // successful transmission overwrites it with the key SEFAZ returns.
            string chaveProvisoria = NfeXmlBuilder.GerarChaveAcesso(nf, empresaConfig ?? new ERP.Virtual.Models.Cadastros.Empresa());
            nf.ChaveAcesso = chaveProvisoria;

            await _nfRepo.Inserir(nf);
            int seq = 1;
            // Items are numbered 1..n in the order the repository returned them.
            foreach (var item in nf.Itens)
            {
                item.NotaFiscalId = nf.Id;
                item.Item = seq++;
                await _nfRepo.InserirItem(item);
            }

            RunOnUI(() =>
            {
                // The new note goes to the top of Notas; NotasFiltradas is not rebuilt here.
                Notas.Insert(0, nf);
                NotaSelecionada = nf;
                Itens = new ObservableCollection<NotaFiscalItem>(nf.Itens);
                IsIncluindo = false;
                IsVisualizando = true;
                IsFormularioVisivel = true;
                RecalcularTotaisNota();
                MessageService.ShowSuccess(
                    $"NF-e #{nf.NumeroFormatado} gerada a partir do PV #{nf.DocumentoNumero}.\n" +
                    $"{nf.Itens.Count} item(ns) com tributação fiscal aplicada.\n" +
                    $"Revise os dados e use 'Transmitir para SEFAZ' quando estiver pronto.",
                    "Sucesso");
            });
        }, "Gerando NF-e a partir do PV...");
    }

    /// <summary>
    /// Moves the selected note through the lifecycle. validada needs digitacao or rejeitada and
    /// passes the required-field check; autorizada needs validada or transmitida and goes through
    /// SEFAZ, ending as autorizada, denegada or rejeitada; cancelada needs autorizada plus a
    /// justification. Any other status string does nothing.
    /// </summary>
    private async Task AlterarStatusNfe(string novoStatus)
    {
        if (NotaSelecionada is null) return;

        if (novoStatus == "validada")
        {
            if (NotaSelecionada.Status != "digitacao" && NotaSelecionada.Status != "rejeitada")
            {
                MessageService.ShowWarning("Apenas notas em digitação ou rejeitadas podem ser validadas.", "Aviso");
                return;
            }

            // Notes from the list may come without items; they are loaded first, otherwise
            // validation would report an empty note.
            if (!NotaSelecionada.Itens.Any())
            {
                var itensValidar = await _nfRepo.ListarItensPorNota(NotaSelecionada.Id);
                RunOnUI(() =>
                {
                    NotaSelecionada.Itens.Clear();
                    foreach (var it in itensValidar) NotaSelecionada.Itens.Add(it);
                });
            }

            // All missing fields are listed together so the user can fix them in one pass.
            if (!ValidarCamposObrigatoriosNfe(NotaSelecionada, out var erros))
            {
                MessageService.ShowWarning(
                    "Corrija os seguintes campos antes de validar:\n\n" + erros,
                    "Aviso");
                return;
            }

            // The repository is updated first and the in-memory note second; the reload then
            // replaces the objects anyway.
            await _nfRepo.AlterarStatus(NotaSelecionada.Id, "validada", usuario: App.UsuarioLogado?.Nome);
            NotaSelecionada.Status = "validada";

            MessageService.ShowSuccess("NF-e #" + NotaSelecionada.NumeroFormatado + " validada com sucesso.", "Sucesso");
            await CarregarDados();
            return;
        }

        if (novoStatus == "autorizada")
        {
            // transmitida is accepted so a note left in that state by an earlier attempt can be
            // sent again.
            if (NotaSelecionada.Status != "validada" && NotaSelecionada.Status != "transmitida")
            {
                MessageService.ShowWarning("Valide a nota antes de transmitir para a SEFAZ.", "Aviso");
                return;
            }

            // Transmission, cancellation, correction letter, DANFE, e-mail and XML check all use
            // the note's own company, so a branch's note goes out with the branch's CNPJ and
            // certificate.
            var empresa = await _empresaRepo.BuscarPorId(NotaSelecionada.EmpresaId);
            // The note's company must exist, have its certificate loaded and have a state
            // registration; each missing piece stops with its own warning before the confirmation.
            if (empresa is null)
            {
                MessageService.ShowWarning("Empresa não configurada.", "Aviso");
                return;
            }
            if (!empresa.CertificadoCarregado)
            {
                MessageService.ShowWarning("Certificado digital não configurado.\nAcesse Cadastros > Empresas e carregue o arquivo .PFX.", "Aviso");
                return;
            }
            if (string.IsNullOrWhiteSpace(empresa.InscricaoEstadual))
            {
                MessageService.ShowWarning(
                    "Empresa sem Inscrição Estadual cadastrada.\n\n" +
                    "Cadastre a IE em Cadastros → Empresas/Filiais antes de emitir NF-e.",
                    "Aviso");
                return;
            }

            // Only AmbienteNfe "1" counts as production; null or anything else is treated as
            // homologation.
            bool producao = (empresa.AmbienteNfe ?? "2") == "1";
            string ambienteLabel = producao ? "⚠️ PRODUÇÃO" : "Homologação";
            string avisoProd = producao
                ? "\n🔴 ATENÇÃO: Você está em PRODUÇÃO. Esta NF-e terá VALOR FISCAL REAL!\n"
                : "";

            if (!MessageService.Confirm(
                $"Transmitir NF-e #{NotaSelecionada.NumeroFormatado} para a SEFAZ?\n\n" +
                $"Ambiente: {ambienteLabel}\n" + avisoProd +
                $"Cliente: {NotaSelecionada.DestinatarioNome}\n" +
                $"Valor: R$ {NotaSelecionada.ValorTotal:N2}\n\n" +
                "⚠ Esta operação é irreversível (cancelamento tem prazo de 24h).\nConfirma?",
                "Confirmar"))
                return;

            // Se os itens não estão carregados (NF recém-criada por lote), carrega do banco
            if (!NotaSelecionada.Itens.Any())
            {
                var itens = await _nfRepo.ListarItensPorNota(NotaSelecionada.Id);
                RunOnUI(() =>
                {
                    NotaSelecionada.Itens.Clear();
                    foreach (var it in itens) NotaSelecionada.Itens.Add(it);
                });
            }

            // The note is marked transmitida before SEFAZ is called, so if the call throws, the
            // note keeps that status and can be retried through the guard above.
            await ExecuteAsync(async () =>
            {
                await _nfRepo.AlterarStatus(NotaSelecionada.Id, "transmitida", usuario: App.UsuarioLogado?.Nome);
                var resultado = await _sefazService.AutorizarAsync(NotaSelecionada, empresa);

                // Sempre grava a resposta bruta pra inspeção.
                var retornoTexto = resultado.RespostaRaw
                    ?? $"[{resultado.CodigoStatus}] {resultado.Mensagem}";

                await _nfRepo.GravarRetornoSefaz(NotaSelecionada.Id, resultado.CodigoStatus, retornoTexto);

                if (resultado.Sucesso)
                {
                    await _nfRepo.AlterarStatus(NotaSelecionada.Id, "autorizada",
                        resultado.Protocolo, resultado.ChaveAcesso, usuario: App.UsuarioLogado?.Nome);
                    await _nfRepo.SalvarXmlAutorizado(NotaSelecionada.Id, resultado.XmlAutorizado);
                    // Stores the note's number plus one as the company's next number: authorizing
                    // note 150 stores 151.
                    await _empresaRepo.IncrementarProximoNumeroNfe(EmpresaId, NotaSelecionada.Numero + 1);

                    // A note generated from a sales order marks that order faturado once
                    // authorized.
                    if (NotaSelecionada.DocumentoTipo == "PV" && NotaSelecionada.DocumentoId.HasValue)
                    {
                        await _pedidoVendaRepo.AlterarStatus(NotaSelecionada.DocumentoId.Value, "faturado",
                            usuario: App.UsuarioLogado?.Nome);
                    }

                    RunOnUI(() =>
                    {
                        NotaSelecionada.Status = "autorizada";
                        NotaSelecionada.Protocolo = resultado.Protocolo;
                        NotaSelecionada.ChaveAcesso = resultado.ChaveAcesso;
                        NotaSelecionada.CodigoRetorno = resultado.CodigoStatus;
                        NotaSelecionada.RetornoSefaz = retornoTexto;
                        NotaSelecionada.DataAutorizacao = DateTime.Now;
                        MessageService.ShowSuccess(
                            $"NF-e #{NotaSelecionada.NumeroFormatado} AUTORIZADA!\n\n" +
                            $"Protocolo: {resultado.Protocolo}\n" +
                            $"Chave: {resultado.ChaveAcesso}",
                            "Sucesso");
                    });
                }
                else if (resultado.CodigoStatus == "301" || resultado.CodigoStatus == "302")
                {
                    await _nfRepo.AlterarStatus(NotaSelecionada.Id, "denegada", null, null,
                        resultado.MotivoRejeicao, App.UsuarioLogado?.Nome);
                    RunOnUI(() =>
                    {
                        NotaSelecionada.Status = "denegada";
                        NotaSelecionada.CodigoRetorno = resultado.CodigoStatus;
                        NotaSelecionada.RetornoSefaz = retornoTexto;
                        MessageService.ShowWarning(
                            $"NF-e DENEGADA pelo SEFAZ:\n{resultado.Mensagem}\n\n" +
                            "NF-e denegada não pode ser corrigida. Emita uma nova NF-e.",
                            "Aviso");
                    });
                }
                else
                {
                    // Any other failure becomes rejeitada, which Alterar and Validar accept so the
                    // note can be corrected and sent again.
                    await _nfRepo.AlterarStatus(NotaSelecionada.Id, "rejeitada", null, null,
                        resultado.MotivoRejeicao, App.UsuarioLogado?.Nome);
                    RunOnUI(() =>
                    {
                        NotaSelecionada.Status = "rejeitada";
                        NotaSelecionada.MotivoRejeicao = resultado.MotivoRejeicao;
                        NotaSelecionada.CodigoRetorno = resultado.CodigoStatus;
                        NotaSelecionada.RetornoSefaz = retornoTexto;
                        // Inline no modal: resposta bruta + caminho de log
                        var bruta = resultado.RespostaRaw ?? "(sem resposta raw)";
                        // Keeps the dialog readable: a 2,000-character response shows its first
                        // 600 characters and a pointer to the log.
                        if (bruta.Length > 600) bruta = bruta[..600] + "\n...(ver log completo)";
                        var logDir = SefazLogger.GetLogDir();
                        MessageService.ShowWarning(
                            $"NF-e REJEITADA ({resultado.CodigoStatus}):\n{resultado.Mensagem}\n\n" +
                            $"─── Resposta bruta SEFAZ ───\n{bruta}\n\n" +
                            $"Log completo (envelope + resposta):\n{logDir}\n\n" +
                            "Corrija os dados (use Alterar) e retransmita.",
                            "Aviso");
                        // Opens the SEFAZ log folder right after the warning so the full envelope
                        // can be inspected.
                        SefazLogger.AbrirPastaLogs();
                    });
                }
                // Reloads in every outcome so the grid shows the status stored in the repository.
                await CarregarDados();
            }, "Transmitindo para SEFAZ...");
            return;
        }

        // Cancelling asks for a justification first, then sends it with the key and protocol to
        // SEFAZ under the note's own company.
        if (novoStatus == "cancelada")
        {
            if (NotaSelecionada.Status != "autorizada")
            {
                MessageService.ShowWarning("Apenas notas autorizadas podem ser canceladas.", "Aviso");
                return;
            }

            // Solicita justificativa obrigatória via diálogo simples
            var motivo = AskMotivoCancelamento();
            // Closing the dialog or leaving it empty quietly aborts; a justification of 11
            // characters is refused, one of 17 goes through.
            if (string.IsNullOrWhiteSpace(motivo)) return;
            if (motivo.Trim().Length < 15)
            {
                MessageService.ShowWarning("A justificativa de cancelamento deve ter ao menos 15 caracteres.", "Aviso");
                return;
            }

            var empresa = await _empresaRepo.BuscarPorId(NotaSelecionada.EmpresaId);
            if (empresa is null)
            {
                MessageService.ShowWarning("Empresa não configurada.", "Aviso");
                return;
            }

            await ExecuteAsync(async () =>
            {
                // Missing key or protocol are sent as empty strings rather than stopping locally.
                var resultado = await _sefazService.CancelarAsync(
                    NotaSelecionada.ChaveAcesso ?? "",
                    NotaSelecionada.Protocolo ?? "",
                    motivo,
                    empresa);

                if (resultado.Sucesso)
                {
                    // On success the cancellation protocol is stored beside the authorization
                    // protocol, and the justification as the reason; on failure the status is left
                    // unchanged.
                    await _nfRepo.AlterarStatus(NotaSelecionada.Id, "cancelada",
                        resultado.Protocolo, null, motivo, App.UsuarioLogado?.Nome);
                    RunOnUI(() =>
                    {
                        NotaSelecionada.Status = "cancelada";
                        NotaSelecionada.MotivoCancelamento = motivo;
                        MessageService.ShowSuccess(
                            $"NF-e #{NotaSelecionada.NumeroFormatado} cancelada.\n" +
                            $"Protocolo cancelamento: {resultado.Protocolo}",
                            "Sucesso");
                    });
                }
                else
                {
                    RunOnUI(() => MessageService.ShowWarning("Erro no cancelamento: " + resultado.Mensagem, "Aviso"));
                }
                // Reloads after success and failure alike.
                await CarregarDados();
            }, "Cancelando no SEFAZ...");
        }
    }

    /// <summary>
    /// Valida campos obrigatórios da NF-e antes de transmitir, evitando erros de schema
    /// (cStat=639) sistêmicos. Retorna true se OK; false + lista de erros se faltar campo.
    /// </summary>
    private static bool ValidarCamposObrigatoriosNfe(NotaFiscal nf, out string erros)
    {
        var falta = new System.Text.StringBuilder();

        if (string.IsNullOrWhiteSpace(nf.DestinatarioNome))
            falta.AppendLine("• Destinatário: nome obrigatório");
        if (string.IsNullOrWhiteSpace(nf.DestinatarioCidade))
            falta.AppendLine("• Destinatário: cidade obrigatória");
        if (string.IsNullOrWhiteSpace(nf.DestinatarioUf))
            falta.AppendLine("• Destinatário: UF obrigatória");
        if (!nf.Itens.Any())
            falta.AppendLine("• A nota deve ter ao menos 1 item");
        if (nf.ValorTotal <= 0)
            falta.AppendLine("• Valor total deve ser maior que zero");

        foreach (var item in nf.Itens)
        {
            if (string.IsNullOrWhiteSpace(item.Cfop))
                falta.AppendLine($"• Item {item.Item} ({item.ProdutoNome}): CFOP obrigatório");
            if (string.IsNullOrWhiteSpace(item.Ncm))
                falta.AppendLine($"• Item {item.Item} ({item.ProdutoNome}): NCM obrigatório para NF-e");
        }

        erros = falta.ToString();
        return falta.Length == 0;
    }

    /// <summary>
    /// Builds a small modal window in code. motivo is set only by the Confirmar button, so Cancelar
    /// or closing the window returns null; the text box takes at most 255 characters and the result
    /// is trimmed.
    /// </summary>
    private string? AskMotivoCancelamento()
    {
        string? motivo = null;
        var dlg = new System.Windows.Window
        {
            Title = "Justificativa de Cancelamento",
            Width = 480, Height = 200,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
            Owner = System.Windows.Application.Current.MainWindow
        };
        var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(16) };
        var lbl = new System.Windows.Controls.TextBlock { Text = "Informe a justificativa (mínimo 15 caracteres):", Margin = new System.Windows.Thickness(0,0,0,8) };
        var txt = new System.Windows.Controls.TextBox { MaxLength = 255, AcceptsReturn = false, Margin = new System.Windows.Thickness(0,0,0,12) };
        var btns = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var ok  = new System.Windows.Controls.Button { Content = "Confirmar", Width = 100, Margin = new System.Windows.Thickness(0,0,8,0) };
        var cancel = new System.Windows.Controls.Button { Content = "Cancelar", Width = 100 };
        ok.Click += (_, _) => { motivo = txt.Text; dlg.DialogResult = true; dlg.Close(); };
        cancel.Click += (_, _) => { dlg.DialogResult = false; dlg.Close(); };
        btns.Children.Add(ok); btns.Children.Add(cancel);
        panel.Children.Add(lbl); panel.Children.Add(txt); panel.Children.Add(btns);
        dlg.Content = panel;
        txt.Focus();
        dlg.ShowDialog();
        return motivo?.Trim();
    }

    /// <summary>
    /// Opens the correction-letter window for the selected note with its own company and the
    /// correction-letter service; the company must exist and have its certificate loaded.
    /// Everything after the checks happens inside that window.
    /// </summary>
    private async Task ExecutarCartaCorrecao()
    {
        if (NotaSelecionada is null) return;
        var empresa = await _empresaRepo.BuscarPorId(NotaSelecionada.EmpresaId);
        if (empresa is null)
        {
            MessageService.ShowWarning("Empresa não configurada.", "Aviso");
            return;
        }
        if (!empresa.CertificadoCarregado)
        {
            MessageService.ShowWarning("Certificado digital não configurado.\nAcesse Cadastros > Empresas e carregue o arquivo .PFX.", "Aviso");
            return;
        }

        RunOnUI(() =>
        {
            var janela = new CartaCorrecaoWindow(NotaSelecionada, empresa, _cceService)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            janela.ShowDialog();
        });
    }

    /// <summary>
    /// Generates and opens the DANFE PDF for the selected note. Items are always reloaded from the
    /// repository first, so the PDF reflects stored items, not in-memory ones. The success message
    /// names the PDF, reports whether the authorized XML file can be found by access key, and warns
    /// when the note is not authorized.
    /// </summary>
    private async Task ExecutarGerarDanfe()
    {
        if (NotaSelecionada is null) return;
        await ExecuteAsync(async () =>
        {
            var empresa = await _empresaRepo.BuscarPorId(NotaSelecionada.EmpresaId);
            if (empresa is null)
            {
                RunOnUI(() => MessageService.ShowWarning("Empresa nao configurada.", "Aviso"));
                return;
            }

            var itens = await _nfRepo.ListarItensPorNota(NotaSelecionada.Id);
            NotaSelecionada.Itens.Clear();
            foreach (var item in itens)
                NotaSelecionada.Itens.Add(item);

            var caminhoPdf = DanfePdfService.GerarEAbrir(NotaSelecionada, empresa);
            var pasta = System.IO.Path.GetDirectoryName(caminhoPdf) ?? "";
            string xmlInfo;
            // Three cases: no key yet, a key whose XML file exists, or a key with no file found.
            if (!string.IsNullOrWhiteSpace(NotaSelecionada.ChaveAcesso))
            {
                var xmlPath = Helpers.AppFolders.FindXmlNFe(NotaSelecionada.ChaveAcesso);
                xmlInfo = xmlPath != null
                    ? "\nXML: " + System.IO.Path.GetFileName(xmlPath)
                    : "\nXML: não encontrado — transmita a nota para gerar o XML oficial";
            }
            else
            {
                xmlInfo = "\nXML: disponível após autorização pela SEFAZ";
            }

            RunOnUI(() =>
            {
                MessageService.ShowSuccess(
                    $"DANFE gerado com sucesso!\n\nPDF: " + System.IO.Path.GetFileName(caminhoPdf) + xmlInfo +
                    $"\n\nPasta: {pasta}" +
                    (NotaSelecionada.Status != "autorizada" ? "\n\n⚠️ Nota não autorizada — DANFE sem valor fiscal." : ""),
                    "Sucesso");
            });
        }, "Gerando DANFE...");
    }

    /// <summary>
    /// E-mails the selected note to the client's NF-e address, falling back to the general address.
    /// A note with no client, or a client with neither address, stops with a warning. Items are
    /// reloaded before sending, and the service's boolean result picks success or error.
    /// </summary>
    private async Task ExecutarEnviarEmail()
    {
        if (NotaSelecionada is null) return;
        await ExecuteAsync(async () =>
        {
            var empresa = await _empresaRepo.BuscarPorId(NotaSelecionada.EmpresaId);
            if (empresa is null) { RunOnUI(() => MessageService.ShowWarning("Empresa não configurada.", "Aviso")); return; }

            string? destinatario = null;
            if (NotaSelecionada.ClienteId.HasValue)
            {
                var cliente = await _clienteRepo.BuscarPorId(NotaSelecionada.ClienteId.Value);
                // The null-forgiving branch is reached only when EmailNfe is non-blank, which
                // means cliente is not null; a null client makes the first test true and yields
                // null.
                destinatario = string.IsNullOrWhiteSpace(cliente?.EmailNfe) ? cliente?.Email : cliente!.EmailNfe;
            }

            if (string.IsNullOrWhiteSpace(destinatario))
            {
                RunOnUI(() => MessageService.ShowWarning(
                    "O cliente não possui e-mail de NF-e cadastrado.\nCadastre o e-mail em Clientes antes de enviar.", "Aviso"));
                return;
            }

            var itens = await _nfRepo.ListarItensPorNota(NotaSelecionada.Id);
            NotaSelecionada.Itens.Clear();
            foreach (var item in itens) NotaSelecionada.Itens.Add(item);

            var ok = await _nfeEmailService.EnviarAsync(NotaSelecionada, empresa, destinatario);
            RunOnUI(() =>
            {
                if (ok)
                    MessageService.ShowSuccess($"NF-e enviada por e-mail para {destinatario}.", "Sucesso");
                else
                    MessageService.ShowError("Falha ao enviar e-mail. Verifique as configurações SMTP em Administração → Configurações.", "Erro");
            });
        }, "Enviando NF-e por e-mail...");
    }

    /// <summary>
    /// Builds and signs the note's XML locally and checks it against the XSD schemas, without
    /// contacting SEFAZ. The company must exist and have a state registration; items are loaded if
    /// missing.
    /// </summary>
    private async Task ExecutarValidarXml()
    {
        if (NotaSelecionada is null) return;
        var empresa = await _empresaRepo.BuscarPorId(NotaSelecionada.EmpresaId);
        if (empresa is null) { MessageService.ShowWarning("Empresa não configurada.", "Aviso"); return; }
        if (string.IsNullOrWhiteSpace(empresa.InscricaoEstadual))
        {
            MessageService.ShowWarning(
                "Empresa sem Inscrição Estadual cadastrada.\n\n" +
                "Cadastre a IE em Cadastros → Empresas/Filiais antes de emitir NF-e.",
                "Aviso");
            return;
        }

        // Carrega itens da NF-e para poder gerar o XML
        if (!NotaSelecionada.Itens.Any())
        {
            var itens = await _nfRepo.ListarItensPorNota(NotaSelecionada.Id);
            RunOnUI(() =>
            {
                NotaSelecionada.Itens.Clear();
                foreach (var it in itens) NotaSelecionada.Itens.Add(it);
            });
        }

        await ExecuteAsync(async () =>
        {
            // Only gives the lambda an await so it matches the asynchronous ExecuteAsync
            // signature; the work below is synchronous.
            await System.Threading.Tasks.Task.CompletedTask;
            string xmlAssinado;
            try
            {
                // A build or signing failure is shown as an error and the validation step is
                // skipped.
                xmlAssinado = NfeXmlBuilder.BuildAndSign(NotaSelecionada, empresa);
            }
            catch (Exception ex)
            {
                RunOnUI(() => MessageService.ShowError($"Erro ao gerar XML da NF-e: {ex.Message}", "Erro"));
                return;
            }

            var resultado = _validacaoService.Validar(xmlAssinado);

            RunOnUI(() =>
            {
                // A system message with no schema errors means the schemas could not be loaded, so
                // the check is reported as skipped rather than passed.
                if (resultado.MensagemSistema is not null && !resultado.Erros.Any())
                {
                    MessageService.ShowWarning(
                        $"Schemas XSD não disponíveis — validação ignorada.\n\n" +
                        $"{resultado.MensagemSistema}\n\n" +
                        $"Coloque os arquivos .xsd do Pacote 010c em:\n{Helpers.AppFolders.NFeSchemas}",
                        "Aviso");
                    return;
                }

                if (resultado.Valido)
                {
                    MessageService.ShowSuccess(
                        $"XML válido!\n\nNenhum erro de schema encontrado.\nA nota está pronta para transmissão.",
                        "Sucesso");
                    return;
                }

                // Exibe até 15 erros no MessageBox
                var linhas = resultado.Erros.Take(15).ToList();
                var msg = string.Join("\n", linhas);
                var sufixo = resultado.Erros.Count > 15
                    ? $"\n... e mais {resultado.Erros.Count - 15} erros (ver log)."
                    : string.Empty;

                MessageService.ShowError(
                    $"XML inválido — {resultado.Erros.Count} erro(s) de schema XSD:\n\n{msg}{sufixo}",
                    "Erro");
            });
        }, "Validando XML contra schema XSD...");
    }

    /// <summary>
    /// Asks SEFAZ whether its service is up for the current company, falling back to the head
    /// office, and shows the result both in the status banner and in a dialog.
    /// </summary>
    private async Task ExecutarConsultarStatusSefaz()
    {
        await ExecuteAsync(async () =>
        {
            var empresa = await _empresaRepo.BuscarPorId(EmpresaId)
                       ?? await _empresaRepo.BuscarMatriz();
            if (empresa is null)
            {
                RunOnUI(() => MessageService.ShowWarning("Empresa não configurada.", "Aviso"));
                return;
            }

            var resultado = await _sefazService.ConsultarStatusServicoAsync(empresa);

            RunOnUI(() =>
            {
                // Here a null or "2" value is labelled homologation and every other value
                // production.
                var ambiente = (empresa.AmbienteNfe ?? "2") == "2" ? "HOMOLOGAÇÃO" : "PRODUÇÃO";
                var status = resultado.Sucesso ? "OPERANDO" : "INDISPONÍVEL";
                StatusSefazTexto = $"{ambiente} — {status}";
                StatusSefazCor = resultado.Sucesso ? "#059669" : "#EF4444";
                StatusSefazVisivel = true;

                var statusMsg = resultado.Sucesso ? $"✅ SEFAZ {ambiente} — OPERANDO" : $"❌ SEFAZ {ambiente} — INDISPONÍVEL";
                MessageService.ShowInfo(
                    $"{statusMsg}\n\n{resultado.Mensagem}",
                    "Informação");
            });
        }, "Consultando status SEFAZ...");
    }

    /// <summary>
    /// Selects every visible row if any is unselected, otherwise clears them all: with 1 of 3 rows
    /// marked, all 3 become marked; with all 3 marked, none remain.
    /// </summary>
    public void ToggleSelecaoTodos()
    {
        var marcarTodos = NotasFiltradas.Any(n => !n.IsSelected);
        foreach (var n in NotasFiltradas) n.IsSelected = marcarTodos;
    }

    /// <summary>
    /// Sends the checked notes of the filtered list to SEFAZ one by one in ascending number order,
    /// stopping at the first failure. Each note is checked for required fields and re-read from the
    /// repository before sending. Results are written the same way as in single transmission, and a
    /// summary of authorized, ignored and the stop reason is shown at the end.
    /// </summary>
    private async Task ExecutarTransmitirLote()
    {
        // Filtra notas selecionadas que estão em status transmissível
        var selecionadas = NotasFiltradas.Where(n => n.IsSelected).ToList();
        if (!selecionadas.Any())
        {
            MessageService.ShowWarning(
                "Marque ao menos uma NF-e (checkbox) para transmitir em lote.", "Aviso");
            return;
        }

        // Aceita qualquer nota que ainda não foi autorizada/cancelada/denegada
        // (digitacao = gerada que pode ter saído de PV com status desatualizado;
        //  validada = aprovada; rejeitada = pronta para nova tentativa)
        var transmissiveis = selecionadas
            .Where(n => n.Status == "digitacao" || n.Status == "validada" || n.Status == "rejeitada")
            .OrderBy(n => n.Numero)           // CRÍTICO: ordem numérica = ordem de transmissão
            .ToList();

        // A checked note in any other status, such as transmitida, is in neither list and is not
        // reported in the summary.
        var ignoradas = selecionadas
            .Where(n => n.Status == "autorizada" || n.Status == "cancelada" || n.Status == "denegada")
            .ToList();

        if (!transmissiveis.Any())
        {
            MessageService.ShowWarning(
                "Nenhuma das notas marcadas está em status transmissível.\n\n" +
                "Apenas notas em digitação, validadas ou rejeitadas podem ser transmitidas.\n" +
                "Notas já autorizadas, canceladas ou denegadas são ignoradas.",
                "Aviso");
            return;
        }

        // Confirmação final. A lista só traz notas da empresa atual: a empresa da primeira é a de todas.
        var empresa = await _empresaRepo.BuscarPorId(transmissiveis[0].EmpresaId);
        // The company must exist, have its certificate loaded and have a state registration before
        // the confirmation is shown.
        if (empresa is null) { MessageService.ShowWarning("Empresa não configurada.", "Aviso"); return; }
        if (!empresa.CertificadoCarregado)
        {
            MessageService.ShowWarning("Certificado digital não configurado.\nAcesse Cadastros > Empresas e carregue o arquivo .PFX.", "Aviso");
            return;
        }
        if (string.IsNullOrWhiteSpace(empresa.InscricaoEstadual))
        {
            MessageService.ShowWarning(
                "Empresa sem Inscrição Estadual cadastrada.\n\n" +
                "Cadastre a IE em Cadastros → Empresas/Filiais antes de emitir NF-e.",
                "Aviso");
            return;
        }

        // Same environment rule as single transmission: only "1" is production.
        bool producao = (empresa.AmbienteNfe ?? "2") == "1";
        string ambienteLabel = producao ? "⚠️ PRODUÇÃO" : "Homologação";
        string avisoProd = producao ? "\n🔴 ATENÇÃO: Você está em PRODUÇÃO. Estas NF-es terão VALOR FISCAL REAL!\n" : "";

        // Lists the numbers in sending order, e.g. "#101, #102, #105", so the user sees the exact
        // sequence before confirming.
        var numeros = string.Join(", ", transmissiveis.Select(n => "#" + n.NumeroFormatado));
        var ignoradasMsg = ignoradas.Any()
            ? $"\n\n{ignoradas.Count} nota(s) serão ignoradas (já autorizadas/canceladas/denegadas)."
            : "";

        if (!MessageService.Confirm(
            $"Transmitir {transmissiveis.Count} NF-e(s) em LOTE para a SEFAZ?\n\n" +
            $"Ambiente: {ambienteLabel}{avisoProd}\n" +
            $"Ordem de transmissão: {numeros}{ignoradasMsg}\n\n" +
            "• As notas são validadas e transmitidas uma a uma, na ordem.\n" +
            "• Há intervalo de 2,5 s entre cada transmissão (evita rejeição 656).\n" +
            "• O lote para na primeira rejeição.\n\n" +
            "⚠ Esta operação é irreversível. Confirma?",
            "Confirmar"))
            return;

        // ── Loop de transmissão sequencial ──────────────────────────────────
        int autorizadas = 0;
        string? paradaNumero = null;
        string? motivoParada = null;
        // Falls back to "Sistema" when no user is logged in.
        var usuario = App.UsuarioLogado?.Nome ?? "Sistema";

        await ExecuteAsync(async () =>
        {
            for (int i = 0; i < transmissiveis.Count; i++)
            {
                var nf = transmissiveis[i];

                // Updates the loading text per note, e.g. "Lote: 2/5 — NF-e #102...".
                RunOnUI(() =>
                    LoadingMessage = $"Lote: {i + 1}/{transmissiveis.Count} — NF-e #{nf.NumeroFormatado}...");

                // Carrega itens persistidos para validação + envio
                if (!nf.Itens.Any())
                {
                    var itens = await _nfRepo.ListarItensPorNota(nf.Id).ConfigureAwait(false);
                    RunOnUI(() =>
                    {
                        nf.Itens.Clear();
                        foreach (var it in itens) nf.Itens.Add(it);
                    });
                }

                // Valida campos obrigatórios — se faltar campo, para o lote
                if (!ValidarCamposObrigatoriosNfe(nf, out var erros))
                {
                    paradaNumero = nf.NumeroFormatado;
                    motivoParada = "Validação falhou — corrija e retransmita:\n" + erros;
                    break;
                }

                // Proteção: lê o status atual do banco antes de transmitir
                var statusAtual = (await _nfRepo.ObterPorId(nf.Id).ConfigureAwait(false))?.Status;
                // A note already authorized since the list was loaded is counted as authorized and
                // skipped without being sent again.
                if (statusAtual == "autorizada")
                {
                    RunOnUI(() => nf.Status = "autorizada");
                    autorizadas++;
                    // The pause runs only when another note follows.
                    if (i < transmissiveis.Count - 1)
                        await System.Threading.Tasks.Task.Delay(2500).ConfigureAwait(false);
                    continue;
                }

                // Marca como transmitida antes de enviar
                await _nfRepo.AlterarStatus(nf.Id, "transmitida", usuario: usuario).ConfigureAwait(false);
                RunOnUI(() => nf.Status = "transmitida");

                // Chama SEFAZ
                var resultado = await _sefazService.AutorizarAsync(nf, empresa).ConfigureAwait(false);

                // Sempre grava resposta bruta e código para inspeção posterior.
                var retornoTexto = resultado.RespostaRaw
                    ?? $"[{resultado.CodigoStatus}] {resultado.Mensagem}";

                await _nfRepo.GravarRetornoSefaz(nf.Id, resultado.CodigoStatus, retornoTexto).ConfigureAwait(false);

                // Each success writes protocol, key, authorized XML, the company's next number and
                // the linked order's status before the next note.
                if (resultado.Sucesso)
                {
                    await _nfRepo.AlterarStatus(nf.Id, "autorizada",
                        resultado.Protocolo, resultado.ChaveAcesso, null, usuario).ConfigureAwait(false);
                    await _nfRepo.SalvarXmlAutorizado(nf.Id, resultado.XmlAutorizado).ConfigureAwait(false);
                    await _empresaRepo.IncrementarProximoNumeroNfe(EmpresaId, nf.Numero + 1).ConfigureAwait(false);

                    if (nf.DocumentoTipo == "PV" && nf.DocumentoId.HasValue)
                        await _pedidoVendaRepo.AlterarStatus(nf.DocumentoId.Value, "faturado", null, usuario).ConfigureAwait(false);

                    RunOnUI(() =>
                    {
                        nf.Status = "autorizada";
                        nf.Protocolo = resultado.Protocolo;
                        nf.ChaveAcesso = resultado.ChaveAcesso;
                        nf.DataAutorizacao = DateTime.Now;
                        nf.CodigoRetorno = resultado.CodigoStatus;
                        nf.RetornoSefaz = retornoTexto;
                    });
                    autorizadas++;

                    // Intervalo entre transmissões (exceto após a última)
                    if (i < transmissiveis.Count - 1)
                        await System.Threading.Tasks.Task.Delay(2500).ConfigureAwait(false);
                }
                else
                {
                    // Para o loop: rejeição ou consumo indevido (656)
                    if (resultado.CodigoStatus == "656")
                    {
                        await _nfRepo.AlterarStatus(nf.Id, "rejeitada", null, null,
                            resultado.MotivoRejeicao, usuario).ConfigureAwait(false);
                        RunOnUI(() =>
                        {
                            nf.Status = "rejeitada";
                            nf.MotivoRejeicao = resultado.MotivoRejeicao;
                            nf.CodigoRetorno = resultado.CodigoStatus;
                            nf.RetornoSefaz = retornoTexto;
                        });
                        paradaNumero = nf.NumeroFormatado;
                        motivoParada =
                            "⚠ CONSUMO INDEVIDO (656) — A SEFAZ detectou envio em excesso.\n\n" +
                            "Aguarde pelo menos 5 minutos antes de tentar novamente.\n" +
                            "NÃO tente retransmitir imediatamente — isso renova o bloqueio.\n\n" +
                            $"Resposta SEFAZ: {resultado.Mensagem}";
                        break;
                    }

                    if (resultado.CodigoStatus == "301" || resultado.CodigoStatus == "302")
                    {
                        // CStat 301/302 = NF-e DENEGADA — estado terminal definitivo.
                        await _nfRepo.AlterarStatus(nf.Id, "denegada", null, null,
                            resultado.MotivoRejeicao, usuario).ConfigureAwait(false);
                        RunOnUI(() =>
                        {
                            nf.Status = "denegada";
                            nf.MotivoRejeicao = resultado.MotivoRejeicao;
                            nf.CodigoRetorno = resultado.CodigoStatus;
                            nf.RetornoSefaz = retornoTexto;
                        });
                        paradaNumero = nf.NumeroFormatado;
                        motivoParada =
                            $"Nota DENEGADA ({resultado.CodigoStatus}): {resultado.Mensagem}\n\n" +
                            "Uma nota denegada não pode ser corrigida. Emita uma nova NF-e.";
                        break;
                    }

                    await _nfRepo.AlterarStatus(nf.Id, "rejeitada", null, null,
                        resultado.MotivoRejeicao, usuario).ConfigureAwait(false);
                    RunOnUI(() =>
                    {
                        nf.Status = "rejeitada";
                        nf.MotivoRejeicao = resultado.MotivoRejeicao;
                        nf.CodigoRetorno = resultado.CodigoStatus;
                        nf.RetornoSefaz = retornoTexto;
                    });
                    paradaNumero = nf.NumeroFormatado;
                    motivoParada = $"Rejeitada ({resultado.CodigoStatus}): {resultado.Mensagem}\n\n" +
                                   "Corrija os dados e retransmita.";
                    break;
                }
            }
        }, $"Transmitindo lote — 0 de {transmissiveis.Count}...");

        // Reloads before the summary so the grid shows the stored statuses whether the batch
        // finished or stopped.
        await CarregarDados();

        // ── Resultado final ──────────────────────────────────────────────────
        var msg = new System.Text.StringBuilder();
        msg.AppendLine($"─── Resultado do Lote ───");
        msg.AppendLine($"✅ Autorizadas: {autorizadas} de {transmissiveis.Count}");
        if (ignoradas.Any())
            msg.AppendLine($"⏭ Ignoradas (já autorizadas/canceladas): {ignoradas.Count}");
        // A stop shows the summary as a warning with the note number and reason; a full run shows
        // it as a success.
        if (paradaNumero is not null)
        {
            msg.AppendLine($"\n⛔ Lote parou na NF-e #{paradaNumero}:");
            msg.Append(motivoParada);
            MessageService.ShowWarning(msg.ToString(), "Aviso");
        }
        else
        {
            MessageService.ShowSuccess(msg.ToString(), "Sucesso");
        }
    }
}
