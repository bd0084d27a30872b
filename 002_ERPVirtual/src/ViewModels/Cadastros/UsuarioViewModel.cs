/*
 * Drives the user registration screen. It loads the active access profiles and all users from the
 * repositories, and keeps a text-filtered copy of the user list for the grid. One shared dialog
 * serves four modes: include, alter, view and the logged user's own profile. Each mode puts a new
 * or cloned Usuario into UsuarioAtual, sets the mode flags and lines the profile combobox up with
 * it. Saving validates the user, checks duplicates, the license limit and open service orders,
 * hashes passwords with BCrypt, then inserts or updates and reloads the list. Delete and status
 * toggle act on the grid row objects directly, and delete falls back to inactivation when the user
 * has linked records.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Services;

namespace ERP.Virtual.ViewModels.Cadastros
{
    /// <summary>
    /// ViewModel para gerenciamento de usuários do sistema
    /// </summary>
    public class UsuarioViewModel : BaseViewModel
    {
        #region Private Fields
        /// <summary>
        /// Repositories and the limit service are resolved through App.GetService in the
        /// parameterless constructor and are never reassigned afterwards.
        /// </summary>
        private readonly IUsuarioRepository _usuarioRepository;
        private readonly IPerfilAcessoRepository _perfilAcessoRepository;
        private readonly ILimiteUsuariosService _limiteUsuariosService;

        /// <summary>
        /// _usuarios holds the full list from the last load and _usuariosFiltrados is what the grid
        /// shows. Both are replaced with new collections on each change rather than edited in
        /// place.
        /// </summary>
        private ObservableCollection<Usuario> _usuarios = new();
        private ObservableCollection<Usuario> _usuariosFiltrados = new();
        /// <summary>
        /// _usuarioSelecionado is the grid row object itself. _usuarioAtual is the dialog's working
        /// copy: a new instance when including and a clone when altering or viewing. Dialog edits
        /// therefore reach the grid only through save and reload.
        /// </summary>
        private Usuario? _usuarioSelecionado;
        private Usuario? _usuarioAtual;
        private string _searchText = string.Empty;
        /// <summary>
        /// The mode flags _isIncluindo, _isVisualizando and _isAutoEdicao are each set by every
        /// dialog opener and cleared together by FecharDialog.
        /// </summary>
        private bool _isDialogOpen;
        private bool _isIncluindo;
        private bool _isVisualizando;
        private bool _isAutoEdicao;
        private string _dialogTitle = string.Empty;
        private string _dialogIcon = string.Empty;
        /// <summary>
        /// Filled by CarregarPerfisAsync with profiles whose Status is exactly "ativo", sorted by
        /// Nome.
        /// </summary>
        private ObservableCollection<PerfilAcesso> _perfisDisponiveis = new();
        private PerfilAcesso? _perfilSelecionado;
        #endregion

        #region Properties

        /// <summary>
        /// Lista completa de usuários
        /// </summary>
        public ObservableCollection<Usuario> Usuarios
        {
            get => _usuarios;
            set
            {
                // Only when SetProperty reports a change is the filtered list rebuilt, so a fresh
                // load keeps the current search text applied.
                if (SetProperty(ref _usuarios, value))
                {
                    AtualizarListaFiltrada();
                }
            }
        }

        /// <summary>
        /// Lista de usuários filtrada para exibição
        /// </summary>
        public ObservableCollection<Usuario> UsuariosFiltrados
        {
            get => _usuariosFiltrados;
            set => SetProperty(ref _usuariosFiltrados, value);
        }

        /// <summary>
        /// Usuário selecionado na grid
        /// </summary>
        public Usuario? UsuarioSelecionado
        {
            get => _usuarioSelecionado;
            set => SetProperty(ref _usuarioSelecionado, value);
        }

        /// <summary>
        /// Usuário em edição/inclusão
        /// </summary>
        public Usuario? UsuarioAtual
        {
            get => _usuarioAtual;
            set => SetProperty(ref _usuarioAtual, value);
        }

        /// <summary>
        /// Texto de pesquisa
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                // Filtering runs whenever SearchText changes, not only when SearchCommand fires.
                if (SetProperty(ref _searchText, value))
                {
                    AtualizarListaFiltrada();
                }
            }
        }

        /// <summary>
        /// Controla se o dialog está aberto
        /// </summary>
        public bool IsDialogOpen
        {
            get => _isDialogOpen;
            set => SetProperty(ref _isDialogOpen, value);
        }

        /// <summary>
        /// Indica se está incluindo (true) ou alterando (false)
        /// </summary>
        public bool IsIncluindo
        {
            get => _isIncluindo;
            set => SetProperty(ref _isIncluindo, value);
        }

        /// <summary>
        /// Indica se está visualizando (true)
        /// </summary>
        public bool IsVisualizando
        {
            get => _isVisualizando;
            set
            {
                // PodeEditarPermissoes is computed from two flags, so its change notification must
                // be raised by hand from each flag's setter.
                if (SetProperty(ref _isVisualizando, value))
                {
                    OnPropertyChanged(nameof(PodeEditarPermissoes));
                }
            }
        }

        /// <summary>
        /// Indica se está editando o próprio perfil (Meu Perfil) — não pode alterar perfil nem permissões
        /// </summary>
        public bool IsAutoEdicao
        {
            get => _isAutoEdicao;
            set
            {
                // Same reason as in IsVisualizando: the computed PodeEditarPermissoes also reads
                // this flag.
                if (SetProperty(ref _isAutoEdicao, value))
                {
                    OnPropertyChanged(nameof(PodeEditarPermissoes));
                }
            }
        }

        /// <summary>
        /// Indica se o usuário pode editar permissões/perfil (false quando visualizando ou editando o próprio perfil)
        /// </summary>
        public bool PodeEditarPermissoes => !IsVisualizando && !IsAutoEdicao;

        /// <summary>
        /// Título do dialog (Incluir/Alterar/Visualizar Usuário)
        /// </summary>
        public string DialogTitle
        {
            get => _dialogTitle;
            set => SetProperty(ref _dialogTitle, value);
        }

        /// <summary>
        /// Ícone do dialog
        /// </summary>
        public string DialogIcon
        {
            get => _dialogIcon;
            set => SetProperty(ref _dialogIcon, value);
        }

        /// <summary>
        /// Lista de perfis de acesso disponíveis para seleção
        /// </summary>
        public ObservableCollection<PerfilAcesso> PerfisDisponiveis
        {
            get => _perfisDisponiveis;
            set => SetProperty(ref _perfisDisponiveis, value);
        }

        /// <summary>
        /// Perfil de acesso selecionado no combobox
        /// </summary>
        public PerfilAcesso? PerfilSelecionado
        {
            get => _perfilSelecionado;
            set
            {
                // Picking a profile writes its Id into the working user, and picking null clears
                // PerfilId. SincronizarPerfilSelecionado writes the backing field instead, so
                // loading a user into the dialog does not come back through here.
                if (SetProperty(ref _perfilSelecionado, value))
                {
                    // With no working user, as after FecharDialog clears it, the selection is
                    // stored but nothing is written.
                    if (UsuarioAtual != null)
                    {
                        UsuarioAtual.PerfilId = value?.Id;
                    }
                }
            }
        }

        #endregion

        #region Commands

        public ICommand IncluirCommand { get; }
        public ICommand AlterarCommand { get; }
        public ICommand VisualizarCommand { get; }
        public ICommand SalvarCommand { get; }
        public ICommand CancelarCommand { get; }
        public ICommand FecharDialogCommand { get; }
        public ICommand VoltarCommand { get; }
        public ICommand SearchCommand { get; }
        public ICommand AlternarStatusCommand { get; }
        public ICommand ExcluirCommand { get; }
        public ICommand ResetarSenhaCommand { get; }

        #endregion

        #region Constructor

        /// <summary>
        /// The constructor starts CarregarDadosAsync without awaiting it, so it returns while the
        /// lists are still empty; they fill in when the tasks finish. The loaders catch their own
        /// errors, so nothing is lost in the discarded task.
        /// </summary>
        public UsuarioViewModel()
        {
            _usuarioRepository = App.GetService<IUsuarioRepository>();
            _perfilAcessoRepository = App.GetService<IPerfilAcessoRepository>();
            _limiteUsuariosService = App.GetService<ILimiteUsuariosService>();

            // Inicializar Commands
            IncluirCommand = new RelayCommand(async _ => await ExecutarIncluirAsync());
            // Alterar, Visualizar and ResetarSenha share the same CanExecute rule: a row must be
            // selected in the grid.
            AlterarCommand = new RelayCommand(_ => ExecutarAlterar(), _ => PodeAlterar());
            VisualizarCommand = new RelayCommand(_ => ExecutarVisualizar(), _ => PodeVisualizar());
            SalvarCommand = new RelayCommand(async _ => await ExecutarSalvarAsync());
            CancelarCommand = new RelayCommand(_ => ExecutarCancelar());
            FecharDialogCommand = new RelayCommand(_ => FecharDialog());
            VoltarCommand = new RelayCommand(_ => ExecutarVoltar());
            SearchCommand = new RelayCommand(_ => ExecutarPesquisa());
            // The status toggle receives the row's Usuario as its parameter. Any other parameter
            // type becomes null through the as cast, and ExecutarAlternarStatusAsync then returns
            // without doing anything.
            AlternarStatusCommand = new RelayCommand(async param => await ExecutarAlternarStatusAsync(param as Usuario));
            // Delete is allowed either with a Usuario parameter or, without one, with a grid
            // selection. This matches the fallback inside ExecutarExcluirAsync.
            ExcluirCommand = new RelayCommand(async param => await ExecutarExcluirAsync(param as Usuario),
                param => param is Usuario || UsuarioSelecionado != null);
            ResetarSenhaCommand = new RelayCommand(param => ExecutarResetarSenha(param as Usuario), _ => PodeResetarSenha());

            // Carregar dados iniciais
            _ = CarregarDadosAsync();
        }

        #endregion

        #region Carregamento de Dados

        /// <summary>
        /// Carrega todos os dados iniciais (perfis e usuários)
        /// </summary>
        private async Task CarregarDadosAsync()
        {
            // Profiles load before users, so PerfisDisponiveis is usually filled before the first
            // dialog opens and calls SincronizarPerfilSelecionado.
            await CarregarPerfisAsync();
            await CarregarUsuariosAsync();
        }

        /// <summary>
        /// Carrega lista de perfis de acesso ativos para o combobox
        /// </summary>
        private async Task CarregarPerfisAsync()
        {
            try
            {
                // The status test here is exact and case-sensitive against "ativo", unlike the
                // user load, which lowercases first.
                var perfis = await _perfilAcessoRepository.ListarTodos();
                PerfisDisponiveis = new ObservableCollection<PerfilAcesso>(
                    perfis.Where(p => p.Status == "ativo").OrderBy(p => p.Nome)
                );
                
            }
            catch (Exception ex)
            {
                // On failure an error is shown and PerfisDisponiveis keeps its previous contents.
                // AbrirMeuPerfilAsync retries when the collection is empty.
                MessageService.ShowError($"Erro ao carregar perfis: {ex.Message}", "Erro");
            }
        }

        /// <summary>
        /// Carrega a lista de usuários
        /// </summary>
        private async Task CarregarUsuariosAsync()
        {
            try
            {
                // IsLoading and LoadingMessage come from BaseViewModel and drive the busy
                // indicator. The finally block clears IsLoading even when loading fails.
                IsLoading = true;
                LoadingMessage = "Carregando usuários...";

                var usuarios = await _usuarioRepository.ListarTodos();
                // IsAtivo is rebuilt from Status on every load, ignoring case: "Ativo" gives true,
                // while "inativo" or a null Status gives false. The lambda changes the
                // repository's objects before wrapping them.
                Usuarios = new ObservableCollection<Usuario>(usuarios.Select(u => { u.IsAtivo = u.Status?.ToLower() == "ativo"; return u; }));
            }
            catch (Exception ex)
            {
                MessageService.ShowError($"Erro ao carregar usuários: {ex.Message}", "Erro");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Atualiza a lista filtrada baseada no texto de pesquisa
        /// </summary>
        private void AtualizarListaFiltrada()
        {
            // Handles a null assigned through the Usuarios setter by showing an empty grid.
            if (Usuarios == null)
            {
                UsuariosFiltrados = new ObservableCollection<Usuario>();
                return;
            }

            // An empty or whitespace-only search shows every user, in a new collection that copies
            // the full list.
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                UsuariosFiltrados = new ObservableCollection<Usuario>(Usuarios);
            }
            else
            {
                // The text is lowercased and trimmed once, so every comparison below uses the same
                // normalized form.
                var searchLower = SearchText.ToLower().Trim();
                
                // Tenta converter o texto de pesquisa para número (para buscar por código)
                int.TryParse(searchLower, out int codigoPesquisa);
                
                // A user matches when Nome, Login or Email contains the text, when Codigo equals
                // the parsed number, or when Codigo's digits contain the text. Searching "12"
                // matches codes 12, 112 and 120. Searching "0" parses to 0, so the equality test
                // is skipped, but code 10 still matches through the contains test. A null Nome,
                // Login or Email counts as no match.
                var filtrados = Usuarios
                    .Where(u =>
                        (u.Nome?.ToLower().Contains(searchLower) ?? false) ||
                        (u.Login?.ToLower().Contains(searchLower) ?? false) ||
                        (u.Email?.ToLower().Contains(searchLower) ?? false) ||
                        (codigoPesquisa > 0 && u.Codigo == codigoPesquisa) ||
                        u.Codigo.ToString().Contains(searchLower))
                    .ToList();

                // Assigning a new collection raises the change notification for UsuariosFiltrados,
                // so the grid rebinds.
                UsuariosFiltrados = new ObservableCollection<Usuario>(filtrados);
            }
        }

        #endregion

        #region CRUD Operations

        /// <summary>
        /// Inicia a inclusão de um novo usuário
        /// </summary>
        private async Task ExecutarIncluirAsync()
        {
            // The company comes from the logged user or, failing that, from EmpresaAtualId.
            // Guid.Empty skips the license check completely.
            var empresaId = App.UsuarioLogado?.EmpresaId ?? EmpresaAtualId;
            if (empresaId != Guid.Empty)
            {
                // The limit is checked before opening the dialog so the user is not left filling a
                // form that cannot be saved. ExecutarSalvarAsync checks again right before
                // inserting.
                var limite = await _limiteUsuariosService.VerificarAsync(empresaId);
                if (!limite.Permitido)
                {
                    MessageService.ShowWarning(
                        $"Limite de {limite.Limite} usuário(s) ativo(s) atingido para sua licença. " +
                        "Inative um usuário existente ou entre em contato com a Exemplo Sistemas para fazer upgrade do seu plano.",
                        "Aviso");
                    return;
                }
            }

            // Id stays Guid.Empty until the save assigns a new Guid. Unlike the limit check above,
            // EmpresaId here has no EmpresaAtualId fallback.
            UsuarioAtual = new Usuario
            {
                Id = Guid.Empty,
                EmpresaId = App.UsuarioLogado?.EmpresaId ?? Guid.Empty,
                Status = "ativo",
                IsAtivo = true,
                DataNascimento = null,
                DataAdmissao = null,
                Nacionalidade = "Brasileiro(a)",
                Pais = "Brasil"
            };
            // This clears the combobox, and because UsuarioAtual is already the new user, the
            // setter also writes a null PerfilId onto it.
            PerfilSelecionado = null;
            DialogTitle = "Incluir Usuário";
            DialogIcon = "AccountPlus";
            IsIncluindo = true;
            IsVisualizando = false;
            IsAutoEdicao = false;
            // IsDialogOpen is set last, after the working user, title, icon and flags, so the
            // dialog opens with all of them already in place.
            IsDialogOpen = true;
        }

        /// <summary>
        /// Verifica se pode alterar
        /// </summary>
        private bool PodeAlterar()
        {
            // The same rule is used by PodeVisualizar and PodeResetarSenha.
            return UsuarioSelecionado != null;
        }

        /// <summary>
        /// Inicia a alteração do usuário selecionado
        /// </summary>
        private void ExecutarAlterar()
        {
            // Repeats the CanExecute rule, so a call without a selection shows a warning instead
            // of cloning null.
            if (UsuarioSelecionado == null)
            {
                MessageService.ShowWarning("Selecione um usuário para alterar.", "Aviso");
                return;
            }

            // Cria uma cópia para edição
            UsuarioAtual = ClonarUsuario(UsuarioSelecionado);
            DialogTitle = "Alterar Usuário";
            DialogIcon = "AccountEdit";
            IsIncluindo = false;
            IsVisualizando = false;
            IsAutoEdicao = false;
            // Must run after UsuarioAtual is set, because it reads UsuarioAtual.PerfilId to pick
            // the combobox item.
            SincronizarPerfilSelecionado();
            IsDialogOpen = true;
        }

        /// <summary>
        /// Abre o perfil do usuário logado para edição (dados pessoais apenas, sem permissões/perfil)
        /// Garante que o usuário possa sempre atualizar sua própria senha e dados cadastrais,
        /// mesmo que esteja com erro de sincronização.
        /// </summary>
        public async Task AbrirMeuPerfilAsync()
        {
            // A missing user and Guid.Empty are both rejected before the Id is read below.
            if (App.UsuarioLogado?.Id == null || App.UsuarioLogado.Id == Guid.Empty)
            {
                // Without a logged user Id there is nothing to load, so the dialog is not opened.
                MessageService.ShowWarning("Não foi possível identificar o usuário logado.", "Aviso");
                return;
            }

            // An empty profile list, whether the initial load has not finished or failed, is
            // reloaded here so the sync below can find the user's profile.
            if (PerfisDisponiveis.Count == 0)
            {
                await CarregarPerfisAsync();
            }

            // Sempre busca dados frescos do banco para garantir sincronização
            var usuarioFresco = await _usuarioRepository.BuscarPorId(App.UsuarioLogado.Id);
            if (usuarioFresco == null)
            {
                // The stored record is required here; the cached grid row is never used as a
                // fallback for the own-profile dialog.
                MessageService.ShowWarning("Não foi possível carregar os dados do usuário logado.", "Aviso");
                return;
            }

            // Atualiza objeto em memória com dados do banco (corrige problema de sincronização)
            UsuarioAtual = ClonarUsuario(usuarioFresco);
            DialogTitle = "Meu Perfil";
            DialogIcon = "Account";
            IsIncluindo = false;
            IsVisualizando = false;
            // IsAutoEdicao makes PodeEditarPermissoes false, and ExecutarSalvarAsync restores the
            // protected fields from the database before saving.
            IsAutoEdicao = true;
            SincronizarPerfilSelecionado();
            IsDialogOpen = true;
        }

      
        /// <summary>
        /// Verifica se pode visualizar
        /// </summary>
        private bool PodeVisualizar()
        {
            return UsuarioSelecionado != null;
        }

        /// <summary>
        /// Visualiza o usuário selecionado
        /// </summary>
        private void ExecutarVisualizar()
        {
            if (UsuarioSelecionado == null)
            {
                // Same guard as ExecutarAlterar: a call without a selection only shows a warning.
                MessageService.ShowWarning("Selecione um usuário para visualizar.", "Aviso");
                return;
            }

            // Viewing also works on a clone, so the read-only dialog never holds the grid row
            // object itself.
            UsuarioAtual = ClonarUsuario(UsuarioSelecionado);
            DialogTitle = "Visualizar Usuário";
            DialogIcon = "AccountEye";
            IsIncluindo = false;
            // IsVisualizando disables permission editing and lets Cancelar close without asking
            // for confirmation.
            IsVisualizando = true;
            IsAutoEdicao = false;
            SincronizarPerfilSelecionado();
            IsDialogOpen = true;
        }

        /// <summary>
        /// Sincroniza o perfil selecionado com base no PerfilId do usuário atual
        /// </summary>
        private void SincronizarPerfilSelecionado()
        {
            // A null PerfilId, or Guid.Empty, means no profile, so the combobox is cleared.
            if (UsuarioAtual?.PerfilId == null || UsuarioAtual.PerfilId == Guid.Empty)
            {
                _perfilSelecionado = null;
                // The backing field is written and the notification raised by hand, bypassing the
                // setter so UsuarioAtual.PerfilId is not rewritten.
                OnPropertyChanged(nameof(PerfilSelecionado));
                return;
            }

            // A PerfilId missing from PerfisDisponiveis, such as an inactive profile, leaves the
            // selection null while PerfilId keeps its value. The save only overwrites PerfilId
            // when a profile is selected.
            _perfilSelecionado = PerfisDisponiveis.FirstOrDefault(p => p.Id == UsuarioAtual.PerfilId);
            OnPropertyChanged(nameof(PerfilSelecionado));
        }

        /// <summary>
        /// Cria uma cópia do usuário para edição (sem modificar o original)
        /// </summary>
        private Usuario ClonarUsuario(Usuario original)
        {
            // Copies each listed property into a new instance, so dialog edits do not touch the
            // grid row. Any Usuario property not listed starts at its default in the copy. A
            // Guid.Empty PerfilId becomes null. Senha is copied as stored, so an existing hash is
            // recognized at save by its "$2" prefix and left as it is.
            return new Usuario
            {
                Id = original.Id,
                Codigo = original.Codigo,
                EmpresaId = original.EmpresaId,
                PerfilId = original.PerfilId == Guid.Empty ? null : original.PerfilId,
                Nome = original.Nome,
                Login = original.Login,
                Senha = original.Senha,
                Email = original.Email,
                CpfCnpj = original.CpfCnpj,
                Rg = original.Rg,
                OrgaoEmissor = original.OrgaoEmissor,
                RgUf = original.RgUf,
                DataNascimento = original.DataNascimento,
                Sexo = original.Sexo,
                EstadoCivil = original.EstadoCivil,
                Nacionalidade = original.Nacionalidade,
                Naturalidade = original.Naturalidade,
                NomeMae = original.NomeMae,
                NomePai = original.NomePai,
                Telefone = original.Telefone,
                Celular = original.Celular,
                Ramal = original.Ramal,
                Cep = original.Cep,
                Logradouro = original.Logradouro,
                Numero = original.Numero,
                Complemento = original.Complemento,
                Bairro = original.Bairro,
                Cidade = original.Cidade,
                Uf = original.Uf,
                Pais = original.Pais,
                Cargo = original.Cargo,
                Departamento = original.Departamento,
                Matricula = original.Matricula,
                DataAdmissao = original.DataAdmissao,
                DataDemissao = original.DataDemissao,
                AvatarUrl = original.AvatarUrl,
                FotoUrl = original.FotoUrl,
                AssinaturaUrl = original.AssinaturaUrl,
                Observacoes = original.Observacoes,
                IsOwner = original.IsOwner,
                IsAtivo = original.IsAtivo,
                Status = original.Status,
                TentativasLogin = original.TentativasLogin,
                BloqueadoAte = original.BloqueadoAte,
                UltimoAcesso = original.UltimoAcesso,
                UltimoLogin = original.UltimoLogin,
                DeveAlterarSenha = original.DeveAlterarSenha,
                EhTecnico = original.EhTecnico,
                CreatedAt = original.CreatedAt,
                UpdatedAt = original.UpdatedAt,
                DataCriacao = original.DataCriacao,
                DataAtualizacao = original.DataAtualizacao,
                PerfilNome = original.PerfilNome,
                EmpresaNome = original.EmpresaNome
            };
        }

        /// <summary>
        /// Salva o usuário (inclusão ou alteração)
        /// </summary>
        private async Task ExecutarSalvarAsync()
        {
            // Se editando o próprio perfil, protege campos que não podem ser alterados:
            // recarrega do banco o status ativo/inativo, perfil e status para evitar
            // alteração via manipulação do estado do ViewModel.
            if (IsAutoEdicao && UsuarioAtual != null)
            {
                // In own-profile mode the stored record is read again so the protected fields come
                // from the database rather than from the dialog.
                Usuario? usuarioOriginal;
                // If the lookup throws, the save stops with an error and the dialog stays open.
                try { usuarioOriginal = await _usuarioRepository.BuscarPorId(UsuarioAtual.Id); }
                catch (Exception ex) { MessageService.ShowError($"Erro ao salvar usuário: {ex.Message}", "Erro"); return; }
                // If the record is not found, the protected fields keep their dialog values and
                // the save continues.
                if (usuarioOriginal != null)
                {
                    // IsAtivo, IsOwner, PerfilId and Status are overwritten with the stored
                    // values, discarding whatever the dialog held for them.
                    UsuarioAtual.IsAtivo = usuarioOriginal.IsAtivo;
                    UsuarioAtual.IsOwner = usuarioOriginal.IsOwner;
                    UsuarioAtual.PerfilId = usuarioOriginal.PerfilId;
                    UsuarioAtual.Status = usuarioOriginal.Status;
                    // Bypasses the PerfilSelecionado setter, so an inactive profile missing from
                    // PerfisDisponiveis keeps the reloaded PerfilId.
                    SincronizarPerfilSelecionado();
                }
            }

            // Validation runs after the restore, so it checks the values that will actually be
            // saved.
            if (!ValidarUsuario()) return;

            // Verifica se está inativando um usuário técnico com OS em aberto
            if (!IsIncluindo && !UsuarioAtual!.IsAtivo)
            {
                // The list from the last load tells whether this save turns an active user
                // inactive. If the user was active in the list and is unchecked in the dialog, the
                // query runs. If the user was inactive in both, possuiOsAberta is false without a
                // query.
                var usuarioAntes = Usuarios.FirstOrDefault(u => u.Id == UsuarioAtual.Id);
                bool possuiOsAberta;
                // The && short-circuits, so PossuiOrdemServicoAberta is called only when the
                // earlier state was active. A failed query aborts the save.
                try { possuiOsAberta = usuarioAntes?.IsAtivo == true && await _usuarioRepository.PossuiOrdemServicoAberta(UsuarioAtual.Id); }
                catch (Exception ex) { MessageService.ShowError($"Erro ao salvar usuário: {ex.Message}", "Erro"); return; }
                if (possuiOsAberta)
                {
                    MessageService.ShowWarning(
                        $"O usuário '{UsuarioAtual.Nome}' é técnico responsável por Ordem(ns) de Serviço em andamento " +
                        "(Aberta, Em Andamento ou Aguardando Peça) e não pode ser inativado.\n\n" +
                        "Troque o técnico responsável ou finalize/cancele essas OS antes de continuar.",
                        "Aviso");
                    return;
                }
            }

            // From here on, every early return still passes through finally, which clears
            // IsLoading.
            try
            {
                IsLoading = true;
                LoadingMessage = "Salvando usuário...";

                // Atualiza o status baseado no IsAtivo
                UsuarioAtual!.Status = UsuarioAtual.IsAtivo ? "ativo" : "inativo";

                // Sincroniza o PerfilId com o perfil selecionado no combobox; sem seleção, o
                // PerfilId fica como está (o setter já o limpa quando o usuário esvazia o combo).
                if (PerfilSelecionado != null) UsuarioAtual.PerfilId = PerfilSelecionado.Id;

                // Including checks login, e-mail and CPF/CNPJ against every existing user. The
                // alter branch passes UsuarioAtual.Id so the user's own record does not count as a
                // duplicate.
                if (IsIncluindo)
                {
                    // Validação de duplicidade na inclusão

                    if (await _usuarioRepository.LoginExiste(UsuarioAtual.Login!))
                    {
                        MessageService.ShowWarning("Este login já está em uso. Escolha outro.", "Aviso");
                        return;
                    }

                    // E-mail is checked only when filled in, although ValidarUsuario already
                    // requires it.
                    if (!string.IsNullOrWhiteSpace(UsuarioAtual.Email) &&
                        await _usuarioRepository.EmailExiste(UsuarioAtual.Email))
                    {
                        MessageService.ShowWarning("Este e-mail já está em uso. Escolha outro.", "Aviso");
                        return;
                    }

                    // CPF/CNPJ is queried only when it contains at least one digit; text made only
                    // of punctuation skips the query. The value sent to CpfCnpjExiste is the text
                    // as typed, not the digits-only form.
                    if (!string.IsNullOrWhiteSpace(UsuarioAtual.CpfCnpj) &&
                        !string.IsNullOrEmpty(Formatters.ApenasNumeros(UsuarioAtual.CpfCnpj)) &&
                        await _usuarioRepository.CpfCnpjExiste(UsuarioAtual.CpfCnpj))
                    {
                        MessageService.ShowWarning("Já existe um usuário com este CPF/CNPJ cadastrado.", "Aviso");
                        return;
                    }

                    // Verifica limite de usuários ativos antes de inserir
                    var empresaIdLimite = App.UsuarioLogado?.EmpresaId ?? EmpresaAtualId;
                    // This is the second license check, using the same company fallback as
                    // ExecutarIncluirAsync, and it runs right before the insert.
                    if (empresaIdLimite != Guid.Empty)
                    {
                        var resultado = await _limiteUsuariosService.VerificarAsync(empresaIdLimite);
                        if (!resultado.Permitido)
                        {
                            MessageService.ShowWarning(
                                $"Limite de {resultado.Limite} usuário(s) ativo(s) atingido para sua licença. " +
                                "Inative um usuário existente ou entre em contato com a Exemplo Sistemas para fazer upgrade do seu plano.",
                                "Aviso");
                            return;
                        }
                    }

                    // The Id is generated here, replacing the Guid.Empty placeholder set when the
                    // dialog opened.
                    UsuarioAtual.Id = Guid.NewGuid();
                    // CreatedAt and DataCriacao both receive the local time.
                    UsuarioAtual.CreatedAt = DateTime.Now;
                    UsuarioAtual.DataCriacao = DateTime.Now;

                    // Criptografa a senha antes de salvar
                    if (!string.IsNullOrWhiteSpace(UsuarioAtual.Senha))
                    {
                        // On insert, the non-blank password is always hashed. ValidarUsuario has
                        // already rejected a blank one in this mode.
                        UsuarioAtual.Senha = BCrypt.Net.BCrypt.HashPassword(UsuarioAtual.Senha);
                    }

                    // If Inserir throws, the catch below shows the error and the dialog stays open
                    // with the user's input.
                    await _usuarioRepository.Inserir(UsuarioAtual);
                    MessageService.ShowSuccess("Usuário incluído com sucesso!", "Sucesso");
                }
                else
                {
                    // Validação de duplicidade na alteração

                    if (await _usuarioRepository.LoginExiste(UsuarioAtual.Login!, UsuarioAtual.Id))
                    {
                        MessageService.ShowWarning("Este login já está em uso. Escolha outro.", "Aviso");
                        return;
                    }

                    if (!string.IsNullOrWhiteSpace(UsuarioAtual.Email) &&
                        await _usuarioRepository.EmailExiste(UsuarioAtual.Email, UsuarioAtual.Id))
                    {
                        MessageService.ShowWarning("Este e-mail já está em uso. Escolha outro.", "Aviso");
                        return;
                    }

                    if (!string.IsNullOrWhiteSpace(UsuarioAtual.CpfCnpj) &&
                        !string.IsNullOrEmpty(Formatters.ApenasNumeros(UsuarioAtual.CpfCnpj)) &&
                        await _usuarioRepository.CpfCnpjExiste(UsuarioAtual.CpfCnpj, UsuarioAtual.Id))
                    {
                        MessageService.ShowWarning("Já existe outro usuário com este CPF/CNPJ.", "Aviso");
                        return;
                    }

                    // UpdatedAt and DataAtualizacao both receive the local time.
                    UsuarioAtual.UpdatedAt = DateTime.Now;
                    UsuarioAtual.DataAtualizacao = DateTime.Now;

                    // Criptografa a senha apenas se foi alterada (nova senha)
                    // Se a senha não começa com $2 (BCrypt hash), significa que foi alterada
                    if (!string.IsNullOrWhiteSpace(UsuarioAtual.Senha) &&
                        !UsuarioAtual.Senha.StartsWith("$2"))
                    {
                        // A stored BCrypt hash starts with "$2", so an unchanged cloned password
                        // passes through untouched while newly typed text is hashed. A blank
                        // password skips hashing.
                        UsuarioAtual.Senha = BCrypt.Net.BCrypt.HashPassword(UsuarioAtual.Senha);
                    }

                    await _usuarioRepository.Atualizar(UsuarioAtual);
                    MessageService.ShowSuccess("Usuário alterado com sucesso!", "Sucesso");
                }

                // The list is reloaded before the dialog closes. On any failure above,
                // FecharDialog is not reached and the dialog keeps its input.
                await CarregarUsuariosAsync();
                FecharDialog();
            }
            catch (Exception ex)
            {
                // Errors from the duplicate checks, the limit service, the insert or the update
                // all end up here.
                MessageService.ShowError($"Erro ao salvar usuário: {ex.Message}", "Erro");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Valida o usuário antes de salvar
        /// </summary>
        private bool ValidarUsuario()
        {
            // With no working user, the save stops without showing a message.
            if (UsuarioAtual == null) return false;

            if (string.IsNullOrWhiteSpace(UsuarioAtual.Login))
            {
                MessageService.ShowWarning("O campo Usuário é obrigatório.", "Aviso");
                return false;
            }

            if (string.IsNullOrWhiteSpace(UsuarioAtual.Nome))
            {
                MessageService.ShowWarning("O campo Nome Completo é obrigatório.", "Aviso");
                return false;
            }

            // Valida CPF/CNPJ se preenchido
            if (!string.IsNullOrWhiteSpace(UsuarioAtual.CpfCnpj))
            {
                // Only the digits are validated: "123.456.789-09" becomes "12345678909" before
                // ValidarCpfCnpj. A value with no digits at all passes this check.
                var cpfCnpjNumeros = Formatters.ApenasNumeros(UsuarioAtual.CpfCnpj);
                if (!string.IsNullOrEmpty(cpfCnpjNumeros) && !Validators.ValidarCpfCnpj(cpfCnpjNumeros))
                {
                    MessageService.ShowWarning("O CPF/CNPJ informado é inválido.", "Aviso");
                    return false;
                }
            }

        

            // E-mail is mandatory in every mode, including alter and own-profile edits.
            if (string.IsNullOrWhiteSpace(UsuarioAtual.Email))
            {
                MessageService.ShowWarning("O campo Email é obrigatório.", "Aviso");
                return false;
            }

            // Valida email
            if (!Validators.ValidarEmail(UsuarioAtual.Email))
            {
                MessageService.ShowWarning("O e-mail informado é inválido.", "Aviso");
                return false;
            }

            // Celular must be filled in; its format is not checked here.
            if (string.IsNullOrWhiteSpace(UsuarioAtual.Celular))
            {
                MessageService.ShowWarning("O campo Celular é obrigatório.", "Aviso");
                return false;
            }

            // Senha is required only when including. On alter, a blank Senha passes validation and
            // is not hashed.
            if (IsIncluindo && string.IsNullOrWhiteSpace(UsuarioAtual.Senha))
            {
                MessageService.ShowWarning("O campo Senha é obrigatório.", "Aviso");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Cancela a edição
        /// </summary>
        private void ExecutarCancelar()
        {
            // Viewing has no edits to lose, so it closes at once; every other mode asks for
            // confirmation first.
            if (!IsVisualizando)
            {
                var resultado = MessageService.Confirm(
                    "Deseja realmente cancelar? As alterações não salvas serão perdidas.",
                    "Confirmação");

                // Declining keeps the dialog open with its working copy unchanged.
                if (resultado)
                {
                    FecharDialog();
                }
            }
            else
            {
                FecharDialog();
            }
        }

        /// <summary>
        /// Fecha o dialog
        /// </summary>
        private void FecharDialog()
        {
            // UsuarioAtual is cleared before PerfilSelecionado, so the PerfilSelecionado setter
            // finds no working user and writes no PerfilId.
            IsDialogOpen = false;
            UsuarioAtual = null;
            PerfilSelecionado = null;
            // Resetting all three flags leaves a known state between dialogs; each opener sets
            // them again anyway.
            IsIncluindo = false;
            IsVisualizando = false;
            IsAutoEdicao = false;
        }

        /// <summary>
        /// Navega de volta para a tela anterior
        /// </summary>
        private void ExecutarVoltar()
        {
            // Verificar se pode voltar para uma página anterior
            if (NavigationService.CanGoBack)
            {
                // Goes back when history exists; otherwise it navigates to the Dashboard.
                NavigationService.GoBack();
            }
            else
            {
                // Se não há página anterior, volta para o Dashboard
                NavigationService.NavigateTo<DashboardViewModel>();
            }
        }

        /// <summary>
        /// Executa a pesquisa
        /// </summary>
        private void ExecutarPesquisa()
        {
            // Applies the same filter that the SearchText setter already triggers.
            AtualizarListaFiltrada();
        }

        /// <summary>
        /// Exclui o usuário selecionado
        /// </summary>
        private async Task ExecutarExcluirAsync(Usuario? usuario)
        {
            // Se o parâmetro não foi passado, usa o selecionado
            if (usuario == null)
            {
                // With no parameter, the grid selection is used, matching the command's CanExecute
                // rule.
                usuario = UsuarioSelecionado;
            }

            if (usuario == null)
            {
                MessageService.ShowWarning("Selecione um usuário para excluir.", "Aviso");
                return;
            }

            // Verifica se o usuário logado está tentando se excluir
            if (App.UsuarioLogado?.Id == usuario.Id)
            {
                // A user matching the logged user's Id is refused. With no logged user, the
                // comparison is false and the checks continue.
                MessageService.ShowWarning(
                    "Você não pode excluir o usuário que está logado no sistema.",
                    "Aviso");
                return;
            }

            // Verifica se é o admin
            if (usuario.Login?.Equals("admin", StringComparison.OrdinalIgnoreCase) == true)
            {
                // The "admin" login, compared ignoring case, is never deleted, whatever its links.
                MessageService.ShowWarning("O usuário 'admin' não pode ser excluído do sistema.", "Aviso");
                return;
            }

            try
            {
                // IsLoading is cleared in finally on every path, including the early returns after
                // a declined confirmation.
                IsLoading = true;
                LoadingMessage = "Verificando vínculos...";

                // Técnico responsável por OS em aberto nunca pode ser excluído ou inativado —
                // apagaria o vínculo da OS. Regra rígida, sem opção de forçar.
                if (await _usuarioRepository.PossuiOrdemServicoAberta(usuario.Id))
                {
                    // Open service orders are checked first, so such a user is neither deleted nor
                    // offered inactivation.
                    MessageService.ShowWarning(
                        $"O usuário '{usuario.Nome}' é técnico responsável por Ordem(ns) de Serviço em andamento " +
                        "(Aberta, Em Andamento ou Aguardando Peça) e não pode ser excluído nem inativado.\n\n" +
                        "Troque o técnico responsável ou finalize/cancele essas OS antes de continuar.",
                        "Aviso");
                    return;
                }

                // Verifica se tem registros vinculados (auditoria, operações, OS)
                var possuiVinculos = await _usuarioRepository.PossuiVinculos(usuario.Id);

                // When linked records exist, physical deletion is replaced by an offer to
                // inactivate the user.
                if (possuiVinculos)
                {
                    // Usuário tem vínculos - oferece INATIVAR em vez de excluir
                    var confirmarInativar = MessageService.Confirm(
                        $"O usuário '{usuario.Nome}' possui registros de auditoria ou operações vinculadas e NÃO pode ser excluído fisicamente.\n\n" +
                        $"Deseja inativá-lo em vez de excluir?\n\n" +
                        $"O usuário não conseguirá mais fazer login, mas permanecerá nos registros históricos.",
                        "Exclusão não permitida — Inativar?");

                    if (!confirmarInativar) return;

                    // Inativa o usuário
                    usuario.IsAtivo = false;
                    // The grid row object itself is changed and saved, then the list is reloaded
                    // from the repository.
                    usuario.Status = "inativo";
                    usuario.UpdatedAt = DateTime.Now;
                    usuario.DataAtualizacao = DateTime.Now;

                    IsLoading = true;
                    LoadingMessage = "Inativando usuário...";

                    await _usuarioRepository.Atualizar(usuario);
                    await CarregarUsuariosAsync();
                    MessageService.ShowSuccess(
                        $"Usuário '{usuario.Nome}' inativado. O acesso ao sistema foi bloqueado.", "Sucesso");
                    // Returning inside try still runs finally, so IsLoading is cleared.
                    return;
                }

                // Sem vínculos - confirma exclusão física
                var confirmarExcluir = MessageService.Confirm(
                    $"Deseja excluir permanentemente o usuário '{usuario.Nome}' ({usuario.Login})?\n\n" +
                    "⚠ Esta ação é irreversível e não poderá ser desfeita.",
                    "Confirmar Exclusão Permanente");

                // Declining leaves the user untouched.
                if (!confirmarExcluir) return;

                IsLoading = true;
                LoadingMessage = "Excluindo usuário...";

                // Reached only when the user has no open service orders and no linked records, and
                // the user confirmed the deletion.
                await _usuarioRepository.ExcluirFisico(usuario.Id);

                await CarregarUsuariosAsync();
                MessageService.ShowSuccess($"Usuário '{usuario.Nome}' excluído permanentemente.", "Sucesso");
            }
            catch (Exception ex)
            {
                MessageService.ShowError($"Erro ao excluir usuário: {ex.Message}", "Erro");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Alterna o status de ativo/inativo do usuário
        /// </summary>
        private async Task ExecutarAlternarStatusAsync(Usuario? usuario)
        {
            // A missing or non-Usuario command parameter does nothing.
            if (usuario == null) return;

            // Verifica se é o usuário admin (não tenta ativar, apenas impede inativar)
            if (usuario.IsAtivo && usuario.Login?.Equals("admin", StringComparison.OrdinalIgnoreCase) == true)
            {
                // Only inactivating admin is blocked; an inactive admin can still be activated.
                MessageService.ShowWarning("O usuário 'admin' não pode ser inativado do sistema.", "Aviso");
                return;
            }

            // Verifica se está INATIVANDO um usuário técnico com OS em aberto
            bool possuiOsAberta;
            // Only inactivation queries open service orders; when activating, the short-circuit
            // skips the call. A failed query aborts before any change is made.
            try { possuiOsAberta = usuario.IsAtivo && await _usuarioRepository.PossuiOrdemServicoAberta(usuario.Id); }
            catch (Exception ex) { MessageService.ShowError($"Erro ao alterar status do usuário: {ex.Message}", "Erro"); return; }
            if (possuiOsAberta)
            {
                MessageService.ShowWarning(
                    $"O usuário '{usuario.Nome}' é técnico responsável por Ordem(ns) de Serviço em andamento " +
                    "(Aberta, Em Andamento ou Aguardando Peça) e não pode ser inativado.\n\n" +
                    "Troque o técnico responsável ou finalize/cancele essas OS antes de continuar.",
                    "Aviso");
                return;
            }

            // The action text is chosen before the flip, so it describes the change about to
            // happen.
            var acao = usuario.IsAtivo ? "inativar" : "ativar";
            var mensagem = $"Deseja realmente {acao} o usuário '{usuario.Nome}'?";

            var resultado = MessageService.Confirm(mensagem, "Confirmação");
            if (!resultado) return;

            try
            {
                IsLoading = true;
                // The loading message also reads the state before the flip.
                LoadingMessage = usuario.IsAtivo ? "Inativando usuário..." : "Ativando usuário...";

                // Inverte o status
                usuario.IsAtivo = !usuario.IsAtivo;
                // Status is recomputed from the flipped IsAtivo, keeping the two consistent in
                // what is saved.
                usuario.Status = usuario.IsAtivo ? "ativo" : "inativo";
                usuario.UpdatedAt = DateTime.Now;
                usuario.DataAtualizacao = DateTime.Now;

                // Unlike delete, there is no reload; the row object was changed in place and only
                // the notification below is raised.
                await _usuarioRepository.Atualizar(usuario);

                // Atualiza a UI
                OnPropertyChanged(nameof(UsuariosFiltrados));

                // The status text reads the state after the flip.
                var statusTexto = usuario.IsAtivo ? "ativado" : "inativado";
                MessageService.ShowSuccess($"Usuário {statusTexto} com sucesso!", "Sucesso");
            }
            catch (Exception ex)
            {
                // Reverte a alteração na UI em caso de erro
                usuario.IsAtivo = !usuario.IsAtivo;
                // Status is recomputed from the restored IsAtivo. UpdatedAt and DataAtualizacao
                // keep the times set before the failed update.
                usuario.Status = usuario.IsAtivo ? "ativo" : "inativo";

                MessageService.ShowError($"Erro ao alterar status do usuário: {ex.Message}", "Erro");
            }
            finally
            {
                // Cleared on both success and failure.
                IsLoading = false;
            }
        }

        #endregion

        #region Reset de Senha

        /// <summary>
        /// Verifica se pode resetar senha
        /// </summary>
        private bool PodeResetarSenha()
        {
            // Same selection rule as PodeAlterar and PodeVisualizar.
            return UsuarioSelecionado != null;
        }

        /// <summary>
        /// Abre a tela de reset de senha para o usuário selecionado
        /// </summary>
        private void ExecutarResetarSenha(Usuario? usuario)
        {
            // Se o parâmetro não foi passado, usa o selecionado
            if (usuario == null)
            {
                // With no parameter, the grid selection is used, as in ExecutarExcluirAsync.
                usuario = UsuarioSelecionado;
            }

            if (usuario == null)
            {
                MessageService.ShowWarning("Selecione um usuário para resetar a senha.", "Aviso");
                return;
            }

            // Abre a tela de reset de senha como uma janela modal
            var resetPasswordView = new Views.ReseteSenha.ResetPasswordView(usuario);
            // The handler is attached before ShowDialog so the reload runs whenever the window
            // raises SenhaResetada.
            resetPasswordView.SenhaResetada += async (s, e) =>
            {
                // Recarrega a lista de usuários após reset bem-sucedido
                await CarregarUsuariosAsync();
            };
            // ShowDialog opens the window modally and blocks this method until the window closes.
            resetPasswordView.ShowDialog();
        }

        #endregion
    }
}
