/*
 * Backs a screen for registering carriers. It loads the current company's carriers from the
 * repository into `Transportadoras` and keeps `TransportadorasFiltradas` in step with
 * `SearchText`. Include, edit and view open a dialog on `TransportadoraAtual`. Edit and view work
 * on a field-by-field copy of the selected row, so the list only changes after a successful save.
 * Saving, status toggling and deletion go through the repository first and only then update the
 * in-memory lists. Every repository call is wrapped in try/catch/finally, so `IsLoading` is reset
 * and errors reach the user through `MessageService`.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Repositories.Cadastros;

namespace ERP.Virtual.ViewModels.Cadastros
{
    public class TransportadoraViewModel : BaseViewModel
    {
        /// <summary>
        /// The repository is injected through the constructor and is the only path to persisted
        /// data.
        /// </summary>
        private readonly ITransportadoraRepository _transportadoraRepository;

        /// <summary>
        /// These three fields hold the state of a CNPJ lookup shown in the dialog; only the status
        /// message is reset when the dialog closes.
        /// </summary>
        private bool _isBuscandoCnpj;
        private string _cnpjStatusMsg = string.Empty;
        private bool _cnpjStatusIsError;

        /// <summary>
        /// A code/description pair used for the vehicle-type and freight-mode choices; `Codigo` is
        /// the value kept, `Descricao` the text shown.
        /// </summary>
        public class FreteItem { public string Codigo { get; set; } = string.Empty; public string Descricao { get; set; } = string.Empty; }

        /// <summary>
        /// The 27 state codes follow a leading empty string, which lets the user leave the state
        /// unset.
        /// </summary>
        public List<string> UfOptions { get; } = new()
        {
            "", "AC","AL","AP","AM","BA","CE","DF","ES","GO","MA",
            "MT","MS","MG","PA","PB","PR","PE","PI","RJ","RN",
            "RS","RO","RR","SC","SP","SE","TO"
        };
        private ObservableCollection<FreteItem> _tiposVeiculo = new();
        public ObservableCollection<FreteItem> TiposVeiculo
        {
            get => _tiposVeiculo;
            set => SetProperty(ref _tiposVeiculo, value);
        }

        private ObservableCollection<FreteItem> _modalidadesFrete = new();
        public ObservableCollection<FreteItem> ModalidadesFrete
        {
            get => _modalidadesFrete;
            set => SetProperty(ref _modalidadesFrete, value);
        }

        public bool IsBuscandoCnpj
        {
            get => _isBuscandoCnpj;
            set => SetProperty(ref _isBuscandoCnpj, value);
        }

        public string CnpjStatusMsg
        {
            get => _cnpjStatusMsg;
            set => SetProperty(ref _cnpjStatusMsg, value);
        }

        public bool CnpjStatusIsError
        {
            get => _cnpjStatusIsError;
            set => SetProperty(ref _cnpjStatusIsError, value);
        }

        private ObservableCollection<Transportadora> _transportadoras = new();
        public ObservableCollection<Transportadora> Transportadoras
        {
            get => _transportadoras;
            set
            {
                // The filtered list is rebuilt only when `SetProperty` reports a new collection,
                // so assigning the same instance does not re-filter.
                if (SetProperty(ref _transportadoras, value))
                {
                    AtualizarListaFiltrada();
                }
            }
        }

        private ObservableCollection<Transportadora> _transportadorasFiltradas = new();
        public ObservableCollection<Transportadora> TransportadorasFiltradas
        {
            get => _transportadorasFiltradas;
            set => SetProperty(ref _transportadorasFiltradas, value);
        }

        private Transportadora? _transportadoraSelecionada;
        /// <summary>
        /// The row highlighted in the list. The edit, view, status and delete commands are only
        /// enabled while this is not null.
        /// </summary>
        public Transportadora? TransportadoraSelecionada
        {
            get => _transportadoraSelecionada;
            set => SetProperty(ref _transportadoraSelecionada, value);
        }

        private Transportadora? _transportadoraAtual;
        /// <summary>
        /// The object the open dialog edits. It is a new instance on include, a copy on edit or
        /// view, and null while the dialog is closed.
        /// </summary>
        public Transportadora? TransportadoraAtual
        {
            get => _transportadoraAtual;
            set => SetProperty(ref _transportadoraAtual, value);
        }

        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            set
            {
                // Every keystroke that changes the text re-runs the filter immediately;
                // `SearchCommand` re-runs the same filter on demand.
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

        private bool _isVisualizando;
        public bool IsVisualizando
        {
            get => _isVisualizando;
            set => SetProperty(ref _isVisualizando, value);
        }

        private bool _isEdicao;
        /// <summary>
        /// Chooses between update and insert in `SalvarAsync`; view mode also sets it to true.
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

        public TransportadoraViewModel(ITransportadoraRepository transportadoraRepository)
        {
            _transportadoraRepository = transportadoraRepository;

            IncluirCommand = new RelayCommand(_ => Incluir());
            // The second lambda is the can-execute check, so these commands stay disabled until a
            // row is selected.
            AlterarCommand = new RelayCommand(_ => Alterar(), _ => TransportadoraSelecionada != null);
            VisualizarCommand = new RelayCommand(_ => Visualizar(), _ => TransportadoraSelecionada != null);
            SalvarCommand = new AsyncRelayCommand(SalvarAsync);
            CancelarCommand = new RelayCommand(_ => FecharDialog());
            AlterarStatusCommand = new AsyncRelayCommand(AlterarStatusAsync, _ => TransportadoraSelecionada != null);
            ExcluirCommand = new AsyncRelayCommand(async _ => await ExecutarExcluirAsync(), _ => TransportadoraSelecionada != null);
            SearchCommand = new RelayCommand(_ => AtualizarListaFiltrada());
            VoltarCommand = new RelayCommand(_ => ExecutarVoltar());
            // Fixed option lists built once per view model; the dialog binds its choices to the
            // `Codigo` values.
            TiposVeiculo = new ObservableCollection<FreteItem>
            {
                new() { Codigo = "BAU", Descricao = "Baú / Truck" },
                new() { Codigo = "CAR", Descricao = "Carreta" },
                new() { Codigo = "VAN", Descricao = "Van / Utilitário" },
                new() { Codigo = "MOT", Descricao = "Moto" },
                new() { Codigo = "ONI", Descricao = "Ônibus" },
                new() { Codigo = "OUT", Descricao = "Outro" }
            };

            ModalidadesFrete = new ObservableCollection<FreteItem>
            {
                new() { Codigo = "CIF", Descricao = "CIF – Remetente" },
                new() { Codigo = "FOB", Descricao = "FOB – Destinatário" },
                new() { Codigo = "TER", Descricao = "TER – Terceiros" }
            };
            // Loading starts without being awaited, so construction returns at once.
            // `CarregarAsync` handles its own exceptions, so a failed load does not escape as an
            // unobserved fault.
            _ = CarregarAsync();
        }

        /// <summary>
        /// Replaces the whole carrier list with the repository's rows for the logged-in user's
        /// company. If no user is logged in, it falls back to an empty Guid. Assigning
        /// `Transportadoras` triggers the filter through its setter.
        /// </summary>
        public async Task CarregarAsync()
        {
            try
            {
                IsLoading = true;
                LoadingMessage = "Carregando transportadoras...";

                var lista = await _transportadoraRepository.ListarPorEmpresa(App.UsuarioLogado?.EmpresaId ?? Guid.Empty);
                Transportadoras = new ObservableCollection<Transportadora>(lista);
            }
            catch (Exception ex)
            {
                MessageService?.ShowError($"Erro ao carregar transportadoras: {ex.Message}", "Erro");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Opens the dialog on a blank carrier bound to the current company. `IsEdicao` is false,
        /// so saving later takes the insert path.
        /// </summary>
        private void Incluir()
        {
            TransportadoraAtual = new Transportadora
            {
                EmpresaId = App.UsuarioLogado?.EmpresaId ?? Guid.Empty
            };
            IsEdicao = false;
            IsVisualizando = false;
            DialogTitulo = "Nova Transportadora";
            ErroValidacao = string.Empty;
            IsDialogOpen = true;
        }

        private void Alterar()
        {
            // Guards a direct call even though the command's can-execute check already requires a
            // selection.
            if (TransportadoraSelecionada == null) return;

            // The copy keeps dialog edits away from the listed object, so cancelling discards
            // them.
            TransportadoraAtual = CloneTransportadora(TransportadoraSelecionada);
            IsEdicao = true;
            IsVisualizando = false;
            DialogTitulo = "Alterar Transportadora";
            ErroValidacao = string.Empty;
            IsDialogOpen = true;
        }

        private void Visualizar()
        {
            if (TransportadoraSelecionada == null) return;

            TransportadoraAtual = CloneTransportadora(TransportadoraSelecionada);
            IsEdicao = true;
            IsVisualizando = true;
            DialogTitulo = "Visualizar Transportadora";
            IsDialogOpen = true;
        }

        /// <summary>
        /// Validates first and keeps the dialog open with the message if validation fails.
        /// Otherwise it persists the record, then updates the local list instead of reloading,
        /// re-filters, and closes the dialog. If the repository throws, the dialog stays open with
        /// its data.
        /// </summary>
        private async Task SalvarAsync(object? _)
        {
            if (TransportadoraAtual == null) return;

            ErroValidacao = string.Empty;
            var (valido, mensagem) = TransportadoraAtual.Validar();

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
                    // Falls back to "Sistema" as the author when no user is logged in.
                    TransportadoraAtual.AlteradoPor = App.UsuarioLogado?.Nome ?? "Sistema";
                    await _transportadoraRepository.Atualizar(TransportadoraAtual);

                    // The row is matched by Id. When none matches, `FirstOrDefault` yields null,
                    // `IndexOf` returns -1 and the list is left as is. On a match, the edited copy
                    // replaces the old object in place.
                    var index = Transportadoras.IndexOf(Transportadoras.FirstOrDefault(t => t.Id == TransportadoraAtual.Id)!);
                    if (index >= 0)
                        Transportadoras[index] = TransportadoraAtual;
                }
                else
                {
                    // The Id is generated here before the insert. The display code comes back from
                    // the repository and is stored on the object before it joins the list.
                    TransportadoraAtual.Id = Guid.NewGuid();
                    TransportadoraAtual.CriadoPor = App.UsuarioLogado?.Nome ?? "Sistema";
                    var codigo = await _transportadoraRepository.Inserir(TransportadoraAtual);
                    TransportadoraAtual.Codigo = codigo;
                    Transportadoras.Add(TransportadoraAtual);
                }

                // Needed because a non-empty search makes the filtered list a separate copy that
                // would not see the add or replace.
                AtualizarListaFiltrada();
                FecharDialog();
                MessageService?.ShowSuccess("Transportadora salva com sucesso!", "Sucesso");
            }
            catch (Exception ex)
            {
                MessageService?.ShowError($"Erro ao salvar transportadora: {ex.Message}", "Erro");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Flips the selected carrier's active flag after confirmation. It writes to the repository
        /// first, and only then changes the listed object itself. For example, an active carrier
        /// becomes `IsAtivo` false with Status "inativo".
        /// </summary>
        private async Task AlterarStatusAsync(object? _)
        {
            if (TransportadoraSelecionada == null) return;

            var novoStatus = !TransportadoraSelecionada.IsAtivo;
            var acao = novoStatus ? "ativar" : "inativar";

            // Cancelling the confirmation returns before any loading state or repository call.
            if (!MessageService!.Confirm($"Deseja {acao} a transportadora '{TransportadoraSelecionada.RazaoSocial}'?", "Confirmar"))
                return;

            try
            {
                IsLoading = true;
                await _transportadoraRepository.AlterarStatus(TransportadoraSelecionada.Id, novoStatus);
                TransportadoraSelecionada.IsAtivo = novoStatus;
                TransportadoraSelecionada.Status = novoStatus ? "ativo" : "inativo";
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

        /// <summary>
        /// Clears the edited object, validation error and CNPJ status so the next dialog starts
        /// fresh.
        /// </summary>
        private void FecharDialog()
        {
            IsDialogOpen = false;
            TransportadoraAtual = null;
            ErroValidacao = string.Empty;
            CnpjStatusMsg = string.Empty;
        }

        /// <summary>
        /// Lowercases and trims the search text, then matches it as a substring against name, trade
        /// name, CNPJ, plate, state and code. For example, " SP " becomes "sp" and matches a
        /// carrier whose `Uf` is "SP". CNPJ is compared without lowercasing.
        /// </summary>
        private void AtualizarListaFiltrada()
        {
            var texto = SearchText?.Trim().ToLower() ?? string.Empty;

            // With empty text, the filtered list is the same instance as `Transportadoras`, so
            // later adds show up directly. With text, it is a new snapshot collection.
            var filtradas = string.IsNullOrEmpty(texto)
                ? Transportadoras
                : new ObservableCollection<Transportadora>(
                    Transportadoras.Where(t =>
                        t.RazaoSocial.ToLower().Contains(texto) ||
                        t.NomeFantasia.ToLower().Contains(texto) ||
                        (t.Cnpj?.Contains(texto) ?? false) ||
                        (t.Placa?.ToLower().Contains(texto) ?? false) ||
                        (t.Uf?.ToLower().Contains(texto) ?? false) ||
                        t.Codigo.ToString().Contains(texto)));

            TransportadorasFiltradas = filtradas;
        }

        /// <summary>
        /// A member-by-member copy used by edit and view. Any property not listed here is lost when
        /// an edited copy is saved back into the list.
        /// </summary>
        private static Transportadora CloneTransportadora(Transportadora src) => new()
        {
            Id = src.Id,
            Codigo = src.Codigo,
            EmpresaId = src.EmpresaId,
            RazaoSocial = src.RazaoSocial,
            NomeFantasia = src.NomeFantasia,
            Cnpj = src.Cnpj,
            InscricaoEstadual = src.InscricaoEstadual,
            Placa = src.Placa,
            PlacaReboque = src.PlacaReboque,
            TipoVeiculo = src.TipoVeiculo,
            Uf = src.Uf,
            Municipio = src.Municipio,
            Rntrc = src.Rntrc,
            Antt = src.Antt,
            ModalidadeFrete = src.ModalidadeFrete,
            PrazoEntregaDias = src.PrazoEntregaDias,
            ValorMinimoFrete = src.ValorMinimoFrete,
            PercentualFrete = src.PercentualFrete,
            Cep = src.Cep,
            Logradouro = src.Logradouro,
            Numero = src.Numero,
            Complemento = src.Complemento,
            Bairro = src.Bairro,
            Telefone = src.Telefone,
            Celular = src.Celular,
            Email = src.Email,
            Contato = src.Contato,
            Website = src.Website,
            Status = src.Status,
            IsAtivo = src.IsAtivo,
            Observacoes = src.Observacoes
        };

        /// <summary>
        /// Asks the repository whether the carrier is referenced elsewhere. If it is, the only
        /// option offered is deactivation; otherwise the user may confirm a permanent delete.
        /// Either path reloads the full list from the repository rather than patching it locally.
        /// </summary>
        private async Task ExecutarExcluirAsync()
        {
            // The selection is captured in a local so the name used in the success message
            // survives the reload, which replaces the list.
            var transportadora = TransportadoraSelecionada;
            if (transportadora == null)
            {
                MessageService.ShowWarning("Selecione uma transportadora para excluir.", "Aviso");
                return;
            }

            try
            {
                IsLoading = true;
                LoadingMessage = "Verificando vínculos...";

                var temVinculos = await _transportadoraRepository.PossuiVinculos(transportadora.Id);

                if (temVinculos)
                {
                    var confirmarInativacao = MessageService.Confirm(
                        $"A transportadora '{transportadora.RazaoSocial}' possui vínculos com pedidos ou notas fiscais e NÃO pode ser excluída fisicamente.\n\nDeseja inativá-la em vez de excluir?\n\nA transportadora continuará visível nos registros históricos.",
                        "Exclusão não permitida — Inativar?");

                    // Declining returns through the finally block, which clears `IsLoading`.
                    if (!confirmarInativacao) return;

                    IsLoading = true;
                    LoadingMessage = "Inativando transportadora...";
                    await _transportadoraRepository.AlterarStatus(transportadora.Id, false);
                    // `CarregarAsync` catches its own errors, so the success message below still
                    // shows even if only the reload fails.
                    await CarregarAsync();
                    MessageService.ShowSuccess($"Transportadora '{transportadora.RazaoSocial}' inativada com sucesso.", "Sucesso");
                    return;
                }

                var confirmarExclusao = MessageService.Confirm(
                    $"Deseja excluir permanentemente a transportadora '{transportadora.RazaoSocial}'?\n\n⚠ Esta ação é irreversível e não poderá ser desfeita.",
                    "Confirmar Exclusão Permanente");

                if (!confirmarExclusao) return;

                IsLoading = true;
                LoadingMessage = "Excluindo transportadora...";

                await _transportadoraRepository.ExcluirFisico(transportadora.Id);
                await CarregarAsync();
                MessageService.ShowSuccess($"Transportadora '{transportadora.RazaoSocial}' excluída permanentemente.", "Sucesso");
            }
            catch (Exception ex)
            {
                MessageService.ShowError($"Erro ao excluir transportadora: {ex.Message}", "Erro");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Navigates back only when the navigation service reports a previous page; otherwise
        /// nothing happens.
        /// </summary>
        private void ExecutarVoltar()
        {
            if (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
        }
    }
}
