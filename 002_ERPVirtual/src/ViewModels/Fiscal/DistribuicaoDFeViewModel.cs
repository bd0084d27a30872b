/*
 * Backs a desktop screen that lists a company's stored DF-e documents, fetches new ones from SEFAZ
 * by NSU, imports NF-e XML files picked from disk and opens a selected document's XML in an
 * external program. The constructor wires the commands and starts InicializarAsync without
 * awaiting it; InicializarAsync loads the environment label and last NSU, then fills the list. The
 * SEFAZ fetch and the file import both write through the DF-e repository and end by calling
 * CarregarListaAsync, so the grid is refreshed from storage. Repository awaits use
 * ConfigureAwait(false), so bound properties and message boxes set after them go through RunOnUI.
 */
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Fiscal;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Fiscal;
using ERP.Virtual.Services.Fiscal;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace ERP.Virtual.ViewModels.Fiscal
{
    public class DistribuicaoDFeViewModel : BaseViewModel
    {
        /// <summary>
        /// The DF-e repository stores documents and the per-company last NSU. The company
        /// repository supplies the Empresa used for the certificate check and the environment
        /// label. One service queries SEFAZ and the other parses XML files.
        /// </summary>
        private readonly IDfeDocumentoRepository _dfeRepo;
        private readonly IEmpresaRepository _empresaRepo;
        private readonly IDistribuicaoDFeService _dfeService;
        private readonly IImportacaoXmlNFeService _importService;

        // ── Listagem ──────────────────────────────────────────────────────────
        private ObservableCollection<DfeDocumento> _documentos = new();
        /// <summary>
        /// CarregarListaAsync replaces the whole collection rather than editing it in place, so
        /// this setter's change notification is what refreshes the bound list.
        /// </summary>
        public ObservableCollection<DfeDocumento> Documentos
        {
            get => _documentos;
            set => SetProperty(ref _documentos, value);
        }

        private DfeDocumento? _documentoSelecionado;
        public DfeDocumento? DocumentoSelecionado
        {
            get => _documentoSelecionado;
            // Also raises TemSelecionado, the computed flag used as the CanExecute of
            // VisualizarXmlCommand.
            set { SetProperty(ref _documentoSelecionado, value); OnPropertyChanged(nameof(TemSelecionado)); }
        }
        public bool TemSelecionado => DocumentoSelecionado != null;

        // ── Filtros ───────────────────────────────────────────────────────────
        private string? _filtroTexto;
        public string? FiltroTexto { get => _filtroTexto; set => SetProperty(ref _filtroTexto, value); }

        private string _filtroStatus = "todos";
        public string FiltroStatus { get => _filtroStatus; set => SetProperty(ref _filtroStatus, value); }

        /// <summary>
        /// The default range runs from day 1 of the current month to today; LimparFiltro restores
        /// these same values.
        /// </summary>
        private DateTime _dataInicio = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        public DateTime DataInicio { get => _dataInicio; set => SetProperty(ref _dataInicio, value); }

        private DateTime _dataFim = DateTime.Today;
        public DateTime DataFim { get => _dataFim; set => SetProperty(ref _dataFim, value); }

        // ── Status ────────────────────────────────────────────────────────────
        private long _ultimoNsu;
        /// <summary>
        /// Display copy only: the fetch loop reads the stored NSU from the repository, not this
        /// property.
        /// </summary>
        public long UltimoNsu { get => _ultimoNsu; set => SetProperty(ref _ultimoNsu, value); }

        private string _statusMensagem = "";
        public string StatusMensagem { get => _statusMensagem; set => SetProperty(ref _statusMensagem, value); }

        private string _ambienteAtual = "";
        public string AmbienteAtual { get => _ambienteAtual; set => SetProperty(ref _ambienteAtual, value); }

        // ── Commands ──────────────────────────────────────────────────────────
        public System.Windows.Input.ICommand BuscarNotasCommand { get; }
        public System.Windows.Input.ICommand ImportarXmlCommand { get; }
        public System.Windows.Input.ICommand FiltrarCommand { get; }
        public System.Windows.Input.ICommand LimparFiltroCommand { get; }
        public System.Windows.Input.ICommand VisualizarXmlCommand { get; }
        public System.Windows.Input.ICommand VoltarCommand { get; }

        /// <summary>
        /// Prefers the logged-in user's company and falls back to EmpresaAtualId. When the result
        /// is Guid.Empty, every operation returns early or warns.
        /// </summary>
        private Guid EmpresaId => App.UsuarioLogado?.EmpresaId ?? EmpresaAtualId;

        public DistribuicaoDFeViewModel(
            IDfeDocumentoRepository dfeRepo,
            IEmpresaRepository empresaRepo,
            IDistribuicaoDFeService dfeService,
            IImportacaoXmlNFeService importService)
        {
            _dfeRepo = dfeRepo;
            _empresaRepo = empresaRepo;
            _dfeService = dfeService;
            _importService = importService;

            // Fetch and import can execute only while IsLoading is false; filtering has no such
            // guard.
            BuscarNotasCommand = new AsyncRelayCommand(_ => BuscarNotasAsync(), _ => !IsLoading);
            ImportarXmlCommand = new AsyncRelayCommand(_ => ImportarXmlAsync(), _ => !IsLoading);
            FiltrarCommand = new AsyncRelayCommand(_ => CarregarListaAsync());
            LimparFiltroCommand = new RelayCommand(_ => LimparFiltro());
            VisualizarXmlCommand = new RelayCommand(_ => VisualizarXml(), _ => TemSelecionado);
            // Goes back when there is history; otherwise it replaces the current view with the
            // dashboard.
            VoltarCommand = new RelayCommand(_ =>
            {
                if (NavigationService.CanGoBack)
                    NavigationService.GoBack();
                else
                    NavigationService.NavigateReplacing<DashboardViewModel>();
            });

            // Started without awaiting, so the constructor returns at once. InicializarAsync
            // catches its own exceptions and reports them in StatusMensagem.
            _ = InicializarAsync();
        }

        private async Task InicializarAsync()
        {
            try
            {
                var empresaId = EmpresaId;
                // With no company there is nothing to load, so the list stays empty and no message
                // is shown.
                if (empresaId == Guid.Empty) return;

                var empresa = await _empresaRepo.BuscarPorId(empresaId).ConfigureAwait(false);
                var nsu = await _dfeRepo.ObterUltimoNsu(empresaId).ConfigureAwait(false);

                RunOnUI(() =>
                {
                    UltimoNsu = nsu;
                    // Only an AmbienteNfe of "1" shows PRODUÇÃO; any other value, or a null
                    // company, shows HOMOLOGAÇÃO.
                    AmbienteAtual = empresa?.AmbienteNfe == "1" ? "PRODUÇÃO" : "HOMOLOGAÇÃO";
                });

                // CarregarListaAsync handles its own errors, so a failed list load shows an error
                // box instead of reaching the catch below.
                await CarregarListaAsync();
            }
            catch (Exception ex)
            {
                RunOnUI(() => StatusMensagem = "Erro ao carregar: " + ex.Message);
            }
        }

        private async Task BuscarNotasAsync()
        {
            var empresaId = EmpresaId;
            if (empresaId == Guid.Empty)
            {
                MessageService.ShowWarning("Empresa não identificada. Faça login novamente.", "Aviso");
                return;
            }

            Models.Cadastros.Empresa? empresa;
            try
            {
                // ConfigureAwait(false) can resume this method off the UI thread. The warnings
                // further down in this method are shown through RunOnUI.
                empresa = await _empresaRepo.BuscarPorId(empresaId).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                RunOnUI(() => MessageService.ShowError("Erro ao carregar dados da empresa: " + ex.Message, "Erro"));
                return;
            }

            if (empresa == null)
            {
                RunOnUI(() => MessageService.ShowWarning("Empresa não encontrada.", "Aviso"));
                return;
            }

            // Checked before ExecuteAsync, so a missing certificate produces a warning without
            // entering the loading state.
            if (!CertificadoService.TemCertificadoConfigurado(empresa))
            {
                RunOnUI(() => MessageService.ShowWarning("Nenhum certificado digital configurado para esta empresa.\nConfigure o certificado em Cadastros → Empresas.", "Aviso"));
                return;
            }

            await ExecuteAsync(async () =>
            {
                RunOnUI(() => StatusMensagem = "Consultando SEFAZ...");
                // Resumes from the NSU persisted in the repository rather than from the displayed
                // UltimoNsu.
                var ultimoNsu = await _dfeRepo.ObterUltimoNsu(empresaId).ConfigureAwait(false);
                var totalNovos = 0;

                // Pages through SEFAZ replies. Each round stores the returned documents and
                // advances the stored NSU when UltNSU is higher. It repeats only if documents came
                // back, UltNSU is below MaxNSU and the status code is "138". Example: starting at
                // 100, a reply with 50 documents, UltNSU 150, MaxNSU 300 and code 138 saves 150
                // and loops. A later reply with UltNSU 300 stops because 300 >= 300.
                while (true)
                {
                    var resultado = await _dfeService.ConsultarDistribuicaoAsync(empresa, ultimoNsu).ConfigureAwait(false);

                    // A failed query shows an error and ends the loop. Documents and NSU saved in
                    // earlier rounds are kept, and the list is still reloaded below.
                    if (!resultado.Sucesso)
                    {
                        RunOnUI(() => MessageService.ShowError("Erro ao consultar SEFAZ: " + resultado.Mensagem, "Erro"));
                        break;
                    }

                    foreach (var doc in resultado.Documentos)
                    {
                        await _dfeRepo.InserirOuAtualizar(doc).ConfigureAwait(false);
                        // Counts each document passed to InserirOuAtualizar; this total drives
                        // both the status text and the final message.
                        totalNovos++;
                    }

                    // The NSU only moves forward, so a reply with a lower or equal UltNSU leaves
                    // the stored value unchanged.
                    if (resultado.UltNSU > ultimoNsu)
                    {
                        ultimoNsu = resultado.UltNSU;
                        await _dfeRepo.AtualizarUltimoNsu(empresaId, ultimoNsu).ConfigureAwait(false);
                    }

                    // Se não veio nada novo OU já chegou ao MaxNSU, para
                    if (resultado.Documentos.Count == 0 || resultado.UltNSU >= resultado.MaxNSU)
                        break;

                    // Se retornou 138, volta e busca mais
                    if (resultado.CodigoStatus != "138")
                        break;
                }

                // Reloads from storage so the new documents appear under the current filters
                // before the summary is shown.
                await CarregarListaAsync();
                RunOnUI(() =>
                {
                    UltimoNsu = ultimoNsu;
                    StatusMensagem = totalNovos > 0
                        ? $"{totalNovos} documento(s) recebido(s)."
                        : "Nenhuma nota nova.";
                });

                if (totalNovos > 0)
                    RunOnUI(() => MessageService.ShowSuccess($"{totalNovos} documento(s) recebido(s) da SEFAZ.", "Sucesso"));
                else
                    RunOnUI(() => MessageService.ShowInfo("Nenhuma nota nova encontrada.", "Informação"));
            }, "Consultando SEFAZ...");
        }

        /// <summary>
        /// Queries the repository with the current filter values and swaps in a new collection
        /// through RunOnUI. Exceptions are caught and shown as an error box, so callers that await
        /// or discard this task are not interrupted by a failed query.
        /// </summary>
        private async Task CarregarListaAsync()
        {
            var empresaId = EmpresaId;
            if (empresaId == Guid.Empty) return;

            try
            {
                var status = FiltroStatus == "todos" ? null : FiltroStatus;
                var lista = await _dfeRepo.ListarPorEmpresa(
                    empresaId,
                    status,
                    DataInicio,
                    DataFim,
                    FiltroTexto).ConfigureAwait(false);

                RunOnUI(() =>
                {
                    Documentos = new ObservableCollection<DfeDocumento>(lista);
                    StatusMensagem = $"{Documentos.Count} documento(s) listado(s).";
                });
            }
            catch (Exception ex)
            {
                RunOnUI(() => MessageService.ShowError("Erro ao carregar lista: " + ex.Message, "Erro"));
            }
        }

        private void LimparFiltro()
        {
            // Resets every filter to its starting value, then reloads without awaiting; load
            // errors are handled inside CarregarListaAsync.
            FiltroTexto = null;
            FiltroStatus = "todos";
            DataInicio = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            DataFim = DateTime.Today;
            _ = CarregarListaAsync();
        }

        private void VisualizarXml()
        {
            if (DocumentoSelecionado == null) return;
            // Prefers the full XML and falls back to the summary XML; when both are missing or
            // empty, the user is told none is available.
            var xml = DocumentoSelecionado.XmlCompleto ?? DocumentoSelecionado.XmlResumo ?? "";
            if (string.IsNullOrEmpty(xml))
            {
                MessageService.ShowInfo("XML não disponível para este documento.", "Informação");
                return;
            }

            try
            {
                // With an NSU the file name is that NSU padded to 15 digits, e.g. NSU 4521 gives
                // DFe_000000000004521.xml. Without one, the name uses the first 10 characters of
                // the key, or "manual" when the key is null.
                var prefixo = DocumentoSelecionado.Nsu.HasValue
                    ? $"DFe_{DocumentoSelecionado.Nsu.Value:D15}"
                    : $"DFe_{DocumentoSelecionado.Chave?[..10] ?? "manual"}";

                // A given document maps to the same path in the temp folder each time, so opening
                // it again overwrites the earlier file.
                var tempFile = Path.Combine(Path.GetTempPath(), prefixo + ".xml");
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(tempFile, xml, new UTF8Encoding(false));
                // UseShellExecute hands the .xml path to whatever program the operating system
                // associates with that extension.
                Process.Start(new ProcessStartInfo(tempFile) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageService.ShowError("Erro ao abrir XML: " + ex.Message, "Erro");
            }
        }

        private async Task ImportarXmlAsync()
        {
            var empresaId = EmpresaId;
            if (empresaId == Guid.Empty)
            {
                MessageService.ShowWarning("Empresa não identificada. Faça login novamente.", "Aviso");
                return;
            }

            var dialog = new OpenFileDialog
            {
                Title = "Selecionar XMLs de NF-e de Compra",
                Filter = "Arquivos XML (*.xml)|*.xml",
                Multiselect = true
            };

            // Cancelling the dialog or choosing no files returns before any loading state is
            // entered.
            if (dialog.ShowDialog() != true || dialog.FileNames.Length == 0)
                return;

            var arquivos = dialog.FileNames;

            await ExecuteAsync(async () =>
            {
                int importados = 0, atualizados = 0;
                var invalidos = new List<string>();

                // Each file is handled on its own. Parse failures and exceptions are recorded with
                // the file name and the loop moves on, so one bad file does not stop the batch.
                foreach (var caminho in arquivos)
                {
                    try
                    {
                        var xml = await File.ReadAllTextAsync(caminho).ConfigureAwait(false);
                        var resultado = _importService.ParsearXml(xml, empresaId);

                        if (!resultado.Sucesso || resultado.Documento == null)
                        {
                            invalidos.Add(Path.GetFileName(caminho) + ": " + resultado.Mensagem);
                            continue;
                        }

                        // Verifica se já existe
                        DfeDocumento? existente = null;
                        // Looked up before the write so the counters can tell whether the key was
                        // already stored. A document without a key skips the lookup and is counted
                        // as imported.
                        if (!string.IsNullOrEmpty(resultado.Documento.Chave))
                            existente = await _dfeRepo.ObterPorChave(empresaId, resultado.Documento.Chave).ConfigureAwait(false);

                        await _dfeRepo.InserirOuAtualizar(resultado.Documento).ConfigureAwait(false);

                        if (existente != null) atualizados++;
                        else importados++;
                    }
                    catch (Exception ex)
                    {
                        invalidos.Add(Path.GetFileName(caminho) + ": " + ex.Message);
                    }
                }

                await CarregarListaAsync();

                // Example: three files, one new, one already stored and one unparseable, give
                // lines for 1 imported, 1 updated and 1 invalid, plus the file name and reason.
                // The updated and invalid lines are left out when their counts are zero.
                var sb = new StringBuilder();
                sb.AppendLine($"Importação concluída:");
                sb.AppendLine($"  • {importados} arquivo(s) importado(s)");
                if (atualizados > 0)
                    sb.AppendLine($"  • {atualizados} já existente(s) — XML atualizado");
                if (invalidos.Count > 0)
                {
                    sb.AppendLine($"  • {invalidos.Count} inválido(s):");
                    foreach (var inv in invalidos)
                        sb.AppendLine($"    – {inv}");
                }

                // Trim drops the trailing newline left by the last AppendLine.
                RunOnUI(() => MessageService.ShowInfo(sb.ToString().Trim(), "Informação"));
            }, "Importando XMLs...");
        }

        /// <summary>
        /// Empties the list when the screen is released, then delegates to the base Liberar.
        /// </summary>
        public override void Liberar()
        {
            Documentos.Clear();
            base.Liberar();
        }
    }
}
