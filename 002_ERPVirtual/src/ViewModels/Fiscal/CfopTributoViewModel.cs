/*
 * Keeps an editable list of the logged-in company's tax rules (CfopTributo) for a screen with a
 * search box and an edit dialog. The constructor starts a fire-and-forget load from the repository
 * into Itens, and Filtrar derives ItensFiltrados from Itens and SearchText. Include, alter and
 * view fill Atual with a new or cloned record and set the dialog flags. Salvar validates Atual,
 * inserts or updates it depending on IsIncluindo, reloads the list and closes the dialog. Delete,
 * the Padrão toggle and the catalog load each call the repository and then reload the whole list.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Fiscal;
using ERP.Virtual.Repositories.Fiscal;

namespace ERP.Virtual.ViewModels.Fiscal
{
    /// <summary>
    /// ViewModel da tela de TES / Regras Tributárias — cadastro editável das regras tributárias da empresa.
    /// </summary>
    public class CfopTributoViewModel : BaseViewModel
    {
        /// <summary>
        /// Resolved once in the constructor through App.GetService, and every read and write of
        /// rules goes through it.
        /// </summary>
        private readonly ICfopTributoRepository _repo;

        #region Collections

        private ObservableCollection<CfopTributo> _itens = new();
        /// <summary>
        /// The full list from the last load. CarregarAsync replaces it with a new collection rather
        /// than editing it, so the filtered view must be rebuilt after each replacement.
        /// </summary>
        public ObservableCollection<CfopTributo> Itens
        {
            get => _itens;
            set => SetProperty(ref _itens, value);
        }

        private ObservableCollection<CfopTributo> _itensFiltrados = new();
        /// <summary>
        /// Rebuilt as a new collection on every Filtrar call, and setting Itens alone does not
        /// refresh it.
        /// </summary>
        public ObservableCollection<CfopTributo> ItensFiltrados
        {
            get => _itensFiltrados;
            set => SetProperty(ref _itensFiltrados, value);
        }

        private CfopTributo? _selecionado;
        /// <summary>
        /// The row chosen in the list. AlterarCommand and VisualizarCommand can execute only while
        /// it is non-null, and ExcluirCommand falls back to it when no row parameter is passed.
        /// </summary>
        public CfopTributo? Selecionado
        {
            get => _selecionado;
            set => SetProperty(ref _selecionado, value);
        }

        private CfopTributo? _atual;
        /// <summary>
        /// The record the dialog edits. For alter and view it is a clone, so typing in the dialog
        /// does not touch the list row until a save reloads the list. It is null while the dialog
        /// is closed.
        /// </summary>
        public CfopTributo? Atual
        {
            get => _atual;
            set => SetProperty(ref _atual, value);
        }

        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            set
            {
                // Filtrar runs only when SetProperty reports a change, so each keystroke that
                // changes the text re-filters Itens.
                if (SetProperty(ref _searchText, value))
                {
                    Filtrar();
                }
            }
        }

        #endregion

        #region Estado do Dialog

        private bool _isDialogOpen;
        public bool IsDialogOpen
        {
            get => _isDialogOpen;
            set => SetProperty(ref _isDialogOpen, value);
        }

        private bool _isIncluindo;
        /// <summary>
        /// Decides between Inserir and Atualizar in ExecutarSalvarAsync. It must be set before the
        /// dialog opens.
        /// </summary>
        public bool IsIncluindo
        {
            get => _isIncluindo;
            set => SetProperty(ref _isIncluindo, value);
        }

        private bool _isVisualizando;
        /// <summary>
        /// A read-only flag for the dialog. ExecutarSalvarAsync does not check it itself.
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

        #endregion

        #region Comandos

        public ICommand IncluirCommand { get; }
        public ICommand AlterarCommand { get; }
        public ICommand VisualizarCommand { get; }
        public ICommand SalvarCommand { get; }
        public ICommand CancelarCommand { get; }
        public ICommand ExcluirCommand { get; }
        public ICommand VoltarCommand { get; }
        /// <summary>Comuta o marcador "Padrão" de uma regra, vindo do botão da própria linha/card.</summary>
        public ICommand MarcarPadraoCommand { get; }
        /// <summary>Carrega o catálogo básico de CFOP/TES padrão (24 regras) em massa — não duplica o que já existir cadastrado.</summary>
        public ICommand CarregarCatalogoPadraoCommand { get; }

        #endregion

        #region Construtor

        public CfopTributoViewModel()
        {
            _repo = App.GetService<ICfopTributoRepository>();

            IncluirCommand = new RelayCommand(async _ => await ExecutarIncluirAsync());
            AlterarCommand = new RelayCommand(_ => ExecutarAlterar(), _ => Selecionado != null);
            VisualizarCommand = new RelayCommand(_ => ExecutarVisualizar(), _ => Selecionado != null);
            SalvarCommand = new RelayCommand(async _ => await ExecutarSalvarAsync());
            CancelarCommand = new RelayCommand(_ => FecharDialog());
            // The delete button on a row passes that row as the parameter. Without a parameter,
            // the command can still run on the current selection.
            ExcluirCommand = new RelayCommand(async p => await ExecutarExcluirAsync(p as CfopTributo), p => p is CfopTributo || Selecionado != null);
            // Goes back when there is history, and otherwise replaces the current page with the
            // dashboard so the user is never left without a page.
            VoltarCommand = new RelayCommand(_ =>
            {
                if (NavigationService.CanGoBack)
                    NavigationService.GoBack();
                else
                    NavigationService.NavigateReplacing<DashboardViewModel>();
            });
            MarcarPadraoCommand = new RelayCommand(async p => await ExecutarMarcarPadraoAsync(p as CfopTributo), p => p is CfopTributo);
            CarregarCatalogoPadraoCommand = new RelayCommand(async _ => await ExecutarCarregarCatalogoPadraoAsync());

            // The load task is discarded, but CarregarAsync catches its own exceptions and shows
            // them, so a failed load does not stay unobserved.
            _ = CarregarAsync();
        }

        #endregion

        #region Métodos

        private async Task CarregarAsync()
        {
            try
            {
                IsLoading = true;
                LoadingMessage = "Carregando regras tributárias...";

                // Without a logged-in user, Guid.Empty is passed to the repository as the company
                // id.
                var empresaId = App.UsuarioLogado?.EmpresaId ?? Guid.Empty;
                var lista = await _repo.ListarPorEmpresa(empresaId);
                Itens = new ObservableCollection<CfopTributo>(lista);
                // Re-applies the current search to the freshly loaded list, so the user's filter
                // survives a reload after save, delete or toggle.
                Filtrar();
            }
            catch (Exception ex)
            {
                MessageService.ShowError($"Erro ao carregar: {ex.Message}", "Erro");
            }
            finally
            {
                IsLoading = false;
            }
        }

        private void Filtrar()
        {
            // A blank or whitespace-only search shows a copy of every item.
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                ItensFiltrados = new ObservableCollection<CfopTributo>(Itens);
                return;
            }
            // The search is a case-insensitive substring test on Codigo, Cfop, Descricao and Elo,
            // and null fields never match. For example, "510" matches Cfop "5102", and " VENDA "
            // matches the Descricao "Venda de mercadoria".
            var q = SearchText.ToLower().Trim();
            ItensFiltrados = new ObservableCollection<CfopTributo>(
                Itens.Where(c =>
                    (c.Codigo?.ToLower().Contains(q) ?? false) ||
                    (c.Cfop?.ToLower().Contains(q) ?? false) ||
                    (c.Descricao?.ToLower().Contains(q) ?? false) ||
                    (c.Elo?.ToLower().Contains(q) ?? false)));
        }

        private async Task ExecutarIncluirAsync()
        {
            var empresaId = App.UsuarioLogado?.EmpresaId ?? Guid.Empty;
            try
            {
                // The repository supplies the next numeric code, which is padded to three digits:
                // 7 becomes "007", while 1234 stays "1234".
                var proxCodigo = await _repo.ObterProximoCodigo(empresaId);

                // Id stays Guid.Empty until the save assigns a real one. The ICMS, PIS and COFINS
                // bases start at 100, the type is "S", and the rule starts active and generating
                // financial entries.
                Atual = new CfopTributo
                {
                    Id = Guid.Empty,
                    EmpresaId = empresaId,
                    Codigo = proxCodigo.ToString("D3"),
                    TipoOperacao = "S",
                    BaseIcms = 100m,
                    BasePis = 100m,
                    BaseCofins = 100m,
                    IsAtivo = true,
                    GeraFinanceiro = true,
                    Finalidade = "normal"
                };

                DialogTitle = "Incluir TES / Tipo de Operação Fiscal";
                IsIncluindo = true;
                IsVisualizando = false;
                IsDialogOpen = true;
            }
            catch (Exception ex)
            {
                MessageService.ShowError($"Erro ao incluir: {ex.Message}", "Erro");
            }
        }

        private void ExecutarAlterar()
        {
            if (Selecionado == null) return;

            // Cloning lets Cancelar simply drop Atual and leave the list row unchanged.
            Atual = ClonarCfop(Selecionado);
            DialogTitle = "Alterar TES / Tipo de Operação Fiscal";
            IsIncluindo = false;
            IsVisualizando = false;
            IsDialogOpen = true;
        }

        private void ExecutarVisualizar()
        {
            if (Selecionado == null) return;

            Atual = ClonarCfop(Selecionado);
            DialogTitle = "Visualizar TES / Tipo de Operação Fiscal";
            IsIncluindo = false;
            IsVisualizando = true;
            IsDialogOpen = true;
        }

        private async Task ExecutarSalvarAsync()
        {
            // Validation order is CFOP present, then CFOP digit count, then description present.
            // The first failure shows a warning and stops.
            if (Atual == null) return;

            if (string.IsNullOrWhiteSpace(Atual.Cfop))
            {
                MessageService.ShowWarning("O CFOP é obrigatório.", "Aviso");
                return;
            }

            // Punctuation such as "5.102" is accepted. Only the digit count is checked, and the
            // digits alone are what gets saved ("5102").
            var digitsOnly = new string(Atual.Cfop.Where(char.IsDigit).ToArray());
            // "5.102" and "5102" both pass, while "510" (3 digits) and "51020" (5 digits) are
            // rejected. The message quotes the text as typed.
            if (digitsOnly.Length != 4)
            {
                MessageService.ShowWarning($"O CFOP deve conter exatamente 4 dígitos (ex: 5102).\nDigitado: '{Atual.Cfop}'.", "Aviso");
                return;
            }
            // Normalization happens before the description check, so a later failure leaves
            // Atual.Cfop already stripped to digits.
            Atual.Cfop = digitsOnly;

            if (string.IsNullOrWhiteSpace(Atual.Descricao))
            {
                MessageService.ShowWarning("A descrição é obrigatória.", "Aviso");
                return;
            }

            try
            {
                IsLoading = true;

                if (IsIncluindo)
                {
                    // New rows get their Guid and creation audit fields only here. The user name
                    // falls back to "Sistema" when no one is logged in.
                    Atual.Id = Guid.NewGuid();
                    Atual.CreatedAt = DateTime.Now;
                    Atual.CriadoPor = App.UsuarioLogado?.Nome ?? "Sistema";

                    await _repo.Inserir(Atual);
                    MessageService.ShowSuccess("Regra tributária incluída!", "Sucesso");
                }
                else
                {
                    // Updates touch only UpdatedAt and AlteradoPor, and the cloned CreatedAt and
                    // CriadoPor are sent back unchanged.
                    Atual.UpdatedAt = DateTime.Now;
                    Atual.AlteradoPor = App.UsuarioLogado?.Nome ?? "Sistema";

                    await _repo.Atualizar(Atual);
                    MessageService.ShowSuccess("Regra tributária alterada!", "Sucesso");
                }

                // The reload runs before closing. CarregarAsync reports its own errors without
                // throwing, so the dialog still closes when only the reload fails.
                await CarregarAsync();
                FecharDialog();
            }
            catch (Exception ex)
            {
                // When Inserir or Atualizar throws, the dialog stays open with Atual intact so the
                // user can correct it and save again.
                MessageService.ShowError($"Erro ao salvar: {ex.Message}", "Erro");
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task ExecutarExcluirAsync(CfopTributo? item)
        {
            // A row passed by the command parameter wins over the selection.
            item ??= Selecionado;
            if (item == null) return;

            // Nothing is deleted unless the user confirms the message that names the rule's code
            // and description.
            if (!MessageService.Confirm($"Excluir a regra '{item.Codigo} — {item.Descricao}'?", "Confirmar Exclusão"))
                return;

            try
            {
                IsLoading = true;

                // Deletion is by Id only, and the list is reloaded before the success message is
                // shown.
                await _repo.Excluir(item.Id);
                await CarregarAsync();
                MessageService.ShowSuccess("Regra excluída!", "Sucesso");
            }
            catch (Exception ex)
            {
                MessageService.ShowError($"Erro: {ex.Message}", "Erro");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>Inverte o marcador "Padrão" vindo da própria linha (botão estrela).</summary>
        private async Task ExecutarMarcarPadraoAsync(CfopTributo? item)
        {
            if (item == null) return;
            // Toggles the row object in place, without a clone, so the star changes before the
            // repository call returns. If Atualizar throws, the row gets its previous values back
            // and the error is shown.
            var alteradoPorAnterior = item.AlteradoPor;
            var updatedAtAnterior = item.UpdatedAt;
            item.Padrao = !item.Padrao;
            item.AlteradoPor = App.UsuarioLogado?.Nome ?? "Sistema";
            item.UpdatedAt = DateTime.Now;
            try
            {
                await _repo.Atualizar(item);
            }
            catch (Exception ex)
            {
                // Negating again restores the original flag, because it was flipped exactly once
                // above.
                item.Padrao = !item.Padrao;
                item.AlteradoPor = alteradoPorAnterior;
                item.UpdatedAt = updatedAtAnterior;
                MessageService.ShowError($"Erro ao salvar: {ex.Message}", "Erro");
                return;
            }
            // The reload happens only after a successful update, and the failure path returns
            // before it.
            await CarregarAsync();
        }

        /// <summary>Carrega o catálogo padrão para a empresa logada — pergunta antes.</summary>
        private async Task ExecutarCarregarCatalogoPadraoAsync()
        {
            var empresaId = App.UsuarioLogado?.EmpresaId ?? Guid.Empty;
            // The catalog is always tied to a real company, so a missing login stops here instead
            // of loading rules under Guid.Empty.
            if (empresaId == Guid.Empty)
            {
                MessageService.ShowWarning("Empresa não identificada. Faça login novamente.", "Aviso");
                return;
            }

            if (!MessageService.Confirm(
                "Carregar o catálogo padrão de 24 CFOPs/TES mais comuns (venda, compra, devolução, transferência, consignação, bonificação)?\n\n" +
                "CFOPs já cadastrados não serão duplicados. Os CST/CSOSN vêm como ponto de partida — revise conforme o regime e a UF da empresa.",
                "Carregar Catálogo Padrão"))
                return;

            try
            {
                IsLoading = true;
                // The repository returns how many rules it inserted. Zero means every catalog CFOP
                // was already registered for the company.
                var qtd = await _repo.CarregarCatalogoPadrao(empresaId);
                await CarregarAsync();
                // The message reports the count, or explains that nothing new was added when the
                // count is 0.
                MessageService.ShowSuccess(qtd > 0
                    ? $"{qtd} regra(s) tributária(s) do catálogo padrão foram carregadas."
                    : "Nenhuma regra nova — o catálogo padrão já estava carregado para esta empresa.",
                    "Sucesso");
            }
            catch (Exception ex)
            {
                MessageService.ShowError($"Erro ao carregar catálogo padrão: {ex.Message}", "Erro");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Resets all dialog state so the next Incluir, Alterar or Visualizar starts clean. Used by
        /// Cancelar and after a successful save.
        /// </summary>
        private void FecharDialog()
        {
            IsDialogOpen = false;
            Atual = null;
            IsIncluindo = false;
            IsVisualizando = false;
        }

        /// <summary>
        /// The clone is a field-by-field copy. A CfopTributo property missing from this list would
        /// come out at its default in the clone, and Atualizar would then save that default over
        /// the stored value.
        /// </summary>
        private static CfopTributo ClonarCfop(CfopTributo o) => new()
        {
            Id = o.Id,
            EmpresaId = o.EmpresaId,
            Codigo = o.Codigo,
            Cfop = o.Cfop,
            Descricao = o.Descricao,
            Elo = o.Elo,
            TipoOperacao = o.TipoOperacao,
            BaseIcms = o.BaseIcms,
            AliquotaIcms = o.AliquotaIcms,
            Mva = o.Mva,
            ReducaoBaseIcms = o.ReducaoBaseIcms,
            AliquotaIcmsSt = o.AliquotaIcmsSt,
            BaseIcmsSt = o.BaseIcmsSt,
            Fcp = o.Fcp,
            AliquotaIpi = o.AliquotaIpi,
            CstIpiEntrada = o.CstIpiEntrada,
            CstIpiSaida = o.CstIpiSaida,
            EnquadramentoIpi = o.EnquadramentoIpi,
            CstPis = o.CstPis,
            BasePis = o.BasePis,
            AliquotaPis = o.AliquotaPis,
            BasePisSt = o.BasePisSt,
            AliquotaPisSt = o.AliquotaPisSt,
            CstCofins = o.CstCofins,
            BaseCofins = o.BaseCofins,
            AliquotaCofins = o.AliquotaCofins,
            BaseCofinsSt = o.BaseCofinsSt,
            AliquotaCofinsSt = o.AliquotaCofinsSt,
            AliquotaCbs = o.AliquotaCbs,
            CstCbs = o.CstCbs,
            AliquotaIbs = o.AliquotaIbs,
            CstIbs = o.CstIbs,
            CstIcmsConsFinal = o.CstIcmsConsFinal,
            CsosnConsFinal = o.CsosnConsFinal,
            OrigemConsFinal = o.OrigemConsFinal,
            CstIcmsRevenda = o.CstIcmsRevenda,
            CsosnRevenda = o.CsosnRevenda,
            OrigemRevenda = o.OrigemRevenda,
            MovimentaEstoque = o.MovimentaEstoque,
            Apbs = o.Apbs,
            Formula = o.Formula,
            Padrao = o.Padrao,
            IsAtivo = o.IsAtivo,
            GeraFinanceiro = o.GeraFinanceiro,
            Finalidade = o.Finalidade,
            CreatedAt = o.CreatedAt,
            UpdatedAt = o.UpdatedAt,
            CriadoPor = o.CriadoPor,
            AlteradoPor = o.AlteradoPor
        };

        #endregion
    }
}
