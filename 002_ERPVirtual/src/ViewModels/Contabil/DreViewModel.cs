/*
 * Builds a management income statement for a date range. GerarAsync asks the accounting service
 * for account balances, keeps only the analytic ones, and condenses them into five fixed lines:
 * revenue, cost, gross profit, operating expenses and net result. Each figure is also exposed as
 * its own property. TemDados gates both export commands and is reset at the start of every
 * generation, so exporting is possible only after a generation that succeeded. ExportarAsync turns
 * the current Linhas into a generic report, passes it to the PDF or Excel exporter, and opens the
 * resulting file through the shell.
 */
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Contabil;
using ERP.Virtual.Models.Relatorios;
using ERP.Virtual.Services.Contabil;
using ERP.Virtual.Services.Relatorios.Exportadores;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ERP.Virtual.ViewModels.Contabil
{
    // DRE Gerencial.
    public class DreViewModel : BaseViewModel
    {
        private static readonly CultureInfo PtBr = new("pt-BR");
        private readonly IContabilService _contabilService;
        /// <summary>
        /// The default period runs from January 1 of the current year to today.
        /// </summary>
        private DateTime _dataInicio = new DateTime(DateTime.Today.Year, 1, 1);
        private DateTime _dataFim = DateTime.Today;
        private ObservableCollection<LinhaDre> _linhas = new();
        private decimal _receitas;
        private decimal _custos;
        private decimal _lucroBruto;
        private decimal _despesas;
        private decimal _resultadoLiquido;
        private bool _temDados;
        private bool _carregando;

        public DreViewModel(IContabilService contabilService)
        {
            _contabilService = contabilService;
            GerarCommand = new RelayCommand(async _ => await GerarAsync());
            ExportarPdfCommand = new RelayCommand(async _ => await ExportarAsync(true), _ => TemDados);
            ExportarExcelCommand = new RelayCommand(async _ => await ExportarAsync(false), _ => TemDados);
            VoltarCommand = new RelayCommand(_ =>
            {
                if (NavigationService.CanGoBack) NavigationService.GoBack();
                else NavigationService.NavigateTo<DashboardViewModel>();
            });
        }

        private Guid EmpresaId => App.UsuarioLogado?.EmpresaId ?? EmpresaAtualId;

        public DateTime DataInicio
        {
            get => _dataInicio;
            set => SetProperty(ref _dataInicio, value);
        }

        public DateTime DataFim
        {
            get => _dataFim;
            set => SetProperty(ref _dataFim, value);
        }

        public ObservableCollection<LinhaDre> Linhas
        {
            get => _linhas;
            set => SetProperty(ref _linhas, value);
        }

        public decimal Receitas
        {
            get => _receitas;
            set => SetProperty(ref _receitas, value);
        }

        public decimal Custos
        {
            get => _custos;
            set => SetProperty(ref _custos, value);
        }

        public decimal LucroBruto
        {
            get => _lucroBruto;
            set => SetProperty(ref _lucroBruto, value);
        }

        public decimal Despesas
        {
            get => _despesas;
            set => SetProperty(ref _despesas, value);
        }

        public decimal ResultadoLiquido
        {
            get => _resultadoLiquido;
            set => SetProperty(ref _resultadoLiquido, value);
        }

        public bool TemDados
        {
            get => _temDados;
            set
            {
                // SetProperty returns true only when the value actually changed. Only then are the
                // export commands told to query CanExecute again.
                if (SetProperty(ref _temDados, value))
                {
                    ((RelayCommand)ExportarPdfCommand).RaiseCanExecuteChanged();
                    ((RelayCommand)ExportarExcelCommand).RaiseCanExecuteChanged();
                }
            }
        }

        public bool Carregando
        {
            get => _carregando;
            set => SetProperty(ref _carregando, value);
        }

        public ICommand GerarCommand { get; }
        public ICommand ExportarPdfCommand { get; }
        public ICommand ExportarExcelCommand { get; }
        public ICommand VoltarCommand { get; }

        private async Task GerarAsync()
        {
            Carregando = true;
            // State is cleared before the query, so a failed or aborted run leaves an empty grid
            // and exports disabled.
            TemDados = false;
            Linhas = new ObservableCollection<LinhaDre>();
            try
            {
                var empresaId = EmpresaId;
                // This return still passes through finally, so Carregando is reset.
                if (empresaId == Guid.Empty) { MessageService.ShowWarning("Empresa não identificada.", "Aviso"); return; }
                // ConfigureAwait(true) resumes on the captured context, so the bound properties
                // below are set directly. Only balances flagged Analitica take part in the sums.
                var saldos = (await _contabilService.CalcularSaldosAsync(empresaId, DataInicio, DataFim)
                        .ConfigureAwait(true))
                    .Where(s => s.Analitica)
                    .ToList();
                Receitas = saldos.Where(s => s.Tipo == "RECEITA").Sum(s => s.SaldoFinal);
                // Costs and expenses are both DESPESA accounts and are told apart by code prefix.
                // Codes starting "4." count as cost and "5." as operating expense. DESPESA
                // accounts with any other prefix fall into neither sum.
                Custos = saldos.Where(s => s.Tipo == "DESPESA" && s.Codigo.StartsWith("4.")).Sum(s => s.SaldoFinal);
                Despesas = saldos.Where(s => s.Tipo == "DESPESA" && s.Codigo.StartsWith("5.")).Sum(s => s.SaldoFinal);
                // Each SaldoFinal is summed as returned, with no sign change. For example,
                // Receitas 100000, Custos 60000 and Despesas 25000 give LucroBruto 40000 and
                // ResultadoLiquido 15000.
                LucroBruto = Receitas - Custos;
                ResultadoLiquido = LucroBruto - Despesas;
                // The order of the lines is the order shown and exported. Destaque marks the two
                // subtotal lines.
                var linhas = new ObservableCollection<LinhaDre>
                {
                    new() { Indicador = "(+)", Descricao = "Receitas", Valor = Receitas, Destaque = false },
                    new() { Indicador = "(-)", Descricao = "Custos das Mercadorias (CMV)", Valor = Custos, Destaque = false },
                    new() { Indicador = "(=)", Descricao = "Lucro Bruto", Valor = LucroBruto, Destaque = true },
                    new() { Indicador = "(-)", Descricao = "Despesas Operacionais", Valor = Despesas, Destaque = false },
                    new() { Indicador = "(=)", Descricao = "Resultado Líquido do Exercício", Valor = ResultadoLiquido, Destaque = true },
                };
                Linhas = linhas;
                TemDados = true;
            }
            catch (Exception ex)
            {
                MessageService.ShowError("Erro ao gerar DRE: " + ex.Message, "Erro");
            }
            finally
            {
                Carregando = false;
            }
        }

        private async Task ExportarAsync(bool pdf)
        {
            if (!TemDados) return;
            try
            {
                var r = MontarResultadoRelatorio();
                // The exporter runs on a thread-pool thread and returns a file path.
                // UseShellExecute then opens that path with the default application for its file
                // type.
                var caminho = await Task.Run(() =>
                    pdf ? RelatorioPdfExporter.Exportar(r) : RelatorioExcelExporter.Exportar(r))
                    .ConfigureAwait(false);
                Process.Start(new ProcessStartInfo(caminho) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageService.ShowError("Erro ao exportar: " + ex.Message, "Erro");
            }
        }

        private ResultadoRelatorio MontarResultadoRelatorio()
        {
            var r = new ResultadoRelatorio
            {
                Titulo = "DRE — Demonstração do Resultado do Exercício",
                Subtitulo = $"Período: {DataInicio:dd/MM/yyyy} a {DataFim:dd/MM/yyyy}",
                GeradoEm = DateTime.Now
            };
            // Every row dictionary below must use these same column ids ("indicador", "descricao",
            // "valor") as its keys.
            r.Colunas.Add(new ColunaRelatorio("indicador", "", TipoColuna.Texto, 40));
            r.Colunas.Add(new ColunaRelatorio("descricao", "Descrição", TipoColuna.Texto, 0));
            r.Colunas.Add(new ColunaRelatorio("valor", "Valor (R$)", TipoColuna.Moeda, 130));
            foreach (var l in Linhas)
            {
                r.Linhas.Add(new Dictionary<string, object?>
                {
                    ["indicador"] = l.Indicador,
                    ["descricao"] = l.Descricao,
                    ["valor"] = l.Valor
                });
            }
            // The net result is formatted as pt-BR currency, so 15000 becomes "R$ 15.000,00".
            r.Totalizadores.Add(new TotalizadorRelatorio("Resultado Líquido", ResultadoLiquido.ToString("C2", PtBr), false));
            return r;
        }
    }
}
