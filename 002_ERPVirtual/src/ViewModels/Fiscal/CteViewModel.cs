/*
 * Backs a WPF screen that lists, edits and drives through SEFAZ the CT-e transport documents of
 * the active company. CarregarAsync fills Ctes from the repository, and AplicarFiltros derives
 * CtesFiltrados from the status filter and search text. Including, altering or viewing puts a
 * record in CteAtual and opens the form, while its components and documents load in the
 * background. SalvarAsync waits for that load before writing the header and children.
 * Transmission, cancellation and queries go through ICteService, and the repository moves the
 * stored status between "digitacao", "transmitida", "autorizada", "rejeitada" and "cancelada".
 */
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Fiscal;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Fiscal;
using ERP.Virtual.Services.Fiscal;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ERP.Virtual.ViewModels.Fiscal
{
    public class CteViewModel : BaseViewModel
    {
        private readonly ICteRepository    _cteRepo;
        private readonly IEmpresaRepository _empresaRepo;
        private readonly IClienteRepository _clienteRepo;
        private readonly IFornecedorRepository _fornecedorRepo;
        private readonly ICteService        _cteService;
        /// <summary>
        /// Holds the most recent background load of components and documents. It starts completed
        /// so that SalvarAsync can await it even when no load has run, as for a new CT-e.
        /// </summary>
        private Task _carregamentoFilhos = Task.CompletedTask;

        // ---- Coleções ----
        private System.Collections.ObjectModel.ObservableCollection<ConhecimentoTransporte> _ctes = new();
        /// <summary>
        /// The full list for the company. CarregarAsync replaces it with a new collection rather
        /// than changing it in place.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<ConhecimentoTransporte> Ctes { get => _ctes; set => SetProperty(ref _ctes, value); }

        private System.Collections.ObjectModel.ObservableCollection<ConhecimentoTransporte> _ctesFiltrados = new();
        /// <summary>
        /// Rebuilt as a new collection by AplicarFiltros on every filter or list change, so the
        /// grid binds to the result only.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<ConhecimentoTransporte> CtesFiltrados { get => _ctesFiltrados; set => SetProperty(ref _ctesFiltrados, value); }

        private ConhecimentoTransporte? _cteSelecionado;
        /// <summary>
        /// TemSelecao is computed from this value, so its change is raised here as well.
        /// </summary>
        public ConhecimentoTransporte? CteSelecionado { get => _cteSelecionado; set { SetProperty(ref _cteSelecionado, value); OnPropertyChanged(nameof(TemSelecao)); } }

        private ConhecimentoTransporte? _cteAtual;
        public ConhecimentoTransporte? CteAtual { get => _cteAtual; set => SetProperty(ref _cteAtual, value); }

        public bool TemSelecao => CteSelecionado != null;

        // ---- Pesquisa ----
        private string _searchText = string.Empty;
        /// <summary>
        /// SetProperty returns true only when the value changed, so typing the same text does not
        /// refilter.
        /// </summary>
        public string SearchText { get => _searchText; set { if (SetProperty(ref _searchText, value)) AplicarFiltros(); } }

        private string _filtroStatus = "todos";
        public string FiltroStatus { get => _filtroStatus; set { if (SetProperty(ref _filtroStatus, value)) AplicarFiltros(); } }

        // ---- Estado Tela ----
        private bool _isFormularioVisivel;
        public bool IsFormularioVisivel { get => _isFormularioVisivel; set => SetProperty(ref _isFormularioVisivel, value); }

        private bool _isVisualizando;
        /// <summary>
        /// True means read-only viewing; the client lookup commands are disabled while it is set.
        /// </summary>
        public bool IsVisualizando { get => _isVisualizando; set => SetProperty(ref _isVisualizando, value); }

        private bool _isBusy;
        public bool IsBusy { get => _isBusy; set => SetProperty(ref _isBusy, value); }

        // ---- Componentes/Docs ----
        private System.Collections.ObjectModel.ObservableCollection<ComponenteValorCte> _componentes = new();
        public System.Collections.ObjectModel.ObservableCollection<ComponenteValorCte> Componentes { get => _componentes; set => SetProperty(ref _componentes, value); }

        private ComponenteValorCte? _componenteSelecionado;
        public ComponenteValorCte? ComponenteSelecionado { get => _componenteSelecionado; set => SetProperty(ref _componenteSelecionado, value); }

        private string _novoComponenteNome = string.Empty;
        public string NovoComponenteNome { get => _novoComponenteNome; set => SetProperty(ref _novoComponenteNome, value); }

        private decimal _novoComponenteValor;
        public decimal NovoComponenteValor { get => _novoComponenteValor; set => SetProperty(ref _novoComponenteValor, value); }

        private System.Collections.ObjectModel.ObservableCollection<DocumentoTransportadoCte> _documentos = new();
        public System.Collections.ObjectModel.ObservableCollection<DocumentoTransportadoCte> Documentos { get => _documentos; set => SetProperty(ref _documentos, value); }

        private DocumentoTransportadoCte? _documentoSelecionado;
        public DocumentoTransportadoCte? DocumentoSelecionado { get => _documentoSelecionado; set => SetProperty(ref _documentoSelecionado, value); }

        private string _novoDocChave = string.Empty;
        public string NovoDocChave { get => _novoDocChave; set => SetProperty(ref _novoDocChave, value); }

        private decimal _novoDocValor;
        public decimal NovoDocValor { get => _novoDocValor; set => SetProperty(ref _novoDocValor, value); }

        // ---- Comandos ----
        public ICommand CarregarCommand           { get; }
        public ICommand IncluirCommand            { get; }
        public ICommand AlterarCommand            { get; }
        public ICommand VisualizarCommand         { get; }
        public ICommand ExcluirCommand            { get; }
        public ICommand SalvarCommand             { get; }
        public ICommand VoltarListaCommand        { get; }
        public ICommand VoltarMenuCommand         { get; }
        public ICommand TransmitirCommand         { get; }
        public ICommand CancelarCteCommand        { get; }
        public ICommand ConsultarStatusCommand    { get; }
        public ICommand ConsultarSefazCommand     { get; }
        public ICommand AdicionarComponenteCommand { get; }
        public ICommand RemoverComponenteCommand  { get; }
        public ICommand AdicionarDocumentoCommand { get; }
        public ICommand RemoverDocumentoCommand   { get; }
        public ICommand BuscarClienteRemetenteCommand  { get; }
        public ICommand BuscarClienteDestinatarioCommand { get; }

        /// <summary>
        /// Falls back from the logged-in user's company to App.EmpresaAtual, then to Guid.Empty.
        /// Loaders and inclusion treat Guid.Empty as "no active company".
        /// </summary>
        private Guid EmpresaId => App.UsuarioLogado?.EmpresaId ?? App.EmpresaAtual?.Id ?? Guid.Empty;

        /// <summary>
        /// Used by every SEFAZ operation; when the lookup by id returns null, the matriz company is
        /// used instead.
        /// </summary>
        private async Task<Empresa?> GetEmpresaAsync()
        {
            var emp = await _empresaRepo.BuscarPorId(EmpresaId);
            emp ??= await _empresaRepo.BuscarMatriz();
            return emp;
        }

        public CteViewModel(
            ICteRepository cteRepo,
            IEmpresaRepository empresaRepo,
            IClienteRepository clienteRepo,
            IFornecedorRepository fornecedorRepo,
            ICteService cteService)
        {
            _cteRepo         = cteRepo;
            _empresaRepo     = empresaRepo;
            _clienteRepo     = clienteRepo;
            _fornecedorRepo  = fornecedorRepo;
            _cteService      = cteService;

            CarregarCommand        = new RelayCommand(async _ => await CarregarAsync());
            IncluirCommand         = new RelayCommand(_ => IniciarInclusao());
            AlterarCommand         = new RelayCommand(_ => IniciarAlteracao(), _ => CteSelecionado != null);
            VisualizarCommand      = new RelayCommand(_ => IniciarVisualizacao(), _ => CteSelecionado != null);
            ExcluirCommand         = new RelayCommand(async _ => await ExcluirAsync(), _ => CteSelecionado != null);
            SalvarCommand          = new RelayCommand(async _ => await SalvarAsync(), _ => CteAtual != null);
            // VoltarLista runs first so the form closes at once; the reload is not awaited.
            VoltarListaCommand     = new RelayCommand(_ => { VoltarLista(); _ = CarregarAsync(); });
            VoltarMenuCommand      = new RelayCommand(_ => VoltarMenu());
            // Transmission is enabled for the same two statuses that IniciarAlteracao allows to be
            // edited.
            TransmitirCommand      = new RelayCommand(async _ => await TransmitirAsync(),      _ => CteSelecionado?.Status is "digitacao" or "rejeitada");
            CancelarCteCommand     = new RelayCommand(async _ => await CancelarCteAsync(),     _ => CteSelecionado?.Status == "autorizada");
            ConsultarStatusCommand = new RelayCommand(async _ => await ConsultarStatusServicoAsync());
            // The access key is written to the record when transmission is authorized, so this
            // stays disabled for CT-es without a key.
            ConsultarSefazCommand  = new RelayCommand(async _ => await ConsultarSefazAsync(), _ => !string.IsNullOrEmpty(CteSelecionado?.ChaveAcesso));
            AdicionarComponenteCommand = new RelayCommand(_ => AdicionarComponente(), _ => CteAtual != null && !string.IsNullOrWhiteSpace(NovoComponenteNome));
            RemoverComponenteCommand   = new RelayCommand(_ => RemoverComponente(),   _ => ComponenteSelecionado != null);
            AdicionarDocumentoCommand  = new RelayCommand(_ => AdicionarDocumento(),  _ => CteAtual != null && !string.IsNullOrWhiteSpace(NovoDocChave));
            RemoverDocumentoCommand    = new RelayCommand(_ => RemoverDocumento(),    _ => DocumentoSelecionado != null);
            BuscarClienteRemetenteCommand    = new RelayCommand(async _ => await BuscarClienteAsync(true),  _ => CteAtual != null && !IsVisualizando);
            BuscarClienteDestinatarioCommand = new RelayCommand(async _ => await BuscarClienteAsync(false), _ => CteAtual != null && !IsVisualizando);

            // Not awaited; CarregarAsync catches and shows its own errors, so the constructor
            // cannot fail from loading.
            _ = CarregarAsync();
        }

        private async Task CarregarAsync()
        {
            try
            {
                IsBusy = true;
                // This return still passes through finally, so IsBusy is reset; with no company
                // the current list is left as it is.
                if (EmpresaId == Guid.Empty) return;
                var lista = await _cteRepo.ListarPorEmpresa(EmpresaId);
                Ctes = new(lista);
                // Refilters right after the list is replaced so CtesFiltrados never shows the old
                // data.
                AplicarFiltros();
            }
            catch (Exception ex)
            {
                MessageService.ShowError("Erro ao carregar CT-es: " + ex.Message, "Erro");
            }
            finally { IsBusy = false; }
        }

        private void AplicarFiltros()
        {
            // The query is built lazily and only runs when CtesFiltrados is created below.
            var f = Ctes.AsEnumerable();
            if (FiltroStatus != "todos")
                f = f.Where(c => c.Status == FiltroStatus);

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // The query and the names are both upper-cased, so "joão" finds a remetente "João
                // Silva". Number, key and CFOP are matched against the upper-cased query, which
                // leaves digits unchanged.
                var q = SearchText.ToUpperInvariant();
                f = f.Where(c =>
                    c.Remetente.Nome.ToUpperInvariant().Contains(q) ||
                    c.Destinatario.Nome.ToUpperInvariant().Contains(q) ||
                    c.Numero.ToString().Contains(q) ||
                    (c.ChaveAcesso ?? "").Contains(q) ||
                    c.Cfop.Contains(q));
            }
            // Newest emission date first.
            CtesFiltrados = new(f.OrderByDescending(c => c.DataEmissao));
        }

        private void IniciarInclusao()
        {
            // A new record needs the company id, and numbering in SalvarAsync is per company.
            if (EmpresaId == Guid.Empty) { MessageService.ShowWarning("Nenhuma empresa ativa. Faça login novamente.", "Aviso"); return; }
            // Numero is not set here; SalvarAsync asks the repository for the next number while it
            // is 0.
            CteAtual = new ConhecimentoTransporte
            {
                EmpresaId   = EmpresaId,
                DataEmissao = DateTime.Now,
                CriadoPor   = App.UsuarioLogado?.Login
            };
            // New empty collections, so items from a previously opened CT-e do not carry over into
            // the new one.
            Componentes = new();
            Documentos  = new();
            IsFormularioVisivel = true;
            IsVisualizando      = false;
        }

        private void IniciarAlteracao()
        {
            if (CteSelecionado == null) return;
            // Authorized, transmitted or cancelled CT-es are blocked from editing.
            if (CteSelecionado.Status is not ("digitacao" or "rejeitada")) { MessageService.ShowWarning("Somente CT-es em digitação ou rejeitados podem ser alterados.", "Aviso"); return; }
            // CteAtual is the same instance as the list item, so edits show in the list at once
            // even before saving; Voltar reloads the list so unsaved edits are discarded.
            CteAtual = CteSelecionado;
            // Not awaited, so the form opens before the child lists arrive.
            CarregarComponentesDocumentos(CteSelecionado.Id);
            IsFormularioVisivel = true;
            IsVisualizando      = false;
        }

        private void IniciarVisualizacao()
        {
            if (CteSelecionado == null) return;
            // Viewing shares the list instance just like altering, but IsVisualizando keeps the
            // form read-only.
            CteAtual = CteSelecionado;
            CarregarComponentesDocumentos(CteSelecionado.Id);
            IsFormularioVisivel = true;
            IsVisualizando      = true;
        }

        /// <summary>
        /// Runs in the background and is not awaited, so the form opens before the lists arrive.
        /// Errors are reported and close the form. Results are marshalled
        /// to the UI thread because ObservableCollection bindings must be replaced there.
        /// </summary>
        private void CarregarComponentesDocumentos(Guid id)
        {
            // Stored so SalvarAsync can wait for this load before it replaces the saved children.
            _carregamentoFilhos = Task.Run(async () =>
            {
                try
                {
                    var comps = await _cteRepo.ListarComponentes(id);
                    var docs  = await _cteRepo.ListarDocumentos(id);
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Discards a stale load. If the user opens CT-e A and then B before A's
                        // lists arrive, CteAtual.Id is B's id, so A's results are ignored. Leaving
                        // the form sets CteAtual to null and has the same effect.
                        if (CteAtual?.Id != id) return;
                        Componentes = new(comps);
                        Documentos  = new(docs);
                    });
                }
                catch (Exception ex)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (CteAtual?.Id != id) return;
                        MessageService.ShowError("Erro ao carregar componentes e documentos: " + ex.Message, "Erro");
                        // A failed load closes the form, so a record with missing children cannot
                        // be saved over the stored ones.
                        VoltarLista();
                    });
                }
            });
        }

        private async Task SalvarAsync()
        {
            if (CteAtual == null) return;
            // Validation runs before any repository call, so an invalid form writes nothing.
            if (string.IsNullOrWhiteSpace(CteAtual.Remetente.Nome)) { MessageService.ShowWarning("Informe o nome do remetente.", "Aviso"); return; }
            if (string.IsNullOrWhiteSpace(CteAtual.Destinatario.Nome)) { MessageService.ShowWarning("Informe o nome do destinatário.", "Aviso"); return; }
            if (CteAtual.ValorPrestacao <= 0) { MessageService.ShowWarning("Valor da prestação deve ser maior que zero.", "Aviso"); return; }

            try
            {
                IsBusy = true;
                // Without this wait, a save made before the load finished would start from empty
                // collections. Those collections would then replace the stored components and
                // documents.
                await _carregamentoFilhos;
                // The awaited load may have failed and called VoltarLista, which clears CteAtual.
                if (CteAtual == null) return;
                CteAtual.AlteradoPor = App.UsuarioLogado?.Login;
                // The number is requested only while it is 0, per company and série, so an edited
                // CT-e keeps its number.
                if (CteAtual.Numero == 0)
                    CteAtual.Numero = await _cteRepo.ObterProximoNumero(EmpresaId, CteAtual.Serie);

                CteAtual.Componentes = Componentes;
                CteAtual.Documentos  = Documentos;

                // Whether the record exists is decided from the loaded list, not from the
                // database. A new record is not in Ctes until the next CarregarAsync.
                var existe = Ctes.Any(c => c.Id == CteAtual.Id);
                if (existe)
                {
                    // Children are saved by replacement: the header is updated, all stored
                    // components and documents are removed, and the loop below inserts the current
                    // ones.
                    await _cteRepo.Atualizar(CteAtual);
                    await _cteRepo.RemoverComponentes(CteAtual.Id);
                    await _cteRepo.RemoverDocumentos(CteAtual.Id);
                }
                else
                {
                    await _cteRepo.Inserir(CteAtual);
                }

                // Each child is tied to the header's id before insertion, which also covers items
                // added in the form.
                foreach (var comp in Componentes) { comp.CteId = CteAtual.Id; await _cteRepo.InserirComponente(comp); }
                foreach (var doc in Documentos)  { doc.CteId  = CteAtual.Id; await _cteRepo.InserirDocumento(doc); }

                MessageService.ShowSuccess("CT-e salvo com sucesso.", "Sucesso");
                // The list is reloaded before the form closes, so the saved record appears in its
                // new state.
                await CarregarAsync();
                VoltarLista();
            }
            catch (Exception ex)
            {
                MessageService.ShowError("Erro ao salvar CT-e: " + ex.Message, "Erro");
            }
            finally { IsBusy = false; }
        }

        private async Task ExcluirAsync()
        {
            if (CteSelecionado == null) return;
            // Only "digitacao" may be deleted; a "rejeitada" CT-e can be edited and retransmitted
            // but not deleted.
            if (CteSelecionado.Status != "digitacao") { MessageService.ShowWarning("Apenas CT-es em digitação podem ser excluídos.", "Aviso"); return; }
            if (!MessageService.Confirm("Excluir CT-e " + CteSelecionado.NumeroFormatado + "?", "Confirmar")) return;
            try { await _cteRepo.Excluir(CteSelecionado.Id); MessageService.ShowSuccess("CT-e excluído.", "Sucesso"); await CarregarAsync(); }
            catch (Exception ex) { MessageService.ShowError("Erro ao excluir CT-e: " + ex.Message, "Erro"); }
        }

        private async Task TransmitirAsync()
        {
            if (CteSelecionado == null) return;
            // The company record carries the digital certificate that the service needs for
            // signing.
            var empresa = await GetEmpresaAsync();
            if (empresa == null) { MessageService.ShowWarning("Empresa não encontrada.", "Aviso"); return; }
            if (!empresa.CertificadoCarregado) { MessageService.ShowWarning("Configure o certificado digital na empresa antes de transmitir.", "Aviso"); return; }
            if (!MessageService.Confirm("Transmitir CT-e " + CteSelecionado.NumeroFormatado + " para o SEFAZ?", "Confirmar")) return;
            // Stays null until the status has actually been set to "transmitida". The catch block
            // then knows whether there is a status to restore.
            Guid? idTransmitindo = null;
            try
            {
                IsBusy = true;
                // Children are read from the repository rather than from the form collections, so
                // what gets transmitted is the saved data.
                var comps = await _cteRepo.ListarComponentes(CteSelecionado.Id);
                var docs  = await _cteRepo.ListarDocumentos(CteSelecionado.Id);
                CteSelecionado.Componentes = new(comps);
                CteSelecionado.Documentos  = new(docs);
                // The status becomes "transmitida" before the service call; if AutorizarAsync
                // throws, the record is set back to "digitacao" so it can be transmitted again.
                await _cteRepo.AlterarStatus(CteSelecionado.Id, "transmitida", null, null, null, App.UsuarioLogado?.Login);
                // Set only after AlterarStatus succeeded; if that call threw, the status is
                // unchanged and nothing is restored.
                idTransmitindo = CteSelecionado.Id;
                var resultado = await _cteService.AutorizarAsync(CteSelecionado, empresa);
                // Cleared as soon as the service returns, so a failure in the later repository
                // calls does not set an authorized or rejected CT-e back to "digitacao".
                idTransmitindo = null;
                if (resultado.Sucesso)
                {
                    await _cteRepo.AlterarStatus(CteSelecionado.Id, "autorizada", resultado.Protocolo, resultado.ChaveAcesso, null, App.UsuarioLogado?.Login);
                    await _cteRepo.SalvarXmlAutorizado(CteSelecionado.Id, resultado.XmlAutorizado);
                    MessageService.ShowSuccess("CT-e autorizado!\nProtocolo: " + resultado.Protocolo + "\nChave: " + resultado.ChaveAcesso, "Sucesso");
                }
                else
                {
                    // The rejection message is stored with the status so it can be seen later; a
                    // rejected CT-e can be corrected and transmitted again.
                    await _cteRepo.AlterarStatus(CteSelecionado.Id, "rejeitada", null, null, resultado.Mensagem, App.UsuarioLogado?.Login);
                    MessageService.ShowError("CT-e rejeitado [" + resultado.CodigoStatus + "]:\n" + resultado.Mensagem, "Erro");
                }
                await CarregarAsync();
            }
            catch (Exception ex)
            {
                MessageService.ShowError("Erro ao transmitir CT-e: " + ex.Message, "Erro");
                // Reached only when the service call itself threw after the status was set to
                // "transmitida".
                if (idTransmitindo is Guid idPendente)
                {
                    // A failure while restoring is reported on its own, after the transmission
                    // error already shown.
                    try { await _cteRepo.AlterarStatus(idPendente, "digitacao", null, null, null, App.UsuarioLogado?.Login); await CarregarAsync(); }
                    catch (Exception exStatus) { MessageService.ShowError("Erro ao restaurar status do CT-e: " + exStatus.Message, "Erro"); }
                }
            }
            finally { IsBusy = false; }
        }

        private async Task CancelarCteAsync()
        {
            // Repeats the command's condition, since the method can also run when the selection
            // changed after the command was enabled.
            if (CteSelecionado?.Status != "autorizada") return;
            var empresa = await GetEmpresaAsync();
            if (empresa == null) { MessageService.ShowWarning("Empresa não encontrada.", "Aviso"); return; }
            // A cancelled or empty input box returns an empty string, which the next check treats
            // as giving up.
            var motivo = Microsoft.VisualBasic.Interaction.InputBox("Informe o motivo do cancelamento (mínimo 15 caracteres):", "Cancelamento CT-e", "");
            if (string.IsNullOrWhiteSpace(motivo)) return;
            // Length counts every character including spaces: "Erro de digitação" (17) passes,
            // while "Valor errado" (12) is rejected.
            if (motivo.Length < 15) { MessageService.ShowWarning("Motivo deve ter ao menos 15 caracteres.", "Aviso"); return; }
            try
            {
                IsBusy = true;
                // The service receives the access key and authorization protocol stored on the
                // selected record.
                var res = await _cteService.CancelarAsync(CteSelecionado.ChaveAcesso, CteSelecionado.Protocolo, motivo, empresa);
                // On success, the cancellation protocol is stored and the reason goes into the
                // same argument that holds a rejection message.
                if (res.Sucesso) { await _cteRepo.AlterarStatus(CteSelecionado.Id, "cancelada", res.Protocolo, null, motivo, App.UsuarioLogado?.Login); MessageService.ShowSuccess("CT-e cancelado com sucesso.", "Sucesso"); await CarregarAsync(); }
                else MessageService.ShowError("Erro no cancelamento [" + res.CodigoStatus + "]:\n" + res.Mensagem, "Erro");
            }
            catch (Exception ex) { MessageService.ShowError("Erro ao cancelar CT-e: " + ex.Message, "Erro"); }
            finally { IsBusy = false; }
        }

        private async Task ConsultarSefazAsync()
        {
            if (string.IsNullOrEmpty(CteSelecionado?.ChaveAcesso)) return;
            var emp = await GetEmpresaAsync(); if (emp == null) return;
            try
            {
                IsBusy = true;
                var res = await _cteService.ConsultarAsync(CteSelecionado.ChaveAcesso, emp);
                // Any unsuccessful result is shown with its status code rather than as an error.
                string sit = res.Sucesso ? "Autorizado" : "Situação [" + res.CodigoStatus + "]";
                MessageService.ShowInfo("Consulta SEFAZ:\n" + sit + "\n" + res.Mensagem, "Informação");
            }
            catch (Exception ex) { MessageService.ShowError("Erro ao consultar: " + ex.Message, "Erro"); }
            finally { IsBusy = false; }
        }

        private async Task ConsultarStatusServicoAsync()
        {
            // Queries the SEFAZ service status for the company's configuration; it does not need a
            // selected CT-e.
            var emp = await GetEmpresaAsync(); if (emp == null) { MessageService.ShowWarning("Empresa não encontrada.", "Aviso"); return; }
            try
            {
                IsBusy = true;
                var res = await _cteService.ConsultarStatusServicoAsync(emp);
                MessageService.ShowInfo("Status SEFAZ CT-e:\n" + res.Mensagem, "Informação");
            }
            catch (Exception ex) { MessageService.ShowError("Erro: " + ex.Message, "Erro"); }
            finally { IsBusy = false; }
        }

        private void AdicionarComponente()
        {
            if (string.IsNullOrWhiteSpace(NovoComponenteNome)) return;
            // Names are stored upper-cased; a repeated name adds a second component.
            Componentes.Add(new ComponenteValorCte { Nome = NovoComponenteNome.ToUpperInvariant(), Valor = NovoComponenteValor });
            // Inputs are cleared so the next component starts empty.
            NovoComponenteNome = string.Empty; NovoComponenteValor = 0;
        }

        private void RemoverComponente() { if (ComponenteSelecionado != null) Componentes.Remove(ComponenteSelecionado); }

        private void AdicionarDocumento()
        {
            if (string.IsNullOrWhiteSpace(NovoDocChave)) return;
            // A 44-character entry is treated as an NF-e access key, and anything else as a plain
            // NF number. So "12345" becomes an "NF" with NumeroNf "12345" and no key. Only the
            // length is checked, not the content.
            Documentos.Add(new DocumentoTransportadoCte { TipoDocumento = NovoDocChave.Length == 44 ? "NFe" : "NF", ChaveNfe = NovoDocChave.Length == 44 ? NovoDocChave : null, NumeroNf = NovoDocChave.Length != 44 ? NovoDocChave : null, Valor = NovoDocValor, DataEmissao = DateTime.Today });
            NovoDocChave = string.Empty; NovoDocValor = 0;
        }

        private void RemoverDocumento() { if (DocumentoSelecionado != null) Documentos.Remove(DocumentoSelecionado); }

        private async Task BuscarClienteAsync(bool isRemetente)
        {
            if (CteAtual == null) return;
            try
            {
                // The client list is read again on every lookup, so the dialog reflects the
                // current records.
                var clientes = await _clienteRepo.ListarPorEmpresa(EmpresaId);
                var win = new ERP.Virtual.Views.Comercial.LookupClienteWindow(clientes);
                // Nothing changes unless the dialog returns true and a client was chosen.
                if (win.ShowDialog() == true && win.ClienteSelecionado is { } c)
                {
                    // The client's fields are written onto the chosen participant of CteAtual.
                    var part = isRemetente ? CteAtual.Remetente : CteAtual.Destinatario;
                    part.Nome        = c.RazaoSocial;
                    part.CpfCnpj     = c.CpfCnpj ?? string.Empty;
                    part.Ie          = c.InscricaoEstadual ?? string.Empty;
                    var end = (c.Logradouro ?? "");
                    // "Rua A" with number "10" gives "Rua A, 10". Without a number, trimming and
                    // TrimEnd(',') remove trailing spaces and commas.
                    if (!string.IsNullOrWhiteSpace(c.Numero)) end += ", " + c.Numero;
                    part.Endereco    = end.Trim().TrimEnd(',');
                    part.Bairro      = c.Bairro ?? string.Empty;
                    part.Cidade      = c.Cidade ?? string.Empty;
                    part.Uf          = c.Uf ?? string.Empty;
                    part.Cep         = c.Cep ?? string.Empty;
                    part.CodMunicipio= c.CodigoIbge ?? string.Empty;
                    part.Telefone    = c.Telefone ?? string.Empty;
                    // Setting null and then the same instance makes bindings on CteAtual re-read
                    // the participant fields. Assigning the same instance alone would not be seen
                    // as a change.
                    var current = CteAtual;
                    CteAtual = null;
                    CteAtual = current;
                }
            }
            catch (Exception ex) { MessageService.ShowError("Erro ao buscar cliente: " + ex.Message, "Erro"); }
        }

        /// <summary>
        /// Only closes the form; callers that need fresh data reload the list themselves.
        /// </summary>
        private void VoltarLista() { CteAtual = null; IsFormularioVisivel = false; IsVisualizando = false; }

        private void VoltarMenu()
        {
            // Goes back when there is history; otherwise it opens the dashboard.
            if (NavigationService.CanGoBack) NavigationService.GoBack();
            else NavigationService.NavigateTo<DashboardViewModel>();
        }
    }
}
