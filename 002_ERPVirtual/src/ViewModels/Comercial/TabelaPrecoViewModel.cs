/*
 * Drives the price-table screen: a filtered list of tables plus one form used for creating,
 * editing and read-only viewing. Tabelas is loaded for the current company in the constructor and
 * after each successful save or delete, and every replacement of it, or change to SearchText,
 * rebuilds TabelasFiltradas. The form works on TabelaAtual, and IsEdicao and IsVisualizando choose
 * its mode. Incluir and Alterar first fill a product cache that the lookup dialog uses when items
 * are added. Saving uppercases the description, validates, checks that the code is unique within
 * the company, and then inserts or updates.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Comercial;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Comercial;
using ERP.Virtual.Services;
using ERP.Virtual.Views.Comercial;

namespace ERP.Virtual.ViewModels.Comercial;

public class TabelaPrecoViewModel : BaseViewModel
{
    private readonly ITabelaPrecoRepository _tabelaRepo;
    private readonly IProdutoRepository _produtoRepo;

    // Cache de produtos (todos carregados de uma vez)
    private List<Produto> _produtosCache = new();

    // ===== Lista =====
    private ObservableCollection<TabelaPreco> _tabelas = new();
    public ObservableCollection<TabelaPreco> Tabelas
    {
        get => _tabelas;
        // Assigning a new collection reapplies the current search, keeping TabelasFiltradas in
        // step. Adding to or removing from the existing collection does not trigger the filter.
        set { if (SetProperty(ref _tabelas, value)) AtualizarListaFiltrada(); }
    }

    private ObservableCollection<TabelaPreco> _tabelasFiltradas = new();
    public ObservableCollection<TabelaPreco> TabelasFiltradas
    {
        get => _tabelasFiltradas;
        set => SetProperty(ref _tabelasFiltradas, value);
    }

    private TabelaPreco? _tabelaSelecionada;
    public TabelaPreco? TabelaSelecionada
    {
        get => _tabelaSelecionada;
        set => SetProperty(ref _tabelaSelecionada, value);
    }

    private string _searchText = string.Empty;
    public string SearchText
    {
        get => _searchText;
        // Each change that SetProperty reports as real refilters immediately; assigning the same
        // text again does nothing.
        set { if (SetProperty(ref _searchText, value)) AtualizarListaFiltrada(); }
    }

    // ===== Formulário =====
    private TabelaPreco? _tabelaAtual;
    public TabelaPreco? TabelaAtual
    {
        get => _tabelaAtual;
        set => SetProperty(ref _tabelaAtual, value);
    }

    private TabelaPrecoItem? _itemSelecionado;
    public TabelaPrecoItem? ItemSelecionado
    {
        get => _itemSelecionado;
        set => SetProperty(ref _itemSelecionado, value);
    }

    /// <summary>
    /// Built once from TabelaPreco.TipoOptions as key/value pairs for the type selector.
    /// </summary>
    public ObservableCollection<KeyValuePair<string, string>> Tipos { get; } =
        new(TabelaPreco.TipoOptions);

    private bool _isFormularioVisivel;
    public bool IsFormularioVisivel
    {
        get => _isFormularioVisivel;
        set => SetProperty(ref _isFormularioVisivel, value);
    }

    /// <summary>
    /// Read-only mode, set by ExecutarVisualizar. ExecutarAdicionarItem and ExecutarRemoverItem
    /// return early while it is true.
    /// </summary>
    private bool _isVisualizando;
    public bool IsVisualizando
    {
        get => _isVisualizando;
        set => SetProperty(ref _isVisualizando, value);
    }

    /// <summary>
    /// Chooses update over insert in ExecutarSalvar, and decides whether the current id is excluded
    /// from the duplicate-code check.
    /// </summary>
    private bool _isEdicao;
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

    // ===== Commands =====
    public ICommand CarregarCommand { get; }
    public ICommand IncluirCommand { get; }
    public ICommand AlterarCommand { get; }
    public ICommand VisualizarCommand { get; }
    public ICommand ExcluirCommand { get; }
    public ICommand SalvarCommand { get; }
    public ICommand CancelarCommand { get; }
    public ICommand VoltarListaCommand { get; }
    public ICommand VoltarMenuCommand { get; }
    public ICommand AdicionarItemCommand { get; }
    public ICommand RemoverItemCommand { get; }

    /// <summary>
    /// The logged-in user's company takes precedence; EmpresaAtualId is used only when no user is
    /// set.
    /// </summary>
    private Guid EmpresaId => App.UsuarioLogado?.EmpresaId ?? EmpresaAtualId;

    public TabelaPrecoViewModel(
        ITabelaPrecoRepository tabelaRepo,
        IProdutoRepository produtoRepo)
    {
        _tabelaRepo = tabelaRepo;
        _produtoRepo = produtoRepo;

        CarregarCommand = new AsyncRelayCommand(async _ => await CarregarDados());
        IncluirCommand = new AsyncRelayCommand(async _ => await ExecuteAsync(ExecutarIncluir));
        AlterarCommand = new AsyncRelayCommand(async _ => await ExecutarAlterar());
        VisualizarCommand = new AsyncRelayCommand(async _ => await ExecutarVisualizar());
        ExcluirCommand = new AsyncRelayCommand(async _ => await ExecutarExcluir());
        SalvarCommand = new AsyncRelayCommand(async _ => await ExecutarSalvar());
        CancelarCommand = new RelayCommand(_ => ExecutarCancelar());
        VoltarListaCommand = new RelayCommand(_ => ExecutarCancelar());
        VoltarMenuCommand = new RelayCommand(_ =>
        {
            // Returns to the previous screen when there is navigation history, otherwise goes to
            // the dashboard.
            if (NavigationService.CanGoBack) NavigationService.GoBack();
            else NavigationService.NavigateTo<DashboardViewModel>();
        });
        AdicionarItemCommand = new RelayCommand(_ => ExecutarAdicionarItem());
        RemoverItemCommand = new RelayCommand(_ => ExecutarRemoverItem());

        // Starts the first load without awaiting it, so the constructor returns before the tables
        // arrive.
        _ = CarregarDados();
    }

    // ===== Carregar =====
    private async Task CarregarDados()
    {
        // Runs inside ExecuteAsync with a busy message. The result replaces Tabelas through
        // RunOnUI, and that assignment refilters through the Tabelas setter.
        await ExecuteAsync(async () =>
        {
            var tabelas = await _tabelaRepo.ListarPorEmpresa(EmpresaId);
            RunOnUI(() => Tabelas = new ObservableCollection<TabelaPreco>(tabelas));
        }, "Carregando tabelas de preço...");
    }

    // ===== Incluir =====
    private async Task ExecutarIncluir()
    {
        // Carrega produtos no cache se vazio
        if (_produtosCache.Count == 0)
            _produtosCache = (await _produtoRepo.ListarTodos()).ToList();

        // The next code is requested per company; ExecutarSalvar still checks uniqueness before
        // inserting.
        var proximoCodigo = await _tabelaRepo.ObterProximoCodigo(EmpresaId);

        // The id is generated here, so items added before the first save can already point to it
        // through TabelaPrecoId. A new table starts active, dated today, with an empty item
        // collection.
        TabelaAtual = new TabelaPreco
        {
            Id = Guid.NewGuid(),
            EmpresaId = EmpresaId,
            Codigo = proximoCodigo,
            DataInicio = DateTime.Today,
            Status = "ativo",
            CriadoPor = App.UsuarioLogado?.Nome ?? "Sistema",
            Itens = new ObservableCollection<TabelaPrecoItem>()
        };

        DialogTitulo = "Nova Tabela de Preço";
        IsEdicao = false;
        IsVisualizando = false;
        IsFormularioVisivel = true;
    }

    // ===== Alterar =====
    private async Task ExecutarAlterar()
    {
        if (TabelaSelecionada == null)
        {
            MessageService.ShowWarning("Selecione uma tabela para alterar.", "Aviso");
            return;
        }

        // Carrega produtos no cache se vazio
        if (_produtosCache.Count == 0)
            _produtosCache = (await _produtoRepo.ListarTodos()).ToList();

        // The table is fetched again by id instead of using the list row, and a null result is
        // reported as not found.
        var tabela = await _tabelaRepo.BuscarPorId(TabelaSelecionada.Id);
        if (tabela == null)
        {
            MessageService.ShowError("Tabela não encontrada.", "Erro");
            return;
        }

        TabelaAtual = tabela;
        DialogTitulo = $"Alterar Tabela: {tabela.Codigo} - {tabela.Descricao}";
        IsEdicao = true;
        IsVisualizando = false;
        IsFormularioVisivel = true;
    }

    // ===== Visualizar =====
    private async Task ExecutarVisualizar()
    {
        if (TabelaSelecionada == null)
        {
            MessageService.ShowWarning("Selecione uma tabela para visualizar.", "Aviso");
            return;
        }

        var tabela = await _tabelaRepo.BuscarPorId(TabelaSelecionada.Id);
        if (tabela == null)
        {
            MessageService.ShowError("Tabela não encontrada.", "Erro");
            return;
        }

        TabelaAtual = tabela;
        DialogTitulo = $"Tabela: {tabela.Codigo} - {tabela.Descricao}";
        IsEdicao = false;
        IsVisualizando = true;
        IsFormularioVisivel = true;
    }

    // ===== Excluir =====
    private async Task ExecutarExcluir()
    {
        if (TabelaSelecionada == null)
        {
            MessageService.ShowWarning("Selecione uma tabela para excluir.", "Aviso");
            return;
        }

        // The question warns that the items go too. Deletion runs only on a positive answer, and
        // the list is reloaded only when the repository reports success.
        var confirma = MessageService.ShowQuestion(
            $"Confirma a exclusão da Tabela '{TabelaSelecionada.Codigo} - {TabelaSelecionada.Descricao}'?\n\nTodos os itens de preço também serão removidos.",
            "Confirmar");

        if (!confirma) return;

        await ExecuteAsync(async () =>
        {
            var sucesso = await _tabelaRepo.Excluir(TabelaSelecionada.Id);
            if (sucesso)
            {
                MessageService.ShowSuccess("Tabela de preço excluída com sucesso.", "Sucesso");
                await CarregarDados();
            }
            else
            {
                MessageService.ShowError("Não foi possível excluir a tabela.", "Erro");
            }
        });
    }

    // ===== Salvar =====
    private async Task ExecutarSalvar()
    {
        if (TabelaAtual == null) return;

        // Uppercasing happens before validation, and a null description becomes an empty string,
        // so Validar never receives null here.
        TabelaAtual.Descricao = TabelaAtual.Descricao?.ToUpper() ?? "";

        var (valido, mensagem) = TabelaAtual.Validar();
        if (!valido)
        {
            MessageService.ShowWarning(mensagem, "Aviso");
            return;
        }

        // Verifica se código já existe (exceto a própria tabela em edição)
        if (await _tabelaRepo.CodigoExiste(TabelaAtual.Codigo, EmpresaId, IsEdicao ? TabelaAtual.Id : null))
        {
            // Reached when another table in the same company already uses the code. During editing
            // the table's own id is excluded, so saving without changing the code passes; a new
            // table passes null and is compared against every table.
            MessageService.ShowWarning($"Já existe uma tabela com o código '{TabelaAtual.Codigo}'.", "Aviso");
            return;
        }

        await ExecuteAsync(async () =>
        {
            bool sucesso;

            // Editing stamps UpdatedAt and AlteradoPor, while inclusion stamps CreatedAt;
            // CriadoPor was already set when the form was opened.
            if (IsEdicao)
            {
                TabelaAtual.UpdatedAt = DateTime.Now;
                TabelaAtual.AlteradoPor = App.UsuarioLogado?.Nome ?? "Sistema";
                sucesso = await _tabelaRepo.Atualizar(TabelaAtual);
            }
            else
            {
                TabelaAtual.CreatedAt = DateTime.Now;
                sucesso = await _tabelaRepo.Inserir(TabelaAtual);
            }

            if (sucesso)
            {
                MessageService.ShowSuccess(
                    IsEdicao ? "Tabela de preço alterada com sucesso." : "Tabela de preço incluída com sucesso.",
                    "Sucesso");
                // The form closes only on success. On failure it stays open with the entered data.
                IsFormularioVisivel = false;
                await CarregarDados();
            }
            else
            {
                MessageService.ShowError("Erro ao salvar a tabela de preço.", "Erro");
            }
        }, "Salvando tabela de preço...");
    }

    // ===== Cancelar =====
    private void ExecutarCancelar()
    {
        // Clearing TabelaAtual discards any unsaved item changes. Cancelar and VoltarLista both
        // take this path.
        IsFormularioVisivel = false;
        TabelaAtual = null;
    }

    // ===== Itens: Adicionar =====
    private void ExecutarAdicionarItem()
    {
        if (TabelaAtual == null || IsVisualizando) return;

        try
        {
            // The dialog is owned by the currently active window, falling back to the main window,
            // so it opens over the screen that triggered it.
            var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                        ?? Application.Current.MainWindow;

            var lookup = new LookupProdutoWindow(_produtosCache)
            {
                Owner = owner
            };

            // Selected products are added one at a time. A product already present with the same
            // ProdutoId produces a warning and is skipped, and the remaining products are still
            // added.
            if (lookup.ShowDialog() == true && lookup.ProdutosSelecionados.Count > 0)
            {
                foreach (var prod in lookup.ProdutosSelecionados)
                {
                    // Verifica se o produto já foi adicionado
                    var existente = TabelaAtual.Itens.FirstOrDefault(i => i.ProdutoId == prod.Id);
                    if (existente != null)
                    {
                        MessageService.ShowWarning($"O produto '{prod.Nome}' já está na tabela de preços.", "Aviso");
                        continue;
                    }

                    // ProdutoCodigo prefers CodigoProduto. Otherwise a positive numeric Codigo is
                    // zero-padded to six digits (42 becomes "000042"), and failing that the first
                    // eight characters of the product id are used. The minimum price is taken from
                    // the product's cost price, and the unit defaults to "UN".
                    var item = new TabelaPrecoItem
                    {
                        Id = Guid.NewGuid(),
                        TabelaPrecoId = TabelaAtual.Id,
                        ProdutoId = prod.Id,
                        ProdutoCodigo = !string.IsNullOrWhiteSpace(prod.CodigoProduto) ? prod.CodigoProduto : (prod.Codigo > 0 ? prod.Codigo.ToString("D6") : prod.Id.ToString()[..8]),
                        ProdutoNome = prod.Nome,
                        Unidade = prod.UnidadeMedida ?? "UN",
                        PrecoVenda = prod.PrecoVenda,
                        PrecoMinimo = prod.PrecoCusto
                    };

                    TabelaAtual.Itens.Add(item);
                }

                // Raised once after the loop so that bindings reading through the table object are
                // refreshed.
                OnPropertyChanged(nameof(TabelaAtual));
            }
        }
        catch (Exception ex)
        {
            MessageService.ShowError($"Erro ao adicionar item: {ex.Message}", "Erro");
        }
    }

    // ===== Itens: Remover =====
    private void ExecutarRemoverItem()
    {
        // Needs an editable table and a selected item. Removal changes only the in-memory
        // collection; nothing is sent to the repository here.
        if (TabelaAtual == null || IsVisualizando || ItemSelecionado == null) return;

        var confirma = MessageService.ShowQuestion(
            $"Remover '{ItemSelecionado.ProdutoNome}' da tabela de preços?",
            "Confirmar");

        if (!confirma) return;

        TabelaAtual.Itens.Remove(ItemSelecionado);
        // Cleared so the removed item is no longer the target of the next removal.
        ItemSelecionado = null;
    }

    // ===== Filtro =====
    private void AtualizarListaFiltrada()
    {
        // The search text is trimmed and uppercased, and each field is uppercased the same way, so
        // " ab " matches a code "AB01" or a description containing "ab". An empty filter shows
        // every table.
        var filtro = SearchText?.Trim().ToUpperInvariant() ?? "";
        var lista = Tabelas.AsEnumerable();

        if (!string.IsNullOrEmpty(filtro))
        {
            lista = lista.Where(t =>
                t.Codigo.ToUpperInvariant().Contains(filtro) ||
                t.Descricao.ToUpperInvariant().Contains(filtro) ||
                t.TipoTexto.ToUpperInvariant().Contains(filtro));
        }

        TabelasFiltradas = new ObservableCollection<TabelaPreco>(lista);
    }
}
