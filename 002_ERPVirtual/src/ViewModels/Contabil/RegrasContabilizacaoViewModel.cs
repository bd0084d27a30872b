/*
 * Lets the user view and maintain accounting posting rules for the current company, each linking
 * an event code to a debit account and a credit account. The constructor wires the commands and
 * starts loading the rules and the analytic accounts without awaiting. Editing copies the selected
 * rule into the Form* properties and keeps that same instance for the save. Saving validates the
 * form, then either updates the kept instance or inserts a new rule, reloads both lists and resets
 * the form to inclusion mode.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Contabil;
using ERP.Virtual.Repositories.Contabil;

namespace ERP.Virtual.ViewModels.Contabil
{
    public class RegrasContabilizacaoViewModel : BaseViewModel
    {
        private readonly IRegraContabilizacaoRepository _regraRepo;
        private readonly IPlanoContaRepository _planoContaRepo;

        private ObservableCollection<RegraContabilizacao> _regras = new ObservableCollection<RegraContabilizacao>();
        private ObservableCollection<PlanoConta> _contasAnaliticas = new ObservableCollection<PlanoConta>();
        private RegraContabilizacao _regraSelecionada;
        /// <summary>
        /// Set only by CarregarFormulario and cleared by LimparFormulario. SalvarAsync changes this
        /// object in place, so its new values also show in the current Regras item before the
        /// reload.
        /// </summary>
        private RegraContabilizacao _regraEmEdicao;

        /// <summary>
        /// Fixed event codes offered for new rules. The update branch of SalvarAsync never writes
        /// Evento, so changing the event while editing has no effect.
        /// </summary>
        public ObservableCollection<string> EventosDisponiveis { get; } =
            new ObservableCollection<string> { "BAIXA_RECEBER", "BAIXA_PAGAR", "FATURAMENTO_VENDA", "COMPRA" };

        private string _formEvento = "BAIXA_RECEBER";
        private string _formDescricao = string.Empty;
        private PlanoConta _formContaDebito;
        private PlanoConta _formContaCredito;
        private string _formHistoricoPadrao;
        private bool _modoEdicao;

        /// <summary>
        /// Uses EmpresaAtualId only when no user is logged in. If neither yields an id the result
        /// is Guid.Empty, which CarregarAsync and SalvarAsync reject with a warning.
        /// </summary>
        private Guid EmpresaId => App.UsuarioLogado?.EmpresaId ?? EmpresaAtualId;

        public ObservableCollection<RegraContabilizacao> Regras
        {
            get => _regras;
            set => SetProperty(ref _regras, value);
        }

        public ObservableCollection<PlanoConta> ContasAnaliticas
        {
            get => _contasAnaliticas;
            set => SetProperty(ref _contasAnaliticas, value);
        }

        public RegraContabilizacao RegraSelecionada
        {
            get => _regraSelecionada;
            set
            {
                SetProperty(ref _regraSelecionada, value);
                // TemSelecao is computed, so its change must be raised by hand; EditarRegraCommand
                // uses it as its can-execute test.
                OnPropertyChanged(nameof(TemSelecao));
            }
        }

        public string FormEvento { get => _formEvento; set => SetProperty(ref _formEvento, value); }
        public string FormDescricao { get => _formDescricao; set => SetProperty(ref _formDescricao, value); }
        public PlanoConta FormContaDebito { get => _formContaDebito; set => SetProperty(ref _formContaDebito, value); }
        public PlanoConta FormContaCredito { get => _formContaCredito; set => SetProperty(ref _formContaCredito, value); }
        public string FormHistoricoPadrao { get => _formHistoricoPadrao; set => SetProperty(ref _formHistoricoPadrao, value); }

        public bool ModoEdicao
        {
            get => _modoEdicao;
            // ModoInclusao is the negation of this flag, so it is notified together with it.
            set { SetProperty(ref _modoEdicao, value); OnPropertyChanged(nameof(ModoInclusao)); }
        }

        public bool TemSelecao => RegraSelecionada != null;
        public bool ModoInclusao => !ModoEdicao;

        public ICommand AtualizarCommand { get; }
        public ICommand NovaRegraCommand { get; }
        public ICommand EditarRegraCommand { get; }
        public ICommand SalvarRegraCommand { get; }
        public ICommand VoltarCommand { get; }

        public RegrasContabilizacaoViewModel(
            IRegraContabilizacaoRepository regraRepo,
            IPlanoContaRepository planoContaRepo)
        {
            _regraRepo = regraRepo;
            _planoContaRepo = planoContaRepo;

            AtualizarCommand = new AsyncRelayCommand(async _ => await CarregarAsync());
            NovaRegraCommand = new RelayCommand(_ => LimparFormulario());
            // Editing is offered only while a rule is selected.
            EditarRegraCommand = new RelayCommand(_ => CarregarFormulario(), _ => TemSelecao);
            SalvarRegraCommand = new AsyncRelayCommand(async _ => await SalvarAsync());
            VoltarCommand = new RelayCommand(_ =>
            {
                if (NavigationService.CanGoBack) NavigationService.GoBack();
                else NavigationService.NavigateTo<DashboardViewModel>();
            });

            // The constructor cannot await, so the first load runs without being awaited.
            _ = CarregarAsync();
        }

        private async Task CarregarAsync()
        {
            // The id is read once, so both queries use the same company even if the login changes
            // meanwhile.
            var empresaId = EmpresaId;
            if (empresaId == Guid.Empty)
            {
                MessageService.ShowWarning("Empresa não identificada. Faça login novamente.", "Aviso");
                return;
            }

            await ExecuteAsync(async () =>
            {
                // After ConfigureAwait(false) the code may continue off the UI thread, which is
                // why the bound collections are replaced inside RunOnUI.
                var regras = await _regraRepo.Listar(empresaId).ConfigureAwait(false);
                var contas = await _planoContaRepo.ListarAnaliticas(empresaId).ConfigureAwait(false);

                RunOnUI(() =>
                {
                    // New collections are assigned instead of changing the old ones, so the
                    // setters raise the change and the views rebind.
                    Regras = new ObservableCollection<RegraContabilizacao>(regras);
                    // The account choices are sorted by Codigo, for example 1.1.01 before 1.1.02.
                    ContasAnaliticas = new ObservableCollection<PlanoConta>(
                        System.Linq.Enumerable.OrderBy(contas, c => c.Codigo));
                });
            });
        }

        private void LimparFormulario()
        {
            // Setting the property rather than the field also makes TemSelecao report false.
            RegraSelecionada = null;
            _regraEmEdicao = null;
            FormEvento = "BAIXA_RECEBER";
            FormDescricao = string.Empty;
            FormContaDebito = null;
            FormContaCredito = null;
            FormHistoricoPadrao = null;
            ModoEdicao = false;
        }

        private void CarregarFormulario()
        {
            // Guard for a direct call; the command itself is already disabled without a selection.
            if (RegraSelecionada == null) return;
            var r = RegraSelecionada;

            FormEvento = r.Evento;
            FormDescricao = r.Descricao;
            // The account is looked up by Id in ContasAnaliticas, so the selector gets the same
            // instance it lists. If the id is not found there, for example before the load ends,
            // the field stays null and saving is refused until an account is chosen.
            FormContaDebito = System.Linq.Enumerable.FirstOrDefault(ContasAnaliticas, c => c.Id == r.ContaDebitoId);
            FormContaCredito = System.Linq.Enumerable.FirstOrDefault(ContasAnaliticas, c => c.Id == r.ContaCreditoId);
            FormHistoricoPadrao = r.HistoricoPadrao;
            _regraEmEdicao = r;
            ModoEdicao = true;
        }

        private async Task SalvarAsync()
        {
            // Checks run in order (description, both accounts, company). The first one that fails
            // shows a warning and stops without saving anything.
            if (string.IsNullOrWhiteSpace(FormDescricao))
            {
                MessageService.ShowWarning("Informe a descrição da regra.", "Aviso");
                return;
            }
            if (FormContaDebito == null || FormContaCredito == null)
            {
                MessageService.ShowWarning("Selecione a conta de débito e a conta de crédito.", "Aviso");
                return;
            }

            var empresaId = EmpresaId;
            if (empresaId == Guid.Empty)
            {
                MessageService.ShowWarning("Empresa não identificada. Faça login novamente.", "Aviso");
                return;
            }

            await ExecuteAsync(async () =>
            {
                // Both conditions are needed: if ModoEdicao is true but no instance is kept, the
                // rule is inserted as new.
                if (ModoEdicao && _regraEmEdicao != null)
                {
                    var regra = _regraEmEdicao;
                    regra.Descricao = FormDescricao;
                    regra.ContaDebitoId = FormContaDebito.Id;
                    regra.ContaCreditoId = FormContaCredito.Id;
                    regra.HistoricoPadrao = FormHistoricoPadrao;
                    // An edited rule is always saved as active, whatever its earlier state.
                    regra.Ativo = true;
                    await _regraRepo.Atualizar(regra).ConfigureAwait(false);
                }
                else
                {
                    // EmpresaId comes from the value checked above, not from the form.
                    var nova = new RegraContabilizacao
                    {
                        EmpresaId = empresaId,
                        Evento = FormEvento,
                        Descricao = FormDescricao,
                        ContaDebitoId = FormContaDebito.Id,
                        ContaCreditoId = FormContaCredito.Id,
                        HistoricoPadrao = FormHistoricoPadrao,
                        Ativo = true,
                    };
                    await _regraRepo.Inserir(nova).ConfigureAwait(false);
                }

                RunOnUI(() => MessageService.ShowSuccess("Regra salva com sucesso.", "Sucesso"));
                // Reloading picks up the saved rule and any other changes made on the server.
                await CarregarAsync().ConfigureAwait(false);
                // Clearing after the reload leaves ModoEdicao false and no kept rule, so the next
                // save inserts a new rule.
                RunOnUI(LimparFormulario);
            });
        }
    }
}
