/*
 * Manages the list and edit dialog for access profiles on top of a profile repository. On
 * construction it loads every profile into Perfis, and PerfisFiltrados is rebuilt from Perfis
 * whenever Perfis or SearchText is assigned, and again after each save or delete. Include, edit
 * and view all fill PerfilAtual with a working copy and open the dialog; edit and view first load
 * that profile's permissions and pad them with the module catalog. Saving validates the copy,
 * checks for a duplicate name, then inserts or updates according to IsIncluindo and puts the
 * result back into Perfis. Deleting is refused while users are linked to the profile, and
 * otherwise asks for confirmation first.
 */
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Repositories.Cadastros;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace ERP.Virtual.ViewModels.Cadastros
{
    public class PerfilAcessoViewModel : BaseViewModel
    {
        private readonly IPerfilAcessoRepository _repo;
        /// <summary>
        /// Full set of profiles from the repository. The grid shows _perfisFiltrados, which is
        /// rebuilt from this collection.
        /// </summary>
        private ObservableCollection<PerfilAcesso> _perfis = new();
        private ObservableCollection<PerfilAcesso> _perfisFiltrados = new();
        /// <summary>
        /// Row picked in the list, as opposed to _perfilAtual, the separate copy the dialog edits.
        /// </summary>
        private PerfilAcesso? _perfilSelecionado;
        private PerfilAcesso? _perfilAtual;
        private string _searchText = string.Empty;
        private bool _isDialogOpen;
        /// <summary>
        /// Chooses between insert and update in SalvarAsync, and whether NomeExiste receives an Id.
        /// </summary>
        private bool _isIncluindo;
        private bool _isVisualizando;
        private string _dialogTitle = string.Empty;
        private string _statusMessage = string.Empty;
        private bool _isStatusError;

        // ─── Propriedades ──────────────────────────────────────────────
        public ObservableCollection<PerfilAcesso> Perfis
        {
            get => _perfis;
            // Only a real change to the collection reference refilters. Insert and Remove on the
            // same collection do not, so the save and delete paths call AtualizarListaFiltrada
            // themselves.
            set { if (SetProperty(ref _perfis, value)) AtualizarListaFiltrada(); }
        }

        public ObservableCollection<PerfilAcesso> PerfisFiltrados
        {
            get => _perfisFiltrados;
            set => SetProperty(ref _perfisFiltrados, value);
        }

        public PerfilAcesso? PerfilSelecionado
        {
            get => _perfilSelecionado;
            set => SetProperty(ref _perfilSelecionado, value);
        }

        public PerfilAcesso? PerfilAtual
        {
            get => _perfilAtual;
            set => SetProperty(ref _perfilAtual, value);
        }

        public string SearchText
        {
            get => _searchText;
            set { if (SetProperty(ref _searchText, value)) AtualizarListaFiltrada(); }
        }

        public bool IsDialogOpen
        {
            get => _isDialogOpen;
            set => SetProperty(ref _isDialogOpen, value);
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

        public string DialogTitle
        {
            get => _dialogTitle;
            set => SetProperty(ref _dialogTitle, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public bool IsStatusError
        {
            get => _isStatusError;
            set => SetProperty(ref _isStatusError, value);
        }

        // ─── Commands ──────────────────────────────────────────────────
        public ICommand IncluirCommand { get; }
        public ICommand AlterarCommand { get; }
        public ICommand VisualizarCommand { get; }
        public ICommand ExcluirCommand { get; }
        public ICommand SearchCommand { get; }
        public ICommand SalvarCommand { get; }
        public ICommand CancelarCommand { get; }
        public ICommand ToggleStatusCommand { get; }
        public ICommand MarcarTudoCommand { get; }
        public ICommand VoltarMenuCommand { get; }
        // ─── Construtor ───────────────────────────────────────────────
        public PerfilAcessoViewModel(IPerfilAcessoRepository repo)
        {
            _repo = repo;

            // Edit, view and delete need a selected row and a closed dialog. Save is disabled
            // while only viewing.
            IncluirCommand = new RelayCommand(_ => AbrirIncluir(), _ => !IsDialogOpen);
            AlterarCommand = new RelayCommand(_ => AbrirAlterar(), _ => PerfilSelecionado != null && !IsDialogOpen);
            VisualizarCommand = new RelayCommand(_ => AbrirVisualizar(), _ => PerfilSelecionado != null && !IsDialogOpen);
            ExcluirCommand = new RelayCommand(async _ => await ExcluirAsync(), _ => PerfilSelecionado != null && !IsDialogOpen);
            SearchCommand = new RelayCommand(_ => AtualizarListaFiltrada());
            SalvarCommand = new RelayCommand(async _ => await SalvarAsync(), _ => !IsVisualizando);
            CancelarCommand = new RelayCommand(_ => FecharDialog());
            ToggleStatusCommand = new RelayCommand(param => ToggleStatus(param as PerfilAcesso));
            MarcarTudoCommand = new RelayCommand(param => MarcarTudo(param));
            // Returns to the previous page when navigation history exists, and otherwise goes to
            // the dashboard.
            VoltarMenuCommand = new RelayCommand(_ =>
            {
                if (NavigationService.CanGoBack) NavigationService.GoBack();
                else NavigationService.NavigateTo<DashboardViewModel>();
            });

            // Fire-and-forget: the constructor returns before the list arrives, and Perfis is
            // filled when the load completes.
            _ = CarregarAsync();
        }

        // ─── Métodos ──────────────────────────────────────────────────
        private async Task CarregarAsync()
        {
            await ExecuteAsync(async () =>
            {
                var dados = await _repo.ListarTodos();
                Perfis = new ObservableCollection<PerfilAcesso>(dados);
            }, "Carregando perfis...");
        }

        private void AtualizarListaFiltrada()
        {
            // An empty or whitespace-only search shows every profile as a new copy of Perfis.
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                PerfisFiltrados = new ObservableCollection<PerfilAcesso>(Perfis);
                return;
            }

            // Case-insensitive match on name, description (a null description never matches) or
            // code. For example, "adm" matches the name "Administrador", and "1" matches code 12.
            var texto = SearchText.ToLowerInvariant();
            PerfisFiltrados = new ObservableCollection<PerfilAcesso>(
                Perfis.Where(p =>
                    p.Nome.ToLowerInvariant().Contains(texto) ||
                    (p.Descricao?.ToLowerInvariant().Contains(texto) ?? false) ||
                    p.Codigo.ToString().Contains(texto)));
        }

        /// <summary>
        /// Gives the dialog a fresh profile with every catalog module already present, so no
        /// permissions need to be loaded.
        /// </summary>
        private void AbrirIncluir()
        {
            DialogTitle = "Novo Perfil de Acesso";
            IsIncluindo = true;
            IsVisualizando = false;
            PerfilAtual = CriarNovoPerfil();
            IsDialogOpen = true;
        }

        /// <summary>
        /// Runs as async void from the command, so the dialog opens only after permissions arrive;
        /// exceptions here do not pass through ExecuteAsync and are caught and shown locally.
        /// </summary>
        private async void AbrirAlterar()
        {
            if (PerfilSelecionado == null) return;
            DialogTitle = "Alterar Perfil de Acesso";
            IsIncluindo = false;
            IsVisualizando = false;
            PerfilAtual = ClonarPerfil(PerfilSelecionado);
            try
            {
                await CarregarPermissoesAsync(PerfilAtual);
            }
            catch (Exception ex)
            {
                PerfilAtual = null;
                MessageService.ShowWarning($"Não foi possível carregar as permissões do perfil.\n{ex.Message}", "Aviso");
                return;
            }
            // The permissions list was replaced on the instance already held by PerfilAtual, so
            // the property is raised again to let bindings re-read it before the dialog opens.
            OnPropertyChanged(nameof(PerfilAtual));
            IsDialogOpen = true;
        }

        /// <summary>
        /// Follows the same steps as AbrirAlterar, but sets IsVisualizando, which disables
        /// SalvarCommand. On a load failure it also clears PerfilAtual and leaves the dialog
        /// closed.
        /// </summary>
        private async void AbrirVisualizar()
        {
            if (PerfilSelecionado == null) return;
            DialogTitle = "Visualizar Perfil de Acesso";
            IsIncluindo = false;
            IsVisualizando = true;
            PerfilAtual = ClonarPerfil(PerfilSelecionado);
            try
            {
                await CarregarPermissoesAsync(PerfilAtual);
            }
            catch (Exception ex)
            {
                PerfilAtual = null;
                MessageService.ShowWarning($"Não foi possível carregar as permissões do perfil.\n{ex.Message}", "Aviso");
                return;
            }
            OnPropertyChanged(nameof(PerfilAtual));
            IsDialogOpen = true;
        }

        private async Task CarregarPermissoesAsync(PerfilAcesso perfil)
        {
            // A profile without an Id gets no lookup, and its Permissoes are left as they are.
            if (perfil.Id == Guid.Empty) return;
            var permissoes = new List<PerfilPermissao>(
                await _repo.ListarPermissoes(perfil.Id));

            // Completa módulos faltantes do catálogo
            foreach (var (modulo, icone, _) in ModulosCatalogo.Todos)
            {
                // Adds an empty permission for each catalog module the stored list lacks. For
                // example, with three catalog modules and one stored row, two rows are appended.
                // Stored rows for modules outside the catalog are kept.
                if (!permissoes.Any(p => p.Modulo == modulo))
                {
                    permissoes.Add(new PerfilPermissao
                    {
                        PerfilId = perfil.Id,
                        Modulo = modulo,
                        ModuloIcone = icone
                    });
                }
            }

            perfil.Permissoes = permissoes;
        }

        private async Task SalvarAsync()
        {
            if (PerfilAtual == null) return;

            // Clears any earlier message, so an error left from a previous attempt disappears once
            // this one passes.
            StatusMessage = string.Empty;
            var (valido, erro) = PerfilAtual.Validar();
            if (!valido)
            {
                IsStatusError = true;
                StatusMessage = erro;
                return;
            }

            // Verifica nome duplicado
            if (await _repo.NomeExiste(PerfilAtual.Nome, IsIncluindo ? null : PerfilAtual.Id))
            {
                IsStatusError = true;
                StatusMessage = "Já existe um perfil com este nome.";
                return;
            }

            await ExecuteAsync(async () =>
            {
                PerfilAtual!.CriadoPor = App.UsuarioLogado?.Login;
                if (IsIncluindo)
                {
                    // The code is taken from the repository only at insert time, so a new profile
                    // has no code while the dialog is open.
                    PerfilAtual.Codigo = await _repo.ObterProximoCodigo();
                    await _repo.Inserir(PerfilAtual);
                    // The new profile goes to the top of the full list. The filter is rebuilt
                    // below, so it appears in the grid only if it matches the current search.
                    Perfis.Insert(0, PerfilAtual);
                    MessageService.ShowSuccess($"Perfil \"{PerfilAtual.Nome}\" incluído com sucesso!", "Sucesso");
                }
                else
                {
                    await _repo.Atualizar(PerfilAtual);
                    // If the Id is not in Perfis, FirstOrDefault yields null, IndexOf returns -1
                    // and the list is left unchanged. Otherwise the edited copy replaces the
                    // original instance.
                    var idx = Perfis.IndexOf(Perfis.FirstOrDefault(p => p.Id == PerfilAtual.Id)!);
                    if (idx >= 0) Perfis[idx] = PerfilAtual;
                    MessageService.ShowSuccess($"Perfil \"{PerfilAtual.Nome}\" atualizado com sucesso!", "Sucesso");
                }

                AtualizarListaFiltrada();
                // Closing the dialog runs only after a successful save, because the dialog is
                // closed inside the ExecuteAsync body.
                FecharDialog();
            }, "Salvando perfil...");
        }

        private async Task ExcluirAsync()
        {
            if (PerfilSelecionado == null) return;

            // This check runs before the confirmation prompt, so a profile that cannot be deleted
            // never asks the user to confirm.
            if (await _repo.PossuiUsuariosVinculados(PerfilSelecionado.Id))
            {
                MessageService.ShowWarning(
                    "Este perfil não pode ser excluído pois possui usuários vinculados.\n" +
                    "Inative o perfil ou remova os usuários antes de excluir.",
                    "Aviso");
                return;
            }

            if (!MessageService.Confirm(
                $"Confirma a exclusão do perfil \"{PerfilSelecionado.Nome}\"?\nEsta ação não poderá ser desfeita.",
                "Confirmar"))
                return;

            await ExecuteAsync(async () =>
            {
                await _repo.Excluir(PerfilSelecionado.Id);
                // The row is removed from the full list and the filter is rebuilt. Clearing the
                // selection afterwards disables edit, view and delete until another row is picked.
                Perfis.Remove(PerfilSelecionado);
                AtualizarListaFiltrada();
                PerfilSelecionado = null;
                MessageService.ShowSuccess("Perfil excluído com sucesso!", "Sucesso");
            }, "Excluindo perfil...");
        }

        /// <summary>
        /// Flips IsAtivo on the instance that was passed in, without any repository call.
        /// </summary>
        private void ToggleStatus(PerfilAcesso? perfil)
        {
            if (perfil == null) return;
            perfil.IsAtivo = !perfil.IsAtivo;
        }

        private void MarcarTudo(object? param)
        {
            if (param is not PerfilPermissao permissao) return;
            permissao.TodosPermitidos = !permissao.TodosPermitidos;
        }

        /// <summary>
        /// Serves both cancel and a successful save. Dropping PerfilAtual discards any unsaved
        /// edits to the working copy.
        /// </summary>
        private void FecharDialog()
        {
            IsDialogOpen = false;
            PerfilAtual = null;
            StatusMessage = string.Empty;
        }

        // ─── Factories ────────────────────────────────────────────────
        private PerfilAcesso CriarNovoPerfil()
        {
            var perfil = new PerfilAcesso
            {
                Id = Guid.NewGuid(),
                EmpresaId = App.UsuarioLogado?.EmpresaId ?? App.EmpresaAtual?.Id ?? Guid.Empty,
                IsAtivo = true,
            };

            // Pré-popula Permissoes com todos os módulos do catálogo
            foreach (var (modulo, icone, _) in ModulosCatalogo.Todos)
                perfil.Permissoes.Add(new PerfilPermissao
                {
                    PerfilId = perfil.Id,
                    Modulo = modulo,
                    ModuloIcone = icone
                });

            return perfil;
        }

        /// <summary>
        /// Copies the profile's fields but not Permissoes, which callers load afterwards. Edits in
        /// the dialog therefore leave the list row untouched until a save replaces it.
        /// </summary>
        private static PerfilAcesso ClonarPerfil(PerfilAcesso src) => new()
        {
            Id = src.Id,
            Codigo = src.Codigo,
            EmpresaId = src.EmpresaId,
            Nome = src.Nome,
            Descricao = src.Descricao,
            IsAdmin = src.IsAdmin,
            IsAtivo = src.IsAtivo,
            Status = src.Status,
            CriadoPor = src.CriadoPor,
            AlteradoPor = src.AlteradoPor,
            CreatedAt = src.CreatedAt,
            UpdatedAt = src.UpdatedAt
        };
    }
}
