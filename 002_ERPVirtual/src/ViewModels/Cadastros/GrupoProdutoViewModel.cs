/*
 * Drives a WPF screen that lists, filters, creates, edits, views, deletes and activates or
 * deactivates groups and their subgroups through one repository. The screen is either in group
 * mode or subgroup mode, and each mode-dependent command checks that mode to decide which entity
 * it acts on. Full lists are loaded from the repository and copied into filtered lists whenever
 * the mode, the search text or a full list is replaced. Create, edit and view share one dialog
 * state: they fill either GrupoAtual or SubgrupoAtual with a new or cloned record. Saving
 * validates the record, writes it, reloads everything and closes the dialog.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Repositories.Cadastros;

namespace ERP.Virtual.ViewModels.Cadastros;

/// <summary>
/// Relies on members inherited from BaseViewModel (SetProperty, OnPropertyChanged, IsLoading,
/// LoadingMessage, MessageService, NavigationService); the boolean SetProperty returns is what
/// gates the side effects in several setters below.
/// </summary>
public class GrupoProdutoViewModel : BaseViewModel
{
    /// <summary>
    /// Resolved once in the constructor from the application's service container and used for every
    /// read and write on this screen.
    /// </summary>
    private readonly IGrupoProdutoRepository _repo;

    #region PROPRIEDADES DE ESTADO

    /// <summary>
    /// Selects which entity the screen lists and which one the mode-dependent commands (edit, view,
    /// delete, save, include) act on.
    /// </summary>
    public enum ModoVisualizacao { Grupos, Subgrupos }

    private ModoVisualizacao _modoAtual = ModoVisualizacao.Grupos;
    public ModoVisualizacao ModoAtual
    {
        get => _modoAtual;
        // When SetProperty returns true, the setter notifies both derived flags and rebuilds the
        // filtered list for the new mode; without these notifications, bindings to
        // IsVisualizandoGrupos and IsVisualizandoSubgrupos would keep their old values.
        set { if (SetProperty(ref _modoAtual, value)) { OnPropertyChanged(nameof(IsVisualizandoGrupos)); OnPropertyChanged(nameof(IsVisualizandoSubgrupos)); AtualizarListaFiltrada(); } }
    }

    public bool IsVisualizandoGrupos => ModoAtual == ModoVisualizacao.Grupos;
    public bool IsVisualizandoSubgrupos => ModoAtual == ModoVisualizacao.Subgrupos;

    #endregion

    #region LISTAS

    private ObservableCollection<GrupoProduto> _grupos = new();
    public ObservableCollection<GrupoProduto> Grupos
    {
        get => _grupos;
        // Only replacing the whole collection, as CarregarTudoAsync does, triggers a refilter;
        // adding or removing items inside it does not.
        set { if (SetProperty(ref _grupos, value)) AtualizarListaFiltrada(); }
    }

    private ObservableCollection<SubgrupoProduto> _subgrupos = new();
    public ObservableCollection<SubgrupoProduto> Subgrupos
    {
        get => _subgrupos;
        set { if (SetProperty(ref _subgrupos, value)) AtualizarListaFiltrada(); }
    }

    /// <summary>
    /// Get-only and refilled in place by CarregarTudoAsync, so bindings keep the same instance; it
    /// holds only groups with IsAtivo set, and ExecutarIncluirAsync uses it to check that a parent
    /// exists and to pick a default parent.
    /// </summary>
    public ObservableCollection<GrupoProduto> GruposAtivos { get; } = new();

    private ObservableCollection<GrupoProduto> _gruposFiltrados = new();
    /// <summary>
    /// Replaced by a new collection on each filter pass rather than edited in place; in group mode
    /// this is the list TotalRegistros counts.
    /// </summary>
    public ObservableCollection<GrupoProduto> GruposFiltrados
    { get => _gruposFiltrados; set => SetProperty(ref _gruposFiltrados, value); }

    private ObservableCollection<SubgrupoProduto> _subgruposFiltrados = new();
    public ObservableCollection<SubgrupoProduto> SubgruposFiltrados
    { get => _subgruposFiltrados; set => SetProperty(ref _subgruposFiltrados, value); }

    /// <summary>
    /// In subgroup mode GrupoSelecionado still holds the last group selected in group mode, which
    /// ExecutarIncluirAsync uses as the default parent for a new subgroup.
    /// </summary>
    private GrupoProduto? _grupoSelecionado;
    public GrupoProduto? GrupoSelecionado { get => _grupoSelecionado; set => SetProperty(ref _grupoSelecionado, value); }

    private SubgrupoProduto? _subgrupoSelecionado;
    public SubgrupoProduto? SubgrupoSelecionado { get => _subgrupoSelecionado; set => SetProperty(ref _subgrupoSelecionado, value); }

    #endregion

    #region DIALOG

    /// <summary>
    /// Dialog working copies: a fresh record on create, a clone of the selected row on edit or
    /// view; every command that opens the dialog sets one and nulls the other, and FecharDialog
    /// nulls both.
    /// </summary>
    private GrupoProduto? _grupoAtual;
    public GrupoProduto? GrupoAtual { get => _grupoAtual; set => SetProperty(ref _grupoAtual, value); }

    private SubgrupoProduto? _subgrupoAtual;
    public SubgrupoProduto? SubgrupoAtual { get => _subgrupoAtual; set => SetProperty(ref _subgrupoAtual, value); }

    private bool _isDialogOpen;
    public bool IsDialogOpen { get => _isDialogOpen; set => SetProperty(ref _isDialogOpen, value); }

    /// <summary>
    /// IsIncluindo and IsVisualizando together encode the dialog mode: create is (true, false),
    /// edit is (false, false), view is (false, true).
    /// </summary>
    private bool _isIncluindo;
    public bool IsIncluindo { get => _isIncluindo; set => SetProperty(ref _isIncluindo, value); }

    private bool _isVisualizando;
    public bool IsVisualizando { get => _isVisualizando; set => SetProperty(ref _isVisualizando, value); }

    private string _dialogTitle = string.Empty;
    public string DialogTitle { get => _dialogTitle; set => SetProperty(ref _dialogTitle, value); }

    #endregion

    #region PESQUISA

    private string _searchText = string.Empty;
    /// <summary>
    /// Each change refilters at once, so SearchCommand only repeats the same pass.
    /// </summary>
    public string SearchText
    { get => _searchText; set { if (SetProperty(ref _searchText, value)) AtualizarListaFiltrada(); } }

    /// <summary>
    /// Derived from the current mode's filtered list and not notified on its own;
    /// AtualizarListaFiltrada and AbrirSubgruposDoGrupo raise its change by hand.
    /// </summary>
    public int TotalRegistros => IsVisualizandoGrupos ? GruposFiltrados.Count : SubgruposFiltrados.Count;

    #endregion

    #region COMMANDS

    public ICommand AlternarModoCommand { get; }
    public ICommand IncluirCommand { get; }
    public ICommand AlterarCommand { get; }
    public ICommand VisualizarCommand { get; }
    public ICommand ExcluirCommand { get; }
    public ICommand SalvarCommand { get; }
    public ICommand CancelarCommand { get; }
    public ICommand FecharDialogCommand { get; }
    public ICommand VoltarCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand AlternarStatusCommand { get; }
    public ICommand AbrirSubgruposDoGrupoCommand { get; }

    #endregion

    public GrupoProdutoViewModel()
    {
        _repo = App.GetService<IGrupoProdutoRepository>();

        // A parameter that is not a string becomes null here, which AlternarModo treats as group
        // mode.
        AlternarModoCommand = new RelayCommand(p => AlternarModo(p as string));
        IncluirCommand = new RelayCommand(async _ => await ExecutarIncluirAsync());
        // Edit, view and delete are enabled only while the current mode has a selected row; the
        // methods repeat the null check in case they run anyway.
        AlterarCommand = new RelayCommand(_ => ExecutarAlterar(), _ => TemSelecao());
        VisualizarCommand = new RelayCommand(_ => ExecutarVisualizar(), _ => TemSelecao());
        ExcluirCommand = new RelayCommand(async _ => await ExecutarExcluirAsync(), _ => TemSelecao());
        SalvarCommand = new RelayCommand(async _ => await ExecutarSalvarAsync());
        CancelarCommand = new RelayCommand(_ => ExecutarCancelar());
        FecharDialogCommand = new RelayCommand(_ => FecharDialog());
        VoltarCommand = new RelayCommand(_ => ExecutarVoltar());
        SearchCommand = new RelayCommand(_ => AtualizarListaFiltrada());
        // The status toggle and subgroup navigation act on the row object passed as the command
        // parameter, not on the current selection.
        AlternarStatusCommand = new RelayCommand(async p => await ExecutarAlternarStatusAsync(p));
        AbrirSubgruposDoGrupoCommand = new RelayCommand(p => AbrirSubgruposDoGrupo(p as GrupoProduto));

        // The returned task is not awaited, so the constructor returns before the lists are
        // filled; load errors are caught inside CarregarTudoAsync.
        CarregarTudoAsync();
    }

    #region CARREGAR

    /// <summary>
    /// Reloads both full lists and the active-group list; each successful save, delete and
    /// inactivation calls it. Assigning Grupos and then Subgrupos refilters twice, and each pass
    /// rebuilds only the current mode's list.
    /// </summary>
    private async Task CarregarTudoAsync()
    {
        try
        {
            IsLoading = true;
            LoadingMessage = "Carregando grupos e subgrupos...";

            var grupos = await _repo.ListarGrupos();
            var subgrupos = await _repo.ListarSubgrupos();

            Grupos = new ObservableCollection<GrupoProduto>(grupos);
            Subgrupos = new ObservableCollection<SubgrupoProduto>(subgrupos);

            // Monta lista de grupos ativos
            GruposAtivos.Clear();
            foreach (var g in Grupos.Where(g => g.IsAtivo))
                GruposAtivos.Add(g);
        }
        catch (Exception ex)
        {
            // Both reads finish before any property is assigned, so a failed read leaves the
            // previously loaded lists in place.
            MessageService.ShowError("Erro ao carregar: " + ex.Message, "Erro");
        }
        finally
        {
            // Cleared even on failure; callers that set IsLoading themselves see it cleared here
            // before their own finally runs.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Rebuilds only the current mode's filtered list; the other list keeps its old contents until
    /// the mode changes, because ModoAtual's setter triggers a new pass.
    /// </summary>
    private void AtualizarListaFiltrada()
    {
        // Case-insensitive substring match on a trimmed term: a SearchText of " FERR " becomes
        // "ferr" and matches a Descricao of "Ferragens"; a null field counts as no match.
        var filtro = SearchText.ToLower().Trim();

        if (IsVisualizandoGrupos)
        {
            // A blank term copies the full list; groups match on code, description or short
            // description.
            GruposFiltrados = string.IsNullOrWhiteSpace(filtro)
                ? new ObservableCollection<GrupoProduto>(Grupos)
                : new ObservableCollection<GrupoProduto>(Grupos.Where(g =>
                    (g.Codigo?.ToLower().Contains(filtro) ?? false) ||
                    (g.Descricao?.ToLower().Contains(filtro) ?? false) ||
                    (g.DescricaoReduzida?.ToLower().Contains(filtro) ?? false)));
        }
        else
        {
            // Subgroups also match on their parent's code and description, so typing a group code
            // finds that group's subgroups together with any subgroup whose own code contains the
            // same text.
            SubgruposFiltrados = string.IsNullOrWhiteSpace(filtro)
                ? new ObservableCollection<SubgrupoProduto>(Subgrupos)
                : new ObservableCollection<SubgrupoProduto>(Subgrupos.Where(sg =>
                    (sg.Codigo?.ToLower().Contains(filtro) ?? false) ||
                    (sg.Descricao?.ToLower().Contains(filtro) ?? false) ||
                    (sg.GrupoDescricao?.ToLower().Contains(filtro) ?? false) ||
                    (sg.GrupoCodigo?.ToLower().Contains(filtro) ?? false)));
        }

        OnPropertyChanged(nameof(TotalRegistros));
    }

    #endregion

    #region MODO

    /// <summary>
    /// Any value other than "Subgrupos", including null, selects group mode; clearing the search
    /// afterwards runs another filter pass with no term.
    /// </summary>
    private void AlternarModo(string? modo)
    {
        ModoAtual = modo == "Subgrupos" ? ModoVisualizacao.Subgrupos : ModoVisualizacao.Grupos;
        SearchText = string.Empty;
    }

    /// <summary>
    /// Switches to subgroup mode listing only the given group's children; a null parameter does
    /// nothing.
    /// </summary>
    private void AbrirSubgruposDoGrupo(GrupoProduto? grupo)
    {
        if (grupo == null) return;
        ModoAtual = ModoVisualizacao.Subgrupos;
        // The search box shows the group's code, but the list is restricted by parent Id, since
        // subgroup codes restart in every group.
        SearchText = grupo.Codigo;
        // Must run after the two setters above, because each of them runs its own filter pass that
        // would otherwise overwrite this Id-based list with a text-based one.
        SubgruposFiltrados = new ObservableCollection<SubgrupoProduto>(Subgrupos.Where(sg => sg.GrupoId == grupo.Id));
        OnPropertyChanged(nameof(TotalRegistros));
    }

    #endregion

    #region SELEÇÃO

    /// <summary>
    /// CanExecute predicate for edit, view and delete, reading whichever selection matches the
    /// current mode.
    /// </summary>
    private bool TemSelecao() =>
        IsVisualizandoGrupos ? GrupoSelecionado != null : SubgrupoSelecionado != null;

    #endregion

    #region INCLUIR

    /// <summary>
    /// Builds a new record using the next code from the repository and opens the dialog in create
    /// mode; nothing is stored until SalvarGrupoAsync or SalvarSubgrupoAsync runs.
    /// </summary>
    private async Task ExecutarIncluirAsync()
    {
        try
        {
            if (IsVisualizandoGrupos)
            {
                var proximo = await _repo.ObterProximoCodigoGrupo();
                // The save step assigns a new Id when IsIncluindo is set. "D3" pads the number to
                // at least three digits, so 7 becomes "007" while 1234 stays "1234".
                GrupoAtual = new GrupoProduto
                {
                    Id = Guid.Empty,
                    EmpresaId = App.UsuarioLogado?.EmpresaId ?? Guid.Empty,
                    Codigo = proximo.ToString("D3"),
                    Status = "ativo",
                    IsAtivo = true
                };
                SubgrupoAtual = null;
                DialogTitle = "Incluir Grupo";
            }
            else
            {
                // A subgroup needs a parent, so with no active group the dialog is never opened.
                if (GruposAtivos.Count == 0)
                {
                    MessageService.ShowWarning("Cadastre ao menos um Grupo antes de incluir Subgrupos.", "Aviso");
                    return;
                }

                // The parent is the selected group, or else the first active group, and the
                // next-code query is made for that parent's Id.
                var grupoRef = GrupoSelecionado ?? GruposAtivos.First();
                var proximo = await _repo.ObterProximoCodigoSubgrupo(grupoRef.Id);
                SubgrupoAtual = new SubgrupoProduto
                {
                    Id = Guid.Empty,
                    EmpresaId = App.UsuarioLogado?.EmpresaId ?? Guid.Empty,
                    GrupoId = grupoRef.Id,
                    Codigo = proximo.ToString("D3"),
                    Status = "ativo",
                    IsAtivo = true
                };
                GrupoAtual = null;
                DialogTitle = "Incluir Subgrupo";
            }

            // Create mode: saving inserts, and the duplicate-code check receives null instead of
            // an Id.
            IsIncluindo = true;
            IsVisualizando = false;
            IsDialogOpen = true;
        }
        catch (Exception ex)
        {
            // A failed code lookup shows an error and leaves the dialog closed.
            MessageService.ShowError("Erro ao preparar inclusão: " + ex.Message, "Erro");
        }
    }

    #endregion

    #region ALTERAR

    /// <summary>
    /// Edits a clone, so the listed row stays unchanged until a save reloads everything, and
    /// cancelling simply discards the copy.
    /// </summary>
    private void ExecutarAlterar()
    {
        if (IsVisualizandoGrupos)
        {
            if (GrupoSelecionado == null) return;
            GrupoAtual = ClonarGrupo(GrupoSelecionado);
            SubgrupoAtual = null;
            DialogTitle = "Alterar Grupo";
        }
        else
        {
            if (SubgrupoSelecionado == null) return;
            SubgrupoAtual = ClonarSubgrupo(SubgrupoSelecionado);
            GrupoAtual = null;
            DialogTitle = "Alterar Subgrupo";
        }

        IsIncluindo = false;
        IsVisualizando = false;
        IsDialogOpen = true;
    }

    #endregion

    #region VISUALIZAR

    /// <summary>
    /// Same as editing except that IsVisualizando is set, which lets cancel close without asking.
    /// </summary>
    private void ExecutarVisualizar()
    {
        if (IsVisualizandoGrupos)
        {
            if (GrupoSelecionado == null) return;
            GrupoAtual = ClonarGrupo(GrupoSelecionado);
            SubgrupoAtual = null;
            DialogTitle = "Visualizar Grupo";
        }
        else
        {
            if (SubgrupoSelecionado == null) return;
            SubgrupoAtual = ClonarSubgrupo(SubgrupoSelecionado);
            GrupoAtual = null;
            DialogTitle = "Visualizar Subgrupo";
        }

        IsIncluindo = false;
        IsVisualizando = true;
        IsDialogOpen = true;
    }

    #endregion

    #region EXCLUIR

    /// <summary>
    /// Exceptions from either delete path, repository failures included, are reported here; the
    /// inner methods only reset IsLoading in their finally blocks.
    /// </summary>
    private async Task ExecutarExcluirAsync()
    {
        try
        {
            if (IsVisualizandoGrupos)
                await ExcluirGrupoAsync();
            else
                await ExcluirSubgrupoAsync();
        }
        catch (Exception ex)
        {
            MessageService.ShowError("Erro ao excluir: " + ex.Message, "Erro");
        }
    }

    /// <summary>
    /// Rules: a group with linked products is never deleted; a group with subgroups can only be
    /// inactivated, after confirmation; any other group is deleted permanently after confirmation.
    /// </summary>
    private async Task ExcluirGrupoAsync()
    {
        var grupo = GrupoSelecionado;
        if (grupo == null) return;

        IsLoading = true;
        LoadingMessage = "Verificando dependências...";

        try
        {
            // Both dependency queries run before either result is checked, so linked products take
            // precedence over subgroups.
            var possuiSubgrupos = await _repo.GrupoPossuiSubgrupos(grupo.Id);

            // Verifica produtos diretos vinculados ao grupo
            var possuiProdutos = await _repo.GrupoPossuiProdutos(grupo.Id);

            if (possuiProdutos)
            {
                MessageService.ShowWarning(
                    $"O grupo '{grupo.Descricao}' possui produtos vinculados e não pode ser excluído.\n\n" +
                    "Para removê-lo do sistema, utilize o botão de status para inativá-lo.",
                    "Aviso");
                return;
            }

            if (possuiSubgrupos)
            {
                var confirmarInativar = MessageService.Confirm(
                    $"O grupo '{grupo.Descricao}' possui subgrupos cadastrados e não pode ser excluído fisicamente.\n\n" +
                    "Deseja inativá-lo em vez de excluir?",
                    "Exclusão não permitida");

                if (confirmarInativar)
                {
                    // The selected row object is updated before the repository call; the reload
                    // that follows replaces the lists.
                    grupo.IsAtivo = false;
                    grupo.Status = "inativo";
                    await _repo.AlterarStatusGrupo(grupo.Id, "inativo");
                    await CarregarTudoAsync();
                    MessageService.ShowSuccess($"Grupo '{grupo.Descricao}' inativado com sucesso.", "Sucesso");
                }
                return;
            }

            // Sem dependências — pode excluir fisicamente
            var confirmar = MessageService.Confirm(
                $"Deseja excluir permanentemente o grupo '{grupo.Descricao}'?\n\nEsta ação não poderá ser desfeita.",
                "Confirmar Exclusão");

            // Declining returns without changes, and finally still clears IsLoading.
            if (!confirmar) return;

            await _repo.ExcluirGrupo(grupo.Id);
            await CarregarTudoAsync();
            MessageService.ShowSuccess($"Grupo '{grupo.Descricao}' excluído com sucesso.", "Sucesso");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// No child check for subgroups: linked products block deletion, otherwise the user confirms a
    /// permanent delete.
    /// </summary>
    private async Task ExcluirSubgrupoAsync()
    {
        var subgrupo = SubgrupoSelecionado;
        if (subgrupo == null) return;

        IsLoading = true;
        LoadingMessage = "Verificando dependências...";

        try
        {
            var possuiProdutos = await _repo.SubgrupoPossuiProdutos(subgrupo.Id);

            if (possuiProdutos)
            {
                MessageService.ShowWarning(
                    $"O subgrupo '{subgrupo.Descricao}' possui produtos vinculados e não pode ser excluído.\n\n" +
                    "Para removê-lo do sistema, utilize o botão de status para inativá-lo.",
                    "Aviso");
                return;
            }

            var confirmar = MessageService.Confirm(
                $"Deseja excluir permanentemente o subgrupo '{subgrupo.Descricao}'?\n\nEsta ação não poderá ser desfeita.",
                "Confirmar Exclusão");

            if (!confirmar) return;

            await _repo.ExcluirSubgrupo(subgrupo.Id);
            await CarregarTudoAsync();
            MessageService.ShowSuccess($"Subgrupo '{subgrupo.Descricao}' excluído com sucesso.", "Sucesso");
        }
        finally
        {
            IsLoading = false;
        }
    }

    #endregion

    #region SALVAR

    /// <summary>
    /// Sets the loading state once for both save paths; a validation warning returns early, leaving
    /// the dialog open with the user's edits intact.
    /// </summary>
    private async Task ExecutarSalvarAsync()
    {
        try
        {
            IsLoading = true;
            LoadingMessage = "Salvando...";

            if (IsVisualizandoGrupos)
                await SalvarGrupoAsync();
            else
                await SalvarSubgrupoAsync();
        }
        catch (Exception ex)
        {
            MessageService.ShowError("Erro ao salvar: " + ex.Message, "Erro");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Checks run in order (code, description, duplicate code), and only after all pass are the
    /// audit fields stamped and the record written.
    /// </summary>
    private async Task SalvarGrupoAsync()
    {
        var g = GrupoAtual;
        if (g == null) return;

        if (string.IsNullOrWhiteSpace(g.Codigo))
        { MessageService.ShowWarning("O Código é obrigatório.", "Aviso"); return; }

        if (string.IsNullOrWhiteSpace(g.Descricao))
        { MessageService.ShowWarning("A Descrição é obrigatória.", "Aviso"); return; }

        // The second argument is null when inserting and the edited record's own Id when editing.
        if (await _repo.CodigoGrupoExiste(g.Codigo, IsIncluindo ? null : g.Id))
        { MessageService.ShowWarning($"Já existe um grupo com o código '{g.Codigo}'.", "Aviso"); return; }

        // Status text is derived from IsAtivo here, so the stored string matches the flag.
        g.Status = g.IsAtivo ? "ativo" : "inativo";

        if (IsIncluindo)
        {
            g.Id            = Guid.NewGuid();
            g.CreatedAt     = DateTime.Now;
            // Audit names fall back to "Sistema" when no user is logged in; timestamps use local
            // time.
            g.CriadoPor     = App.UsuarioLogado?.Nome ?? "Sistema";
            await _repo.InserirGrupo(g);
            MessageService.ShowSuccess("Grupo incluído com sucesso!", "Sucesso");
        }
        else
        {
            g.UpdatedAt   = DateTime.Now;
            g.AlteradoPor = App.UsuarioLogado?.Nome ?? "Sistema";
            await _repo.AtualizarGrupo(g);
            MessageService.ShowSuccess("Grupo alterado com sucesso!", "Sucesso");
        }

        // Reloads before closing so the lists show the stored record; if the write throws, neither
        // step runs and the dialog stays open.
        await CarregarTudoAsync();
        FecharDialog();
    }

    private async Task SalvarSubgrupoAsync()
    {
        var s = SubgrupoAtual;
        if (s == null) return;

        if (string.IsNullOrWhiteSpace(s.Codigo))
        { MessageService.ShowWarning("O Código é obrigatório.", "Aviso"); return; }

        if (string.IsNullOrWhiteSpace(s.Descricao))
        { MessageService.ShowWarning("A Descrição é obrigatória.", "Aviso"); return; }

        // Checked before the duplicate query because subgroup code uniqueness is checked within
        // the parent group.
        if (s.GrupoId == Guid.Empty)
        { MessageService.ShowWarning("Selecione o Grupo pai.", "Aviso"); return; }

        if (await _repo.CodigoSubgrupoExiste(s.Codigo, s.GrupoId, IsIncluindo ? null : s.Id))
        { MessageService.ShowWarning($"Já existe um subgrupo com o código '{s.Codigo}' neste grupo.", "Aviso"); return; }

        s.Status = s.IsAtivo ? "ativo" : "inativo";

        if (IsIncluindo)
        {
            s.Id            = Guid.NewGuid();
            s.CreatedAt     = DateTime.Now;
            s.CriadoPor     = App.UsuarioLogado?.Nome ?? "Sistema";
            await _repo.InserirSubgrupo(s);
            MessageService.ShowSuccess("Subgrupo incluído com sucesso!", "Sucesso");
        }
        else
        {
            s.UpdatedAt   = DateTime.Now;
            s.AlteradoPor = App.UsuarioLogado?.Nome ?? "Sistema";
            await _repo.AtualizarSubgrupo(s);
            MessageService.ShowSuccess("Subgrupo alterado com sucesso!", "Sucesso");
        }

        await CarregarTudoAsync();
        FecharDialog();
    }

    #endregion

    #region ALTERNAR STATUS

    /// <summary>
    /// Toggles the active status of the row passed as the parameter, after confirmation; a
    /// parameter of any other type only toggles IsLoading.
    /// </summary>
    private async Task ExecutarAlternarStatusAsync(object? param)
    {
        try
        {
            IsLoading = true;

            if (param is GrupoProduto g)
            {
                var acao = g.IsAtivo ? "inativar" : "ativar";
                // Returning here still runs finally, which clears IsLoading.
                if (!MessageService.Confirm($"Deseja {acao} o grupo '{g.Descricao}'?", "Confirmação")) return;

                LoadingMessage = (g.IsAtivo ? "Inativando" : "Ativando") + " grupo...";
                // The flag flips only after the repository call succeeds, so a failure leaves the
                // row unchanged.
                var novoStatus = g.IsAtivo ? "inativo" : "ativo";
                await _repo.AlterarStatusGrupo(g.Id, novoStatus);
                g.IsAtivo = !g.IsAtivo;
                g.Status  = novoStatus;
                // Raises change on the collection property itself; the flipped row is the same
                // instance held by Grupos, because filtering copies references, not objects.
                OnPropertyChanged(nameof(GruposFiltrados));
                // Reads IsAtivo after the flip, so the message reports the new state.
                MessageService.ShowSuccess("Grupo " + (g.IsAtivo ? "ativado" : "inativado") + " com sucesso!", "Sucesso");
            }
            else if (param is SubgrupoProduto s)
            {
                var acao = s.IsAtivo ? "inativar" : "ativar";
                if (!MessageService.Confirm($"Deseja {acao} o subgrupo '{s.Descricao}'?", "Confirmação")) return;

                LoadingMessage = (s.IsAtivo ? "Inativando" : "Ativando") + " subgrupo...";
                var novoStatus = s.IsAtivo ? "inativo" : "ativo";
                await _repo.AlterarStatusSubgrupo(s.Id, novoStatus);
                s.IsAtivo = !s.IsAtivo;
                s.Status  = novoStatus;
                OnPropertyChanged(nameof(SubgruposFiltrados));
                MessageService.ShowSuccess("Subgrupo " + (s.IsAtivo ? "ativado" : "inativado") + " com sucesso!", "Sucesso");
            }
        }
        catch (Exception ex)
        {
            MessageService.ShowError("Erro ao alterar status: " + ex.Message, "Erro");
        }
        finally
        {
            IsLoading = false;
        }
    }

    #endregion

    #region CANCELAR / FECHAR

    /// <summary>
    /// View mode closes at once; create and edit ask before discarding the working copy.
    /// </summary>
    private void ExecutarCancelar()
    {
        if (IsVisualizando) { FecharDialog(); return; }
        var confirmar = MessageService.Confirm("Deseja cancelar? As alterações serão perdidas.", "Confirmação");
        if (confirmar) FecharDialog();
    }

    /// <summary>
    /// Returns the dialog to closed with no working record; both save methods call it after
    /// reloading.
    /// </summary>
    private void FecharDialog()
    {
        IsDialogOpen   = false;
        GrupoAtual     = null;
        SubgrupoAtual  = null;
        IsIncluindo    = false;
        IsVisualizando = false;
    }

    /// <summary>
    /// Falls back to the dashboard when there is no page to go back to.
    /// </summary>
    private void ExecutarVoltar()
    {
        if (NavigationService.CanGoBack)
            NavigationService.GoBack();
        else
            NavigationService.NavigateTo<DashboardViewModel>();
    }

    #endregion

    #region CLONAGEM

    /// <summary>
    /// Copies each listed property so that dialog edits touch only the copy; a model property
    /// missing here would not reach the copy at all.
    /// </summary>
    private static GrupoProduto ClonarGrupo(GrupoProduto o) => new()
    {
        Id                = o.Id,
        EmpresaId         = o.EmpresaId,
        Codigo            = o.Codigo,
        Descricao         = o.Descricao,
        DescricaoReduzida = o.DescricaoReduzida,
        Observacoes       = o.Observacoes,
        Status            = o.Status,
        IsAtivo           = o.IsAtivo,
        CreatedAt         = o.CreatedAt,
        UpdatedAt         = o.UpdatedAt,
        CriadoPor         = o.CriadoPor,
        AlteradoPor       = o.AlteradoPor
    };

    /// <summary>
    /// Also copies the parent's code and description, which the subgroup carries alongside its own
    /// data.
    /// </summary>
    private static SubgrupoProduto ClonarSubgrupo(SubgrupoProduto o) => new()
    {
        Id                = o.Id,
        EmpresaId         = o.EmpresaId,
        GrupoId           = o.GrupoId,
        Codigo            = o.Codigo,
        Descricao         = o.Descricao,
        DescricaoReduzida = o.DescricaoReduzida,
        Observacoes       = o.Observacoes,
        Status            = o.Status,
        IsAtivo           = o.IsAtivo,
        GrupoCodigo       = o.GrupoCodigo,
        GrupoDescricao    = o.GrupoDescricao,
        CreatedAt         = o.CreatedAt,
        UpdatedAt         = o.UpdatedAt,
        CriadoPor         = o.CriadoPor,
        AlteradoPor       = o.AlteradoPor
    };

    #endregion
}
