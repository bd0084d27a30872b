/*
 * Runs the accounts-payable screen. It loads the current company's payable titles with status,
 * date-range and text filters, and lets the user create, edit, view, cancel and settle them. Bound
 * commands call private methods that work through repository interfaces, and most actions end by
 * calling CarregarDados, which refreshes the titles, the active banks, the eligible natures and
 * the summary. The title form is driven by TituloAtual together with the IsDialogOpen, IsIncluindo
 * and IsVisualizando flags. Settlement uses BaixaAtual and BancoSelecionadoBaixa, which
 * ExecutarBaixar must prepare for the selected title before ExecutarSalvarBaixa writes it in one
 * unit of work.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ERP.Virtual.Data;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Financeiro;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Financeiro;
using ERP.Virtual.Services.Contabil;
using ERP.Virtual.Views.Comercial;

namespace ERP.Virtual.ViewModels.Financeiro
{
    public class ContasPagarViewModel : BaseViewModel
    {
        /// <summary>
        /// Injected repositories. The settlement flow uses the baixa, payable, bank-movement and
        /// bank repositories together, all passing the same connection and transaction.
        /// </summary>
        private readonly IContaPagarRepository _cpRepo;
        private readonly IBancoRepository _bancoRepo;
        private readonly INaturezaFinanceiraRepository _natRepo;
        private readonly IFornecedorRepository _fornRepo;
        private readonly IBaixaFinanceiraRepository _baixaRepo;
        private readonly IMovimentacaoBancariaRepository _movBancRepo;
        /// <summary>
        /// In the shown code the receivables repository is used only to fetch the summary shown by
        /// Resumo.
        /// </summary>
        private readonly IContaReceberRepository _crRepo;
        /// <summary>
        /// Called only after the settlement transaction commits, and any exception it throws is
        /// swallowed.
        /// </summary>
        private readonly IContabilizacaoService _contabilizacaoService;

        // ==================== LISTAGEM ====================
        private ObservableCollection<ContaPagar> _titulos = new();
        public ObservableCollection<ContaPagar> Titulos
        { get => _titulos; set => SetProperty(ref _titulos, value); }

        private ContaPagar _tituloSelecionado;
        public ContaPagar TituloSelecionado
        {
            get => _tituloSelecionado;
            // TemSelecao is computed rather than stored, so its change has to be raised here for
            // bindings to notice a new selection.
            set { SetProperty(ref _tituloSelecionado, value); OnPropertyChanged(nameof(TemSelecao)); }
        }

        // ==================== FORM ====================
        private ContaPagar _tituloAtual;
        /// <summary>
        /// On inclusion this holds a fresh instance. On Alterar or Visualizar it is the selected
        /// instance itself, so edits show in the list before saving.
        /// </summary>
        public ContaPagar TituloAtual { get => _tituloAtual; set => SetProperty(ref _tituloAtual, value); }

        private bool _isDialogOpen;
        public bool IsDialogOpen { get => _isDialogOpen; set => SetProperty(ref _isDialogOpen, value); }

        private bool _isBaixaOpen;
        public bool IsBaixaOpen { get => _isBaixaOpen; set => SetProperty(ref _isBaixaOpen, value); }

        private bool _isIncluindo;
        /// <summary>
        /// Chooses between Inserir and Atualizar in ExecutarSalvar and picks the success message.
        /// ExecutarIncluir sets it to true and Alterar sets it to false.
        /// </summary>
        public bool IsIncluindo { get => _isIncluindo; set => SetProperty(ref _isIncluindo, value); }

        private bool _isVisualizando;
        /// <summary>
        /// Only VisualizarCommand sets this to true. Alterar and Incluir reset it to false before
        /// opening the same dialog.
        /// </summary>
        public bool IsVisualizando { get => _isVisualizando; set => SetProperty(ref _isVisualizando, value); }

        public bool TemSelecao => TituloSelecionado != null;

        // ==================== FILTROS ====================
        private string _filtroTexto;
        public string FiltroTexto { get => _filtroTexto; set => SetProperty(ref _filtroTexto, value); }

        private string _filtroStatus = "aberto";
        public string FiltroStatus { get => _filtroStatus; set => SetProperty(ref _filtroStatus, value); }
        public ObservableCollection<KeyValuePair<string, string>> StatusOptions { get; } = new()
        {
            new("todos","Todos"), new("aberto","Aberto"), new("baixado_parcial","Baixado Parcial"), new("baixado","Baixado"), new("cancelado","Cancelado")
        };

        /// <summary>
        /// The window spans 90 days either side of the day the view model is built. LimparFiltro
        /// recomputes it from the day of the click.
        /// </summary>
        private DateTime _filtroDataInicio = DateTime.Today.AddDays(-90);
        public DateTime FiltroDataInicio { get => _filtroDataInicio; set => SetProperty(ref _filtroDataInicio, value); }

        private DateTime _filtroDataFim = DateTime.Today.AddDays(90);
        public DateTime FiltroDataFim { get => _filtroDataFim; set => SetProperty(ref _filtroDataFim, value); }

        private ResumoFinanceiro _resumo = new();
        public ResumoFinanceiro Resumo { get => _resumo; set => SetProperty(ref _resumo, value); }

        // ==================== BAIXA ====================
        private BaixaFinanceira _baixaAtual = new();
        /// <summary>
        /// ExecutarBaixar replaces this with a new instance each time, so a cancelled settlement
        /// dialog leaves nothing to carry over.
        /// </summary>
        public BaixaFinanceira BaixaAtual { get => _baixaAtual; set => SetProperty(ref _baixaAtual, value); }

        private ObservableCollection<Banco> _bancos = new();
        public ObservableCollection<Banco> Bancos { get => _bancos; set => SetProperty(ref _bancos, value); }

        private ObservableCollection<NaturezaFinanceira> _naturezas = new();
        public ObservableCollection<NaturezaFinanceira> Naturezas { get => _naturezas; set => SetProperty(ref _naturezas, value); }

        private Banco _bancoSelecionadoBaixa;
        /// <summary>
        /// The bank debited by the settlement. ExecutarSalvarBaixa refuses to proceed while it is
        /// null.
        /// </summary>
        public Banco BancoSelecionadoBaixa { get => _bancoSelecionadoBaixa; set => SetProperty(ref _bancoSelecionadoBaixa, value); }

        // ==================== COMMANDS ====================
        public ICommand PesquisarCommand { get; }
        public ICommand LimparFiltroCommand { get; }
        public ICommand IncluirCommand { get; }
        public ICommand AlterarCommand { get; }
        public ICommand VisualizarCommand { get; }
        public ICommand SalvarCommand { get; }
        public ICommand CancelarDialogCommand { get; }
        public ICommand BaixarCommand { get; }
        public ICommand SalvarBaixaCommand { get; }
        public ICommand CancelarBaixaCommand { get; }
        public ICommand CancelarTituloCommand { get; }
        public ICommand SelecionarFornecedorCommand { get; }
        public ICommand VoltarCommand { get; }

        /// <summary>
        /// Uses the logged-in user's company first, then the current company, and falls back to
        /// Guid.Empty. That value is passed to every repository query and stamped on every new
        /// record.
        /// </summary>
        public Guid EmpresaId => App.UsuarioLogado?.EmpresaId ?? App.EmpresaAtual?.Id ?? Guid.Empty;

        public ContasPagarViewModel(
            IContaPagarRepository cpRepo,
            IBancoRepository bancoRepo,
            INaturezaFinanceiraRepository natRepo,
            IFornecedorRepository fornRepo,
            IBaixaFinanceiraRepository baixaRepo,
            IMovimentacaoBancariaRepository movBancRepo,
            IContaReceberRepository crRepo,
            IContabilizacaoService contabilizacaoService)
        {
            _cpRepo = cpRepo;
            _bancoRepo = bancoRepo;
            _natRepo = natRepo;
            _fornRepo = fornRepo;
            _baixaRepo = baixaRepo;
            _movBancRepo = movBancRepo;
            _crRepo = crRepo;
            _contabilizacaoService = contabilizacaoService;

            PesquisarCommand = new AsyncRelayCommand(async _ => await CarregarDados());
            // Resets all four filters to the same defaults used at construction, then reloads
            // without awaiting the task.
            LimparFiltroCommand = new RelayCommand(_ => { FiltroTexto = null; FiltroStatus = "aberto"; FiltroDataInicio = DateTime.Today.AddDays(-90); FiltroDataFim = DateTime.Today.AddDays(90); _ = CarregarDados(); });

            IncluirCommand = new AsyncRelayCommand(async _ => await ExecutarIncluir());
            AlterarCommand = new RelayCommand(_ =>
                {
                    if (TituloSelecionado == null) return;

                    if (!string.IsNullOrEmpty(TituloSelecionado.DocumentoTipo))
                    {
                        MessageService.ShowWarning(
                            $"Este título foi gerado automaticamente por {DescricaoOrigemDocumento(TituloSelecionado.DocumentoTipo)} " +
                            $"(#{TituloSelecionado.DocumentoNumero}) e não pode ser alterado diretamente aqui.\n\n" +
                            "Cancele/estorne pelo processo de origem para corrigir este título.",
                            "Aviso");
                        return;
                    }

                    // The dialog edits the selected instance itself, not a copy; cancelling the
                    // dialog reloads the list so unsaved changes are discarded.
                    TituloAtual = TituloSelecionado; TituloAtual.AlteradoPor = App.UsuarioLogado?.Nome; IsIncluindo = false; IsVisualizando = false; IsDialogOpen = true;
                },
                _ => TemSelecao && TituloSelecionado?.Status == "aberto"
                  && string.IsNullOrEmpty(TituloSelecionado?.DocumentoTipo));
            // Opens the same dialog as Alterar on the selected instance. It needs only a
            // selection, whatever the title's status or origin.
            VisualizarCommand = new RelayCommand(_ => { if (TituloSelecionado == null) return; TituloAtual = TituloSelecionado; IsVisualizando = true; IsDialogOpen = true; }, _ => TemSelecao);
            SalvarCommand = new AsyncRelayCommand(async _ => await ExecutarSalvar());
            CancelarDialogCommand = new RelayCommand(_ => { IsDialogOpen = false; _ = CarregarDados(); });
            
            // Partially settled titles stay eligible, so a title can be paid off across several
            // settlements.
            BaixarCommand = new RelayCommand(_ => ExecutarBaixar(), _ => TemSelecao && (TituloSelecionado?.Status == "aberto" || TituloSelecionado?.Status == "baixado_parcial"));
            SalvarBaixaCommand = new AsyncRelayCommand(async _ => await ExecutarSalvarBaixa());
            CancelarBaixaCommand = new RelayCommand(_ => IsBaixaOpen = false);
            CancelarTituloCommand = new AsyncRelayCommand(async _ =>
            {
                if (TituloSelecionado == null) return;

                if (!string.IsNullOrEmpty(TituloSelecionado.DocumentoTipo))
                {
                    MessageService.ShowWarning(
                        $"Este título foi gerado automaticamente por {DescricaoOrigemDocumento(TituloSelecionado.DocumentoTipo)} " +
                        $"(#{TituloSelecionado.DocumentoNumero}) e não pode ser cancelado diretamente aqui.\n\n" +
                        "Cancele o documento de origem para estornar este título automaticamente.",
                        "Aviso");
                    return;
                }

                // Nothing changes unless the user confirms. The repository records the reason and
                // the user name, or "Sistema" when no user is logged in.
                if (!MessageService.ShowQuestion($"Cancelar {TituloSelecionado.TituloCompleto}?", "Confirmar")) return;
                await _cpRepo.AlterarStatus(TituloSelecionado.Id, "cancelado", "Cancelado pelo usuário", App.UsuarioLogado?.Nome ?? "Sistema");
                MessageService.ShowSuccess("Título cancelado.", "Sucesso");
                await CarregarDados();
            }, _ => TemSelecao && TituloSelecionado?.Status == "aberto"
                 && string.IsNullOrEmpty(TituloSelecionado?.DocumentoTipo));
            SelecionarFornecedorCommand = new AsyncRelayCommand(async _ => await ExecutarSelecionarFornecedor());
            // Goes back through navigation history when there is any; otherwise it replaces the
            // current view with the dashboard.
            VoltarCommand = new RelayCommand(_ => { if (NavigationService.CanGoBack) { NavigationService.GoBack(); } else { NavigationService.NavigateReplacing<DashboardViewModel>(); } });

            // Starts the first load without awaiting it, so the constructor returns before any
            // data arrives.
            _ = CarregarDados();
        }

        /// <summary>
        /// Descrição amigável do documento de origem para avisos.
        /// </summary>
        private static string DescricaoOrigemDocumento(string documentoTipo)
        {
            // Called only when DocumentoTipo is non-empty. Any code outside the four listed,
            // including a different letter case, gets the generic wording.
            return documentoTipo switch
            {
                "PV"   => "um Pedido de Venda",
                "PC"   => "um Pedido de Compra",
                "NFE"  => "uma Nota Fiscal",
                "NFSE" => "uma NFS-e",
                _      => "outro processo do sistema"
            };
        }

        /// <summary>
        /// The four queries run one after another. All collections are then replaced inside a
        /// single UI-thread callback, so bindings switch to the new data together.
        /// </summary>
        private async Task CarregarDados()
        {
            await ExecuteAsync(async () =>
            {
                var titulos = await _cpRepo.ListarPorEmpresa(EmpresaId, FiltroStatus, FiltroDataInicio, FiltroDataFim, FiltroTexto);
                var bancos = await _bancoRepo.ListarPorEmpresa(EmpresaId);
                var naturezas = await _natRepo.ListarPorEmpresa(EmpresaId);
                var resumo = await _crRepo.ObterResumo(EmpresaId);

                RunOnUI(() =>
                {
                    Titulos = new ObservableCollection<ContaPagar>(titulos);
                    // Only banks with status "ativo" are offered, so a title's inactive bank
                    // cannot be chosen as the default in ExecutarBaixar.
                    Bancos = new ObservableCollection<Banco>(bancos.Where(b => b.Status == "ativo"));
                    // Natures must be active and must not have Tipo "R", which is the only type
                    // excluded from this payable screen.
                    Naturezas = new ObservableCollection<NaturezaFinanceira>(naturezas.Where(n => n.Status == "ativo" && n.Tipo != "R"));
                    Resumo = resumo;
                });
            });
        }

        private async Task ExecutarIncluir()
        {
            // The Id is generated here rather than by the database, and the due date defaults to
            // 30 days after issue.
            TituloAtual = new ContaPagar
            {
                Id = Guid.NewGuid(),
                EmpresaId = EmpresaId,
                DataEmissao = DateTime.Today,
                DataVencimento = DateTime.Today.AddDays(30),
                DataCompetencia = DateTime.Today,
                Prefixo = "CMP",
                Parcela = "A",
                Tipo = "NF",
                FormaPagamento = "boleto",
                Status = "aberto",
                CriadoPor = App.UsuarioLogado?.Nome ?? "Sistema"
            };

            IsIncluindo = true; IsVisualizando = false; IsDialogOpen = true;
        }

        private async Task ExecutarSalvar()
        {
            // Only a non-blank Titulo and a positive ValorOriginal are checked. Every other field
            // is saved as entered.
            if (TituloAtual == null || string.IsNullOrWhiteSpace(TituloAtual.Titulo) || TituloAtual.ValorOriginal <= 0)
            {
                MessageService.ShowWarning("Preencha o título e o valor.", "Aviso");
                return;
            }

            // Recalcular saldo
            TituloAtual.Saldo = TituloAtual.ValorOriginal + TituloAtual.ValorJuros + TituloAtual.ValorMulta + TituloAtual.ValorAcrescimo - TituloAtual.ValorDesconto - TituloAtual.ValorAbatimento - TituloAtual.ValorPago;

            // The recalculated Saldo is stored with the record. For example, original 1000 plus
            // interest 10 and penalty 20, minus discount 50, with nothing paid, gives 980.
            await ExecuteAsync(async () =>
            {
                if (IsIncluindo)
                    await _cpRepo.Inserir(TituloAtual);
                else
                    await _cpRepo.Atualizar(TituloAtual);

                // The dialog closes and the message appears before the reload. IsIncluindo still
                // holds the mode, so the message matches the operation.
                RunOnUI(() => { IsDialogOpen = false; MessageService.ShowSuccess(IsIncluindo ? "Título incluído." : "Título atualizado.", "Sucesso"); });
                await CarregarDados();
            });
        }

        private void ExecutarBaixar()
        {
            if (TituloSelecionado == null) return;

            // The settlement is prefilled with the title's whole current Saldo, so by default it
            // settles the remaining balance. TipoTitulo "CP" marks it as belonging to a payable.
            BaixaAtual = new BaixaFinanceira
            {
                Id = Guid.NewGuid(),
                EmpresaId = EmpresaId,
                TipoTitulo = "CP",
                TituloId = TituloSelecionado.Id,
                DataBaixa = DateTime.Today,
                ValorBaixa = TituloSelecionado.Saldo,
                FormaPagamento = TituloSelecionado.FormaPagamento,
                TipoBaixa = "normal",
                UsuarioNome = App.UsuarioLogado?.Nome ?? "Sistema",
                Historico = "Pagamento do título " + TituloSelecionado.TituloCompleto
            };
            // CalcularTotal derives ValorTotal, which is the amount later debited from the bank
            // and posted as the movement.
            BaixaAtual.CalcularTotal();
            // Prefers the title's own bank when it is among the active banks, otherwise the first
            // active bank. The result is null when there are none.
            BancoSelecionadoBaixa = Bancos.FirstOrDefault(b => b.Id == TituloSelecionado.BancoId) ?? Bancos.FirstOrDefault();
            IsBaixaOpen = true;
        }

        private async Task ExecutarSalvarBaixa()
        {
            if (TituloSelecionado == null || BaixaAtual == null || BaixaAtual.ValorBaixa <= 0)
            { MessageService.ShowWarning("Valor da baixa inválido.", "Aviso"); return; }
            if (BancoSelecionadoBaixa == null) { MessageService.ShowWarning("Selecione o banco.", "Aviso"); return; }

            BaixaAtual.BancoId = BancoSelecionadoBaixa.Id;
            // The total is recomputed because the user may have changed the settlement values in
            // the dialog after it was prepared.
            BaixaAtual.CalcularTotal();

            // The new balance is based on ValorBaixa, not ValorTotal. Example: original 1000 with
            // 400 already paid; settling 600 gives saldo 0, status "baixado".
            var novoValorPago = TituloSelecionado.ValorPago + BaixaAtual.ValorBaixa;
            var novoSaldo = TituloSelecionado.ValorOriginal + TituloSelecionado.ValorJuros + TituloSelecionado.ValorMulta + TituloSelecionado.ValorAcrescimo - TituloSelecionado.ValorDesconto - TituloSelecionado.ValorAbatimento - novoValorPago;
            // Settling 700 in that same example would give -100, so the settlement is rejected
            // before anything is written.
            if (novoSaldo < 0) { MessageService.ShowWarning("Valor da baixa maior que o saldo do título.", "Aviso"); return; }
            // Settling 300 in the example leaves 300, so the status is "baixado_parcial". Any
            // remainder up to 0.01 counts as fully paid, and only then does the title get today's
            // date as its payment date.
            var novoStatus = novoSaldo <= 0.01m ? "baixado" : "baixado_parcial";

            // Nothing before this line writes to the database, so a rejected input leaves no
            // partial baixa behind. The four writes that follow share one transaction, so a failure
            // in any of them leaves none behind.
            await ExecuteAsync(async () =>
            {
                // The unit of work comes from the application's service lookup. It is disposed by
                // await using whether or not the block completes.
                await using var uow = App.GetService<IUnitOfWorkFactory>().Create();
                await uow.BeginAsync();

                // 1. Gravar baixa
                await _baixaRepo.Inserir(BaixaAtual, uow.Connection, uow.Transaction);

                // 2. Atualizar título
                await _cpRepo.AtualizarBaixa(TituloSelecionado.Id, novoValorPago, novoStatus, novoStatus == "baixado" ? DateTime.Today : null, uow.Connection, uow.Transaction);

                // 3. Movimento bancário (D)
                var mov = new MovimentacaoBancaria
                {
                    Id = Guid.NewGuid(),
                    EmpresaId = EmpresaId,
                    BancoId = BancoSelecionadoBaixa.Id,
                    DataMovimento = BaixaAtual.DataBaixa,
                    Tipo = "D",
                    Valor = BaixaAtual.ValorTotal,
                    Origem = "baixa_cp",
                    ContaPagarId = TituloSelecionado.Id,
                    BaixaId = BaixaAtual.Id,
                    Historico = "Pagamento - " + TituloSelecionado.TituloCompleto + " - " + TituloSelecionado.FornecedorNome,
                    UsuarioNome = App.UsuarioLogado?.Nome ?? "Sistema"
                };
                // The movement has type "D" for ValorTotal and is linked to both the title and the
                // settlement, so the bank movement can be traced back to each.
                await _movBancRepo.Inserir(mov, uow.Connection, uow.Transaction);

                // 4. Atualizar saldo banco
                await _bancoRepo.AtualizarSaldo(BancoSelecionadoBaixa.Id, -BaixaAtual.ValorTotal, uow.Connection, uow.Transaction);
                // The bank balance is reduced by the same ValorTotal just before this commit, and
                // the commit is the last database step of the settlement.
                await uow.CommitAsync();

                // The message reports the debited ValorTotal, and for a partial settlement also
                // the remaining novoSaldo computed before saving.
                RunOnUI(() =>
                {
                    IsBaixaOpen = false;
                    MessageService.ShowSuccess(novoStatus == "baixado" ? $"Título pago integralmente. R$ {BaixaAtual.ValorTotal:N2} debitado." : $"Baixa parcial de R$ {BaixaAtual.ValorTotal:N2}. Saldo: R$ {novoSaldo:N2}", "Sucesso");
                });

                // Contabilizar a baixa
                try { await _contabilizacaoService.ContabilizarBaixaAsync(BaixaAtual).ConfigureAwait(false); }
                catch (Exception) { /* camada contábil não bloqueia a baixa financeira */ }

                // The reload runs whether accounting succeeded or not, since its exceptions are
                // caught. It refreshes Saldo, Status and the summary shown on screen.
                await CarregarDados();
            });
        }

        /// <summary>
        /// Does nothing without a title in the form. Active suppliers are shown ordered by Codigo,
        /// and the three supplier fields change only when the window returns true with a selection.
        /// </summary>
        private async Task ExecutarSelecionarFornecedor()
        {
            if (TituloAtual == null) return;
            var fornecedores = await _fornRepo.ListarPorEmpresa(EmpresaId);
            var lookup = new LookupFornecedorWindow(fornecedores.Where(f => f.Status == "ativo").OrderBy(f => f.Codigo).ToList());
            if (lookup.ShowDialog() == true && lookup.FornecedorSelecionado is { } f)
            {
                TituloAtual.FornecedorId = f.Id;
                // The code is zero-padded to six digits, so supplier 42 is stored as "000042".
                TituloAtual.FornecedorCodigo = f.Codigo.ToString("D6");
                TituloAtual.FornecedorNome = f.RazaoSocial;
            }
        }
    }
}
