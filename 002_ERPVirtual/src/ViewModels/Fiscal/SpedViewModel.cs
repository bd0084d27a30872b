/*
 * Backs the SPED Fiscal screen: the constructor wires the commands and starts loading the active
 * companies, and picking a company evaluates its obligation and loads its apuração periods. Each
 * command takes a snapshot of the selected company or period before any await. The work then runs
 * off the UI thread (ConfigureAwait(false)) and comes back through RunOnUI. When it returns, a
 * ReferenceEquals check on EmpresaSelecionada drops period lists that belong to a company that is
 * no longer selected. Generating the file requires the selected period's Status to be "fechado",
 * and the result is summarised from the content's 9900 records.
 */
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Fiscal.Sped;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Fiscal;
using ERP.Virtual.Services.Fiscal;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows.Input;
using Microsoft.Win32;

namespace ERP.Virtual.ViewModels.Fiscal
{
    /// <summary>
    /// Tela operacional de escritura do SPED Fiscal (EFD-ICMS/IPI): obrigatoriedade da empresa,
    /// abertura/fechamento de período de apuração e geração do arquivo. O arquivo só é gerado
    /// com o período FECHADO.
    /// </summary>
    public class SpedViewModel : BaseViewModel
    {
        /// <summary>
        /// Injected dependencies: the company and period repositories handle persistence, and the
        /// two services evaluate the obligation and build the file content, its name and the CST
        /// divergence list.
        /// </summary>
        private readonly IEmpresaRepository _empresaRepo;
        private readonly ISpedPeriodoApuracaoRepository _periodoRepo;
        private readonly ISpedObrigatoriedadeService _obrigatoriedadeService;
        private readonly ISpedFiscalExportService _spedExportService;

        private ObservableCollection<Empresa> _empresas = new();
        public ObservableCollection<Empresa> Empresas
        {
            get => _empresas;
            set => SetProperty(ref _empresas, value);
        }

        private Empresa? _empresaSelecionada;
        public Empresa? EmpresaSelecionada
        {
            get => _empresaSelecionada;
            set
            {
                // SetProperty returns true only when the reference actually changes, so
                // re-selecting the same company does not reload. The reload is fire-and-forget,
                // and its repository errors are reported inside CarregarContextoEmpresaAsync.
                if (SetProperty(ref _empresaSelecionada, value))
                    _ = CarregarContextoEmpresaAsync();
            }
        }

        private ObrigatoriedadeSpedResultado? _obrigatoriedade;
        public ObrigatoriedadeSpedResultado? Obrigatoriedade
        {
            get => _obrigatoriedade;
            set
            {
                SetProperty(ref _obrigatoriedade, value);
                OnPropertyChanged(nameof(PodeGerarArquivo));
            }
        }

        /// <summary>
        /// Edit buffer for the company's exception flag. It is copied from the company whenever the
        /// selection changes and is written back only by SalvarExcecaoAsync.
        /// </summary>
        private bool _obrigadoExcecaoEdit;
        public bool ObrigadoExcecaoEdit
        {
            get => _obrigadoExcecaoEdit;
            set => SetProperty(ref _obrigadoExcecaoEdit, value);
        }

        /// <summary>
        /// Edit buffer for the exception reason, with the same copy-on-select and save-on-command
        /// lifecycle as ObrigadoExcecaoEdit.
        /// </summary>
        private string? _motivoExcecaoEdit;
        public string? MotivoExcecaoEdit
        {
            get => _motivoExcecaoEdit;
            set => SetProperty(ref _motivoExcecaoEdit, value);
        }

        private ObservableCollection<SpedPeriodoApuracao> _periodos = new();
        public ObservableCollection<SpedPeriodoApuracao> Periodos
        {
            get => _periodos;
            set => SetProperty(ref _periodos, value);
        }

        private SpedPeriodoApuracao? _periodoSelecionado;
        public SpedPeriodoApuracao? PeriodoSelecionado
        {
            get => _periodoSelecionado;
            set
            {
                SetProperty(ref _periodoSelecionado, value);
                // PodeGerarArquivo is computed from PeriodoSelecionado.Status, so bindings must be
                // told to re-read it whenever the selection changes.
                OnPropertyChanged(nameof(PodeGerarArquivo));
            }
        }

        /// <summary>
        /// Defaults to the current month. NovoPeriodoAsync rejects values outside 1–12 before
        /// anything reaches the repository.
        /// </summary>
        private int _mesNovoPeriodo = DateTime.Today.Month;
        public int MesNovoPeriodo
        {
            get => _mesNovoPeriodo;
            set => SetProperty(ref _mesNovoPeriodo, value);
        }

        private int _anoNovoPeriodo = DateTime.Today.Year;
        public int AnoNovoPeriodo
        {
            get => _anoNovoPeriodo;
            set => SetProperty(ref _anoNovoPeriodo, value);
        }

        private PerfilApresentacaoSped _perfilNovoPeriodo = PerfilApresentacaoSped.C;
        public PerfilApresentacaoSped PerfilNovoPeriodo
        {
            get => _perfilNovoPeriodo;
            set => SetProperty(ref _perfilNovoPeriodo, value);
        }

        /// <summary>
        /// Labels are zero-padded to two digits, so month 3 is shown as "03" while the bound value
        /// stays 3.
        /// </summary>
        public List<KeyValuePair<int, string>> MesOptions { get; } = Enumerable.Range(1, 12)
            .Select(m => new KeyValuePair<int, string>(m, $"{m:D2}")).ToList();
        /// <summary>
        /// Range(Y - 5, 7) yields the years Y-5 through Y+1, where Y is the current year: five
        /// years back, the current year and one year ahead.
        /// </summary>
        public List<int> AnoOptions { get; } = Enumerable.Range(DateTime.Today.Year - 5, 7).ToList();
        public List<KeyValuePair<PerfilApresentacaoSped, string>> PerfilOptions { get; } = new()
        {
            new(PerfilApresentacaoSped.A, PerfilApresentacaoSpedExtensions.Descricao(PerfilApresentacaoSped.A)),
            new(PerfilApresentacaoSped.B, PerfilApresentacaoSpedExtensions.Descricao(PerfilApresentacaoSped.B)),
            new(PerfilApresentacaoSped.C, PerfilApresentacaoSpedExtensions.Descricao(PerfilApresentacaoSped.C)),
        };

        /// <summary>True só quando o período selecionado está FECHADO — libera o botão de gerar.</summary>
        public bool PodeGerarArquivo => PeriodoSelecionado?.Status == "fechado";

        /// <summary>Aviso fixo exibido na tela sobre itens de leiaute ainda não revalidados nesta fase.</summary>
        public string AvisoLeiaute =>
            "Confirme o leiaute vigente antes de transmitir: o código de versão do registro 0000 (COD_VER) e a ordem de campos " +
            "do registro E110 não foram revalidados contra o Guia Prático EFD-ICMS/IPI mais recente nesta fase. " +
            "Blocos G, H e K (ativo imobilizado, inventário físico e produção) ainda não são gerados.";

        private string? _resumoUltimaGeracao;
        public string? ResumoUltimaGeracao
        {
            get => _resumoUltimaGeracao;
            set => SetProperty(ref _resumoUltimaGeracao, value);
        }

        public ICommand NovoPeriodoCommand { get; }
        public ICommand FecharPeriodoCommand { get; }
        public ICommand SalvarExcecaoCommand { get; }
        public ICommand GerarArquivoCommand { get; }
        public ICommand VoltarCommand { get; }

        public SpedViewModel(
            IEmpresaRepository empresaRepo,
            ISpedPeriodoApuracaoRepository periodoRepo,
            ISpedObrigatoriedadeService obrigatoriedadeService,
            ISpedFiscalExportService spedExportService)
        {
            _empresaRepo = empresaRepo;
            _periodoRepo = periodoRepo;
            _obrigatoriedadeService = obrigatoriedadeService;
            _spedExportService = spedExportService;

            // The CanExecute predicates disable every async action while IsLoading is set. Closing
            // is offered only for a period whose Status is "aberto", and generating only when
            // PodeGerarArquivo holds.
            NovoPeriodoCommand = new AsyncRelayCommand(async _ => await NovoPeriodoAsync(), _ => !IsLoading);
            FecharPeriodoCommand = new AsyncRelayCommand(async _ => await FecharPeriodoAsync(),
                _ => !IsLoading && PeriodoSelecionado?.Status == "aberto");
            SalvarExcecaoCommand = new AsyncRelayCommand(async _ => await SalvarExcecaoAsync(), _ => !IsLoading);
            GerarArquivoCommand = new AsyncRelayCommand(async _ => await GerarArquivoAsync(), _ => !IsLoading && PodeGerarArquivo);
            // Goes back in the navigation history when possible; otherwise it replaces the current
            // view with the dashboard.
            VoltarCommand = new RelayCommand(_ => { if (NavigationService.CanGoBack) NavigationService.GoBack(); else NavigationService.NavigateReplacing<DashboardViewModel>(); });

            // Started without awaiting because a constructor cannot await; failures are shown by
            // the catch in CarregarEmpresasAsync.
            _ = CarregarEmpresasAsync();
        }

        private async Task CarregarEmpresasAsync()
        {
            try
            {
                var lista = await _empresaRepo.ListarTodos().ConfigureAwait(false);
                // Prefers the logged-in user's company id and falls back to the inherited
                // EmpresaAtualId when no user is set.
                var empresaAtualId = App.UsuarioLogado?.EmpresaId ?? EmpresaAtualId;
                RunOnUI(() =>
                {
                    Empresas = new ObservableCollection<Empresa>(lista.Where(e => e.IsAtivo));
                    // Assigning EmpresaSelecionada goes through its setter and triggers the
                    // context load. When no active company has the preferred id, the first active
                    // one is used; when the list is empty, the selection is null and the context
                    // is cleared.
                    EmpresaSelecionada = Empresas.FirstOrDefault(e => e.Id == empresaAtualId) ?? Empresas.FirstOrDefault();
                });
            }
            catch (Exception ex)
            {
                RunOnUI(() => MessageService.ShowError("Erro ao carregar empresas: " + ex.Message, "Erro"));
            }
        }

        private async Task CarregarContextoEmpresaAsync()
        {
            // This snapshot is the reference that the later ReferenceEquals check compares against
            // after the await.
            var empresa = EmpresaSelecionada;
            if (empresa == null)
            {
                Obrigatoriedade = null;
                RunOnUI(() => Periodos = new ObservableCollection<SpedPeriodoApuracao>());
                return;
            }

            // The obligation is evaluated synchronously, before the period query. The edit buffers
            // are reset from the newly selected company, which discards unsaved edits.
            Obrigatoriedade = _obrigatoriedadeService.Avaliar(empresa);
            ObrigadoExcecaoEdit = empresa.SpedFiscalObrigadoExcecao;
            MotivoExcecaoEdit = empresa.SpedFiscalMotivoExcecao;

            try
            {
                var periodos = await _periodoRepo.ListarPorEmpresa(empresa.Id).ConfigureAwait(false);
                // Discards the result if the user picked another company while this query was
                // running, so a slow response cannot replace the newer company's periods.
                RunOnUI(() => { if (ReferenceEquals(EmpresaSelecionada, empresa)) Periodos = new ObservableCollection<SpedPeriodoApuracao>(periodos); });
            }
            catch (Exception ex)
            {
                RunOnUI(() => MessageService.ShowError("Erro ao carregar períodos de apuração: " + ex.Message, "Erro"));
            }
        }

        private async Task NovoPeriodoAsync()
        {
            var empresa = EmpresaSelecionada;
            if (empresa == null)
            {
                MessageService.ShowWarning("Selecione uma empresa.", "Aviso");
                return;
            }
            // An out-of-range month stops here with a warning; no period is opened.
            if (MesNovoPeriodo is < 1 or > 12)
            {
                MessageService.ShowWarning("Informe um mês de competência válido (1 a 12).", "Aviso");
                return;
            }

            await ExecuteAsync(
                async () =>
                {
                    // After opening, the full list is reloaded. The new period is then reselected
                    // by matching Id, not by reference, against the reloaded list.
                    var periodo = await _periodoRepo.AbrirPeriodo(empresa.Id, AnoNovoPeriodo, MesNovoPeriodo, PerfilNovoPeriodo).ConfigureAwait(false);
                    var lista = await _periodoRepo.ListarPorEmpresa(empresa.Id).ConfigureAwait(false);
                    RunOnUI(() =>
                    {
                        if (!ReferenceEquals(EmpresaSelecionada, empresa)) return;
                        Periodos = new ObservableCollection<SpedPeriodoApuracao>(lista);
                        PeriodoSelecionado = Periodos.FirstOrDefault(p => p.Id == periodo.Id);
                    });
                },
                "Abrindo período de apuração...");
        }

        private async Task FecharPeriodoAsync()
        {
            var periodo = PeriodoSelecionado;
            var empresa = EmpresaSelecionada;
            if (periodo == null || empresa == null) return;

            // If the user declines the confirmation, the method returns without touching the
            // repository.
            if (!MessageService.Confirm(
                    $"Fechar o período {periodo.CompetenciaDescricao}? Após fechado, ele não poderá mais ser editado nesta fase.",
                    "Fechar período de apuração")) return;

            await ExecuteAsync(
                async () =>
                {
                    // "Sistema" is recorded as the closing user when nobody is logged in.
                    var usuario = App.UsuarioLogado?.Nome ?? "Sistema";
                    await _periodoRepo.FecharPeriodo(periodo.Id, usuario).ConfigureAwait(false);
                    var lista = await _periodoRepo.ListarPorEmpresa(empresa.Id).ConfigureAwait(false);
                    RunOnUI(() => { if (ReferenceEquals(EmpresaSelecionada, empresa)) Periodos = new ObservableCollection<SpedPeriodoApuracao>(lista); });
                },
                "Fechando período...");
        }

        private async Task SalvarExcecaoAsync()
        {
            var empresa = EmpresaSelecionada;
            if (empresa == null)
            {
                MessageService.ShowWarning("Selecione uma empresa.", "Aviso");
                return;
            }

            await ExecuteAsync(
                async () =>
                {
                    // The edits are written into the same Empresa instance held in Empresas and
                    // then persisted. The obligation is re-evaluated from that updated instance on
                    // the UI thread.
                    empresa.SpedFiscalObrigadoExcecao = ObrigadoExcecaoEdit;
                    empresa.SpedFiscalMotivoExcecao = MotivoExcecaoEdit;
                    empresa.UpdatedAt = DateTime.Now;
                    empresa.AlteradoPor = App.UsuarioLogado?.Nome;
                    await _empresaRepo.Atualizar(empresa).ConfigureAwait(false);
                    RunOnUI(() =>
                    {
                        Obrigatoriedade = _obrigatoriedadeService.Avaliar(empresa);
                        MessageService.ShowSuccess("Obrigatoriedade do SPED Fiscal atualizada.", "Sucesso");
                    });
                },
                "Salvando...");
        }

        private async Task GerarArquivoAsync()
        {
            var empresa = EmpresaSelecionada;
            var periodo = PeriodoSelecionado;
            if (empresa == null || periodo == null)
            {
                MessageService.ShowWarning("Selecione uma empresa e um período de apuração.", "Aviso");
                return;
            }
            // Repeats the PodeGerarArquivo rule so that a direct call cannot generate a file for a
            // period that is not closed.
            if (periodo.Status != "fechado")
            {
                MessageService.ShowWarning("Só é possível gerar o arquivo com o período FECHADO. Feche o período selecionado primeiro.", "Aviso");
                return;
            }

            await ExecuteAsync(
                async () =>
                {
                    // Divergences, content, file name and summary are all computed off the UI
                    // thread. The divergences are only reported as a warning and never block the
                    // save.
                    var divergencias = await _spedExportService.ListarDivergenciasCstAsync(empresa, periodo).ConfigureAwait(false);
                    var conteudo = await _spedExportService.GerarArquivoCompletoAsync(empresa, periodo).ConfigureAwait(false);
                    var nomeArquivo = _spedExportService.GerarNomeArquivo(empresa, periodo);
                    var resumo = MontarResumoContagemPorBloco(conteudo);

                    RunOnUI(() =>
                    {
                        ResumoUltimaGeracao = resumo;

                        if (divergencias.Count > 0)
                        {
                            // At most 10 divergences are listed. For example, 13 divergences show
                            // 10 lines followed by "... e mais 3.".
                            var detalhes = string.Join("\n", divergencias.Take(10).Select(d => d.ToString()));
                            var sufixo = divergencias.Count > 10 ? $"\n... e mais {divergencias.Count - 10}." : string.Empty;
                            MessageService.ShowWarning(
                                $"{divergencias.Count} divergência(s) de CST/CSOSN encontrada(s) entre a NF-e e a regra de CfopTributo " +
                                $"(não impede a geração do arquivo — apenas diagnóstico):\n{detalhes}{sufixo}", "Aviso");
                        }

                        // Runs on the UI thread because it opens a dialog. If the dialog is
                        // cancelled, the summary is already updated but no file is written.
                        var dialog = new SaveFileDialog { FileName = nomeArquivo, Filter = "Arquivo texto SPED (*.txt)|*.txt" };
                        if (dialog.ShowDialog() != true) return;

                        // new UTF8Encoding(false) writes UTF-8 without a byte-order mark.
                        File.WriteAllText(dialog.FileName, conteudo, new UTF8Encoding(false));
                        MessageService.ShowSuccess($"Arquivo SPED Fiscal gerado: {dialog.FileName}\n\n{resumo}", "Sucesso");
                    });
                },
                "Gerando arquivo SPED Fiscal...");
        }

        /// <summary>
        /// Builds the per-block totals from the register counts declared in the 9900 records rather
        /// than by counting lines. Lines are split on "\r\n" only, and empty entries are dropped.
        /// </summary>
        private static string MontarResumoContagemPorBloco(string conteudoArquivo)
        {
            var contagem = new Dictionary<string, int>();
            foreach (var linha in conteudoArquivo.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var campos = linha.Split('|');
                // Each line starts with '|', so campos[0] is empty and campos[1] is the register
                // code. For example, "|9900|C100|25|" splits into "", "9900", "C100", "25", "".
                // Lines that are too short or are not 9900 records are skipped.
                if (campos.Length < 4 || campos[1] != "9900") continue;
                var reg = campos[2];
                // int.Parse throws a FormatException if the count field is not numeric.
                var qtd = int.Parse(campos[3]);
                // A register starting with any digit other than '9' goes to Bloco 0, one starting
                // with 'C' to Bloco C, and one starting with 'E' to Bloco E. Any other register,
                // 9xxx included, falls into Bloco 9 (controle). For example, "|9900|0150|3|" adds
                // 3 to Bloco 0, and "|9900|9999|1|" adds 1 to Bloco 9.
                var bloco = reg.Length > 0 && char.IsDigit(reg[0]) && reg[0] != '9' ? "Bloco 0"
                    : reg.StartsWith("C") ? "Bloco C"
                    : reg.StartsWith("E") ? "Bloco E"
                    : "Bloco 9 (controle)";
                // Accumulates the count: a block seen for the first time starts at qtd, and later
                // entries add to the running total.
                contagem[bloco] = contagem.TryGetValue(bloco, out var atual) ? atual + qtd : qtd;
            }
            // The total is the sum of the declared counts across all blocks, not the number of
            // lines in the file.
            var total = contagem.Values.Sum();
            var linhas = contagem.Select(kv => $"{kv.Key}: {kv.Value} registro(s)");
            return $"Total de registros no arquivo: {total}\n{string.Join("\n", linhas)}";
        }

        /// <summary>
        /// Empties both collections before handing over to the base cleanup.
        /// </summary>
        public override void Liberar()
        {
            Empresas.Clear();
            Periodos.Clear();
            base.Liberar();
        }
    }
}
