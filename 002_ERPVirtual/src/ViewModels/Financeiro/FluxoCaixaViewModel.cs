/*
 * Builds a cash-flow forecast for a company: CarregarDados fetches forecast items between
 * DataInicio and DataFim plus a financial summary, orders them, gives each a running balance and
 * keeps them in _rawFluxo. GerarBarras then groups that stored list by day, ISO week or month into
 * chart bars whose heights are scaled against the largest single value. Changing
 * AgrupamentoSelecionado regroups the stored list at once without querying again, while new dates
 * take effect only when PesquisarCommand reloads.
 */
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Financeiro;
using ERP.Virtual.Repositories.Financeiro;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ERP.Virtual.ViewModels.Financeiro
{
    public class FluxoCaixaViewModel : BaseViewModel
    {
        private readonly IContaReceberRepository _crRepo;
        private readonly IBancoRepository _bancoRepo;

        private ObservableCollection<FluxoCaixaItem> _itens = new();
        public ObservableCollection<FluxoCaixaItem> Itens
        {
            get => _itens;
            set => SetProperty(ref _itens, value);
        }

        private ObservableCollection<FluxoCaixaBarra> _barras = new();
        public ObservableCollection<FluxoCaixaBarra> Barras
        {
            get => _barras;
            set => SetProperty(ref _barras, value);
        }

        private ResumoFinanceiro _resumo = new();
        public ResumoFinanceiro Resumo
        {
            get => _resumo;
            set => SetProperty(ref _resumo, value);
        }

        private DateTime _dataInicio = DateTime.Today;
        public DateTime DataInicio
        {
            get => _dataInicio;
            set => SetProperty(ref _dataInicio, value);
        }

        /// <summary>
        /// The default window runs from today to 90 days ahead.
        /// </summary>
        private DateTime _dataFim = DateTime.Today.AddDays(90);
        public DateTime DataFim
        {
            get => _dataFim;
            set => SetProperty(ref _dataFim, value);
        }

        /// <summary>
        /// These strings must match the switch labels in GerarBarras exactly; any other value is
        /// grouped weekly.
        /// </summary>
        public List<string> Agrupamentos { get; } = new() { "Diário", "Semanal", "Mensal" };
        private string _agrupamentoSelecionado = "Semanal";
        public string AgrupamentoSelecionado
        {
            get => _agrupamentoSelecionado;
            // Regrouping runs on every assignment, even before data is loaded, in which case
            // Barras is just emptied.
            set { SetProperty(ref _agrupamentoSelecionado, value); GerarBarras(); }
        }

        /// <summary>
        /// Set only inside GerarBarras, which raises their change notifications by hand because
        /// these setters raise none.
        /// </summary>
        public string LegendaMaxReceber { get; private set; } = "R$ 0";
        public string LegendaMaxPagar { get; private set; } = "R$ 0";

        private int _tabIndex;
        public int TabIndex
        {
            get => _tabIndex;
            set => SetProperty(ref _tabIndex, value);
        }

        public ICommand PesquisarCommand { get; }
        public ICommand VoltarCommand { get; }

        public Guid EmpresaId => App.UsuarioLogado?.EmpresaId ?? App.EmpresaAtual?.Id ?? Guid.Empty;

        /// <summary>
        /// Sorted items with their running balances, filled by CarregarDados and only read by
        /// GerarBarras.
        /// </summary>
        private List<FluxoCaixaItem> _rawFluxo = new();

        public FluxoCaixaViewModel(IContaReceberRepository crRepo, IBancoRepository bancoRepo)
        {
            _crRepo = crRepo;
            _bancoRepo = bancoRepo;

            PesquisarCommand = new AsyncRelayCommand(async _ => await CarregarDados());
            VoltarCommand = new RelayCommand(_ =>
            {
                if (NavigationService.CanGoBack)
                    NavigationService.GoBack();
                else
                    NavigationService.NavigateTo<DashboardViewModel>();
            });

            // The first load is started without awaiting it, so the constructor returns before
            // Itens and Barras are filled.
            CarregarDados();
        }

        private async Task CarregarDados()
        {
            await ExecuteAsync(async () =>
            {
                var fluxo = await _crRepo.ObterFluxoCaixa(EmpresaId, DataInicio, DataFim);
                var resumo = await _crRepo.ObterResumo(EmpresaId);

                // Sorting by date and then Tipo fixes the order the running balance is applied in,
                // so on a shared date "CP" items come before "CR".
                _rawFluxo = fluxo.OrderBy(i => i.DataPrevista).ThenBy(i => i.Tipo).ToList();

                // Saldo Acumulado (começa do Saldo Bancos atual)
                decimal saldo = resumo.SaldoBancos;
                foreach (var item in _rawFluxo)
                {
                    // Only "CR" adds; every other Tipo subtracts. With a bank balance of 1000, a
                    // CP of 300 and a CR of 500 on the same day, the balances are 700 then 1200.
                    saldo += item.Tipo == "CR" ? item.ValorPrevisto : -item.ValorPrevisto;
                    item.SaldoAcumulado = saldo;
                }

                RunOnUI(() =>
                {
                    Resumo = resumo;
                    Itens = new ObservableCollection<FluxoCaixaItem>(_rawFluxo);
                    GerarBarras();
                });
            });
        }

        /// <summary>
        /// Because GroupBy keeps the order in which keys first appear and the list is sorted by
        /// date, bars come out in chronological order. For each bar receber sums "CR", pagar sums
        /// "CP", and the saldo is the running balance of the group's last item, the balance at the
        /// end of that period.
        /// </summary>
        private void GerarBarras()
        {
            // The empty case returns early because the Max calls in the scaling below throw on an
            // empty sequence.
            if (_rawFluxo.Count == 0)
            {
                Barras = new ObservableCollection<FluxoCaixaBarra>();
                return;
            }

            List<FluxoCaixaBarra> barras;

            switch (AgrupamentoSelecionado)
            {
                case "Diário":
                    // The key has day and month but no year, so dates with the same day and month
                    // in different years share one bar.
                    var diario = _rawFluxo.GroupBy(i => i.DataPrevista.ToString("dd/MM"));
                    barras = diario.Select(g =>
                    {
                        var receber = g.Where(x => x.Tipo == "CR").Sum(x => x.ValorPrevisto);
                        var pagar = g.Where(x => x.Tipo == "CP").Sum(x => x.ValorPrevisto);
                        var last = g.OrderBy(x => x.DataPrevista).Last();
                        return new FluxoCaixaBarra
                        {
                            Label = g.Key,
                            LabelCompleto = $"Receber: R$ {receber:N2} | Pagar: R$ {pagar:N2} | Saldo: R$ {last.SaldoAcumulado:N2}",
                            ValorReceber = receber,
                            ValorPagar = pagar,
                            SaldoAcumulado = last.SaldoAcumulado
                        };
                    }).ToList();
                    break;

                case "Mensal":
                    // MMM gives the month abbreviation in the current culture, so the label text
                    // follows it.
                    var mensal = _rawFluxo.GroupBy(i => i.DataPrevista.ToString("MMM/yy"));
                    barras = mensal.Select(g =>
                    {
                        var receber = g.Where(x => x.Tipo == "CR").Sum(x => x.ValorPrevisto);
                        var pagar = g.Where(x => x.Tipo == "CP").Sum(x => x.ValorPrevisto);
                        var last = g.OrderBy(x => x.DataPrevista).Last();
                        return new FluxoCaixaBarra
                        {
                            Label = g.Key,
                            LabelCompleto = $"Receber: R$ {receber:N2} | Pagar: R$ {pagar:N2} | Saldo: R$ {last.SaldoAcumulado:N2}",
                            ValorReceber = receber,
                            ValorPagar = pagar,
                            SaldoAcumulado = last.SaldoAcumulado
                        };
                    }).ToList();
                    break;

                default: // Semanal
                    // The key is the ISO week number plus the two-digit ISO week-based year, for
                    // example "S05/25".
                    var semanal = _rawFluxo.GroupBy(i =>
                        $"S{ISOWeek.GetWeekOfYear(i.DataPrevista):D2}/{ISOWeek.GetYear(i.DataPrevista) % 100:D2}");
                    barras = semanal.Select(g =>
                    {
                        var receber = g.Where(x => x.Tipo == "CR").Sum(x => x.ValorPrevisto);
                        var pagar = g.Where(x => x.Tipo == "CP").Sum(x => x.ValorPrevisto);
                        var last = g.OrderBy(x => x.DataPrevista).Last();
                        return new FluxoCaixaBarra
                        {
                            Label = g.Key,
                            LabelCompleto = $"Receber: R$ {receber:N2} | Pagar: R$ {pagar:N2} | Saldo: R$ {last.SaldoAcumulado:N2}",
                            ValorReceber = receber,
                            ValorPagar = pagar,
                            SaldoAcumulado = last.SaldoAcumulado
                        };
                    }).ToList();
                    break;
            }

            // Calcula altura proporcional (máx 160)
            var maxValue = barras.Max(b => Math.Max(b.ValorReceber, b.ValorPagar));
            // Both series share one scale: with a largest value of 2000, a receber of 500 gets
            // height 40 and a pagar of 2000 gets the full height. When every value is zero the
            // heights are not set here.
            if (maxValue > 0)
            {
                foreach (var b in barras)
                {
                    b.AlturaReceber = (double)(b.ValorReceber / maxValue) * 160;
                    b.AlturaPagar = (double)(b.ValorPagar / maxValue) * 160;
                }
            }

            // The legends show the largest receber and the largest pagar rounded to whole units,
            // which may come from different bars.
            LegendaMaxReceber = $"R$ {barras.Max(b => b.ValorReceber):N0}";
            LegendaMaxPagar = $"R$ {barras.Max(b => b.ValorPagar):N0}";
            OnPropertyChanged(nameof(LegendaMaxReceber));
            OnPropertyChanged(nameof(LegendaMaxPagar));

            // Barras is replaced last, after heights and legends are ready.
            Barras = new ObservableCollection<FluxoCaixaBarra>(barras);
        }

    }
}
