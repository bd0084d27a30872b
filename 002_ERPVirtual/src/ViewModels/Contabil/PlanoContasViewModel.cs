/*
 * Lists one company's chart of accounts and drives a single create/edit form over it. The
 * constructor resolves the company id and starts loading without awaiting it. Picking a row copies
 * that account into the form fields and remembers its Id in _idEmEdicao, and SalvarContaAsync uses
 * that Id to choose between insert and update. After a successful save or inactivation, the form
 * is reset through NovaContaForm and the list is reloaded, which also refreshes the derived
 * ContasPaiDisponiveis list.
 */
using System.Collections.ObjectModel;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Contabil;
using ERP.Virtual.Repositories.Contabil;
using System.Windows.Input;

namespace ERP.Virtual.ViewModels.Contabil;

/// <summary>ViewModel da tela Plano de Contas.</summary>
public class PlanoContasViewModel : BaseViewModel
{
    /// <summary>
    /// Repository used for listing, the duplicate-code check, lookup by Id, insert, update and
    /// inactivation, always scoped by EmpresaAtualId where a company is taken.
    /// </summary>
    private readonly IPlanoContaRepository _planoContaRepo;

    private ObservableCollection<PlanoConta> _contas = new();
    private PlanoConta? _contaSelecionada;

    // Formulário de criação/edição
    private string _formCodigo = string.Empty;
    private string _formDescricao = string.Empty;
    /// <summary>
    /// These defaults match the values NovaContaForm restores, so a fresh form and a reset form
    /// start the same.
    /// </summary>
    private string _formTipo = "ATIVO";
    private string _formNatureza = "DEVEDORA";
    private bool _formAnalitica;
    private Guid? _formContaPaiId;
    private string? _formCodigoReferencial;
    private bool _modoEdicao;
    /// <summary>
    /// Id of the account the form is editing; null makes the next save an insert.
    /// PreencherFormulario sets it and NovaContaForm clears it.
    /// </summary>
    private Guid? _idEmEdicao;

    /// <summary>Lista completa de contas (para exibição na tabela).</summary>
    public ObservableCollection<PlanoConta> Contas
    {
        get => _contas;
        set => SetProperty(ref _contas, value);
    }

    public PlanoConta? ContaSelecionada
    {
        get => _contaSelecionada;
        set
        {
            // The form is filled only when the selection really changes to a non-null account;
            // clearing the selection, as NovaContaForm does, leaves the form fields untouched.
            if (SetProperty(ref _contaSelecionada, value) && value != null) PreencherFormulario(value);
        }
    }

    // --- Campos do formulário ---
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

    public string FormTipo
    {
        get => _formTipo;
        set => SetProperty(ref _formTipo, value);
    }

    public string FormNatureza
    {
        get => _formNatureza;
        set => SetProperty(ref _formNatureza, value);
    }

    public bool FormAnalitica
    {
        get => _formAnalitica;
        set => SetProperty(ref _formAnalitica, value);
    }

    public Guid? FormContaPaiId
    {
        get => _formContaPaiId;
        set => SetProperty(ref _formContaPaiId, value);
    }

    public string? FormCodigoReferencial
    {
        get => _formCodigoReferencial;
        set => SetProperty(ref _formCodigoReferencial, value);
    }

    public bool ModoEdicao
    {
        get => _modoEdicao;
        set => SetProperty(ref _modoEdicao, value);
    }

    /// <summary>Opções para o campo Tipo.</summary>
    public string[] Tipos => PlanoConta.Tipos;

    /// <summary>Opções para o campo Natureza.</summary>
    public string[] Naturezas => PlanoConta.Naturezas;

    /// <summary>Contas disponíveis para select de "Conta Pai" (apenas sintéticas).</summary>
    public ObservableCollection<PlanoConta> ContasPaiDisponiveis =>
        new(_contas.Where(c => !c.Analitica && c.Ativo));

    // --- Commands ---
    public ICommand VoltarCommand { get; }
    public ICommand AtualizarCommand { get; }
    public ICommand NovaContaCommand { get; }
    public ICommand SalvarContaCommand { get; }
    public ICommand EditarContaCommand { get; }
    public ICommand InativarContaCommand { get; }

    public PlanoContasViewModel(IPlanoContaRepository planoContaRepo)
    {
        _planoContaRepo = planoContaRepo;

        VoltarCommand = new RelayCommand(_ =>
        {
            if (NavigationService.CanGoBack)
                NavigationService.GoBack();
            else
                NavigationService.NavigateTo<DashboardViewModel>();
        });

        AtualizarCommand = new AsyncRelayCommand(_ => CarregarContasAsync());
        NovaContaCommand = new RelayCommand(_ => NovaContaForm());
        SalvarContaCommand = new AsyncRelayCommand(_ => SalvarContaAsync());
        // Editing needs any selected account, while inactivation needs a selected account that is
        // still active.
        EditarContaCommand = new RelayCommand(_ => EditarConta(),
            _ => ContaSelecionada != null);
        InativarContaCommand = new AsyncRelayCommand(_ => InativarContaAsync(),
            _ => ContaSelecionada?.Ativo == true);

        // The company comes from the logged user first, then the current company, else Guid.Empty;
        // this one value scopes every load and duplicate check and is stamped on new accounts.
        EmpresaAtualId = App.UsuarioLogado?.EmpresaId ?? App.EmpresaAtual?.Id ?? Guid.Empty;
        // Fire-and-forget load; CarregarContasAsync catches and reports its own errors.
        _ = CarregarContasAsync();
    }

    // ------------------------------------------------------------------
    //  Carregamento
    // ------------------------------------------------------------------

    private async Task CarregarContasAsync()
    {
        try
        {
            IsLoading = true;
            // ConfigureAwait(false) lets the continuation leave the UI context, so the collection
            // swap below is marshalled back through RunOnUIAsync.
            var lista = await _planoContaRepo.ListarTodas(EmpresaAtualId).ConfigureAwait(false);
            await RunOnUIAsync(() =>
            {
                Contas = new ObservableCollection<PlanoConta>(lista);
                // ContasPaiDisponiveis is rebuilt from _contas on every read and has no setter, so
                // it must be announced here or the parent-account choices stay stale.
                OnPropertyChanged(nameof(ContasPaiDisponiveis));
            });
        }
        catch (Exception ex)
        {
            MessageService.ShowError(
                $"Erro ao carregar plano de contas: {ex.Message}", "Erro");
        }
        finally
        {
            IsLoading = false;
        }
    }

    // ------------------------------------------------------------------
    //  Formulário
    // ------------------------------------------------------------------

    private void NovaContaForm()
    {
        // Clearing the edit Id first is what turns the next save into an insert.
        _idEmEdicao = null;
        FormCodigo = string.Empty;
        FormDescricao = string.Empty;
        FormTipo = "ATIVO";
        FormNatureza = "DEVEDORA";
        FormAnalitica = false;
        FormContaPaiId = null;
        FormCodigoReferencial = null;
        ModoEdicao = false;
        // Setting the selection to null raises change notification but skips PreencherFormulario,
        // so the blank values above survive.
        ContaSelecionada = null;
    }

    private void EditarConta()
    {
        if (ContaSelecionada is null) return;
        // Re-reads the selected account into the form, dropping any unsaved edits.
        PreencherFormulario(ContaSelecionada);
        ModoEdicao = true;
    }

    private void PreencherFormulario(PlanoConta c)
    {
        // Storing the Id switches SalvarContaAsync onto the update path.
        _idEmEdicao = c.Id;
        FormCodigo = c.Codigo;
        FormDescricao = c.Descricao;
        FormTipo = c.Tipo;
        FormNatureza = c.Natureza;
        FormAnalitica = c.Analitica;
        FormContaPaiId = c.ContaPaiId;
        FormCodigoReferencial = c.CodigoReferencial;
        ModoEdicao = true;
    }

    // ------------------------------------------------------------------
    //  Gravar (criar ou atualizar)
    // ------------------------------------------------------------------

    private async Task SalvarContaAsync()
    {
        // Validações de UI
        if (string.IsNullOrWhiteSpace(FormCodigo))
        {
            MessageService.ShowWarning("Código é obrigatório.", "Aviso");
            return;
        }
        if (string.IsNullOrWhiteSpace(FormDescricao))
        {
            MessageService.ShowWarning("Descrição é obrigatória.", "Aviso");
            return;
        }

        try
        {
            // Verifica duplicidade de código
            if (await _planoContaRepo.CodigoExiste(EmpresaAtualId, FormCodigo.Trim(), _idEmEdicao).ConfigureAwait(false))
            {
                MessageService.ShowWarning(
                    $"Já existe uma conta com o código '{FormCodigo}' nesta empresa.", "Aviso");
                return;
            }

            IsLoading = true;

            // Calcula nível pelo código
            int nivel = FormCodigo.Trim().Count(c => c == '.') + 1;

            if (_idEmEdicao is null)
            {
                // INSERT
                var nova = new PlanoConta
                {
                    EmpresaId = EmpresaAtualId,
                    Codigo = FormCodigo.Trim(),
                    Descricao = FormDescricao.Trim().ToUpper(),
                    Tipo = FormTipo,
                    Natureza = FormNatureza,
                    Nivel = nivel,
                    ContaPaiId = FormContaPaiId,
                    Analitica = FormAnalitica,
                    CodigoReferencial = FormCodigoReferencial,
                    CriadoPor = App.UsuarioLogado?.Nome
                };
                await _planoContaRepo.Inserir(nova).ConfigureAwait(false);
                MessageService.ShowSuccess("Conta incluída com sucesso.", "Sucesso");
            }
            else
            {
                // UPDATE
                var existente = await _planoContaRepo.BuscarPorId(_idEmEdicao.Value).ConfigureAwait(false);
                if (existente is null)
                {
                    MessageService.ShowError("Conta não encontrada.", "Erro");
                    // Returning here still runs the finally block, which clears IsLoading.
                    return;
                }

                existente.Codigo = FormCodigo.Trim();
                existente.Descricao = FormDescricao.Trim().ToUpper();
                existente.Tipo = FormTipo;
                existente.Natureza = FormNatureza;
                existente.Nivel = nivel;
                existente.ContaPaiId = FormContaPaiId;
                existente.Analitica = FormAnalitica;
                existente.CodigoReferencial = FormCodigoReferencial;
                existente.AlteradoPor = App.UsuarioLogado?.Nome;

                await _planoContaRepo.Atualizar(existente).ConfigureAwait(false);
                MessageService.ShowSuccess("Conta atualizada com sucesso.", "Sucesso");
            }

            // The reset runs before the reload so the form is blank once the refreshed list
            // appears; CarregarContasAsync sets and clears IsLoading on its own.
            NovaContaForm();
            await CarregarContasAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            MessageService.ShowError($"Erro ao salvar conta: {ex.Message}", "Erro");
        }
        finally
        {
            IsLoading = false;
        }
    }

    // ------------------------------------------------------------------
    //  Inativar
    // ------------------------------------------------------------------

    private async Task InativarContaAsync()
    {
        if (ContaSelecionada is null) return;

        // Nothing is changed unless the user confirms.
        bool confirmado = MessageService.Confirm(
            $"Deseja inativar a conta '{ContaSelecionada.Codigo} - {ContaSelecionada.Descricao}'?",
            "Inativar Conta");

        if (!confirmado) return;

        try
        {
            IsLoading = true;
            // Inactivation goes by Id only; on success the form is reset and the list reloaded as
            // after a save.
            await _planoContaRepo.Inativar(ContaSelecionada.Id).ConfigureAwait(false);
            MessageService.ShowSuccess("Conta inativada.", "Sucesso");
            NovaContaForm();
            await CarregarContasAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            MessageService.ShowError($"Erro ao inativar conta: {ex.Message}", "Erro");
        }
        finally
        {
            IsLoading = false;
        }
    }
}
