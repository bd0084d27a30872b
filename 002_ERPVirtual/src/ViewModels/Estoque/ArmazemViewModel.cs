/*
 * Manages the warehouse register screen for the current company. It loads the company's warehouses
 * into Armazens, and each replacement of that list or change of SearchText rebuilds
 * ArmazensFiltrados as a case-insensitive filtered copy. The include, alter and view commands fill
 * ArmazemAtual and set IsEdicao, IsVisualizando and DialogTitulo before opening the dialog.
 * ExecutarSalvar reads those flags to choose between insert and update, then closes the dialog and
 * reloads the list. Deletion first checks for movements and then asks for confirmation.
 */
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Estoque;
using ERP.Virtual.Repositories.Estoque;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace ERP.Virtual.ViewModels.Estoque;

public class ArmazemViewModel : BaseViewModel
{
    private readonly IArmazemRepository _armazemRepo;

    /// <summary>
    /// These are the type choices offered in the dialog; ExecutarIncluir assigns Tipo = "proprio",
    /// which is one of these codes, to every new warehouse.
    /// </summary>
    private ObservableCollection<TipoArmazemItem> _tiposArmazem = new()
    {
        new TipoArmazemItem { Codigo = "proprio", Descricao = "Próprio" },
        new TipoArmazemItem { Codigo = "terceiro", Descricao = "Terceiro" },
        new TipoArmazemItem { Codigo = "consignado", Descricao = "Consignado" }
    };
    public ObservableCollection<TipoArmazemItem> TiposArmazem
    {
        get => _tiposArmazem;
        set => SetProperty(ref _tiposArmazem, value);
    }

    private ObservableCollection<Armazem> _armazens = new();
    public ObservableCollection<Armazem> Armazens
    {
        get => _armazens;
        // Only the setter triggers filtering, when SetProperty returns true. Replacing the whole
        // collection, as CarregarDadosAsync does, refreshes ArmazensFiltrados; adding to the
        // existing collection in place would not.
        set { if (SetProperty(ref _armazens, value)) AtualizarListaFiltrada(); }
    }

    private ObservableCollection<Armazem> _armazensFiltrados = new();
    public ObservableCollection<Armazem> ArmazensFiltrados
    {
        get => _armazensFiltrados;
        set => SetProperty(ref _armazensFiltrados, value);
    }

    private Armazem? _armazemSelecionado;
    public Armazem? ArmazemSelecionado
    {
        get => _armazemSelecionado;
        set => SetProperty(ref _armazemSelecionado, value);
    }

    private Armazem? _armazemAtual;
    public Armazem? ArmazemAtual
    {
        get => _armazemAtual;
        set => SetProperty(ref _armazemAtual, value);
    }

    private string _searchText = string.Empty;
    public string SearchText
    {
        get => _searchText;
        set { if (SetProperty(ref _searchText, value)) AtualizarListaFiltrada(); }
    }

    private bool _isDialogOpen;
    public bool IsDialogOpen
    {
        get => _isDialogOpen;
        set => SetProperty(ref _isDialogOpen, value);
    }

    private bool _isVisualizando;
    public bool IsVisualizando
    {
        get => _isVisualizando;
        set => SetProperty(ref _isVisualizando, value);
    }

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

    /// <summary>
    /// The value is re-evaluated on every read and falls back to EmpresaAtualId when
    /// App.UsuarioLogado is null.
    /// </summary>
    private Guid EmpresaId => App.UsuarioLogado?.EmpresaId ?? EmpresaAtualId;

    public ICommand IncluirCommand { get; }
    public ICommand AlterarCommand { get; }
    public ICommand VisualizarCommand { get; }
    public ICommand ExcluirCommand { get; }
    public ICommand SalvarCommand { get; }
    public ICommand CancelarCommand { get; }
    public ICommand VoltarCommand { get; }

    public ArmazemViewModel(IArmazemRepository armazemRepo)
    {
        _armazemRepo = armazemRepo;

        // Incluir has no can-execute predicate, so it works with nothing selected, and it is the
        // only command routed through ExecuteAsync here; Alterar, Visualizar and Excluir require
        // ArmazemSelecionado.
        IncluirCommand = new AsyncRelayCommand(async _ => await ExecuteAsync(ExecutarIncluir));
        AlterarCommand = new AsyncRelayCommand(async _ => await ExecutarAlterar(), _ => ArmazemSelecionado != null);
        VisualizarCommand = new AsyncRelayCommand(async _ => await ExecutarVisualizar(), _ => ArmazemSelecionado != null);
        ExcluirCommand = new AsyncRelayCommand(async _ => await ExecutarExcluir(), _ => ArmazemSelecionado != null);
        SalvarCommand = new AsyncRelayCommand(async _ => await ExecutarSalvar());
        CancelarCommand = new RelayCommand(_ => ExecutarCancelar());
        VoltarCommand = new RelayCommand(_ =>
        {
            if (NavigationService.CanGoBack)
                NavigationService.GoBack();
            else
                NavigationService.NavigateTo<ViewModels.DashboardViewModel>();
        });

        // The constructor cannot await, so the task is discarded and the list fills in after
        // construction returns.
        _ = CarregarDadosAsync();
    }

    private async Task CarregarDadosAsync()
    {
        await ExecuteAsync(async () =>
        {
            var data = await _armazemRepo.ListarPorEmpresa(EmpresaId);
            Armazens = new ObservableCollection<Armazem>(data);
        }, "Carregando armazéns...");
    }

    /// <summary>
    /// A blank or whitespace-only SearchText copies all of Armazens. Otherwise the term is lowered
    /// and matched against the description, the code as text, and the sigla, responsible and city,
    /// where a null optional field counts as no match. For example, "1" matches codes 1, 10 and 21.
    /// A new collection is always assigned.
    /// </summary>
    private void AtualizarListaFiltrada()
    {
        if (string.IsNullOrWhiteSpace(SearchText))
        {
            ArmazensFiltrados = new ObservableCollection<Armazem>(Armazens);
        }
        else
        {
            var termo = SearchText.ToLower();
            var filtrados = Armazens.Where(a =>
                a.Descricao.ToLower().Contains(termo) ||
                (a.Sigla?.ToLower().Contains(termo) ?? false) ||
                a.Codigo.ToString().Contains(termo) ||
                (a.Responsavel?.ToLower().Contains(termo) ?? false) ||
                (a.Cidade?.ToLower().Contains(termo) ?? false)
            );
            ArmazensFiltrados = new ObservableCollection<Armazem>(filtrados);
        }
    }

    private async Task ExecutarIncluir()
    {
        // The new record gets a fresh Guid, the current company, status "ativo" and the default
        // type. The next code comes from the repository before the dialog opens.
        ArmazemAtual = new Armazem { Id = Guid.NewGuid(), EmpresaId = EmpresaId, Status = "ativo", Tipo = "proprio", CriadoPor = App.UsuarioLogado?.Nome };
        var prox = await _armazemRepo.ObterProximoCodigo(EmpresaId);
        ArmazemAtual.Codigo = prox;
        DialogTitulo = "Novo Armazém";
        IsEdicao = false;
        IsVisualizando = false;
        IsDialogOpen = true;
    }

    private async Task ExecutarAlterar()
    {
        // The repeated null check covers calls that bypass the command's can-execute predicate.
        if (ArmazemSelecionado == null) return;
        var armazemOriginal = await _armazemRepo.ObterPorId(ArmazemSelecionado.Id);
        if (armazemOriginal == null) { MessageService.ShowError("Armazém não encontrado.", "Erro"); return; }
        ArmazemAtual = armazemOriginal.Clonar();
        ArmazemAtual.AlteradoPor = App.UsuarioLogado?.Nome;
        // The D2 format pads the code to at least two digits, so 5 shows as "05" and 123 stays
        // "123".
        DialogTitulo = $"Alterar Armazém: {armazemOriginal.Codigo:D2} - {armazemOriginal.Descricao}";
        IsEdicao = true;
        IsVisualizando = false;
        IsDialogOpen = true;
    }

    private async Task ExecutarVisualizar()
    {
        if (ArmazemSelecionado == null) return;
        var armazemOriginal = await _armazemRepo.ObterPorId(ArmazemSelecionado.Id);
        if (armazemOriginal == null) { MessageService.ShowError("Armazém não encontrado.", "Erro"); return; }
        // Unlike ExecutarAlterar, the fetched object is bound directly, without Clonar.
        ArmazemAtual = armazemOriginal;
        DialogTitulo = $"Visualizar Armazém: {armazemOriginal.Codigo:D2} - {armazemOriginal.Descricao}";
        // IsEdicao is set together with IsVisualizando. ExecutarSalvar returns early while
        // IsVisualizando is true, so a view dialog never saves.
        IsEdicao = true;
        IsVisualizando = true;
        IsDialogOpen = true;
    }

    private async Task ExecutarExcluir()
    {
        if (ArmazemSelecionado == null) return;
        // The movement check runs before the confirmation, so a warehouse with movements is
        // refused without any prompt.
        bool possuiMov = await _armazemRepo.PossuiMovimentacao(ArmazemSelecionado.Id);
        if (possuiMov) { MessageService.ShowError("Este armazém possui movimentações ou saldos e não pode ser excluído.\nInative-o alterando o status para 'Inativo'.", "Erro"); return; }
        if (!MessageService.Confirm($"Deseja excluir o armazém '{ArmazemSelecionado.Descricao}'?\n\nEsta ação não pode ser desfeita.", "Confirmar")) return;
        await ExecuteAsync(async () =>
        {
            await _armazemRepo.Excluir(ArmazemSelecionado.Id);
            MessageService.ShowSuccess("Armazém excluído com sucesso!", "Sucesso");
            await CarregarDadosAsync();
        }, "Excluindo armazém...");
    }

    private async Task ExecutarSalvar()
    {
        // This guard blocks saving when nothing is being edited or when the dialog is read-only.
        // IsValid failing is reported as a missing description.
        if (ArmazemAtual == null || IsVisualizando) return;
        if (!ArmazemAtual.IsValid()) { MessageService.ShowError("Preencha a descrição do armazém.", "Erro"); return; }
        await ExecuteAsync(async () =>
        {
            // IsEdicao decides the operation: ExecutarIncluir sets it false (insert), and
            // ExecutarAlterar sets it true (update).
            if (IsEdicao) { await _armazemRepo.Atualizar(ArmazemAtual); }
            else { await _armazemRepo.Inserir(ArmazemAtual); }
            MessageService.ShowSuccess(IsEdicao ? "Armazém alterado com sucesso!" : "Armazém cadastrado com sucesso!", "Sucesso");
            // The dialog closes only after the repository call returns, and the list is then
            // reloaded so that the saved record appears.
            IsDialogOpen = false;
            await CarregarDadosAsync();
        }, "Salvando armazém...");
    }

    /// <summary>
    /// Clearing ArmazemAtual makes a later Salvar return at its null guard.
    /// </summary>
    private void ExecutarCancelar()
    {
        IsDialogOpen = false;
        ArmazemAtual = null;
    }

    public class TipoArmazemItem
    {
        public string Codigo { get; set; } = string.Empty;
        public string Descricao { get; set; } = string.Empty;
    }
}
