/*
 * Drives the accounts-receivable screen. It loads receivable titles filtered by company, status,
 * date window and text, and splits them into plain titles and condominium-unit titles grouped per
 * client. It also supports an include, edit and view dialog, cancelling titles, posting
 * settlements, and managing image attachments per title. TituloSelecionado is the grid row that
 * the command predicates read, and TituloAtual is what the dialog edits. BaixaAtual and
 * BancoSelecionadoBaixa hold the settlement being prepared. A settlement writes the baixa, the
 * title update, the bank movement and the bank balance in one unit of work, then triggers
 * accounting and reloads the lists through CarregarDados.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ERP.Virtual.Data;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Financeiro;
using ERP.Virtual.Repositories.Financeiro;
using ERP.Virtual.Repositories.Cadastros;

namespace ERP.Virtual.ViewModels.Financeiro;

public class ContasReceberViewModel : BaseViewModel
{
    /// <summary>
    /// Injected through the constructor and never reassigned; each repository call below passes
    /// EmpresaId so data stays scoped to the current company.
    /// </summary>
    private readonly IContaReceberRepository _crRepo;
    private readonly IBancoRepository _bancoRepo;
    private readonly INaturezaFinanceiraRepository _natRepo;
    private readonly IClienteRepository _clienteRepo;
    private readonly IBaixaFinanceiraRepository _baixaRepo;
    private readonly IMovimentacaoBancariaRepository _movBancRepo;
    /// <summary>
    /// Used only after a settlement commits; any exception it throws is swallowed so the posted
    /// settlement stands.
    /// </summary>
    private readonly Services.Contabil.IContabilizacaoService _contabilizacaoService;
    /// <summary>
    /// Lists, inserts and deletes attachments keyed by the receivable title's Id.
    /// </summary>
    private readonly Services.Financeiro.ICobrancaAnexoService _anexoService;
    /// <summary>
    /// Grid row selection; the can-execute predicates of Alterar, Excluir, Baixar and
    /// CancelarTitulo all read it.
    /// </summary>
    private ContaReceber? _tituloSelecionado;
    /// <summary>
    /// Dialog target: a fresh object when including, but the very same instance as
    /// TituloSelecionado when editing or viewing.
    /// </summary>
    private ContaReceber? _tituloAtual;
    private bool _isDialogOpen;
    private bool _isBaixaOpen;
    private bool _isIncluindo;
    private bool _isVisualizando;
    private string? _filtroTexto;
    private Banco? _bancoSelecionadoBaixa;
    private bool _mostrarAnexos;

    /// <summary>
    /// The setter also raises TemTitulosNormais, because that flag is computed from this collection
    /// and would otherwise not refresh.
    /// </summary>
    public ObservableCollection<ContaReceber> Titulos { get => _titulos; set { SetProperty(ref _titulos, value); OnPropertyChanged(nameof(TemTitulosNormais)); } }
    /// <summary>
    /// Counts only titles without ClienteUnidadeId, since CarregarDados routes unit-linked titles
    /// into GruposCondominio instead.
    /// </summary>
    public bool TemTitulosNormais => _titulos != null && _titulos.Count > 0;

    /// <summary>
    /// Raises TemSelecao too, which the command predicates depend on.
    /// </summary>
    public ContaReceber? TituloSelecionado { get => _tituloSelecionado; set { SetProperty(ref _tituloSelecionado, value); OnPropertyChanged(nameof(TemSelecao)); } }
    public ContaReceber? TituloAtual { get => _tituloAtual; set => SetProperty(ref _tituloAtual, value); }

    public bool IsDialogOpen { get => _isDialogOpen; set => SetProperty(ref _isDialogOpen, value); }
    public bool IsBaixaOpen { get => _isBaixaOpen; set => SetProperty(ref _isBaixaOpen, value); }
    public bool IsIncluindo { get => _isIncluindo; set => SetProperty(ref _isIncluindo, value); }
    public bool IsVisualizando { get => _isVisualizando; set => SetProperty(ref _isVisualizando, value); }
    public bool TemSelecao => TituloSelecionado != null;

    public string? FiltroTexto { get => _filtroTexto; set => SetProperty(ref _filtroTexto, value); }

    public string FiltroStatus { get => _filtroStatus; set => SetProperty(ref _filtroStatus, value); }

    /// <summary>
    /// Defaults to a window of 90 days before and after today; on a given day D the query covers
    /// D-90 through D+90.
    /// </summary>
    public DateTime FiltroDataInicio { get => _filtroDataInicio; set => SetProperty(ref _filtroDataInicio, value); }
    public DateTime FiltroDataFim { get => _filtroDataFim; set => SetProperty(ref _filtroDataFim, value); }
    public ResumoFinanceiro Resumo { get => _resumo; set => SetProperty(ref _resumo, value); }

    public BaixaFinanceira? BaixaAtual { get => _baixaAtual; set => SetProperty(ref _baixaAtual, value); }

    public ObservableCollection<Banco> Bancos { get => _bancos; set => SetProperty(ref _bancos, value); }
    public ObservableCollection<NaturezaFinanceira> Naturezas { get => _naturezas; set => SetProperty(ref _naturezas, value); }
    public Banco? BancoSelecionadoBaixa { get => _bancoSelecionadoBaixa; set => SetProperty(ref _bancoSelecionadoBaixa, value); }

    public ObservableCollection<GrupoCondominioVM> GruposCondominio { get => _gruposCondominio; set { SetProperty(ref _gruposCondominio, value); OnPropertyChanged(nameof(TemGruposCondominio)); } }
    /// <summary>
    /// Recomputed on read; the GruposCondominio setter raises it so bindings update.
    /// </summary>
    public bool TemGruposCondominio => GruposCondominio.Any();

    public ObservableCollection<CobrancaAnexo> Anexos { get => _anexos; set => SetProperty(ref _anexos, value); }
    public bool MostrarAnexos { get => _mostrarAnexos; set => SetProperty(ref _mostrarAnexos, value); }
    /// <summary>
    /// Not raised by the Anexos setter, so every method that changes the attachment list raises it
    /// explicitly afterwards.
    /// </summary>
    public bool SemAnexos => Anexos.Count == 0;

    public ICommand PesquisarCommand { get; }
    public ICommand LimparFiltroCommand { get; }
    public ICommand IncluirCommand { get; }
    public ICommand AlterarCommand { get; }
    public ICommand VisualizarCommand { get; }
    public ICommand ExcluirCommand { get; }
    public ICommand SalvarCommand { get; }
    public ICommand CancelarDialogCommand { get; }
    public ICommand BaixarCommand { get; }
    public ICommand SalvarBaixaCommand { get; }
    public ICommand CancelarBaixaCommand { get; }
    public ICommand CancelarTituloCommand { get; }
    public ICommand SelecionarClienteCommand { get; }
    public ICommand VoltarCommand { get; }
    public ICommand AnexarPrintCommand { get; }
    public ICommand AbrirAnexoCommand { get; }
    public ICommand ExcluirAnexoCommand { get; }

    /// <summary>
    /// Prefers the logged user's company, then the current company, and falls back to Guid.Empty
    /// when neither is set.
    /// </summary>
    public Guid EmpresaId => App.UsuarioLogado?.EmpresaId ?? App.EmpresaAtual?.Id ?? Guid.Empty;

    private ObservableCollection<ContaReceber> _titulos = new();
    /// <summary>
    /// Initial filter values; LimparFiltros restores exactly these same defaults.
    /// </summary>
    private string _filtroStatus = "aberto";
    private DateTime _filtroDataInicio = DateTime.Today.AddDays(-90);
    private DateTime _filtroDataFim = DateTime.Today.AddDays(90);
    private ResumoFinanceiro _resumo = new();
    private BaixaFinanceira? _baixaAtual = new();
    private ObservableCollection<Banco> _bancos = new();
    private ObservableCollection<NaturezaFinanceira> _naturezas = new();
    private ObservableCollection<GrupoCondominioVM> _gruposCondominio = new();
    private ObservableCollection<CobrancaAnexo> _anexos = new();

    /// <summary>
    /// Keys are the status values stored on titles and sent to the repository; values are the
    /// labels shown in the filter.
    /// </summary>
    public ObservableCollection<KeyValuePair<string, string>> StatusOptions { get; } = new()
    {
        new("todos", "Todos"), new("aberto", "Aberto"), new("baixado_parcial", "Baixado Parcial"),
        new("baixado", "Baixado"), new("cancelado", "Cancelado")
    };

    public ContasReceberViewModel(IContaReceberRepository crRepo, IBancoRepository bancoRepo, INaturezaFinanceiraRepository natRepo, IClienteRepository clienteRepo, IBaixaFinanceiraRepository baixaRepo, IMovimentacaoBancariaRepository movBancRepo, Services.Contabil.IContabilizacaoService contabilizacaoService, Services.Financeiro.ICobrancaAnexoService anexoService)
    {
        _crRepo = crRepo; _bancoRepo = bancoRepo; _natRepo = natRepo; _clienteRepo = clienteRepo; _baixaRepo = baixaRepo; _movBancRepo = movBancRepo; _contabilizacaoService = contabilizacaoService; _anexoService = anexoService;

        PesquisarCommand = new AsyncRelayCommand(async _ => await CarregarDados());
        LimparFiltroCommand = new RelayCommand(_ => LimparFiltros());
        IncluirCommand = new AsyncRelayCommand(async _ => await ExecutarIncluir());
        // Editing requires an open title with no DocumentoTipo, meaning one not generated by
        // another document; ExcluirCommand uses the same predicate.
        AlterarCommand = new RelayCommand(_ => ExecutarAlterar(), _ => TemSelecao && TituloSelecionado?.Status == "aberto" && string.IsNullOrEmpty(TituloSelecionado?.DocumentoTipo));
        VisualizarCommand = new RelayCommand(_ => ExecutarVisualizar(), _ => TemSelecao);
        ExcluirCommand = new AsyncRelayCommand(async _ => await ExecutarExcluir(), _ => TemSelecao && TituloSelecionado?.Status == "aberto" && string.IsNullOrEmpty(TituloSelecionado?.DocumentoTipo));
        SalvarCommand = new AsyncRelayCommand(async _ => await ExecutarSalvar());
        // Closing the dialog reloads the lists, which replaces the edited instance and so discards
        // unsaved in-place changes.
        CancelarDialogCommand = new RelayCommand(_ => { IsDialogOpen = false; Anexos.Clear(); MostrarAnexos = false; _ = CarregarDados(); });
        // Settlement is offered for open and partially settled titles, allowing several partial
        // settlements in sequence.
        BaixarCommand = new RelayCommand(_ => ExecutarBaixar(), _ => TemSelecao && (TituloSelecionado?.Status == "aberto" || TituloSelecionado?.Status == "baixado_parcial"));
        SalvarBaixaCommand = new AsyncRelayCommand(async _ => await ExecutarSalvarBaixa());
        CancelarBaixaCommand = new RelayCommand(_ => IsBaixaOpen = false);
        // Enabled by selection and "aberto" status alone.
        CancelarTituloCommand = new AsyncRelayCommand(async _ => await ExecutarCancelarTitulo(), _ => TemSelecao && TituloSelecionado?.Status == "aberto");
        SelecionarClienteCommand = new AsyncRelayCommand(async _ => await ExecutarSelecionarCliente());
        // Falls back to the dashboard when there is no page to return to.
        VoltarCommand = new RelayCommand(_ => { if (NavigationService.CanGoBack) NavigationService.GoBack(); else NavigationService.NavigateTo<DashboardViewModel>(); });
        AnexarPrintCommand = new AsyncRelayCommand(async _ => await ExecutarAnexarPrint());
        // A parameter that is not a CobrancaAnexo becomes null, which the handler ignores.
        AbrirAnexoCommand = new RelayCommand(param => ExecutarAbrirAnexo(param as CobrancaAnexo));
        ExcluirAnexoCommand = new AsyncRelayCommand(async param => await ExecutarExcluirAnexo(param as CobrancaAnexo));

        // Initial load is started without awaiting, so the constructor returns before data
        // arrives.
        _ = CarregarDados();
    }

    /// <summary>
    /// Runs four queries one after another, then publishes all results together on the UI thread.
    /// </summary>
    private async Task CarregarDados()
    {
        await ExecuteAsync(async () =>
        {
            var titulos = await _crRepo.ListarPorEmpresa(EmpresaId, FiltroStatus, FiltroDataInicio, FiltroDataFim, FiltroTexto);
            var bancos = await _bancoRepo.ListarPorEmpresa(EmpresaId);
            var naturezas = await _natRepo.ListarPorEmpresa(EmpresaId);
            var resumo = await _crRepo.ObterResumo(EmpresaId);
            // Titles are partitioned by ClienteUnidadeId: null goes to the main grid, non-null
            // into condominium groups.
            var titulosNormais = titulos.Where(t => t.ClienteUnidadeId == null).ToList();
            var contasCondominio = titulos.Where(t => t.ClienteUnidadeId != null).ToList();
            // Groups by ClienteId, with null mapped to Guid.Empty so such titles share one group.
            // Each group is named after its first title's ClienteNome, or "Condomínio" if that is
            // null. Titles are sorted by due date and groups by name. Example: two titles of
            // client A plus one with null ClienteId yield two groups.
            var grupos = contasCondominio.GroupBy(t => t.ClienteId ?? Guid.Empty)
                .Select(g => new GrupoCondominioVM { ClienteId = g.Key, NomeCondominio = g.First().ClienteNome ?? "Condomínio", Titulos = new ObservableCollection<ContaReceber>(g.OrderBy(t => t.DataVencimento)) })
                .OrderBy(g => g.NomeCondominio)
                .ToList();

            // Collections are replaced rather than mutated, so each setter raises change
            // notification and bound views rebuild.
            RunOnUI(() =>
            {
                Titulos = new ObservableCollection<ContaReceber>(titulosNormais);
                GruposCondominio = new ObservableCollection<GrupoCondominioVM>(grupos);
                // Only active banks are offered for settlement, and only active natures whose Tipo
                // is not "D".
                Bancos = new ObservableCollection<Banco>(bancos.Where(b => b.Status == "ativo"));
                Naturezas = new ObservableCollection<NaturezaFinanceira>(naturezas.Where(n => n.Status == "ativo" && n.Tipo != "D"));
                Resumo = resumo;
            });
        });
    }

    /// <summary>
    /// Restores the field-initializer defaults, then reloads without awaiting.
    /// </summary>
    private void LimparFiltros()
    {
        FiltroTexto = null; FiltroStatus = "aberto";
        FiltroDataInicio = DateTime.Today.AddDays(-90); FiltroDataFim = DateTime.Today.AddDays(90);
        _ = CarregarDados();
    }

    private async Task ExecutarIncluir()
    {
        // New title defaults: due 30 days after issue, open status, creator taken from the logged
        // user or "Sistema".
        TituloAtual = new ContaReceber
        {
            Id = Guid.NewGuid(), EmpresaId = EmpresaId,
            DataEmissao = DateTime.Today, DataVencimento = DateTime.Today.AddDays(30),
            DataCompetencia = DateTime.Today,
            Prefixo = "VND", Parcela = "A", Tipo = "NF",
            FormaPagamento = "boleto", Status = "aberto",
            CriadoPor = App.UsuarioLogado?.Nome ?? "Sistema"
        };
        // Saldo starts at zero; ExecutarSalvar recomputes it from the value components before
        // inserting.
        TituloAtual.Saldo = 0;
        // The attachment panel is hidden and cleared while including, since attachments are loaded
        // by a title Id.
        IsIncluindo = true; IsVisualizando = false; MostrarAnexos = false; Anexos.Clear(); IsDialogOpen = true;
    }

    /// <summary>
    /// Builds the phrase used in warnings about generated titles; unknown codes fall to the generic
    /// wording.
    /// </summary>
    private static string DescricaoOrigemDocumento(string? documentoTipo) => documentoTipo switch
    {
        "PV" => "um Pedido de Venda",
        "PC" => "um Pedido de Compra",
        "NFE" => "uma Nota Fiscal",
        "NFSE" => "uma NFS-e",
        _ => "outro processo do sistema"
    };

    /// <summary>
    /// Refuses titles generated by another document and points the user to the originating process.
    /// </summary>
    private void ExecutarAlterar()
    {
        if (TituloSelecionado == null) return;
        if (!string.IsNullOrEmpty(TituloSelecionado.DocumentoTipo))
        {
            MessageService.ShowWarning(
                $"Este título foi gerado automaticamente por {DescricaoOrigemDocumento(TituloSelecionado.DocumentoTipo)} " +
                $"(#{TituloSelecionado.DocumentoNumero}) e não pode ser alterado diretamente aqui.\n\n" +
                "Cancele/estorne pelo processo de origem para corrigir este título.", "Aviso");
            return;
        }
        // The selected instance itself is edited, so changes appear in the list before saving;
        // cancelling the dialog reloads the list so unsaved changes are discarded.
        TituloAtual = TituloSelecionado; TituloAtual.AlteradoPor = App.UsuarioLogado?.Nome ?? "Sistema";
        IsIncluindo = false; IsVisualizando = false; MostrarAnexos = true;
        // Attachments load in the background while the dialog is already open.
        _ = CarregarAnexosAsync(TituloSelecionado.Id);
        IsDialogOpen = true;
    }

    /// <summary>
    /// Same as editing but in read-only mode, and without the DocumentoTipo check, so generated
    /// titles can still be viewed.
    /// </summary>
    private void ExecutarVisualizar()
    {
        if (TituloSelecionado == null) return;
        TituloAtual = TituloSelecionado; IsIncluindo = false; IsVisualizando = true; MostrarAnexos = true;
        _ = CarregarAnexosAsync(TituloSelecionado.Id);
        IsDialogOpen = true;
    }

    private async Task ExecutarSalvar()
    {
        if (TituloAtual == null) return;
        // Requires non-blank title text and a positive original value; anything else keeps the
        // dialog open.
        if (string.IsNullOrWhiteSpace(TituloAtual.Titulo) || TituloAtual.ValorOriginal <= 0)
        { MessageService.ShowWarning("Preencha o título e o valor.", "Aviso"); return; }

        // Saldo = original + interest + fine + surcharge − discount − rebate − paid. Example: 1000
        // + 10 + 20 + 0 − 30 − 0 − 400 = 600.
        TituloAtual.Saldo = TituloAtual.ValorOriginal + TituloAtual.ValorJuros + TituloAtual.ValorMulta + TituloAtual.ValorAcrescimo - TituloAtual.ValorDesconto - TituloAtual.ValorAbatimento - TituloAtual.ValorPago;

        await ExecuteAsync(async () =>
        {
            // IsIncluindo selects insert or update and is read again for the success message, so
            // it must stay unchanged until then.
            if (IsIncluindo) await _crRepo.Inserir(TituloAtual);
            else await _crRepo.Atualizar(TituloAtual);
            RunOnUI(() => { IsDialogOpen = false; MessageService.ShowSuccess(IsIncluindo ? "Título incluído com sucesso." : "Título atualizado com sucesso.", "Sucesso"); });
            await CarregarDados();
        });
    }

    /// <summary>
    /// Does not delete anything: marks the title "cancelado" with a reason and the user's name,
    /// after the same DocumentoTipo guard as editing.
    /// </summary>
    private async Task ExecutarExcluir()
    {
        if (TituloSelecionado == null) return;
        if (!string.IsNullOrEmpty(TituloSelecionado.DocumentoTipo))
        {
            MessageService.ShowWarning(
                $"Este título foi gerado automaticamente por {DescricaoOrigemDocumento(TituloSelecionado.DocumentoTipo)} " +
                $"(#{TituloSelecionado.DocumentoNumero}) e não pode ser cancelado diretamente aqui.\n\n" +
                "Cancele o documento de origem para estornar este título automaticamente.", "Aviso");
            return;
        }
        // Shows the original value formatted with two decimals and stops if the user declines.
        if (!MessageService.ShowQuestion($"Cancelar o título {TituloSelecionado.TituloCompleto}?\nValor: R$ {TituloSelecionado.ValorOriginal:N2}", "Confirmar")) return;
        await ExecuteAsync(async () =>
        {
            await _crRepo.AlterarStatus(TituloSelecionado.Id, "cancelado", "Cancelado pelo usuário", App.UsuarioLogado?.Nome ?? "Sistema");
            MessageService.ShowSuccess("Título cancelado.", "Sucesso"); await CarregarDados();
        });
    }

    /// <summary>
    /// Same status change as ExecutarExcluir, but with no DocumentoTipo guard and no value in the
    /// prompt.
    /// </summary>
    private async Task ExecutarCancelarTitulo()
    {
        if (TituloSelecionado == null) return;
        if (!MessageService.ShowQuestion($"Cancelar o título {TituloSelecionado.TituloCompleto}?", "Confirmar")) return;
        await ExecuteAsync(async () =>
        {
            await _crRepo.AlterarStatus(TituloSelecionado.Id, "cancelado", "Cancelado pelo usuário", App.UsuarioLogado?.Nome ?? "Sistema");
            MessageService.ShowSuccess("Título cancelado com sucesso.", "Sucesso"); await CarregarDados();
        });
    }

    private void ExecutarBaixar()
    {
        if (TituloSelecionado == null) return;
        // Prefills the settlement with the title's full current Saldo, its payment method and a
        // history text naming the title.
        BaixaAtual = new BaixaFinanceira
        {
            Id = Guid.NewGuid(), EmpresaId = EmpresaId, TipoTitulo = "CR", TituloId = TituloSelecionado.Id,
            DataBaixa = DateTime.Today, ValorBaixa = TituloSelecionado.Saldo,
            FormaPagamento = TituloSelecionado.FormaPagamento, TipoBaixa = "normal",
            UsuarioNome = App.UsuarioLogado?.Nome ?? "Sistema",
            Historico = "Baixa do título " + TituloSelecionado.TituloCompleto
        };
        // Fills ValorTotal from the prefilled fields so the dialog shows it immediately.
        BaixaAtual.CalcularTotal();
        // Defaults to the title's own bank, else the first active bank, else null, which
        // ExecutarSalvarBaixa rejects.
        BancoSelecionadoBaixa = Bancos.FirstOrDefault(b => b.Id == TituloSelecionado.BancoId) ?? Bancos.FirstOrDefault();
        IsBaixaOpen = true;
    }

    private async Task ExecutarSalvarBaixa()
    {
        if (TituloSelecionado == null || BaixaAtual == null) return;
        // Checks run in order: positive amount first, then a chosen bank.
        if (BaixaAtual.ValorBaixa <= 0) { MessageService.ShowWarning("O valor da baixa deve ser maior que zero.", "Aviso"); return; }
        if (BancoSelecionadoBaixa == null) { MessageService.ShowWarning("Selecione o banco/portador.", "Aviso"); return; }
        // Totals are recalculated because the user may have edited the settlement fields in the
        // dialog.
        BaixaAtual.BancoId = BancoSelecionadoBaixa.Id; BaixaAtual.CalcularTotal();

        decimal novoValorPago = TituloSelecionado.ValorPago + BaixaAtual.ValorBaixa;
        // The new balance is rebuilt from the title's components rather than its stored Saldo.
        // Example: original 1000, paid 400, settlement 600 gives 0, so "baixado"; a settlement of
        // 500 gives 100, so "baixado_parcial".
        decimal novoSaldo = TituloSelecionado.ValorOriginal + TituloSelecionado.ValorJuros + TituloSelecionado.ValorMulta + TituloSelecionado.ValorAcrescimo - TituloSelecionado.ValorDesconto - TituloSelecionado.ValorAbatimento - novoValorPago;
        // A negative result means overpayment and aborts before anything is written.
        if (novoSaldo < 0) { MessageService.ShowWarning("Valor da baixa maior que o saldo do título.", "Aviso"); return; }
        // Any remaining balance from 0 up to 0.01 counts as fully settled.
        string novoStatus = novoSaldo <= 0.01m ? "baixado" : "baixado_parcial";
        // The settlement type mirrors the resulting status.
        BaixaAtual.TipoBaixa = novoStatus == "baixado" ? "normal" : "parcial";

        await ExecuteAsync(async () =>
        {
            // These writes share one transaction; if a later step throws, the earlier ones are
            // rolled back with it.
            await using var uow = App.GetService<IUnitOfWorkFactory>().Create();
            await uow.BeginAsync();
            // The baixa row is written first; the bank movement below references its Id.
            await _baixaRepo.Inserir(BaixaAtual, uow.Connection, uow.Transaction);

            // Stores the accumulated paid value and new status; a settlement date is set only on
            // full settlement.
            await _crRepo.AtualizarBaixa(TituloSelecionado.Id, novoValorPago, novoStatus, novoStatus == "baixado" ? DateTime.Today : null, uow.Connection, uow.Transaction);

            // Credit movement ("C") of ValorTotal, linked to both the title and the baixa.
            var mov = new MovimentacaoBancaria
            {
                Id = Guid.NewGuid(), EmpresaId = EmpresaId, BancoId = BancoSelecionadoBaixa.Id,
                DataMovimento = BaixaAtual.DataBaixa, Tipo = "C", Valor = BaixaAtual.ValorTotal,
                Origem = "baixa_cr", ContaReceberId = TituloSelecionado.Id, BaixaId = BaixaAtual.Id,
                Historico = $"Recebimento - {TituloSelecionado.TituloCompleto} - {TituloSelecionado.ClienteNome}",
                UsuarioNome = App.UsuarioLogado?.Nome ?? "Sistema"
            };
            // Adds ValorTotal to the bank balance within the same transaction as the movement.
            await _movBancRepo.Inserir(mov, uow.Connection, uow.Transaction); await _bancoRepo.AtualizarSaldo(BancoSelecionadoBaixa.Id, BaixaAtual.ValorTotal, uow.Connection, uow.Transaction);
            // Nothing is persisted until this commit.
            await uow.CommitAsync();

            RunOnUI(() => { IsBaixaOpen = false; MessageService.ShowSuccess(novoStatus == "baixado" ? $"Título {TituloSelecionado.TituloCompleto} baixado totalmente. R$ {BaixaAtual.ValorTotal:N2} creditado." : $"Baixa parcial de R$ {BaixaAtual.ValorTotal:N2}. Saldo restante: R$ {novoSaldo:N2}", "Sucesso"); });

            // Contabilizacao automatica da baixa
            try { _ = await _contabilizacaoService.ContabilizarBaixaAsync(BaixaAtual).ConfigureAwait(false); }
            catch { /* nao interrompe fluxo */ }

            // Reload runs after the accounting attempt, so the grid reflects the new paid values
            // and status.
            await CarregarDados();
        });
    }

    /// <summary>
    /// Thumbnails load before switching to the UI thread; errors go only to debug output, leaving
    /// the previous list shown.
    /// </summary>
    private async Task CarregarAnexosAsync(Guid contaReceberId)
    {
        try
        {
            var lista = await _anexoService.ListarAsync(contaReceberId).ConfigureAwait(false);
            foreach (var a in lista) a.CarregarMiniatura();
            RunOnUI(() => { Anexos = new ObservableCollection<CobrancaAnexo>(lista); OnPropertyChanged(nameof(SemAnexos)); });
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine("[CR] CarregarAnexosAsync erro: " + ex.Message); }
    }

    /// <summary>
    /// Lets the user pick one JPG or PNG and attaches it to the title in the dialog.
    /// </summary>
    private async Task ExecutarAnexarPrint()
    {
        if (TituloAtual == null) return;
        var dlg = new Microsoft.Win32.OpenFileDialog{ Title = "Selecionar imagem (comprovante / print)", Filter = "Imagens|*.jpg;*.jpeg;*.png", Multiselect = false };
        if (dlg.ShowDialog() != true) return;
        await ExecuteAsync(async () =>
        {
            var anexo = await _anexoService.InserirAsync(TituloAtual.Id, dlg.FileName, null, App.UsuarioLogado?.Nome ?? "Sistema").ConfigureAwait(false);
            anexo.CarregarMiniatura();
            // The new attachment is placed at the top of the list.
            RunOnUI(() => { Anexos.Insert(0, anexo); OnPropertyChanged(nameof(SemAnexos)); });
        });
    }

    /// <summary>
    /// Opens the file with the shell's default application; a null path means the file cannot be
    /// located.
    /// </summary>
    private void ExecutarAbrirAnexo(CobrancaAnexo? anexo)
    {
        if (anexo == null) return;
        var caminho = anexo.CaminhoCompleto;
        if (caminho == null) { MessageService.ShowWarning("Arquivo nao encontrado. A pasta de arquivos pode estar inacessivel.", "Aviso"); return; }
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(caminho) { UseShellExecute = true });
        }
        catch (Exception ex) { MessageService.ShowError($"Nao foi possivel abrir o arquivo: {ex.Message}", "Erro"); }
    }

    /// <summary>
    /// Deletes only after confirmation, then removes the item from the visible list.
    /// </summary>
    private async Task ExecutarExcluirAnexo(CobrancaAnexo? anexo)
    {
        if (anexo == null) return;
        if (!MessageService.Confirm($"Excluir o anexo \"{anexo.NomeOriginal}\"?", "Excluir Anexo")) return;
        await ExecuteAsync(async () =>
        {
            await _anexoService.ExcluirAsync(anexo).ConfigureAwait(false);
            RunOnUI(() => { Anexos.Remove(anexo); OnPropertyChanged(nameof(SemAnexos)); });
        });
    }

    private async Task ExecutarSelecionarCliente()
    {
        if (TituloAtual == null) return;
        // Offers active clients only, ordered by code.
        var clientes = (await _clienteRepo.ListarPorEmpresa(EmpresaId)).Where(c => c.Status == "ativo").OrderBy(c => c.Codigo).ToList();
        var win = new ERP.Virtual.Views.Comercial.LookupClienteWindow(clientes);
        // The title changes only if the lookup returns true with a selection; cancelling leaves it
        // unchanged.
        if (win.ShowDialog() == true && win.ClienteSelecionado is { } c)
        {
            TituloAtual.ClienteId = c.Id;
            // The code is zero-padded to six digits, so 42 becomes "000042".
            TituloAtual.ClienteCodigo = c.Codigo.ToString("D6");
            TituloAtual.ClienteNome = c.RazaoSocial;
        }
    }
}
