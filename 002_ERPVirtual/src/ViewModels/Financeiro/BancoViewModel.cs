/*
 * Lists a company's bank accounts, keeps the total balance of active accounts, and drives one
 * dialog used for including, altering and viewing an account. Each command fills BancoAtual and
 * sets the IsIncluindo and IsVisualizando flags before opening the dialog, and SalvarCommand reads
 * IsIncluindo to choose between insert and update. Each successful save or delete ends with
 * CarregarDados, which replaces the Bancos collection and recomputes SaldoTotal from the
 * repository's rows rather than patching the list in place.
 */
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Financeiro;
using ERP.Virtual.Repositories.Financeiro;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ERP.Virtual.ViewModels.Financeiro
{
    /// <summary>
    /// ViewModel para gerenciamento de contas bancárias.
    /// Implementa padrão NavigationService com suporte a voltar.
    /// </summary>
    public class BancoViewModel : BaseViewModel
    {
        /// <summary>
        /// Supplied by the constructor and used for listing, next-code lookup, insert, update and
        /// delete.
        /// </summary>
        private readonly IBancoRepository _bancoRepo;

        // ═══════════════════════════════════════════════════════════════════
        // PROPRIEDADES - COLEÇÕES
        // ═══════════════════════════════════════════════════════════════════

        private ObservableCollection<Banco> _bancos = new();
        public ObservableCollection<Banco> Bancos
        {
            get => _bancos;
            set => SetProperty(ref _bancos, value);
        }

        /// <summary>
        /// Both collections are copies of the static pairs on Banco, wrapped for binding; the
        /// known-bank pairs are the same data PreencherNomeBancoCommand and ExecutarSalvar look up
        /// by bank code.
        /// </summary>
        public ObservableCollection<KeyValuePair<string, string>> TiposConta { get; } =
            new(Banco.TiposConta);

        public ObservableCollection<KeyValuePair<string, string>> BancosConhecidos { get; } =
            new(Banco.BancosConhecidos);

        // ═══════════════════════════════════════════════════════════════════
        // PROPRIEDADES - SELEÇÃO E EDIÇÃO
        // ═══════════════════════════════════════════════════════════════════

        private Banco? _bancoSelecionado;
        public Banco? BancoSelecionado
        {
            get => _bancoSelecionado;
            // TemSelecao is computed from BancoSelecionado and has no setter, so its change is
            // raised here by hand for bindings to see it.
            set { SetProperty(ref _bancoSelecionado, value); OnPropertyChanged(nameof(TemSelecao)); }
        }

        private Banco? _bancoAtual;
        /// <summary>
        /// The account shown in the dialog: on Alterar and Visualizar it is the same instance as
        /// BancoSelecionado, on Incluir a newly built one.
        /// </summary>
        public Banco? BancoAtual
        {
            get => _bancoAtual;
            set => SetProperty(ref _bancoAtual, value);
        }

        private bool _isDialogOpen;
        public bool IsDialogOpen
        {
            get => _isDialogOpen;
            set => SetProperty(ref _isDialogOpen, value);
        }

        private bool _isIncluindo;
        public bool IsIncluindo
        {
            get => _isIncluindo;
            set => SetProperty(ref _isIncluindo, value);
        }

        private bool _isVisualizando;
        public bool IsVisualizando
        {
            get => _isVisualizando;
            set => SetProperty(ref _isVisualizando, value);
        }

        // ═══════════════════════════════════════════════════════════════════
        // PROPRIEDADES - TOTALIZADORES
        // ═══════════════════════════════════════════════════════════════════

        private decimal _saldoTotal;
        public decimal SaldoTotal
        {
            get => _saldoTotal;
            set => SetProperty(ref _saldoTotal, value);
        }

        // ═══════════════════════════════════════════════════════════════════
        // PROPRIEDADES - COMPUTADAS
        // ═══════════════════════════════════════════════════════════════════

        public bool TemSelecao => BancoSelecionado != null;

        public Guid EmpresaId
        {
            get
            {
                // The logged-in user's company wins; the current company is used only when there
                // is no user or the user has no company.
                var empresaId = App.UsuarioLogado?.EmpresaId ?? App.EmpresaAtual?.Id;
                return empresaId ?? Guid.Empty;
            }
        }

        // ═══════════════════════════════════════════════════════════════════
        // COMANDOS
        // ═══════════════════════════════════════════════════════════════════

        public ICommand IncluirCommand { get; }
        public ICommand AlterarCommand { get; }
        public ICommand VisualizarCommand { get; }
        public ICommand ExcluirCommand { get; }
        public ICommand SalvarCommand { get; }
        public ICommand CancelarCommand { get; }
        public ICommand PreencherNomeBancoCommand { get; }
        public ICommand VoltarCommand { get; }

        public BancoViewModel(IBancoRepository bancoRepo)
        {
            _bancoRepo = bancoRepo;

            // ───────────────────────────────────────────────────────────────
            // INICIALIZAÇÃO DOS COMANDOS
            // ───────────────────────────────────────────────────────────────

            IncluirCommand = new AsyncRelayCommand(async _ => await ExecuteAsync(ExecutarIncluir));

            // Alterar puts the selected row itself into BancoAtual and stamps AlteradoPor; leaving
            // both flags false is what marks edit mode for SalvarCommand and CancelarCommand.
            AlterarCommand = new RelayCommand(
                _ =>
                {
                    if (BancoSelecionado == null) return;
                    BancoAtual = BancoSelecionado;
                    BancoAtual.AlteradoPor = App.UsuarioLogado?.Nome;
                    IsIncluindo = false;
                    IsVisualizando = false;
                    IsDialogOpen = true;
                },
                _ => TemSelecao);

            // Visualizar opens the same dialog with IsVisualizando set and leaves IsIncluindo as
            // it was.
            VisualizarCommand = new RelayCommand(
                _ =>
                {
                    if (BancoSelecionado == null) return;
                    BancoAtual = BancoSelecionado;
                    IsVisualizando = true;
                    IsDialogOpen = true;
                },
                _ => TemSelecao);

            // Like Alterar and Visualizar, deletion is enabled only while a row is selected.
            ExcluirCommand = new AsyncRelayCommand(
                async _ => await ExecutarExcluir(),
                _ => TemSelecao);

            SalvarCommand = new AsyncRelayCommand(async _ => await ExecutarSalvar());

            CancelarCommand = new RelayCommand(_ =>
            {
                IsDialogOpen = false;
                // Alterar edits the listed instance, so the stored rows are reloaded to drop
                // unsaved changes.
                if (!IsIncluindo && !IsVisualizando)
                    _ = CarregarDados();
            });

            // Unlike the autofill in ExecutarSalvar, this overwrites any NomeBanco already typed
            // whenever the code is a known bank; an unknown code leaves the name unchanged.
            PreencherNomeBancoCommand = new RelayCommand(_ =>
            {
                if (BancoAtual != null && Banco.BancosConhecidos.TryGetValue(BancoAtual.CodigoBanco, out var nome))
                    BancoAtual.NomeBanco = nome;
            });

            // With no history to return to, it falls back to NavigateReplacing with the dashboard.
            VoltarCommand = new RelayCommand(_ =>
            {
                if (NavigationService.CanGoBack)
                    NavigationService.GoBack();
                else
                    NavigationService.NavigateReplacing<DashboardViewModel>();
            });

            // The first load is started but not awaited, so the constructor returns before Bancos
            // and SaldoTotal are filled.
            CarregarDados();
        }

        // ═══════════════════════════════════════════════════════════════════
        // MÉTODOS DE CARREGAMENTO
        // ═══════════════════════════════════════════════════════════════════

        private async Task CarregarDados()
        {
            // Reads the company's accounts and, on the UI thread, swaps in a new collection and
            // sums SaldoAtual over rows whose Status is exactly "ativo"; for accounts of 100
            // ativo, 50 inativo and 30 ativo the total is 130.
            await ExecuteAsync(async () =>
            {
                var lista = await _bancoRepo.ListarPorEmpresa(EmpresaId);
                RunOnUI(() =>
                {
                    Bancos = new ObservableCollection<Banco>(lista);
                    SaldoTotal = lista
                        .Where(b => b.Status == "ativo")
                        .Sum(b => b.SaldoAtual);
                });
            });
        }

        // ═══════════════════════════════════════════════════════════════════
        // OPERAÇÕES CRUD
        // ═══════════════════════════════════════════════════════════════════

        private async Task ExecutarIncluir()
        {
            // The next Codigo comes from the repository for this company before the dialog opens;
            // the new account gets a client-side Guid, type "corrente", status "ativo", and
            // "Sistema" as creator when no user is logged in.
            var proximoCodigo = await _bancoRepo.ObterProximoCodigo(EmpresaId);

            BancoAtual = new Banco
            {
                Id = Guid.NewGuid(),
                EmpresaId = EmpresaId,
                Codigo = proximoCodigo,
                TipoConta = "corrente",
                Status = "ativo",
                CriadoPor = App.UsuarioLogado?.Nome ?? "Sistema"
            };

            // IsIncluindo true is what later makes SalvarCommand insert instead of update and
            // keeps CancelarCommand from reloading.
            IsIncluindo = true;
            IsVisualizando = false;
            IsDialogOpen = true;
        }

        private async Task ExecutarSalvar()
        {
            // Bank code, agency and account are required; with no BancoAtual, or a blank or
            // whitespace-only value in any of them, a warning is shown and nothing is saved.
            if (BancoAtual == null ||
                string.IsNullOrWhiteSpace(BancoAtual.CodigoBanco) ||
                string.IsNullOrWhiteSpace(BancoAtual.Agencia) ||
                string.IsNullOrWhiteSpace(BancoAtual.Conta))
            {
                MessageService.ShowWarning("Preencha os campos obrigatórios.", "Aviso");
                return;
            }

            // Autopreenche nome do banco
            if (string.IsNullOrWhiteSpace(BancoAtual.NomeBanco) &&
                Banco.BancosConhecidos.TryGetValue(BancoAtual.CodigoBanco, out var nome))
                BancoAtual.NomeBanco = nome;

            await ExecuteAsync(async () =>
            {
                if (IsIncluindo)
                {
                    // A new account starts with its current balance equal to its initial balance;
                    // on update SaldoAtual is sent as it stands.
                    BancoAtual.SaldoAtual = BancoAtual.SaldoInicial;
                    await _bancoRepo.Inserir(BancoAtual);
                }
                else
                {
                    await _bancoRepo.Atualizar(BancoAtual);
                }

                // IsIncluindo is still set when the message is chosen, so the text matches the
                // operation; the list is then reloaded from the repository.
                RunOnUI(() =>
                {
                    IsDialogOpen = false;
                    MessageService.ShowSuccess(
                        IsIncluindo ? "Banco cadastrado." : "Banco atualizado.", "Sucesso");
                });
                await CarregarDados();
            });
        }

        private async Task ExecutarExcluir()
        {
            // Nothing is deleted unless a row is selected and the user confirms the question
            // naming it by DisplayCompleto.
            if (BancoSelecionado == null ||
                !MessageService.ShowQuestion($"Excluir o banco {BancoSelecionado.DisplayCompleto}?", "Confirmar"))
                return;

            await ExecuteAsync(async () =>
            {
                // Deletes by Id only, then reloads so the removed row and its balance leave Bancos
                // and SaldoTotal.
                await _bancoRepo.Excluir(BancoSelecionado!.Id);
                MessageService.ShowSuccess("Banco excluído.", "Sucesso");
                await CarregarDados();
            });
        }
    }
}
