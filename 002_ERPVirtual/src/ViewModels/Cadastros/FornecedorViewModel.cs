/*
 * Backs the supplier registration screen. It loads suppliers from IFornecedorRepository into
 * Fornecedores, derives FornecedoresFiltrados from SearchText, and runs one dialog for include,
 * alter and view modes. The dialog edits FornecedorAtual, which is either a new object or a clone
 * of FornecedorSelecionado, and IsIncluindo tells ExecutarSalvarAsync whether to insert or update.
 * Save, delete and inactivation go through the repository and then reload the whole list. The
 * reload refilters because the Fornecedores setter calls AtualizarListaFiltrada. The Status text
 * and the IsAtivo flag are kept in step on load, save and toggle, and TipoPessoa is reduced to "J"
 * or "F" wherever a supplier enters the dialog or is saved.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Services;
using ERP.Virtual.Views.Cadastros;

namespace ERP.Virtual.ViewModels.Cadastros
{
    public class FornecedorViewModel : BaseViewModel
    {
        /// <summary>
        /// Resolved once in the constructor through App.GetService. Every load, duplicate check,
        /// save, status change and delete uses this instance.
        /// </summary>
        private readonly IFornecedorRepository _fornecedorRepository;

        // ==================== TIPOS DE PESSOA ====================
        private ObservableCollection<TipoPessoaItem> _tiposPessoa = new();
        /// <summary>
        /// Fixed to the two items built in the constructor. Their Codigo values are the only ones
        /// NormalizarTipoPessoa can return, so a bound selector always finds a match.
        /// </summary>
        public ObservableCollection<TipoPessoaItem> TiposPessoa
        {
            get => _tiposPessoa;
            set => SetProperty(ref _tiposPessoa, value);
        }

        // ==================== PROPRIEDADES ====================
        private ObservableCollection<Fornecedor> _fornecedores = new();
        /// <summary>
        /// Replacing the collection re-runs the filter. Adding or removing items in the existing
        /// collection does not, so loads assign a new collection instead of editing this one.
        /// </summary>
        public ObservableCollection<Fornecedor> Fornecedores
        {
            get => _fornecedores;
            set
            {
                if (SetProperty(ref _fornecedores, value))
                {
                    AtualizarListaFiltrada();
                }
            }
        }

        private ObservableCollection<Fornecedor> _fornecedoresFiltrados = new();
        /// <summary>
        /// Rebuilt as a new collection on every filter pass. Views bound here see whole
        /// replacements, not item-level changes.
        /// </summary>
        public ObservableCollection<Fornecedor> FornecedoresFiltrados
        {
            get => _fornecedoresFiltrados;
            set => SetProperty(ref _fornecedoresFiltrados, value);
        }

        private Fornecedor _fornecedorSelecionado;
        /// <summary>
        /// The row chosen in the list. It is read by Alterar, Visualizar and Excluir, and the
        /// dialog never edits it directly.
        /// </summary>
        public Fornecedor FornecedorSelecionado
        {
            get => _fornecedorSelecionado;
            set => SetProperty(ref _fornecedorSelecionado, value);
        }

        private Fornecedor _fornecedorAtual;
        /// <summary>
        /// The object the dialog is editing. FecharDialog sets it to null, and the address copy
        /// commands then do nothing through their null-conditional call.
        /// </summary>
        public Fornecedor FornecedorAtual
        {
            get => _fornecedorAtual;
            set => SetProperty(ref _fornecedorAtual, value);
        }

        private string _searchText = string.Empty;
        /// <summary>
        /// Each change that differs from the current value refilters at once, so SearchCommand only
        /// repeats work already done.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (SetProperty(ref _searchText, value))
                {
                    AtualizarListaFiltrada();
                }
            }
        }

        private bool _isDialogOpen;
        public bool IsDialogOpen
        {
            get => _isDialogOpen;
            set => SetProperty(ref _isDialogOpen, value);
        }

        private bool _isIncluindo;
        /// <summary>
        /// Chooses between Inserir and Atualizar in ExecutarSalvarAsync and selects which
        /// duplicate-document check runs.
        /// </summary>
        public bool IsIncluindo
        {
            get => _isIncluindo;
            set => SetProperty(ref _isIncluindo, value);
        }

        private bool _isVisualizando;
        /// <summary>
        /// When true, ExecutarCancelar closes the dialog without asking for confirmation.
        /// </summary>
        public bool IsVisualizando
        {
            get => _isVisualizando;
            set => SetProperty(ref _isVisualizando, value);
        }

        private string _dialogTitle = string.Empty;
        public string DialogTitle
        {
            get => _dialogTitle;
            set => SetProperty(ref _dialogTitle, value);
        }

        private string _dialogIcon = string.Empty;
        public string DialogIcon
        {
            get => _dialogIcon;
            set => SetProperty(ref _dialogIcon, value);
        }

        private int _proximoCodigo;
        public int ProximoCodigo
        {
            get => _proximoCodigo;
            set => SetProperty(ref _proximoCodigo, value);
        }

        // ==================== COMANDOS ====================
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
        public ICommand CopiarEndCobrancaCommand { get; }
        public ICommand CopiarEndEntregaCommand { get; }

        // ==================== CONSTRUTOR ====================
        public FornecedorViewModel()
        {
            // The repository comes from the application's service container rather than a
            // constructor parameter, so this view model can be created with no arguments.
            _fornecedorRepository = App.GetService<IFornecedorRepository>();

            TiposPessoa = new ObservableCollection<TipoPessoaItem>
            {
                new TipoPessoaItem { Codigo = "J", Descricao = "Pessoa Jurídica" },
                new TipoPessoaItem { Codigo = "F", Descricao = "Pessoa Física" }
            };

            // Inclusion is async because the next code must be fetched from the repository before
            // the dialog opens.
            IncluirCommand = new RelayCommand(async _ => await ExecutarIncluirAsync());
            // Alterar and Visualizar can execute only while a row is selected. Their handlers
            // still check for null, because the handler runs even if a caller skips CanExecute.
            AlterarCommand = new RelayCommand(_ => ExecutarAlterar(), _ => FornecedorSelecionado != null);
            VisualizarCommand = new RelayCommand(_ => ExecutarVisualizar(), _ => FornecedorSelecionado != null);
            SalvarCommand = new RelayCommand(async _ => await ExecutarSalvarAsync());
            CancelarCommand = new RelayCommand(_ => ExecutarCancelar());
            FecharDialogCommand = new RelayCommand(_ => FecharDialog());
            VoltarCommand = new RelayCommand(_ => ExecutarVoltar());
            SearchCommand = new RelayCommand(_ => AtualizarListaFiltrada());
            // The command parameter is the row passed from the view. A parameter that is not a
            // Fornecedor becomes null and the toggle returns without action.
            AlternarStatusCommand = new RelayCommand(async p => await ExecutarAlternarStatusAsync(p as Fornecedor));
            // Excluir can run for a row passed as parameter even when nothing is selected. If no
            // parameter is passed, ExecutarExcluirAsync falls back to the selection.
            ExcluirCommand = new RelayCommand(async p => await ExecutarExcluirAsync(p as Fornecedor), p => p is Fornecedor || FornecedorSelecionado != null);

            // Comandos de cópia de endereço
            CopiarEndCobrancaCommand = new RelayCommand(_ => FornecedorAtual?.CopiarEnderecoParaCobranca());
            // Both copy commands act on the object being edited, so they only have an effect while
            // the dialog is open.
            CopiarEndEntregaCommand = new RelayCommand(_ => FornecedorAtual?.CopiarEnderecoParaEntrega());

            // Carregar dados iniciais
            _ = CarregarFornecedoresAsync();
        }

        // ==================== HELPERS ====================
        private string NormalizarTipoPessoa(string valor)
        {
            // Maps free-form stored values onto "J" or "F". Blank input and anything unrecognised
            // fall back to "J".
            if (string.IsNullOrWhiteSpace(valor)) return "J"; // Padrão: Pessoa Jurídica

            var v = valor.Trim();

            // Exact one-letter codes are tested first, ignoring case after trimming, so " f "
            // gives "F".
            if (string.Equals(v, "J", StringComparison.OrdinalIgnoreCase)) return "J";
            if (string.Equals(v, "F", StringComparison.OrdinalIgnoreCase)) return "F";
            // Substring tests catch longer labels. "Jurídica" contains "jur" and gives "J". For
            // "Pessoa Física", "fis" does not match the accented "Fís", so the "Física" test is
            // what returns "F".
            if (v.Contains("jur", StringComparison.OrdinalIgnoreCase) || v.Contains("Jurídica", StringComparison.OrdinalIgnoreCase)) return "J";
            if (v.Contains("fis", StringComparison.OrdinalIgnoreCase) || v.Contains("Física", StringComparison.OrdinalIgnoreCase)) return "F";

            return "J";
        }

        // ==================== MÉTODOS ====================
        private async Task CarregarFornecedoresAsync()
        {
            try
            {
                // IsLoading and LoadingMessage come from BaseViewModel. The finally block clears
                // IsLoading even when the repository throws.
                IsLoading = true;
                LoadingMessage = "Carregando fornecedores...";

                var lista = await _fornecedorRepository.ListarTodos();

                // The constructor of ObservableCollection enumerates the Select once, so each
                // record is adjusted a single time. Assigning through the property setter then
                // refilters with the current SearchText.
                Fornecedores = new ObservableCollection<Fornecedor>(
                    lista.Select(f =>
                    {
                        // IsAtivo is derived from the stored text, ignoring case. A null or any
                        // other Status, such as "inativo", gives false.
                        f.IsAtivo = f.Status?.ToLower() == "ativo";
                        f.TipoPessoa = NormalizarTipoPessoa(f.TipoPessoa);
                        return f;
                    }));
            }
            catch (Exception ex)
            {
                // On failure the earlier list is kept, because Fornecedores is only reassigned
                // after ListarTodos succeeds.
                MessageService.ShowError("Erro ao carregar fornecedores: " + ex.Message, "Erro");
            }
            finally
            {
                IsLoading = false;
            }
        }

        private void AtualizarListaFiltrada()
        {
            // A null list yields an empty filtered list instead of throwing in the LINQ below.
            if (Fornecedores == null)
            {
                FornecedoresFiltrados = new ObservableCollection<Fornecedor>();
                return;
            }

            // Empty or whitespace-only search text shows every supplier, in a copy so the filtered
            // collection is never the same instance as Fornecedores.
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                FornecedoresFiltrados = new ObservableCollection<Fornecedor>(Fornecedores);
            }
            else
            {
                // The text is lowercased and trimmed once. The text fields below are lowercased
                // per record, which makes the match case-insensitive.
                var searchLower = SearchText.ToLower().Trim();

                // Tenta converter o SearchText para int para pesquisar por Código
                int.TryParse(searchLower, out int codigoPesquisa);

                // A record passes if any field contains the text. CpfCnpj is compared as stored,
                // so punctuation in the search must match the stored formatting. For the code,
                // text "12" matches codes 12, 112 and 120 through the string test. TryParse leaves
                // codigoPesquisa at 0 for non-numeric text, which turns the equality test off.
                var filtrados = Fornecedores.Where(f =>
                    ((f.RazaoSocial?.ToLower().Contains(searchLower) ?? false) ||
                    (f.NomeFantasia?.ToLower().Contains(searchLower) ?? false) ||
                    (f.CpfCnpj?.Contains(searchLower) ?? false) ||
                    (f.Email?.ToLower().Contains(searchLower) ?? false) ||
                    (f.Cidade?.ToLower().Contains(searchLower) ?? false) ||
                    ((codigoPesquisa > 0 && f.Codigo == codigoPesquisa) || f.Codigo.ToString().Contains(searchLower)))
                ).ToList();

                FornecedoresFiltrados = new ObservableCollection<Fornecedor>(filtrados);
            }
        }

        private async Task ExecutarIncluirAsync()
        {
            try
            {
                // The code is reserved by asking the repository before the dialog opens. If this
                // call throws, the dialog stays closed and an error is shown.
                var codigo = await _fornecedorRepository.ObterProximoCodigo();

                // New suppliers start as active legal persons in Brasil with payment block "N". Id
                // is replaced with a new Guid in ExecutarSalvarAsync after validation.
                FornecedorAtual = new Fornecedor
                {
                    Id = Guid.Empty,
                    Codigo = codigo,
                    EmpresaId = App.UsuarioLogado?.EmpresaId ?? Guid.Empty,
                    TipoPessoa = "J",
                    Pais = "Brasil",
                    Status = "ativo",
                    IsAtivo = true,
                    BloqueioPagto = "N"
                };

                DialogTitle = "Incluir Fornecedor";
                DialogIcon = "TruckPlus";
                IsIncluindo = true;
                IsVisualizando = false;
                // IsDialogOpen is set last, after title, icon and mode flags are in place for the
                // view.
                IsDialogOpen = true;
            }
            catch (Exception ex)
            {
                MessageService.ShowError("Erro ao preparar inclusão: " + ex.Message, "Erro");
            }
        }

        private void ExecutarAlterar()
        {
            if (FornecedorSelecionado == null)
            {
                MessageService.ShowWarning("Selecione um fornecedor para alterar.", "Aviso");
                return;
            }

            // The dialog edits a clone, so the list row keeps its values until a successful save
            // reloads the list. Cancelling simply drops the clone.
            FornecedorAtual = ClonarFornecedor(FornecedorSelecionado);
            DialogTitle = "Alterar Fornecedor";
            DialogIcon = "TruckEdit";
            IsIncluindo = false;
            IsVisualizando = false;
            IsDialogOpen = true;
        }

        private void ExecutarVisualizar()
        {
            if (FornecedorSelecionado == null)
            {
                MessageService.ShowWarning("Selecione um fornecedor para visualizar.", "Aviso");
                return;
            }

            // Viewing uses the same clone path as altering. Only IsVisualizando differs, and it is
            // what the cancel logic checks.
            FornecedorAtual = ClonarFornecedor(FornecedorSelecionado);
            DialogTitle = "Visualizar Fornecedor";
            DialogIcon = "TruckCheck";
            IsIncluindo = false;
            IsVisualizando = true;
            IsDialogOpen = true;
        }

        /// <summary>
        /// Copies each listed property one by one and normalizes TipoPessoa so the dialog's
        /// selector matches. A property of Fornecedor not listed here reaches the dialog with its
        /// default value, and an update then sends that default to Atualizar.
        /// </summary>
        private Fornecedor ClonarFornecedor(Fornecedor original)
        {
            return new Fornecedor
            {
                Id = original.Id,
                Codigo = original.Codigo,
                Loja = original.Loja,
                EmpresaId = original.EmpresaId,
                TipoPessoa = NormalizarTipoPessoa(original.TipoPessoa),
                RazaoSocial = original.RazaoSocial,
                NomeFantasia = original.NomeFantasia,
                CpfCnpj = original.CpfCnpj,
                InscricaoEstadual = original.InscricaoEstadual,
                InscricaoMunicipal = original.InscricaoMunicipal,
                Cep = original.Cep,
                Logradouro = original.Logradouro,
                Numero = original.Numero,
                Complemento = original.Complemento,
                Bairro = original.Bairro,
                Cidade = original.Cidade,
                Uf = original.Uf,
                Pais = original.Pais,
                CodigoIbge = original.CodigoIbge,
                CepCob = original.CepCob,
                LogradouroCob = original.LogradouroCob,
                NumeroCob = original.NumeroCob,
                ComplementoCob = original.ComplementoCob,
                BairroCob = original.BairroCob,
                CidadeCob = original.CidadeCob,
                UfCob = original.UfCob,
                CepEnt = original.CepEnt,
                LogradouroEnt = original.LogradouroEnt,
                NumeroEnt = original.NumeroEnt,
                ComplementoEnt = original.ComplementoEnt,
                BairroEnt = original.BairroEnt,
                CidadeEnt = original.CidadeEnt,
                UfEnt = original.UfEnt,
                Telefone = original.Telefone,
                Celular = original.Celular,
                Email = original.Email,
                Contato = original.Contato,
                Website = original.Website,

                CondicaoPagamento = original.CondicaoPagamento,
                FormaPagamento = original.FormaPagamento,
                Banco = original.Banco,
                Agencia = original.Agencia,
                Conta = original.Conta,
                TipoConta = original.TipoConta,
                ChavePix = original.ChavePix,
                Natureza = original.Natureza,
                LimiteCredito = original.LimiteCredito,
                PrazoMedio = original.PrazoMedio,
                ObservacaoFiscal = original.ObservacaoFiscal,
                BloqueioPagto = original.BloqueioPagto,
                Retencoes = original.Retencoes,

                Status = original.Status,
                IsAtivo = original.IsAtivo,
                Observacoes = original.Observacoes,
                CreatedAt = original.CreatedAt,
                UpdatedAt = original.UpdatedAt,
                CriadoPor = original.CriadoPor,
                AlteradoPor = original.AlteradoPor
            };
        }

        private async Task ExecutarSalvarAsync()
        {
            // Validation shows its own warning, so a false result just stops here with the dialog
            // still open.
            if (!ValidarFornecedor())
                return;

            try
            {
                IsLoading = true;
                LoadingMessage = "Salvando fornecedor...";

                // Normalization runs first, and then the digit count of the document can override
                // it.
                FornecedorAtual.TipoPessoa = NormalizarTipoPessoa(FornecedorAtual.TipoPessoa);

                // Ajustar TipoPessoa com base no tamanho do documento se preenchido
                if (!string.IsNullOrWhiteSpace(FornecedorAtual.CpfCnpj))
                {
                    // Only digits are counted. 14 digits force "J" and 11 force "F", and any other
                    // length keeps the normalized value.
                    var doc = Formatters.ApenasNumeros(FornecedorAtual.CpfCnpj);
                    if (doc.Length == 14) FornecedorAtual.TipoPessoa = "J";
                    else if (doc.Length == 11) FornecedorAtual.TipoPessoa = "F";
                }

                // Status text is rebuilt from the checkbox flag, so the two cannot disagree in
                // what is saved.
                FornecedorAtual.Status = FornecedorAtual.IsAtivo ? "ativo" : "inativo";

                if (IsIncluindo)
                {
                    // Verificar CPF/CNPJ duplicado
                    if (!string.IsNullOrWhiteSpace(FornecedorAtual.CpfCnpj) &&
                        !string.IsNullOrEmpty(Formatters.ApenasNumeros(FornecedorAtual.CpfCnpj)))
                    {
                        var existe = await _fornecedorRepository.CpfCnpjExiste(FornecedorAtual.CpfCnpj);
                        if (existe)
                        {
                            MessageService.ShowWarning("Já existe um fornecedor com este CPF/CNPJ cadastrado.", "Aviso");
                            // Returning here leaves the dialog open with the user's data, and the
                            // finally block still clears IsLoading.
                            return;
                        }
                    }

                    // Id, creation time and author are assigned only after every check has passed.
                    // The author falls back to "Sistema" when no user is logged in.
                    FornecedorAtual.Id = Guid.NewGuid();
                    FornecedorAtual.CreatedAt = DateTime.Now;
                    FornecedorAtual.CriadoPor = App.UsuarioLogado?.Nome ?? "Sistema";

                    await _fornecedorRepository.Inserir(FornecedorAtual);
                    MessageService.ShowSuccess("Fornecedor incluído com sucesso!", "Sucesso");
                }
                else
                {
                    // Verificar CPF/CNPJ duplicado (excluindo o próprio registro)
                    if (!string.IsNullOrWhiteSpace(FornecedorAtual.CpfCnpj) &&
                        !string.IsNullOrEmpty(Formatters.ApenasNumeros(FornecedorAtual.CpfCnpj)))
                    {
                        // Passing the record's own Id lets the repository ignore this supplier
                        // when looking for another one with the same document.
                        var existe = await _fornecedorRepository.CpfCnpjExiste(FornecedorAtual.CpfCnpj, FornecedorAtual.Id);
                        if (existe)
                        {
                            MessageService.ShowWarning("Já existe outro fornecedor com este CPF/CNPJ.", "Aviso");
                            return;
                        }
                    }

                    // Only the update fields are stamped. CreatedAt and CriadoPor travel unchanged
                    // from the clone.
                    FornecedorAtual.UpdatedAt = DateTime.Now;
                    FornecedorAtual.AlteradoPor = App.UsuarioLogado?.Nome ?? "Sistema";

                    await _fornecedorRepository.Atualizar(FornecedorAtual);
                    MessageService.ShowSuccess("Fornecedor alterado com sucesso!", "Sucesso");
                }

                // The list is reloaded before the dialog closes. If the reload fails, it reports
                // its own error, and FecharDialog still runs because that failure is caught inside
                // the load.
                await CarregarFornecedoresAsync();
                FecharDialog();
            }
            catch (Exception ex)
            {
                // A failure in Inserir or Atualizar keeps the dialog open with the entered data so
                // the user can retry.
                MessageService.ShowError("Erro ao salvar fornecedor: " + ex.Message, "Erro");
            }
            finally
            {
                IsLoading = false;
            }
        }

        private bool ValidarFornecedor()
        {
            // A missing edit object fails silently, since there is no dialog data to complain
            // about.
            if (FornecedorAtual == null) return false;

            if (string.IsNullOrWhiteSpace(FornecedorAtual.RazaoSocial))
            {
                MessageService.ShowWarning("O campo Razão Social / Nome é obrigatório.", "Aviso");
                return false;
            }

            // Length counts the raw text, so an entry like " ab" (a space and two letters) passes
            // the three-character rule.
            if (FornecedorAtual.RazaoSocial.Length < 3)
            {
                MessageService.ShowWarning("A Razão Social deve ter pelo menos 3 caracteres.", "Aviso");
                return false;
            }

            if (!string.IsNullOrWhiteSpace(FornecedorAtual.CpfCnpj))
            {
                var doc = Formatters.ApenasNumeros(FornecedorAtual.CpfCnpj);
                // The check uses digits only. Text with no digits at all skips validation here,
                // and the save step also skips its duplicate check for it.
                if (!string.IsNullOrEmpty(doc) && !Validators.ValidarCpfCnpj(doc))
                {
                    MessageService.ShowWarning("O CPF/CNPJ informado é inválido.", "Aviso");
                    return false;
                }
            }

            // Email is optional and is validated only when something other than whitespace was
            // typed.
            if (!string.IsNullOrWhiteSpace(FornecedorAtual.Email) &&
                !Validators.ValidarEmail(FornecedorAtual.Email))
            {
                MessageService.ShowWarning("O e-mail informado é inválido.", "Aviso");
                return false;
            }

            return true;
        }

        private void ExecutarCancelar()
        {
            // View mode has nothing to lose, so it closes with no prompt. The other modes ask
            // before discarding edits.
            if (IsVisualizando)
            {
                FecharDialog();
                return;
            }

            if (MessageService.Confirm("Deseja realmente cancelar? As alterações não salvas serão perdidas.", "Confirmação"))
            {
                FecharDialog();
            }
        }

        private void FecharDialog()
        {
            // Resets every dialog state together, so the next Incluir, Alterar or Visualizar
            // starts from a clean mode.
            IsDialogOpen = false;
            FornecedorAtual = null;
            IsIncluindo = false;
            IsVisualizando = false;
        }

        private void ExecutarVoltar()
        {
            // Goes back when history allows it, and otherwise goes to the dashboard so the command
            // always leads somewhere.
            if (NavigationService.CanGoBack)
                NavigationService.GoBack();
            else
                NavigationService.NavigateTo<DashboardViewModel>();
        }

        private async Task ExecutarExcluirAsync(Fornecedor fornecedor)
        {
            // A row passed from the view takes priority over the current selection.
            if (fornecedor == null)
                fornecedor = FornecedorSelecionado;

            if (fornecedor == null)
            {
                MessageService.ShowWarning("Selecione um fornecedor para excluir.", "Aviso");
                return;
            }

            try
            {
                IsLoading = true;
                LoadingMessage = "Verificando vínculos...";

                // Verificar se possui vínculos
                var temVinculos = await _fornecedorRepository.PossuiVinculos(fornecedor.Id);

                if (temVinculos)
                {
                    var desejaInativar = MessageService.Confirm(
                        $"O fornecedor '{fornecedor.RazaoSocial}' possui vínculos com pedidos de compra, produtos ou contas " +
                        $"e NÃO pode ser excluído fisicamente.\n\n" +
                        $"Deseja inativá-lo em vez de excluir?\n\n" +
                        $"O fornecedor continuará visível nos registros históricos.",
                        "Exclusão não permitida — Inativar?");

                    if (desejaInativar)
                    {
                        IsLoading = true;
                        LoadingMessage = "Inativando fornecedor...";
                        // Inactivation only writes the status. The list is then reloaded so the
                        // row shows its new state.
                        await _fornecedorRepository.AlterarStatus(fornecedor.Id, "inativo");
                        await CarregarFornecedoresAsync();
                        MessageService.ShowSuccess($"Fornecedor '{fornecedor.RazaoSocial}' inativado com sucesso.", "Sucesso");
                    }
                    // Both answers end here, so a supplier with links never reaches the physical
                    // delete.
                    return;
                }

                // Declining the confirmation returns with no change, and the finally block still
                // clears the loading state.
                if (!MessageService.Confirm(
                    $"Deseja excluir permanentemente o fornecedor '{fornecedor.RazaoSocial}'?\n\n" +
                    $"⚠ Esta ação é irreversível e não poderá ser desfeita.",
                    "Confirmar Exclusão Permanente"))
                    return;

                IsLoading = true;
                LoadingMessage = "Excluindo fornecedor...";
                // After the delete, the list is reloaded. The success message uses the RazaoSocial
                // of the object captured before the reload.
                await _fornecedorRepository.ExcluirFisico(fornecedor.Id);
                await CarregarFornecedoresAsync();
                MessageService.ShowSuccess($"Fornecedor '{fornecedor.RazaoSocial}' excluído permanentemente.", "Sucesso");
            }
            catch (Exception ex)
            {
                MessageService.ShowError("Erro ao excluir fornecedor: " + ex.Message, "Erro");
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task ExecutarAlternarStatusAsync(Fornecedor fornecedor)
        {
            if (fornecedor == null) return;

            // The wording comes from the state before the toggle, so an active supplier is asked
            // about "inativar".
            var acao = fornecedor.IsAtivo ? "inativar" : "ativar";
            if (!MessageService.Confirm($"Deseja realmente {acao} o fornecedor '{fornecedor.RazaoSocial}'?", "Confirmação"))
                return;

            try
            {
                IsLoading = true;
                LoadingMessage = fornecedor.IsAtivo ? "Inativando fornecedor..." : "Ativando fornecedor...";

                // The row object is changed in place before the repository call, so the list shows
                // the new state at once.
                fornecedor.IsAtivo = !fornecedor.IsAtivo;
                fornecedor.Status = fornecedor.IsAtivo ? "ativo" : "inativo";

                await _fornecedorRepository.AlterarStatus(fornecedor.Id, fornecedor.Status);
                // The change notification is raised for the filtered collection, since the row was
                // changed in place and the collection was not replaced.
                OnPropertyChanged(nameof(FornecedoresFiltrados));

                MessageService.ShowSuccess(
                    $"Fornecedor {(fornecedor.IsAtivo ? "ativado" : "inativado")} com sucesso!",
                    "Sucesso");
            }
            catch (Exception ex)
            {
                // On failure both fields are flipped back, restoring the state the row had before
                // the toggle.
                fornecedor.IsAtivo = !fornecedor.IsAtivo;
                fornecedor.Status = fornecedor.IsAtivo ? "ativo" : "inativo";
                MessageService.ShowError("Erro ao alterar status: " + ex.Message, "Erro");
            }
            finally
            {
                IsLoading = false;
            }
        }

        // ==================== CLASSE INTERNA ====================
        public class TipoPessoaItem
        {
            /// <summary>
            /// Codigo holds the stored value ("J" or "F") and Descricao the text shown for it.
            /// </summary>
            public string Codigo { get; set; } = string.Empty;
            public string Descricao { get; set; } = string.Empty;
        }
    }
}
