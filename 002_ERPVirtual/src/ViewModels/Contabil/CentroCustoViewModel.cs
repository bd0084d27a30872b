/*
 * Keeps the company's cost centers. The constructor wires the commands and starts a first load,
 * and the list is fetched again from the repository after every save or inactivation. A single
 * form of code, description and active flag serves both for creating and for editing. Editing
 * takes two steps: EditarCommand copies the selected row into the form and remembers it in
 * _emEdicao, then SalvarCommand writes the form back into that same object. NovoCommand, or any
 * completed save or inactivation, clears the form and returns to insert mode. The load and save
 * paths stop with a warning when the company id resolves to Guid.Empty.
 */
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Contabil;
using ERP.Virtual.Repositories.Contabil;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ERP.Virtual.ViewModels.Contabil
{
    // Cadastro de Centro de Custo.
    public class CentroCustoViewModel : BaseViewModel
    {
        private readonly ICentroCustoRepository _repo;
        private ObservableCollection<CentroCusto> _centros = new();
        private CentroCusto? _selecionado;
        /// <summary>
        /// The record whose values CarregarFormulario copied into the form. An edit save updates
        /// this record. It is null after LimparFormulario.
        /// </summary>
        private CentroCusto? _emEdicao;
        private string _formCodigo = string.Empty;
        private string _formDescricao = string.Empty;
        private bool _formAtivo = true;
        /// <summary>
        /// When true, the next save updates _emEdicao. When false, the next save inserts a new
        /// record.
        /// </summary>
        private bool _modoEdicao;

        public CentroCustoViewModel(ICentroCustoRepository repo)
        {
            _repo = repo;
            VoltarCommand = new RelayCommand(_ =>
            {
                if (NavigationService.CanGoBack) NavigationService.GoBack();
                else NavigationService.NavigateTo<DashboardViewModel>();
            });
            AtualizarCommand = new AsyncRelayCommand(async _ => await CarregarAsync());
            NovoCommand = new RelayCommand(_ => LimparFormulario());
            EditarCommand = new RelayCommand(_ => CarregarFormulario(), _ => TemSelecao);
            SalvarCommand = new AsyncRelayCommand(async _ => await SalvarAsync());
            // Editing needs a selected row. Inactivation also needs the selected row to be active,
            // so an inactive row cannot be inactivated again.
            InativarCommand = new AsyncRelayCommand(async _ => await InativarAsync(),
                _ => TemSelecao && (Selecionado?.Ativo ?? false));
            // The load is started without awaiting, so the constructor returns at once and Centros
            // fills when the repository answers.
            _ = CarregarAsync();
        }

        /// <summary>
        /// Uses the logged-in user's company, or EmpresaAtualId when no user is logged in.
        /// Guid.Empty stands for no company in the checks below.
        /// </summary>
        private Guid EmpresaId => App.UsuarioLogado?.EmpresaId ?? EmpresaAtualId;

        public ObservableCollection<CentroCusto> Centros
        {
            get => _centros;
            set => SetProperty(ref _centros, value);
        }

        public CentroCusto? Selecionado
        {
            get => _selecionado;
            // TemSelecao is computed, so its change notification is raised here whenever the
            // selection changes.
            set { SetProperty(ref _selecionado, value); OnPropertyChanged(nameof(TemSelecao)); }
        }

        public bool TemSelecao => Selecionado != null;

        public string FormCodigo
        {
            get => _formCodigo;
            set => SetProperty(ref _formCodigo, value);
        }

        public string FormDescricao
        {
            get => _formDescricao;
            set => SetProperty(ref _formDescricao, value);
        }

        public bool FormAtivo
        {
            get => _formAtivo;
            set => SetProperty(ref _formAtivo, value);
        }

        public bool ModoEdicao
        {
            get => _modoEdicao;
            // ModoInclusao is the negation of this flag, so its notification must follow every
            // change.
            set { SetProperty(ref _modoEdicao, value); OnPropertyChanged(nameof(ModoInclusao)); }
        }

        public bool ModoInclusao => !ModoEdicao;

        public ICommand VoltarCommand { get; }
        public ICommand AtualizarCommand { get; }
        public ICommand NovoCommand { get; }
        public ICommand EditarCommand { get; }
        public ICommand SalvarCommand { get; }
        public ICommand InativarCommand { get; }

        private async Task CarregarAsync()
        {
            var empresaId = EmpresaId;
            if (empresaId == Guid.Empty)
            {
                MessageService.ShowWarning("Empresa não identificada. Faça login novamente.", "Aviso");
                return;
            }
            await ExecuteAsync(async () =>
            {
                var lista = await _repo.Listar(empresaId, false).ConfigureAwait(false);
                // After ConfigureAwait(false) the continuation may run off the UI thread, so the
                // bound collection is replaced through RunOnUI. A new collection is assigned
                // rather than the old one being refilled.
                RunOnUI(() => Centros = new ObservableCollection<CentroCusto>(lista));
            });
        }

        private void LimparFormulario()
        {
            Selecionado = null;
            _emEdicao = null;
            FormCodigo = string.Empty;
            FormDescricao = string.Empty;
            FormAtivo = true;
            ModoEdicao = false;
        }

        private void CarregarFormulario()
        {
            // Guard for direct calls; the command is already disabled when nothing is selected.
            if (Selecionado == null) return;
            FormCodigo = Selecionado.Codigo;
            FormDescricao = Selecionado.Descricao;
            FormAtivo = Selecionado.Ativo;
            _emEdicao = Selecionado;
            ModoEdicao = true;
        }

        private async Task SalvarAsync()
        {
            // The checks run in this order: code, description, then company. The first failure
            // shows its warning and nothing is saved.
            if (string.IsNullOrWhiteSpace(FormCodigo))
            {
                MessageService.ShowWarning("Informe o código do centro de custo.", "Aviso");
                return;
            }
            if (string.IsNullOrWhiteSpace(FormDescricao))
            {
                MessageService.ShowWarning("Informe a descrição do centro de custo.", "Aviso");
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
                // Editing saves the record loaded into the form, not the row selected now.
                if (ModoEdicao && _emEdicao != null)
                {
                    // The code is trimmed and upper-cased, so " cc01 " is stored as "CC01". The
                    // description is only trimmed.
                    _emEdicao.Codigo = FormCodigo.Trim().ToUpperInvariant();
                    _emEdicao.Descricao = FormDescricao.Trim();
                    _emEdicao.Ativo = FormAtivo;
                    await _repo.Atualizar(_emEdicao).ConfigureAwait(false);
                }
                else
                {
                    // New records always start active, whatever FormAtivo holds. CriadoPor is the
                    // logged-in user's name, or null when there is none.
                    var novo = new CentroCusto
                    {
                        EmpresaId = empresaId,
                        Codigo = FormCodigo.Trim().ToUpperInvariant(),
                        Descricao = FormDescricao.Trim(),
                        Ativo = true,
                        CriadoPor = App.UsuarioLogado?.Nome
                    };
                    await _repo.Inserir(novo).ConfigureAwait(false);
                }
                RunOnUI(() => MessageService.ShowSuccess("Centro de custo salvo com sucesso.", "Sucesso"));
                // The list is reloaded before the form is cleared, so the grid shows the saved
                // values. Clearing also drops the selection.
                await CarregarAsync().ConfigureAwait(false);
                RunOnUI(LimparFormulario);
            });
        }

        private async Task InativarAsync()
        {
            if (Selecionado == null) return;
            if (!MessageService.Confirm(
                    $"Deseja inativar o centro de custo '{Selecionado.CodigoDescricao}'?",
                    "Inativar")) return;

            await ExecuteAsync(async () =>
            {
                // The id is read from Selecionado when this line runs, after the confirmation
                // dialog.
                await _repo.Inativar(Selecionado.Id).ConfigureAwait(false);
                RunOnUI(() => MessageService.ShowSuccess("Centro de custo inativado.", "Sucesso"));
                await CarregarAsync().ConfigureAwait(false);
                RunOnUI(LimparFormulario);
            });
        }
    }
}
