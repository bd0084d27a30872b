/*
 * Drives a two-step report screen: a catalog of report categories, then a filter-and-result view
 * for one chosen report. At construction it asks the hub service how many reports each category
 * has, lists only the categories that have some, and preselects the first. Choosing a report
 * resets the filters and clears any prior result, then sets Etapa to 1. Generating finds the
 * company id, runs the report through the hub, and turns the returned rows into a DataView of
 * pt-BR formatted text plus totals. The export commands are enabled only for a non-empty result;
 * they pass it to the hub and open the file it produces.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Relatorios;
using ERP.Virtual.Services.Relatorios;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Services;

namespace ERP.Virtual.ViewModels.Relatorios
{
    public class RelatoriosHubViewModel : BaseViewModel
    {
        private readonly IRelatorioHubService _hub;
        private readonly IEmpresaRepository _empresaRepo;
        private readonly IMessageService _msg;
        /// <summary>
        /// Stays Guid.Empty until a generation finds the head-office record. After that it is
        /// reused for every later run.
        /// </summary>
        private Guid _empresaId;

        public RelatoriosHubViewModel(IRelatorioHubService hub, IEmpresaRepository empresaRepo, IMessageService msg)
        {
            _hub = hub;
            _empresaRepo = empresaRepo;
            _msg = msg;

            Categorias = new ObservableCollection<CategoriaItem>();
            RelatoriosDaCat = new ObservableCollection<DefinicaoRelatorio>();
            OpcoesStatus = new ObservableCollection<string>();
            ColunasResultado = new ObservableCollection<ColunaRelatorio>();
            Totalizadores = new ObservableCollection<TotalizadorRelatorio>();

            // Parameters are cast with as, so a parameter of another type arrives as null and the
            // handler returns without doing anything.
            SelecionarCategoriaCommand = new RelayCommand(p => SelecionarCategoria(p as CategoriaItem));
            SelecionarRelatorioCommand = new RelayCommand(p => SelecionarRelatorio(p as DefinicaoRelatorio));
            // These CanExecute checks read RelatorioSelecionado and Resultado. Both setters call
            // CommandManager.InvalidateRequerySuggested so the buttons re-evaluate.
            GerarCommand = new AsyncRelayCommand(_ => GerarAsync(), _ => RelatorioSelecionado != null);
            ExportarPdfCommand = new RelayCommand(_ => ExportarPdf(), _ => Resultado != null && !Resultado.Vazio);
            ExportarExcelCommand = new RelayCommand(_ => ExportarExcel(), _ => Resultado != null && !Resultado.Vazio);
            VoltarCommand = new RelayCommand(_ => Voltar());
            IrParaMenuCommand = new RelayCommand(_ => ExecutarIrParaMenu());

            // Runs last because it fills collections and calls methods that need the fields
            // assigned above.
            CarregarCategorias();
        }

        public ObservableCollection<CategoriaItem> Categorias { get; }
        public ObservableCollection<DefinicaoRelatorio> RelatoriosDaCat { get; }
        public ObservableCollection<string> OpcoesStatus { get; }
        public ObservableCollection<ColunaRelatorio> ColunasResultado { get; }
        public ObservableCollection<TotalizadorRelatorio> Totalizadores { get; }

        public ICommand SelecionarCategoriaCommand { get; }
        public ICommand SelecionarRelatorioCommand { get; }
        public ICommand GerarCommand { get; }
        public ICommand ExportarPdfCommand { get; }
        public ICommand ExportarExcelCommand { get; }
        public ICommand VoltarCommand { get; }
        public ICommand IrParaMenuCommand { get; }

        private int _etapa;
        /// <summary>
        /// 0 means the catalog and 1 means the report view. MostrarCatalogo and MostrarRelatorio
        /// are computed from it, so the setter also raises change notifications for them.
        /// </summary>
        public int Etapa
        {
            get => _etapa;
            set { if (SetProperty(ref _etapa, value)) { OnPropertyChanged(nameof(MostrarCatalogo)); OnPropertyChanged(nameof(MostrarRelatorio)); } }
        }
        public bool MostrarCatalogo => Etapa == 0;
        public bool MostrarRelatorio => Etapa == 1;

        private CategoriaItem _categoriaSelecionada;
        public CategoriaItem CategoriaSelecionada { get => _categoriaSelecionada; set => SetProperty(ref _categoriaSelecionada, value); }

        private DefinicaoRelatorio _relatorioSelecionado;
        /// <summary>
        /// The title, description and filter flags below are read from the selected definition and
        /// have no setters, so this setter raises their notifications.
        /// </summary>
        public DefinicaoRelatorio RelatorioSelecionado
        {
            get => _relatorioSelecionado;
            set
            {
                if (SetProperty(ref _relatorioSelecionado, value))
                {
                    OnPropertyChanged(nameof(TituloRelatorio));
                    OnPropertyChanged(nameof(DescricaoRelatorio));
                    OnPropertyChanged(nameof(UsaPeriodo));
                    OnPropertyChanged(nameof(UsaStatus));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string TituloRelatorio => RelatorioSelecionado?.Nome ?? "";
        public string DescricaoRelatorio => RelatorioSelecionado?.Descricao ?? "";
        public bool UsaPeriodo => RelatorioSelecionado?.UsaPeriodo ?? false;
        public bool UsaStatus => RelatorioSelecionado?.UsaStatus ?? false;

        /// <summary>
        /// Default window runs from one month back up to today, matching the reset done for most
        /// reports in SelecionarRelatorio.
        /// </summary>
        private DateTime _dataInicio = DateTime.Today.AddMonths(-1);
        public DateTime DataInicio { get => _dataInicio; set => SetProperty(ref _dataInicio, value); }

        private DateTime _dataFim = DateTime.Today;
        public DateTime DataFim { get => _dataFim; set => SetProperty(ref _dataFim, value); }

        private string _statusSelecionado;
        public string StatusSelecionado { get => _statusSelecionado; set => SetProperty(ref _statusSelecionado, value); }

        private ResultadoRelatorio _resultado;
        public ResultadoRelatorio Resultado
        {
            get => _resultado;
            set
            {
                if (SetProperty(ref _resultado, value))
                {
                    OnPropertyChanged(nameof(TemResultado));
                    OnPropertyChanged(nameof(ResultadoVazio));
                    OnPropertyChanged(nameof(SubtituloResultado));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }
        public bool TemResultado => Resultado != null;
        /// <summary>
        /// A null result gives false here, so the empty-state flag turns on only after a run that
        /// returned nothing.
        /// </summary>
        public bool ResultadoVazio => Resultado != null && Resultado.Vazio;
        public string SubtituloResultado => Resultado?.Subtitulo ?? "";

        private DataView _dadosGrid;
        public DataView DadosGrid { get => _dadosGrid; set => SetProperty(ref _dadosGrid, value); }

        private bool _carregando;
        public bool Carregando { get => _carregando; set => SetProperty(ref _carregando, value); }

        /// <summary>
        /// Walks every CategoriaRelatorio value in declaration order and counts its reports.
        /// Categories with zero reports are skipped, so the catalog shows only categories that can
        /// be opened.
        /// </summary>
        private void CarregarCategorias()
        {
            Categorias.Clear();
            foreach (CategoriaRelatorio cat in Enum.GetValues(typeof(CategoriaRelatorio)))
            {
                int qtd = _hub.ListarPorCategoria(cat).Count;
                if (qtd == 0) continue;
                Categorias.Add(new CategoriaItem
                {
                    Categoria = cat,
                    Nome = cat.ParaExibicao(),
                    Icone = cat.Icone(),
                    Quantidade = qtd
                });
            }
            // Preselecting the first category fills RelatoriosDaCat, so the report list is not
            // blank on entry when any category exists.
            if (Categorias.Count > 0)
                SelecionarCategoria(Categorias[0]);
        }

        private void SelecionarCategoria(CategoriaItem cat)
        {
            // A null item leaves the current category and its report list unchanged.
            if (cat == null) return;
            CategoriaSelecionada = cat;
            RelatoriosDaCat.Clear();
            foreach (var r in _hub.ListarPorCategoria(cat.Categoria))
                RelatoriosDaCat.Add(r);
        }

        private void SelecionarRelatorio(DefinicaoRelatorio def)
        {
            if (def == null) return;
            // Clearing Resultado and DadosGrid right after the switch keeps an earlier report's
            // output from being shown or exported under the new title.
            RelatorioSelecionado = def;
            Resultado = null;
            DadosGrid = null;

            // Reports whose default is the next 90 days get a window from today forward. Every
            // other report gets the one-month window ending today. Either way, dates the user
            // typed for a previous report are replaced.
            if (def.PeriodoPadrao == PeriodoPadraoRelatorio.Proximos90Dias)
            {
                DataInicio = DateTime.Today;
                DataFim = DateTime.Today.AddDays(90);
            }
            else
            {
                DataInicio = DateTime.Today.AddMonths(-1);
                DataFim = DateTime.Today;
            }

            // The list is cleared even for reports without a status filter, so no old options
            // remain. When status is used, the first option becomes the default, or null if the
            // definition lists none.
            OpcoesStatus.Clear();
            if (def.UsaStatus)
            {
                foreach (var s in def.OpcoesStatus) OpcoesStatus.Add(s);
                StatusSelecionado = OpcoesStatus.FirstOrDefault();
            }

            Etapa = 1;
        }

        private void ExecutarIrParaMenu()
        {
            // Returns to the previous page when history exists; otherwise it opens the dashboard.
            if (NavigationService.CanGoBack)
                NavigationService.GoBack();
            else
                NavigationService.NavigateTo<DashboardViewModel>();
        }

        private void Voltar()
        {
            // Goes back to the catalog and drops the selection and result. CategoriaSelecionada
            // and RelatoriosDaCat are kept, so the same category is still shown.
            Etapa = 0;
            RelatorioSelecionado = null;
            Resultado = null;
            DadosGrid = null;
        }

        private async Task GerarAsync()
        {
            if (RelatorioSelecionado == null) return;
            try
            {
                // Set before any await. The finally block clears it on every exit: the early
                // returns for a missing company or bad dates, exceptions, and normal completion.
                Carregando = true;
                if (_empresaId == Guid.Empty)
                {
                    var matriz = await _empresaRepo.BuscarMatriz();
                    if (matriz == null) { _msg.ShowWarning("Nenhuma empresa cadastrada.", "Aviso"); return; }
                    _empresaId = matriz.Id;
                }

                // The date order is checked only for reports that use a period. The dates are
                // still copied into the filter for all reports.
                if (UsaPeriodo && DataInicio > DataFim) { _msg.ShowWarning("A data inicial não pode ser maior que a final.", "Aviso"); return; }

                var filtro = new FiltroRelatorio
                {
                    EmpresaId = _empresaId,
                    DataInicio = DataInicio,
                    DataFim = DataFim,
                    Status = UsaStatus ? StatusSelecionado : null
                };

                // The report is identified to the hub by its Codigo. Status is null in the filter
                // unless the report uses it.
                var res = await _hub.ExecutarAsync(RelatorioSelecionado.Codigo, filtro);
                Resultado = res;
                MontarGrid(res);

                // Totals are replaced after the grid is built, so the previous run's totals are
                // dropped together with its rows.
                Totalizadores.Clear();
                foreach (var t in res.Totalizadores) Totalizadores.Add(t);
            }
            catch (Exception ex) { _msg.ShowError("Falha ao gerar o relatório: " + ex.Message, "Erro"); }
            finally { Carregando = false; }
        }

        /// <summary>
        /// Builds one object-typed column per report column, named by Campo. DataTable.Columns.Add
        /// throws if two columns share a Campo. Each row takes the line's value for that field
        /// after formatting, or DBNull when the key is missing or the value is null.
        /// </summary>
        private void MontarGrid(ResultadoRelatorio res)
        {
            var dt = new DataTable();
            foreach (var col in res.Colunas)
                dt.Columns.Add(col.Campo, typeof(object));

            foreach (var linha in res.Linhas)
            {
                var row = dt.NewRow();
                foreach (var col in res.Colunas)
                {
                    if (linha.TryGetValue(col.Campo, out var v) && v != null)
                        row[col.Campo] = FormatarValor(v, col.Tipo);
                    else
                        row[col.Campo] = DBNull.Value;
                }
                dt.Rows.Add(row);
            }

            // Refreshed after the table exists, so the view's column descriptions line up with the
            // DataView's fields.
            ColunasResultado.Clear();
            foreach (var col in res.Colunas) ColunasResultado.Add(col);

            DadosGrid = dt.DefaultView;
        }

        /// <summary>
        /// Converts a raw value to display text in pt-BR. Examples: Moeda 1234.5 gives "R$
        /// 1.234,50", Numero gives "1.234,50", Inteiro 1234 gives "1.234", and Percentual 12.34
        /// gives "12,3%". If a conversion throws, for example on a non-numeric string, the value's
        /// plain ToString is used instead.
        /// </summary>
        private static object FormatarValor(object v, TipoColuna tipo)
        {
            var cul = new System.Globalization.CultureInfo("pt-BR");
            try
            {
                switch (tipo)
                {
                    case TipoColuna.Moeda: return Convert.ToDecimal(v).ToString("C2", cul);
                    case TipoColuna.Numero: return Convert.ToDecimal(v).ToString("N2", cul);
                    case TipoColuna.Inteiro: return Convert.ToInt64(v).ToString("N0", cul);
                    case TipoColuna.Percentual: return Convert.ToDecimal(v).ToString("N1", cul) + "%";
                    // Only DateTime values get the fixed day/month/year pattern; anything else,
                    // such as a string, passes through as text.
                    case TipoColuna.Data: return v is DateTime dt ? dt.ToString("dd/MM/yyyy") : v.ToString() ?? "";
                    case TipoColuna.DataHora: return v is DateTime dt1 ? dt1.ToString("dd/MM/yyyy HH:mm") : v.ToString() ?? "";
                    default: return v.ToString() ?? "";
                }
            }
            catch { return v.ToString() ?? ""; }
        }

        private void ExportarPdf()
        {
            // Checked again because the method can run outside the command's CanExecute gate.
            if (Resultado == null) return;
            try
            {
                // The hub writes the file and returns its path, which is opened right away.
                var arq = _hub.ExportarPdf(Resultado);
                AbrirArquivo(arq);
                _msg.ShowSuccess("Relatório PDF gerado.", "Sucesso");
            }
            catch (Exception ex) { _msg.ShowError("Falha ao exportar PDF: " + ex.Message, "Erro"); }
        }

        private void ExportarExcel()
        {
            if (Resultado == null) return;
            try
            {
                var arq = _hub.ExportarExcel(Resultado);
                AbrirArquivo(arq);
                _msg.ShowSuccess("Relatório Excel gerado.", "Sucesso");
            }
            catch (Exception ex) { _msg.ShowError("Falha ao exportar Excel: " + ex.Message, "Erro"); }
        }

        private static void AbrirArquivo(string caminho)
        {
            // With shell execute the OS opens the file in its associated application. Any failure
            // to open is swallowed, so the success message still appears.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = caminho, UseShellExecute = true }); }
            catch { }
        }
    }

    /// <summary>
    /// One entry in the category list. It holds the enum value, display name, icon key (defaults to
    /// "FileChart") and the number of reports counted when the catalog was loaded.
    /// </summary>
    public class CategoriaItem
    {
        public CategoriaRelatorio Categoria { get; set; }
        public string Nome { get; set; } = string.Empty;
        public string Icone { get; set; } = "FileChart";
        public int Quantidade { get; set; }
    }
}
