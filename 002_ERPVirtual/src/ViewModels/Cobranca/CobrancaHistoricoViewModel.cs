/*
 * Shows and records the collection-contact history of one client unit. Inicializar must be called
 * first: it stores the unit, refreshes the title bindings and starts a background load, and until
 * then loading and saving return without doing anything. NovoRegistroCommand resets the inline
 * form (channel, observation, optional image). Saving copies the image into the attachment folder,
 * inserts the record and reloads the list. Deleting asks for confirmation first, and opening an
 * attachment resolves the stored file name back to a path and hands it to the shell.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Cobranca;
using ERP.Virtual.Repositories.Cobranca;
using ERP.Virtual.Services;

namespace ERP.Virtual.ViewModels.Cobranca;

public class CobrancaHistoricoViewModel : BaseViewModel
{
    private readonly ICobrancaHistoricoRepository _repo;
    private readonly IMessageService _msg;

    /// <summary>
    /// Set only by Inicializar. While it is null, Titulo falls back to the generic text, SubTitulo
    /// is empty, and CarregarAsync and SalvarAsync return immediately.
    /// </summary>
    private ClienteUnidade? _unidade;

    public string Titulo =>
        _unidade == null
            ? "Histórico de Cobrança"
            : $"Histórico de Cobrança — {_unidade.Identificacao}";

    public string SubTitulo => _unidade?.NomeMorador ?? string.Empty;

    private ObservableCollection<CobrancaHistorico> _registros = new();
    public ObservableCollection<CobrancaHistorico> Registros
    {
        get => _registros;
        set => SetProperty(ref _registros, value);
    }

    private bool _mostrarFormulario;
    public bool MostrarFormulario
    {
        get => _mostrarFormulario;
        set => SetProperty(ref _mostrarFormulario, value);
    }

    private string _novoCanal = "whatsapp";
    public string NovoCanal
    {
        get => _novoCanal;
        set => SetProperty(ref _novoCanal, value);
    }

    private string _novaObservacao = string.Empty;
    public string NovaObservacao
    {
        get => _novaObservacao;
        set => SetProperty(ref _novaObservacao, value);
    }

    private string? _novoAnexoPath;
    public string? NovoAnexoPath
    {
        get => _novoAnexoPath;
        // NovoAnexoNome and TemNovoAnexo are computed from this path, so the setter raises their
        // change notifications explicitly; without that, the file label and the attachment flag in
        // the view would not refresh.
        set
        {
            SetProperty(ref _novoAnexoPath, value);
            OnPropertyChanged(nameof(NovoAnexoNome));
            OnPropertyChanged(nameof(TemNovoAnexo));
        }
    }

    public string NovoAnexoNome => !string.IsNullOrWhiteSpace(NovoAnexoPath)
        ? System.IO.Path.GetFileName(NovoAnexoPath)
        : "Nenhum arquivo selecionado";

    public bool TemNovoAnexo => !string.IsNullOrWhiteSpace(NovoAnexoPath);

    /// <summary>
    /// Values offered for the channel; the form's default "whatsapp" is the first entry.
    /// </summary>
    public string[] Canais { get; } = { "whatsapp", "email", "telefone", "presencial", "outro" };

    public ICommand NovoRegistroCommand { get; }
    public ICommand SelecionarAnexoCommand { get; }
    public ICommand SalvarCommand { get; }
    public ICommand CancelarCommand { get; }
    public ICommand ExcluirCommand { get; }
    public ICommand AbrirAnexoCommand { get; }

    public CobrancaHistoricoViewModel(ICobrancaHistoricoRepository repo, IMessageService msg)
    {
        _repo = repo;
        _msg  = msg;

        NovoRegistroCommand    = new RelayCommand(_ => AbrirFormulario());
        SelecionarAnexoCommand = new RelayCommand(_ => SelecionarAnexo());
        SalvarCommand          = new AsyncRelayCommand(_ => SalvarAsync());
        CancelarCommand        = new RelayCommand(_ => FecharFormulario());
        ExcluirCommand         = new AsyncRelayCommand(p => ExcluirAsync(p as CobrancaHistorico));
        AbrirAnexoCommand      = new RelayCommand(p => AbrirAnexo(p as CobrancaHistorico));
    }

    public void Inicializar(ClienteUnidade unidade)
    {
        _unidade = unidade;
        OnPropertyChanged(nameof(Titulo));
        OnPropertyChanged(nameof(SubTitulo));
        // The task is discarded because CarregarAsync catches its own errors and shows them as a
        // message, so nothing needs to flow back to the caller.
        _ = CarregarAsync();
    }

    private async Task CarregarAsync()
    {
        if (_unidade == null) return;
        try
        {
            // ConfigureAwait(false) lets the continuation run off the captured context, which is
            // why the collection is then assigned through RunOnUI. A new collection replaces the
            // old one, so the view rebinds through the property notification.
            var lista = await _repo.ListarPorUnidade(_unidade.Id).ConfigureAwait(false);
            RunOnUI(() => Registros = new ObservableCollection<CobrancaHistorico>(lista));
        }
        catch (Exception ex)
        {
            RunOnUI(() => _msg.ShowError($"Erro ao carregar histórico: {ex.Message}", "Erro"));
        }
    }

    /// <summary>
    /// Every field is reset before the form is shown, so values typed before a cancel do not carry
    /// into the next record.
    /// </summary>
    private void AbrirFormulario()
    {
        NovoCanal      = "whatsapp";
        NovaObservacao = string.Empty;
        NovoAnexoPath  = null;
        MostrarFormulario = true;
    }

    private void FecharFormulario() => MostrarFormulario = false;

    private void SelecionarAnexo()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title  = "Selecionar print de cobrança",
            Filter = "Imagens (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg"
        };
        if (dialog.ShowDialog() == true)
            NovoAnexoPath = dialog.FileName;
    }

    private async Task SalvarAsync()
    {
        if (_unidade == null) return;
        // A record needs at least one of the two. Text only, an image only, or both all pass;
        // whitespace-only text with no image is rejected.
        if (string.IsNullOrWhiteSpace(NovaObservacao) && string.IsNullOrWhiteSpace(NovoAnexoPath))
        {
            _msg.ShowWarning("Informe uma observação ou anexe um print.", "Aviso");
            return;
        }

        string? anexoFileName = null;
        if (!string.IsNullOrWhiteSpace(NovoAnexoPath))
        {
            try
            {
                // The image is copied before the record is built, and only the returned file name
                // is stored. If the copy throws, nothing is inserted.
                anexoFileName = AppFolders.CopiarAnexoHistorico(NovoAnexoPath, _unidade.Id);
            }
            catch (Exception ex)
            {
                _msg.ShowError($"Erro ao copiar arquivo: {ex.Message}", "Erro");
                return;
            }
        }

        // The contact time is the local clock at save time. The observation is trimmed, and a
        // record without an image keeps AnexoArquivo null.
        var h = new CobrancaHistorico
        {
            EmpresaId        = App.UsuarioLogado?.EmpresaId ?? Guid.Empty,
            ClienteUnidadeId = _unidade.Id,
            DataContato      = DateTime.Now,
            Canal            = NovoCanal,
            Observacao       = NovaObservacao.Trim(),
            AnexoArquivo     = anexoFileName,
            CriadoPor        = App.UsuarioLogado?.Nome
        };

        try
        {
            await _repo.Inserir(h);
            FecharFormulario();
            // The list is reloaded from the repository rather than appended to, so it reflects
            // what was stored.
            await CarregarAsync();
            _msg.ShowSuccess("Registro salvo com sucesso.", "Sucesso");
        }
        catch (Exception ex)
        {
            _msg.ShowError($"Erro ao salvar registro: {ex.Message}", "Erro");
        }
    }

    private async Task ExcluirAsync(CobrancaHistorico? h)
    {
        if (h == null) return;
        if (!_msg.Confirm("Excluir este registro de histórico?", "Confirmar exclusão")) return;
        try
        {
            await _repo.Excluir(h.Id);
            await CarregarAsync();
        }
        catch (Exception ex)
        {
            _msg.ShowError($"Erro ao excluir: {ex.Message}", "Erro");
        }
    }

    private void AbrirAnexo(CobrancaHistorico? h)
    {
        if (h == null || string.IsNullOrWhiteSpace(h.AnexoArquivo)) return;

        // The record's own unit id is passed along with the file name, and a null result is
        // treated as a missing file.
        var path = AppFolders.GetAnexoHistoricoPath(h.AnexoArquivo, h.ClienteUnidadeId);
        if (path == null)
        {
            _msg.ShowWarning("Arquivo não encontrado no servidor de arquivos.", "Aviso");
            return;
        }

        try
        {
            // UseShellExecute makes the system open the image with its associated program instead
            // of trying to start it as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _msg.ShowError($"Erro ao abrir arquivo: {ex.Message}", "Erro");
        }
    }
}
