/*
 * Lists the logged-in user's company's services and drives one dialog for creating, editing and
 * viewing them. The list is loaded from the repository sorted by name, and a text-filtered view of
 * it is kept for display. Edits work on a copy of the selected item, which replaces the item in
 * the list only after the repository save succeeds. Status toggles change the selected item in
 * place. Deletion first asks the repository whether the service is linked, and then either
 * inactivates it or deletes it physically; both paths reload the whole list.
 * `AtualizarListaFiltrada` runs whenever `Servicos` or `SearchText` is assigned, and is called
 * explicitly after in-place changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Services;

namespace ERP.Virtual.ViewModels.Cadastros
{
    public class ServicoViewModel : BaseViewModel
    {
        private readonly IServicoRepository _servicoRepository;

        private ObservableCollection<Servico> _servicos = new();
        /// <summary>
        /// With an empty search this holds the very same instance as `_servicos`, so items added to
        /// the list show up directly. With a search term it is a separate snapshot that must be
        /// rebuilt.
        /// </summary>
        private ObservableCollection<Servico> _servicosFiltrados = new();
        public ObservableCollection<Servico> Servicos
        {
            get => _servicos;
            // The filter is recomputed only when the reference changes. `Add` or an index
            // assignment on the collection does not pass through here, so those callers refresh
            // the filter themselves.
            set { if (SetProperty(ref _servicos, value)) AtualizarListaFiltrada(); }
        }
        public ObservableCollection<Servico> ServicosFiltrados
        {
            get => _servicosFiltrados;
            set => SetProperty(ref _servicosFiltrados, value);
        }

        private Servico? _servicoSelecionado;
        /// <summary>
        /// The item highlighted in the list. The alter, view, status and delete commands can
        /// execute only while it is non-null.
        /// </summary>
        public Servico? ServicoSelecionado { get => _servicoSelecionado; set => SetProperty(ref _servicoSelecionado, value); }

        private Servico? _servicoAtual;
        /// <summary>
        /// The object bound to the dialog: a fresh `Servico` for inclusion, a clone for alter and
        /// view, and null once the dialog closes.
        /// </summary>
        public Servico? ServicoAtual { get => _servicoAtual; set => SetProperty(ref _servicoAtual, value); }

        private string _searchText = string.Empty;
        public string SearchText { get => _searchText; set { if (SetProperty(ref _searchText, value)) AtualizarListaFiltrada(); } }

        private bool _isDialogOpen;
        public bool IsDialogOpen { get => _isDialogOpen; set => SetProperty(ref _isDialogOpen, value); }

        private bool _isVisualizando;
        /// <summary>
        /// Marks the dialog as read-only. `Visualizar` sets it together with `IsEdicao`.
        /// </summary>
        public bool IsVisualizando { get => _isVisualizando; set => SetProperty(ref _isVisualizando, value); }

        private bool _isEdicao;
        /// <summary>
        /// Picks the branch in `SalvarAsync`: true updates the existing record by `Id`, false
        /// assigns a new `Id` and inserts.
        /// </summary>
        public bool IsEdicao { get => _isEdicao; set => SetProperty(ref _isEdicao, value); }

        private string _dialogTitulo = string.Empty;
        public string DialogTitulo { get => _dialogTitulo; set => SetProperty(ref _dialogTitulo, value); }

        private string _erroValidacao = string.Empty;
        public string ErroValidacao { get => _erroValidacao; set => SetProperty(ref _erroValidacao, value); }

        public ICommand IncluirCommand { get; }
        public ICommand AlterarCommand { get; }
        public ICommand VisualizarCommand { get; }
        public ICommand SalvarCommand { get; }
        public ICommand CancelarCommand { get; }
        public ICommand AlterarStatusCommand { get; }
        public ICommand ExcluirCommand { get; }
        public ICommand SearchCommand { get; }
        public ICommand VoltarCommand { get; }

        public ServicoViewModel(IServicoRepository servicoRepository)
        {
            _servicoRepository = servicoRepository;

            IncluirCommand = new RelayCommand(_ => Incluir());
            AlterarCommand = new RelayCommand(_ => Alterar(), _ => ServicoSelecionado != null);
            VisualizarCommand = new RelayCommand(_ => Visualizar(), _ => ServicoSelecionado != null);
            SalvarCommand = new AsyncRelayCommand(SalvarAsync);
            CancelarCommand = new RelayCommand(_ => FecharDialog());
            AlterarStatusCommand = new AsyncRelayCommand(AlterarStatusAsync, _ => ServicoSelecionado != null);
            ExcluirCommand = new AsyncRelayCommand(async _ => await ExecutarExcluirAsync(), _ => ServicoSelecionado != null);
            SearchCommand = new RelayCommand(_ => AtualizarListaFiltrada());
            VoltarCommand = new RelayCommand(_ => ExecutarVoltar());

            // The load is started without awaiting it. Load errors are caught and reported inside
            // `CarregarAsync`.
            _ = CarregarAsync();
        }

        public async Task CarregarAsync()
        {
            try
            {
                IsLoading = true;
                LoadingMessage = "Carregando serviços...";
                var lista = await _servicoRepository.ListarPorEmpresa(App.UsuarioLogado?.EmpresaId ?? Guid.Empty);
                // Assigning a new collection goes through the `Servicos` setter, which rebuilds
                // `ServicosFiltrados`.
                Servicos = new ObservableCollection<Servico>(lista.OrderBy(s => s.Nome));
            }
            catch (Exception ex) { MessageService?.ShowError("Erro ao carregar serviços: " + ex.Message, "Erro"); }
            finally { IsLoading = false; }
        }

        private void Incluir()
        {
            // The new service is tied to the user's company. Its `Id` is assigned only when it is
            // saved.
            ServicoAtual = new Servico { EmpresaId = App.UsuarioLogado?.EmpresaId ?? Guid.Empty };
            IsEdicao = false;
            IsVisualizando = false;
            DialogTitulo = "Novo Serviço";
            ErroValidacao = string.Empty;
            IsDialogOpen = true;
        }

        private void Alterar()
        {
            if (ServicoSelecionado == null) return;
            // Working on a clone keeps typing in the dialog from changing the list row. Cancel
            // simply drops the clone.
            ServicoAtual = CloneServico(ServicoSelecionado);
            IsEdicao = true;
            IsVisualizando = false;
            DialogTitulo = "Alterar Serviço";
            ErroValidacao = string.Empty;
            IsDialogOpen = true;
        }

        private void Visualizar()
        {
            if (ServicoSelecionado == null) return;
            ServicoAtual = CloneServico(ServicoSelecionado);
            IsEdicao = true;
            IsVisualizando = true;
            DialogTitulo = "Visualizar Serviço";
            IsDialogOpen = true;
        }

        private async Task SalvarAsync(object? _)
        {
            if (ServicoAtual == null) return;
            ErroValidacao = string.Empty;

            // Name is the only required field. On failure the message goes to `ErroValidacao` and
            // the dialog stays open.
            if (string.IsNullOrWhiteSpace(ServicoAtual.Nome))
            {
                ErroValidacao = "O nome do serviço é obrigatório.";
                return;
            }

            try
            {
                IsLoading = true;
                LoadingMessage = "Salvando...";

                // `Status` is derived from the checkbox before persisting: `IsAtivo` true gives
                // "ativo", false gives "inativo".
                ServicoAtual.Status = ServicoAtual.IsAtivo ? "ativo" : "inativo";

                if (IsEdicao)
                {
                    await _servicoRepository.Atualizar(ServicoAtual);
                    // If no item has this `Id`, `FirstOrDefault` yields null and `IndexOf` returns
                    // -1, so nothing is replaced. Otherwise the saved clone takes the original's
                    // slot, which raises a replace notification.
                    var idx = Servicos.IndexOf(Servicos.FirstOrDefault(s => s.Id == ServicoAtual.Id)!);
                    if (idx >= 0) Servicos[idx] = ServicoAtual;
                }
                else
                {
                    ServicoAtual.Id = Guid.NewGuid();
                    await _servicoRepository.Inserir(ServicoAtual);
                    Servicos.Add(ServicoAtual);
                }

                // Needed because the list was changed in place rather than reassigned; with an
                // active search the filtered snapshot would otherwise miss the change.
                AtualizarListaFiltrada();
                // Clearing `ServicoAtual` here does not affect the list, which still references
                // the saved object.
                FecharDialog();
                MessageService?.ShowSuccess("Serviço salvo com sucesso!", "Sucesso");
            }
            catch (Exception ex) { MessageService?.ShowError("Erro ao salvar serviço: " + ex.Message, "Erro"); }
            finally { IsLoading = false; }
        }

        private async Task AlterarStatusAsync(object? _)
        {
            if (ServicoSelecionado == null) return;
            // Toggles the current state: an active service gives `novoStatus` false and the prompt
            // "inativar".
            bool novoStatus = !ServicoSelecionado.IsAtivo;
            string acao = novoStatus ? "ativar" : "inativar";

            if (!MessageService.Confirm($"Deseja {acao} o serviço '{ServicoSelecionado.Nome}'?", "Confirmar"))
                return;

            try
            {
                IsLoading = true;
                await _servicoRepository.AlterarStatus(ServicoSelecionado.Id, novoStatus);
                // The local item is updated only after the repository call returns, so a thrown
                // error leaves the displayed state untouched.
                ServicoSelecionado.IsAtivo = novoStatus;
                ServicoSelecionado.Status = novoStatus ? "ativo" : "inativo";
                AtualizarListaFiltrada();
            }
            catch (Exception ex) { MessageService?.ShowError("Erro ao alterar status: " + ex.Message, "Erro"); }
            finally { IsLoading = false; }
        }

        private void FecharDialog()
        {
            IsDialogOpen = false;
            ServicoAtual = null;
            ErroValidacao = string.Empty;
        }

        private void AtualizarListaFiltrada()
        {
            // Matching is case-insensitive and ignores surrounding spaces. For example, "  Lav "
            // becomes "lav" and matches a `Nome` of "Lavagem".
            var t = SearchText?.Trim().ToLower() ?? string.Empty;
            var filtrada = string.IsNullOrEmpty(t)
                ? Servicos
                : new ObservableCollection<Servico>(
                    Servicos.Where(s =>
                        s.Nome.ToLower().Contains(t) ||
                        (s.Codigo?.ToLower().Contains(t) ?? false) ||
                        (s.Descricao?.ToLower().Contains(t) ?? false)));
            ServicosFiltrados = filtrada;
        }

        /// <summary>
        /// Field-by-field copy. A property not listed here is left at its default in the copy, and
        /// after an edit is saved that copy replaces the original in the list.
        /// </summary>
        private static Servico CloneServico(Servico src) => new()
        {
            Id = src.Id, EmpresaId = src.EmpresaId, CategoriaId = src.CategoriaId,
            Codigo = src.Codigo, Nome = src.Nome, Descricao = src.Descricao,
            Preco = src.Preco, TempoEstimadoMinutos = src.TempoEstimadoMinutos,
            Status = src.Status, IsAtivo = src.IsAtivo
        };

        private async Task ExecutarExcluirAsync()
        {
            // Captured once, so a selection change during the awaits below cannot switch which
            // service is inactivated or deleted, or which name appears in the messages.
            var servicoAtual = ServicoSelecionado;
            if (servicoAtual == null)
            {
                MessageService.ShowWarning("Selecione um serviço para excluir.", "Aviso");
                return;
            }

            try
            {
                IsLoading = true;
                LoadingMessage = "Verificando vínculos...";

                // Links are checked before any prompt, so the confirmation the user sees matches
                // the action that will run.
                var temVinculos = await _servicoRepository.PossuiVinculos(servicoAtual.Id);

                if (temVinculos)
                {
                    var confirmarInativacao = MessageService.Confirm(
                        $"O serviço '{servicoAtual.Nome}' já foi usado em Ordem(ns) de Serviço e NÃO pode ser excluído fisicamente.\n\n" +
                        "Deseja inativá-lo em vez de excluir?\n\n" +
                        "O serviço continuará visível nos registros históricos, mas não aparecerá mais para novas OS.",
                        "Exclusão não permitida — Inativar?");

                    if (!confirmarInativacao) return;

                    IsLoading = true;
                    LoadingMessage = "Inativando serviço...";
                    await _servicoRepository.AlterarStatus(servicoAtual.Id, false);
                    // Reloads from the repository instead of patching the list. `CarregarAsync`
                    // clears `IsLoading` in its own `finally` before the success message is shown.
                    await CarregarAsync();
                    MessageService.ShowSuccess($"Serviço '{servicoAtual.Nome}' inativado com sucesso.", "Sucesso");
                }
                else
                {
                    var confirmarExclusao = MessageService.Confirm(
                        $"Deseja excluir permanentemente o serviço '{servicoAtual.Nome}'?\n\n⚠ Esta ação é irreversível e não poderá ser desfeita.",
                        "Confirmar Exclusão Permanente");

                    if (!confirmarExclusao) return;

                    IsLoading = true;
                    LoadingMessage = "Excluindo serviço...";
                    // Runs only when no links were found and the user confirmed the irreversible
                    // deletion.
                    await _servicoRepository.ExcluirFisico(servicoAtual.Id);
                    await CarregarAsync();
                    MessageService.ShowSuccess($"Serviço '{servicoAtual.Nome}' excluído permanentemente.", "Sucesso");
                }
            }
            catch (Exception ex)
            {
                MessageService.ShowError("Erro ao excluir serviço: " + ex.Message, "Erro");
            }
            finally
            {
                IsLoading = false;
            }
        }

        private void ExecutarVoltar()
        {
            // Going back is attempted only when navigation history exists; otherwise the command
            // does nothing.
            if (NavigationService.CanGoBack)
                NavigationService.GoBack();
        }
    }
}
