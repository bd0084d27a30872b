/*
 * Screen for listing and maintaining salespeople of the logged-in user's company. Vendedores holds
 * the full list loaded from the repository, and VendedoresFiltrados is what the search text leaves
 * of it. Include, edit and view open one dialog working on VendedorAtual, which for edit and view
 * is a copy of the selected row, so the list changes only after a successful save. Status changes
 * and deletion act on VendedorSelecionado. Deletion asks the repository whether the salesperson
 * has links and either deactivates or deletes permanently, then reloads. The constructor fills the
 * commission types and starts the first load without awaiting it.
 */
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Repositories.Cadastros;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace ERP.Virtual.ViewModels.Cadastros;

public class VendedorViewModel : BaseViewModel
{
    private readonly IVendedorRepository _vendedorRepository;

    /// <summary>
    /// Fixed choices for the commission basis, filled in the constructor with the codes P, E and R.
    /// </summary>
    private ObservableCollection<TipoComissaoItem> _tiposComissao = new();
    public ObservableCollection<TipoComissaoItem> TiposComissao
    {
        get => _tiposComissao;
        set => SetProperty(ref _tiposComissao, value);
    }

    private ObservableCollection<Vendedor> _vendedores = new();
    public ObservableCollection<Vendedor> Vendedores
    {
        get => _vendedores;
        set
        {
            // Assigning a new list reapplies the current search, so VendedoresFiltrados never
            // shows a stale collection.
            if (SetProperty(ref _vendedores, value))
                AtualizarListaFiltrada();
        }
    }

    private ObservableCollection<Vendedor> _vendedoresFiltrados = new();
    public ObservableCollection<Vendedor> VendedoresFiltrados
    {
        get => _vendedoresFiltrados;
        set => SetProperty(ref _vendedoresFiltrados, value);
    }

    private Vendedor? _vendedorSelecionado;
    public Vendedor? VendedorSelecionado
    {
        get => _vendedorSelecionado;
        set => SetProperty(ref _vendedorSelecionado, value);
    }

    private Vendedor? _vendedorAtual;
    public Vendedor? VendedorAtual
    {
        get => _vendedorAtual;
        set => SetProperty(ref _vendedorAtual, value);
    }

    private string _searchText = string.Empty;
    public string SearchText
    {
        get => _searchText;
        // Filtering runs on every change of the text, so SearchCommand only repeats it.
        set { if (SetProperty(ref _searchText, value)) AtualizarListaFiltrada(); }
    }

    private bool _isDialogOpen;
    public bool IsDialogOpen
    {
        get => _isDialogOpen;
        set => SetProperty(ref _isDialogOpen, value);
    }

    private bool _isVisualizando;
    /// <summary>
    /// Set only by Visualizar. The dialog uses it to show the data read-only.
    /// </summary>
    public bool IsVisualizando
    {
        get => _isVisualizando;
        set => SetProperty(ref _isVisualizando, value);
    }

    private bool _isEdicao;
    /// <summary>
    /// Chooses update or insert in SalvarAsync. Visualizar also sets it, but its dialog is not
    /// meant to be saved.
    /// </summary>
    public bool IsEdicao
    {
        get => _isEdicao;
        set => SetProperty(ref _isEdicao, value);
    }

    private string _dialogTitulo = string.Empty;
    public string DialogTitulo
    {
        get => _dialogTitulo;
        set => SetProperty(ref _dialogTitulo, value);
    }

    private string _erroValidacao = string.Empty;
    public string ErroValidacao
    {
        get => _erroValidacao;
        set => SetProperty(ref _erroValidacao, value);
    }

    public ICommand IncluirCommand { get; }
    public ICommand AlterarCommand { get; }
    public ICommand VisualizarCommand { get; }
    public ICommand SalvarCommand { get; }
    public ICommand CancelarCommand { get; }
    public ICommand AlterarStatusCommand { get; }
    public ICommand ExcluirCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand VoltarCommand { get; }

    public VendedorViewModel(IVendedorRepository vendedorRepository)
    {
        _vendedorRepository = vendedorRepository;

        IncluirCommand = new RelayCommand(_ => Incluir());
        // These commands are disabled until a row is selected, and their methods check again in
        // case they are invoked anyway.
        AlterarCommand = new RelayCommand(_ => Alterar(), _ => VendedorSelecionado != null);
        VisualizarCommand = new RelayCommand(_ => Visualizar(), _ => VendedorSelecionado != null);
        SalvarCommand = new AsyncRelayCommand(SalvarAsync);
        CancelarCommand = new RelayCommand(_ => FecharDialog());
        AlterarStatusCommand = new AsyncRelayCommand(AlterarStatusAsync, _ => VendedorSelecionado != null);
        ExcluirCommand = new AsyncRelayCommand(async _ => await ExecutarExcluirAsync(),
            _ => VendedorSelecionado != null);
        SearchCommand = new RelayCommand(_ => AtualizarListaFiltrada());
        VoltarCommand = new RelayCommand(_ => ExecutarVoltar());

        TiposComissao = new ObservableCollection<TipoComissaoItem>
        {
            new() { Codigo = "P", Descricao = "Sobre Pedido" },
            new() { Codigo = "E", Descricao = "Sobre Entrega" },
            new() { Codigo = "R", Descricao = "Sobre Recebimento" },
        };

        _ = CarregarAsync();
    }

    public async Task CarregarAsync()
    {
        try
        {
            IsLoading = true;
            LoadingMessage = "Carregando vendedores...";
            // Without a logged-in user, Guid.Empty is used as the company id.
            var empresaId = App.UsuarioLogado?.EmpresaId ?? Guid.Empty;
            var vendedores = await _vendedorRepository.ListarPorEmpresa(empresaId);
            // Going through the Vendedores setter also refreshes the filtered list.
            Vendedores = new ObservableCollection<Vendedor>(vendedores);
        }
        catch (Exception ex)
        {
            // Load errors are shown to the user, not thrown. The finally block always clears the
            // loading flag.
            MessageService?.ShowError($"Erro ao carregar vendedores: {ex.Message}", "Erro");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void Incluir()
    {
        // A new record is tied to the current company at creation. Id and Codigo are assigned only
        // when it is saved.
        VendedorAtual = new Vendedor { EmpresaId = App.UsuarioLogado?.EmpresaId ?? Guid.Empty };
        IsEdicao = false;
        IsVisualizando = false;
        DialogTitulo = "Novo Vendedor";
        ErroValidacao = string.Empty;
        IsDialogOpen = true;
    }

    private void Alterar()
    {
        if (VendedorSelecionado == null) return;
        // Works on a copy so that cancelling the dialog leaves the row in the list unchanged.
        VendedorAtual = CloneVendedor(VendedorSelecionado);
        IsEdicao = true;
        IsVisualizando = false;
        DialogTitulo = "Alterar Vendedor";
        ErroValidacao = string.Empty;
        IsDialogOpen = true;
    }

    private void Visualizar()
    {
        if (VendedorSelecionado == null) return;
        VendedorAtual = CloneVendedor(VendedorSelecionado);
        IsEdicao = true;
        IsVisualizando = true;
        DialogTitulo = "Visualizar Vendedor";
        IsDialogOpen = true;
    }

    private async Task SalvarAsync(object? _)
    {
        if (VendedorAtual == null) return;

        ErroValidacao = string.Empty;
        // Validation failures stop here, before the loading flag is set, and the message is shown
        // inside the dialog.
        var (valido, mensagem) = VendedorAtual.Validar();
        if (!valido)
        {
            ErroValidacao = mensagem;
            return;
        }

        try
        {
            IsLoading = true;
            LoadingMessage = "Salvando...";

            if (IsEdicao)
            {
                // The author fields fall back to "Sistema" when no user is logged in.
                VendedorAtual.AlteradoPor = App.UsuarioLogado?.Nome ?? "Sistema";
                await _vendedorRepository.Atualizar(VendedorAtual);
                // Finds the row with the same Id and replaces it with the edited copy. If no row
                // matches, IndexOf on null gives -1 and the list is left as it is.
                var idx = Vendedores.IndexOf(Vendedores.FirstOrDefault(v => v.Id == VendedorAtual.Id)!);
                if (idx >= 0) Vendedores[idx] = VendedorAtual;
            }
            else
            {
                // The Id is generated here, while the sequential Codigo comes back from the
                // repository's insert.
                VendedorAtual.Id = Guid.NewGuid();
                VendedorAtual.CriadoPor = App.UsuarioLogado?.Nome ?? "Sistema";
                var codigo = await _vendedorRepository.Inserir(VendedorAtual);
                VendedorAtual.Codigo = codigo;
                Vendedores.Add(VendedorAtual);
            }

            // Needed when a search is active, because VendedoresFiltrados is then a separate
            // snapshot that would miss the added or replaced row.
            AtualizarListaFiltrada();
            FecharDialog();
            MessageService?.ShowSuccess("Vendedor salvo com sucesso!", "Sucesso");
        }
        catch (Exception ex)
        {
            MessageService?.ShowError($"Erro ao salvar vendedor: {ex.Message}", "Erro");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task AlterarStatusAsync(object? _)
    {
        if (VendedorSelecionado == null) return;
        // Toggles the current state: an active salesperson is offered deactivation, an inactive
        // one activation.
        var novoStatus = !VendedorSelecionado.IsAtivo;
        var acao = novoStatus ? "ativar" : "inativar";

        if (!MessageService.Confirm($"Deseja {acao} o vendedor '{VendedorSelecionado.Nome}'?", "Confirmar"))
            return;

        try
        {
            IsLoading = true;
            await _vendedorRepository.AlterarStatus(VendedorSelecionado.Id, novoStatus);
            // The selected object is updated in place only after the repository call succeeds,
            // keeping IsAtivo and the "ativo"/"inativo" status text in step.
            VendedorSelecionado.IsAtivo = novoStatus;
            VendedorSelecionado.Status = novoStatus ? "ativo" : "inativo";
            AtualizarListaFiltrada();
        }
        catch (Exception ex)
        {
            MessageService?.ShowError($"Erro ao alterar status: {ex.Message}", "Erro");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void FecharDialog()
    {
        IsDialogOpen = false;
        VendedorAtual = null;
        ErroValidacao = string.Empty;
    }

    private void AtualizarListaFiltrada()
    {
        // Matching ignores case and the surrounding spaces, and looks at name, CPF, code and
        // region. For example, " SUL " becomes "sul" and matches a region "Sul". CPF is compared
        // without lowercasing, and a record with a null Nome would throw here.
        var texto = SearchText?.Trim().ToLower() ?? string.Empty;
        var filtrado = string.IsNullOrEmpty(texto)
            ? Vendedores
            : new ObservableCollection<Vendedor>(Vendedores.Where(v =>
                v.Nome.ToLower().Contains(texto) ||
                (v.Cpf?.Contains(texto) ?? false) ||
                v.Codigo.ToString().Contains(texto) ||
                (v.Regiao?.ToLower().Contains(texto) ?? false)));
        VendedoresFiltrados = filtrado;
    }

    /// <summary>
    /// Copies the listed fields into a new object. CriadoPor and AlteradoPor are not copied, and
    /// SalvarAsync sets AlteradoPor before an update.
    /// </summary>
    private static Vendedor CloneVendedor(Vendedor src) => new()
    {
        Id = src.Id,
        Codigo = src.Codigo,
        EmpresaId = src.EmpresaId,
        Nome = src.Nome,
        Cpf = src.Cpf,
        Email = src.Email,
        Telefone = src.Telefone,
        Celular = src.Celular,
        PercentualComissao = src.PercentualComissao,
        PercentualComissaoMaxima = src.PercentualComissaoMaxima,
        PercentualDesconto = src.PercentualDesconto,
        TipoComissao = src.TipoComissao,
        MetaVendas = src.MetaVendas,
        SupervisorId = src.SupervisorId,
        Regiao = src.Regiao,
        Status = src.Status,
        IsAtivo = src.IsAtivo,
        Observacoes = src.Observacoes,
    };

    private async Task ExecutarExcluirAsync()
    {
        // The selection is captured once, so the later awaits and reloads keep working on the same
        // salesperson even if the selection changes.
        var selecionado = VendedorSelecionado;
        if (selecionado == null) { MessageService.ShowWarning("Selecione um vendedor para excluir.", "Aviso"); return; }

        try
        {
            IsLoading = true;
            LoadingMessage = "Verificando vínculos...";

            // Verificar se o vendedor possui vínculos (pedidos, clientes, etc.)
            bool possuiVinculos = await _vendedorRepository.PossuiVinculos(selecionado.Id);

            // A salesperson with links is never deleted. The user can only choose to deactivate
            // them, which keeps them for historical records.
            if (possuiVinculos)
            {
                // Tem vínculos: não pode excluir, oferecer inativar
                var confirmarInativar = MessageService.Confirm(
                    $"O vendedor '{selecionado.Nome}' possui vínculos com pedidos ou clientes e NÃO pode ser excluído fisicamente.\n\n" +
                    "Deseja inativá-lo em vez de excluir?\n\n" +
                    "O vendedor continuará visível nos registros históricos.",
                    "Exclusão não permitida — Inativar?");

                if (!confirmarInativar) return;

                IsLoading = true;
                LoadingMessage = "Inativando vendedor...";
                await _vendedorRepository.AlterarStatus(selecionado.Id, false);
                // Both branches reload the whole list from the repository instead of editing it
                // locally. The reload clears the loading flag before the success message appears.
                await CarregarAsync();
                MessageService.ShowSuccess($"Vendedor '{selecionado.Nome}' inativado com sucesso.", "Sucesso");
            }
            else
            {
                // Sem vínculos: pode excluir fisicamente
                var confirmar = MessageService.Confirm(
                    $"Deseja excluir permanentemente o vendedor '{selecionado.Nome}'?\n\n⚠ Esta ação é irreversível e não poderá ser desfeita.",
                    "Confirmar Exclusão Permanente");

                if (!confirmar) return;

                IsLoading = true;
                LoadingMessage = "Excluindo vendedor...";
                await _vendedorRepository.ExcluirFisico(selecionado.Id);
                await CarregarAsync();
                MessageService.ShowSuccess($"Vendedor '{selecionado.Nome}' excluído permanentemente.", "Sucesso");
            }
        }
        catch (Exception ex)
        {
            MessageService.ShowError($"Erro ao excluir vendedor: {ex.Message}", "Erro");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void ExecutarVoltar()
    {
        // Does nothing when there is no history to go back to.
        if (NavigationService.CanGoBack)
            NavigationService.GoBack();
    }

    /// <summary>
    /// Item shown in the commission type selector. Codigo is the value stored and Descricao is the
    /// text displayed.
    /// </summary>
    public class TipoComissaoItem
    {
        public string Codigo { get; set; } = string.Empty;
        public string Descricao { get; set; } = string.Empty;
    }
}
