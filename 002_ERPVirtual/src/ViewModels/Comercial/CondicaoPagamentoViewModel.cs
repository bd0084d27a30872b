/*
 * Backs a screen for listing, searching, creating, editing, viewing and deleting a company's
 * payment conditions through an injected repository. The constructor wires the commands and starts
 * the first load. The full list lives in Condicoes, and a search-filtered copy in
 * CondicoesFiltradas is rebuilt whenever the list or SearchText is replaced. CondicaoAtual holds
 * the record shown in the form, with IsEdicao and IsVisualizando selecting insert, edit or
 * read-only mode. Saving or deleting reloads the whole list from the repository.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Comercial;
using ERP.Virtual.Repositories.Comercial;

namespace ERP.Virtual.ViewModels.Comercial
{
    public class CondicaoPagamentoViewModel : BaseViewModel
    {
        /// <summary>
        /// The repository is used for every read and write, always scoped by EmpresaId.
        /// </summary>
        private readonly ICondicaoPagamentoRepository _condPagRepo;

        /// <summary>
        /// Uses the logged-in user's company when there is a user, otherwise EmpresaAtualId, so the
        /// result can change if the user changes between calls.
        /// </summary>
        private Guid EmpresaId => App.UsuarioLogado?.EmpresaId ?? EmpresaAtualId;

        /// <summary>
        /// Full list from the last load, and the subset matching SearchText that the grid shows.
        /// </summary>
        private ObservableCollection<CondicaoPagamento> _condicoes = new();
        private ObservableCollection<CondicaoPagamento> _condicoesFiltradas = new();
        private CondicaoPagamento? _condicaoSelecionada;
        /// <summary>
        /// The form's working copy, separate from CondicaoSelecionada. Edit and view load a fresh
        /// instance by Id, so cancelling leaves the listed item untouched.
        /// </summary>
        private CondicaoPagamento? _condicaoAtual;
        private string _searchText = string.Empty;
        private bool _isFormularioVisivel;
        private bool _isVisualizando;
        private bool _isEdicao;
        private string _dialogTitulo = string.Empty;

        public ObservableCollection<CondicaoPagamento> Condicoes
        {
            get => _condicoes;
            // Only replacing the collection refilters. Adding to or removing from the existing
            // collection does not update CondicoesFiltradas.
            set { if (SetProperty(ref _condicoes, value)) AtualizarListaFiltrada(); }
        }

        public ObservableCollection<CondicaoPagamento> CondicoesFiltradas
        {
            get => _condicoesFiltradas;
            set => SetProperty(ref _condicoesFiltradas, value);
        }

        public CondicaoPagamento? CondicaoSelecionada
        {
            get => _condicaoSelecionada;
            set => SetProperty(ref _condicaoSelecionada, value);
        }

        public string SearchText
        {
            get => _searchText;
            // Every change to the text, such as each keystroke, rebuilds the filtered list.
            set { if (SetProperty(ref _searchText, value)) AtualizarListaFiltrada(); }
        }

        public CondicaoPagamento? CondicaoAtual
        {
            get => _condicaoAtual;
            set => SetProperty(ref _condicaoAtual, value);
        }

        public bool IsFormularioVisivel
        {
            get => _isFormularioVisivel;
            set => SetProperty(ref _isFormularioVisivel, value);
        }

        public bool IsVisualizando
        {
            get => _isVisualizando;
            set => SetProperty(ref _isVisualizando, value);
        }

        public bool IsEdicao
        {
            get => _isEdicao;
            set => SetProperty(ref _isEdicao, value);
        }

        public string DialogTitulo
        {
            get => _dialogTitulo;
            set => SetProperty(ref _dialogTitulo, value);
        }

        // Opções para combos
        public ObservableCollection<KeyValuePair<string, string>> Tipos { get; } = new(CondicaoPagamento.TipoOptions);
        public ObservableCollection<KeyValuePair<string, string>> FormasPagamento { get; } = new(CondicaoPagamento.FormaPagamentoOptions);

        // Commands
        public ICommand CarregarCommand { get; }
        public ICommand IncluirCommand { get; }
        public ICommand AlterarCommand { get; }
        public ICommand VisualizarCommand { get; }
        public ICommand ExcluirCommand { get; }
        public ICommand SalvarCommand { get; }
        public ICommand CancelarCommand { get; }
        public ICommand VoltarListaCommand { get; }
        public ICommand VoltarMenuCommand { get; }
        public ICommand GerarParcelasCommand { get; }

        public CondicaoPagamentoViewModel(ICondicaoPagamentoRepository condPagRepo)
        {
            _condPagRepo = condPagRepo;

            // Incluir runs inside ExecuteAsync. Alterar, Visualizar, Excluir and Salvar call
            // ExecuteAsync only around their own inner steps, if at all.
            CarregarCommand = new AsyncRelayCommand(async _ => await CarregarDados());
            IncluirCommand = new AsyncRelayCommand(async _ => await ExecuteAsync(ExecutarIncluir));
            AlterarCommand = new AsyncRelayCommand(async _ => await ExecutarAlterar());
            VisualizarCommand = new AsyncRelayCommand(async _ => await ExecutarVisualizar());
            ExcluirCommand = new AsyncRelayCommand(async _ => await ExecutarExcluir());
            SalvarCommand = new AsyncRelayCommand(async _ => await ExecutarSalvar());
            CancelarCommand = new RelayCommand(_ => ExecutarCancelar());
            // Returning to the list behaves the same as cancelling: the form closes and the
            // working copy is dropped.
            VoltarListaCommand = new RelayCommand(_ => ExecutarCancelar());
            VoltarMenuCommand = new RelayCommand(_ =>
            {
                // Goes back when history exists, otherwise opens the dashboard so the command
                // never dead-ends.
                if (NavigationService.CanGoBack)
                    NavigationService.GoBack();
                else
                    NavigationService.NavigateTo<DashboardViewModel>();
            });
            GerarParcelasCommand = new RelayCommand(_ =>
            {
                // Regenerates installments only in an editable form, never in read-only view mode.
                if (CondicaoAtual != null && !IsVisualizando)
                    CondicaoAtual.GerarParcelas();
            });

            // The load starts without being awaited, so the constructor returns before data
            // arrives and any exception stays inside the discarded task.
            _ = CarregarDados();
        }

        private async Task CarregarDados()
        {
            await ExecuteAsync(async () =>
            {
                var condicoes = await _condPagRepo.ListarPorEmpresa(EmpresaId);
                // Assigning through the property on the UI thread both notifies bound controls and
                // reapplies the current search filter.
                RunOnUI(() => Condicoes = new ObservableCollection<CondicaoPagamento>(condicoes));
            }, "Carregando condições de pagamento...");
        }

        private async Task ExecutarIncluir()
        {
            // The suggested code is not reserved. A concurrent insert can take it, and the
            // CodigoExiste check in ExecutarSalvar then rejects the duplicate.
            var proximoCodigo = await _condPagRepo.ObterProximoCodigo(EmpresaId);
            CondicaoAtual = new CondicaoPagamento
            {
                Id = Guid.NewGuid(),
                EmpresaId = EmpresaId,
                Codigo = proximoCodigo,
                Status = "ativo",
                CriadoPor = App.UsuarioLogado?.Nome ?? "Sistema",
                Parcelas = new ObservableCollection<CondicaoPagamentoParcela>()
            };
            // Fills the installment list from the new record's initial values so the form opens
            // with installments already shown.
            CondicaoAtual.GerarParcelas();
            DialogTitulo = "Nova Condição de Pagamento";
            IsEdicao = false;
            IsVisualizando = false;
            IsFormularioVisivel = true;
        }

        private async Task ExecutarAlterar()
        {
            if (CondicaoSelecionada == null)
            {
                MessageService.ShowWarning("Selecione uma condição para alterar.", "Aviso");
                return;
            }
            // Reloads by Id instead of using the grid item, so the form edits a separate instance.
            // If the record was deleted elsewhere, the user gets an error.
            var condicao = await _condPagRepo.BuscarPorId(CondicaoSelecionada.Id);
            if (condicao == null)
            {
                MessageService.ShowError("Condição não encontrada.", "Erro");
                return;
            }
            CondicaoAtual = condicao;
            DialogTitulo = $"Alterar: {condicao.Codigo} - {condicao.Descricao}";
            IsEdicao = true;
            IsVisualizando = false;
            IsFormularioVisivel = true;
        }

        private async Task ExecutarVisualizar()
        {
            if (CondicaoSelecionada == null)
            {
                MessageService.ShowWarning("Selecione uma condição para visualizar.", "Aviso");
                return;
            }
            // Same reload as in edit, but the flags set below open the form read-only.
            var condicao = await _condPagRepo.BuscarPorId(CondicaoSelecionada.Id);
            if (condicao == null)
            {
                MessageService.ShowError("Condição não encontrada.", "Erro");
                return;
            }
            CondicaoAtual = condicao;
            DialogTitulo = $"{condicao.Codigo} - {condicao.Descricao}";
            IsEdicao = false;
            IsVisualizando = true;
            IsFormularioVisivel = true;
        }

        private async Task ExecutarExcluir()
        {
            if (CondicaoSelecionada == null)
            {
                MessageService.ShowWarning("Selecione uma condição para excluir.", "Aviso");
                return;
            }
            // Declining the confirmation ends the command without touching the repository.
            if (!MessageService.ShowQuestion($"Confirma a exclusão da condição '{CondicaoSelecionada.Codigo} - {CondicaoSelecionada.Descricao}'?", "Confirmar"))
                return;

            await ExecuteAsync(async () =>
            {
                // On success the list reloads from the repository, so the deleted row disappears.
                if (await _condPagRepo.Excluir(CondicaoSelecionada.Id))
                {
                    MessageService.ShowSuccess("Condição excluída com sucesso.", "Sucesso");
                    await CarregarDados();
                }
                else
                {
                    MessageService.ShowError("Não foi possível excluir a condição.", "Erro");
                }
            });
        }

        private async Task ExecutarSalvar()
        {
            // Nothing to save when no form is open, for example after cancel.
            if (CondicaoAtual == null) return;

            // Converte descrição para maiúsculas
            CondicaoAtual.Descricao = CondicaoAtual.Descricao?.ToUpper() ?? "";

            var (ok, msg) = CondicaoAtual.Validar();
            if (!ok)
            {
                MessageService.ShowWarning(msg, "Aviso");
                return;
            }

            // When editing, the record's own Id is excluded, so keeping code "001" on record A is
            // allowed. On insert, null is passed and any existing "001" blocks the save.
            var codigoExiste = await _condPagRepo.CodigoExiste(CondicaoAtual.Codigo, EmpresaId, IsEdicao ? CondicaoAtual.Id : null);
            if (codigoExiste)
            {
                MessageService.ShowWarning($"Já existe uma condição com o código '{CondicaoAtual.Codigo}'.", "Aviso");
                return;
            }

            await ExecuteAsync(async () =>
            {
                bool sucesso;
                if (IsEdicao)
                {
                    // Edits stamp the update time and editor. Inserts stamp only CreatedAt,
                    // because CriadoPor was set in ExecutarIncluir.
                    CondicaoAtual.UpdatedAt = DateTime.Now;
                    CondicaoAtual.AlteradoPor = App.UsuarioLogado?.Nome ?? "Sistema";
                    sucesso = await _condPagRepo.Atualizar(CondicaoAtual);
                }
                else
                {
                    CondicaoAtual.CreatedAt = DateTime.Now;
                    sucesso = await _condPagRepo.Inserir(CondicaoAtual);
                }

                if (sucesso)
                {
                    // IsEdicao still holds the mode chosen when the form opened, so the message
                    // matches the operation.
                    MessageService.ShowSuccess(
                        IsEdicao ? "Condição alterada com sucesso." : "Condição incluída com sucesso.",
                        "Sucesso");
                    // The form closes only on success, so a failed save keeps the user's entries
                    // for another try.
                    IsFormularioVisivel = false;
                    await CarregarDados();
                }
                else
                {
                    MessageService.ShowError("Erro ao salvar condição de pagamento.", "Erro");
                }
            }, "Salvando condição de pagamento...");
        }

        private void ExecutarCancelar()
        {
            IsFormularioVisivel = false;
            // Clearing the working copy makes a later Salvar call a no-op until a form opens
            // again.
            CondicaoAtual = null;
        }

        private void AtualizarListaFiltrada()
        {
            // Both sides are upper-cased with the invariant culture, so the match ignores case.
            // For example, " 30 " becomes "30" and matches the description "30/60 DIAS".
            var filtro = SearchText?.Trim().ToUpperInvariant() ?? "";
            IEnumerable<CondicaoPagamento> query = Condicoes;

            if (!string.IsNullOrEmpty(filtro))
            {
                // A row matches when the filter appears anywhere in its code, description or
                // payment-method text.
                query = query.Where(c =>
                    c.Codigo.ToUpperInvariant().Contains(filtro) ||
                    c.Descricao.ToUpperInvariant().Contains(filtro) ||
                    c.FormaPagamentoTexto.ToUpperInvariant().Contains(filtro));
            }

            // A new collection is assigned instead of changing the old one, so the setter raises a
            // single change notification for the grid.
            CondicoesFiltradas = new ObservableCollection<CondicaoPagamento>(query);
        }
    }
}
