/*
 * Builds the home dashboard's state: greeting text, card visibility, sales and stock counts, donut
 * and bar chart data, collection (cobrança) indicators and alerts. The constructor resolves the
 * connection factory and config repository, then starts two loads without waiting for either.
 * CarregarConfigAsync fills the card visibility map, and CarregarDadosDashboardAsync runs every
 * query on one connection. Each query sits in its own try block, so a failing one leaves only its
 * values at their defaults. Results are kept in locals and pushed to the bound properties and
 * collections in a single RunOnUI block, which also builds the alerts that the summary sentence
 * then counts.
 */
using ERP.Virtual.Controls;
using ERP.Virtual.Data;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Dashboard;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Repositories.Dashboard;
using ERP.Virtual.ViewModels.Cadastros;
using ERP.Virtual.ViewModels.Comercial;
using ERP.Virtual.ViewModels.Configuracoes;
using ERP.Virtual.ViewModels.Estoque;
using ERP.Virtual.ViewModels.Financeiro;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Dapper;

namespace ERP.Virtual.ViewModels
{
    /// <summary>
    /// View model behind the dashboard screen; all data comes from direct SQL through Dapper, plus
    /// navigation commands to other screens.
    /// </summary>
    public class DashboardViewModel : BaseViewModel
    {
        /// <summary>
        /// Supplies the connection for each reload; one connection is opened per reload and
        /// disposed when it ends.
        /// </summary>
        private readonly IDbConnectionFactory _dbFactory;
        /// <summary>
        /// Reads the per-company dashboard configuration that decides which cards are shown.
        /// </summary>
        private readonly IDashboardConfigRepository _configRepo;

        // ── Mapa de visibilidade de cards ─────────────────────────────────
        private Dictionary<string, bool> _cards = DashboardCardChaves.MapaCompleto();

        /// <summary>
        /// A key missing from the map counts as visible, so only an explicit false hides a card;
        /// for example, an empty map shows every card.
        /// </summary>
        private bool   CardVis(string chave)          => !_cards.TryGetValue(chave, out bool v) || v;
        public bool    CardNovaVendaVisivel           => CardVis("nova_venda");
        public bool    CardOrcamentoVisivel           => CardVis("orcamento");
        public bool    CardAcessoEstoqueVisivel       => CardVis("acesso_estoque");
        public bool    CardKpiPedidosVisivel          => CardVis("kpi_pedidos");
        public bool    CardKpiEvolucaoVisivel         => CardVis("kpi_evolucao");
        public bool    CardKpiEstoqueVisivel          => CardVis("kpi_estoque");
        public bool    CardDistPedidosVisivel         => CardVis("dist_pedidos");
        public bool    CardDistEstoqueVisivel         => CardVis("dist_estoque");
        public bool    CardDistOrcamentosVisivel      => CardVis("dist_orcamentos");
        public bool    CardKpisCobrancaVisivel        => CardVis("kpis_cobranca");
        public bool    CardSituacaoCarteiraVisivel    => CardVis("situacao_carteira");
        public bool    CardRecebimentos6mVisivel      => CardVis("recebimentos_6m");
        public bool    CardAgingCarteiraVisivel       => CardVis("aging_carteira");
        public bool    CardTopInadimplentesVisivel    => CardVis("top_inadimplentes");
        /// <summary>
        /// True when at least one of the five collection cards is visible.
        /// </summary>
        public bool    BlocoCobrancaVisivel           => CardKpisCobrancaVisivel || CardSituacaoCarteiraVisivel || CardRecebimentos6mVisivel || CardAgingCarteiraVisivel || CardTopInadimplentesVisivel;
        /// <summary>
        /// Exact inverse of BlocoCobrancaVisivel, so at any moment exactly one of the two blocks is
        /// visible.
        /// </summary>
        public bool    BlocoErpVisivel               => !BlocoCobrancaVisivel;

        /// <summary>
        /// Runs no queries itself; both loads are started here and finish later, in no fixed order
        /// between them.
        /// </summary>
        public DashboardViewModel()
        {
            _dbFactory  = App.GetService<IDbConnectionFactory>();
            _configRepo = App.GetService<IDashboardConfigRepository>();

            // The shortcut commands only navigate to their screens and pass no data along.
            NovoClienteCommand      = new RelayCommand(_ => NavigationService.NavigateTo<ClienteViewModel>());
            NovaVendaCommand        = new RelayCommand(_ => NavigationService.NavigateTo<PedidoVendaViewModel>());
            NovoOrcamentoCommand    = new RelayCommand(_ => NavigationService.NavigateTo<OrcamentoViewModel>());
            AbrirEstoqueCommand     = new RelayCommand(_ => NavigationService.NavigateTo<EstoqueViewModel>());
            // Reload reuses the same load method the constructor starts, so a refresh replaces
            // every value and collection.
            AtualizarDashboardCommand = new RelayCommand(async _ => await CarregarDadosDashboardAsync());
            ConfigurarDashboardCommand = new RelayCommand(_ => NavigationService.NavigateTo<DashboardConfigViewModel>());

            // The returned tasks are discarded; CarregarConfigAsync swallows its own exceptions,
            // and the data load runs inside ExecuteAsync.
            _ = CarregarConfigAsync();
            _ = CarregarDadosDashboardAsync();
        }

        /// <summary>
        /// Replaces the visibility map with the company's saved settings and notifies every
        /// visibility property, since they are computed and have no setters.
        /// </summary>
        private async Task CarregarConfigAsync()
        {
            try
            {
                // With no logged user or an empty company id the method returns early, leaving the
                // map from MapaCompleto in place.
                var empresaId = App.UsuarioLogado?.EmpresaId ?? Guid.Empty;
                if (empresaId == Guid.Empty) return;
                var config = await _configRepo.BuscarPorEmpresa(empresaId).ConfigureAwait(false);
                // A missing config row also falls back to MapaCompleto, so the map is never null.
                _cards = config?.ObterCards() ?? DashboardCardChaves.MapaCompleto();
                // ConfigureAwait(false) can resume off the UI thread, so the change notifications
                // are sent through RunOnUI.
                RunOnUI(() => {
                    OnPropertyChanged(nameof(CardNovaVendaVisivel));
                    OnPropertyChanged(nameof(CardOrcamentoVisivel));
                    OnPropertyChanged(nameof(CardAcessoEstoqueVisivel));
                    OnPropertyChanged(nameof(CardKpiPedidosVisivel));
                    OnPropertyChanged(nameof(CardKpiEvolucaoVisivel));
                    OnPropertyChanged(nameof(CardKpiEstoqueVisivel));
                    OnPropertyChanged(nameof(CardDistPedidosVisivel));
                    OnPropertyChanged(nameof(CardDistEstoqueVisivel));
                    OnPropertyChanged(nameof(CardDistOrcamentosVisivel));
                    OnPropertyChanged(nameof(CardKpisCobrancaVisivel));
                    OnPropertyChanged(nameof(CardSituacaoCarteiraVisivel));
                    OnPropertyChanged(nameof(CardRecebimentos6mVisivel));
                    OnPropertyChanged(nameof(CardAgingCarteiraVisivel));
                    OnPropertyChanged(nameof(CardTopInadimplentesVisivel));
                    // The two block flags derive from the card flags, so they must be re-raised
                    // too or the bound blocks would keep their old state.
                    OnPropertyChanged(nameof(BlocoCobrancaVisivel));
                    OnPropertyChanged(nameof(BlocoErpVisivel));
                });
            }
            catch (Exception) { }
        }

        // ── Saudação / usuário ───────────────────────────────────────────
        public string Saudacao
        {
            get
            {
                // Uses the local clock hour: 3 gives Boa noite, 10 Bom dia, 15 Boa tarde and 20
                // Boa noite again, since the hours before 5 wrap to night.
                var h = DateTime.Now.Hour;
                return h < 5 ? "Boa noite" : h < 12 ? "Bom dia" : h < 18 ? "Boa tarde" : "Boa noite";
            }
        }

        /// <summary>
        /// Keeps only the text before the first space of the user's name; a missing user or name
        /// gives "Usuário".
        /// </summary>
        public string NomeUsuario => App.UsuarioLogado?.Nome?.Split(' ')[0] ?? "Usuário";

        /// <summary>
        /// Computed on each read and never raised as changed, so it reflects the hour at the time
        /// the view reads it.
        /// </summary>
        public string BemVindo => $"{Saudacao}, {NomeUsuario}!";

        /// <summary>
        /// Formats the current date with Portuguese (Brazil) day and month names, whatever the
        /// machine's culture is.
        /// </summary>
        public string DataAtual => DateTime.Now.ToString("dddd, dd 'de' MMMM 'de' yyyy",
            new System.Globalization.CultureInfo("pt-BR"));

        // ── Propriedades de UI ───────────────────────────────────────────
        private string _resumoContextual = string.Empty;
        /// <summary>
        /// Summary sentence written at the end of each reload, after the alerts are built.
        /// </summary>
        public string ResumoContextual
        {
            get => _resumoContextual;
            set => SetProperty(ref _resumoContextual, value);
        }

        private string _ultimaAtualizacao = string.Empty;
        public string UltimaAtualizacao
        {
            get => _ultimaAtualizacao;
            set => SetProperty(ref _ultimaAtualizacao, value);
        }

        private int _totalUsuarios;
        public int TotalUsuarios { get => _totalUsuarios; set => SetProperty(ref _totalUsuarios, value); }

        private int _totalClientes;
        public int TotalClientes { get => _totalClientes; set => SetProperty(ref _totalClientes, value); }

        private int _totalProdutos;
        public int TotalProdutos { get => _totalProdutos; set => SetProperty(ref _totalProdutos, value); }

        private int _pedidosMes;
        public int PedidosMes { get => _pedidosMes; set => SetProperty(ref _pedidosMes, value); }

        // ── KPI tendência ────────────────────────────────────────────────
        private double _evolucaoVendasPct;
        /// <summary>
        /// When the value changes, the text and sign properties derived from it are raised as well,
        /// because they have no setters of their own.
        /// </summary>
        public double EvolucaoVendasPct
        {
            get => _evolucaoVendasPct;
            set { if (SetProperty(ref _evolucaoVendasPct, value)) { OnPropertyChanged(nameof(EvolucaoVendasTexto)); OnPropertyChanged(nameof(EvolucaoPositiva)); } }
        }
        /// <summary>
        /// F0 rounds to whole numbers and only non-negative values get an explicit plus sign: 12.6
        /// shows "+13%" and -4.2 shows "-4%".
        /// </summary>
        public string EvolucaoVendasTexto => EvolucaoVendasPct >= 0
            ? $"+{EvolucaoVendasPct:F0}%"
            : $"{EvolucaoVendasPct:F0}%";
        /// <summary>
        /// Zero counts as positive, matching the plus sign that EvolucaoVendasTexto gives it.
        /// </summary>
        public bool EvolucaoPositiva => EvolucaoVendasPct >= 0;

        private string _pedidosTextoCentral = "0";
        public string PedidosTextoCentral { get => _pedidosTextoCentral; set => SetProperty(ref _pedidosTextoCentral, value); }

        private string _pedidosSubtexto = "pedidos";
        public string PedidosSubtexto { get => _pedidosSubtexto; set => SetProperty(ref _pedidosSubtexto, value); }

        private string _estoqueTextoCentral = "0";
        public string EstoqueTextoCentral { get => _estoqueTextoCentral; set => SetProperty(ref _estoqueTextoCentral, value); }

        private string _estoqueSubtexto = "produtos";
        public string EstoqueSubtexto { get => _estoqueSubtexto; set => SetProperty(ref _estoqueSubtexto, value); }

        private string _orcamentosTextoCentral = "0";
        public string OrcamentosTextoCentral { get => _orcamentosTextoCentral; set => SetProperty(ref _orcamentosTextoCentral, value); }

        private string _orcamentosSubtexto = "orçamentos";
        public string OrcamentosSubtexto { get => _orcamentosSubtexto; set => SetProperty(ref _orcamentosSubtexto, value); }

        // ── Gráficos ─────────────────────────────────────────────────────
        public ObservableCollection<DonutSlice> GraficoPedidos { get; } = new();
        /// <summary>
        /// Donut slices for active products split into normal and below-minimum stock, refilled on
        /// each reload.
        /// </summary>
        public ObservableCollection<DonutSlice> GraficoEstoque { get; } = new();
        /// <summary>
        /// Donut slices for quotes by status, counted over all quotes rather than only the current
        /// month.
        /// </summary>
        public ObservableCollection<DonutSlice> GraficoOrcamentos { get; } = new();

        // Spark line
        public ObservableCollection<int> PedidosUltimos7Dias { get; } = new();

        // ── Sparklines e alertas ─────────────────────────────────────────
        private int _pedidosHoje;
        /// <summary>
        /// Set from the last sparkline point, which is today's order count.
        /// </summary>
        public int PedidosHoje { get => _pedidosHoje; set => SetProperty(ref _pedidosHoje, value); }


        /// <summary>
        /// Alert cards rebuilt by MontarAlertas; when there is nothing to report it holds a single
        /// "all clear" item.
        /// </summary>
        public ObservableCollection<AlertaDashboard> Alertas { get; } = new();

        // ── Cobrança ─────────────────────────────────────────────────────
        private decimal _totalInadimplente;
        /// <summary>
        /// Sum of open balances already past due, which also feeds the overdue share of the stacked
        /// bar.
        /// </summary>
        public decimal TotalInadimplente { get => _totalInadimplente; set => SetProperty(ref _totalInadimplente, value); }

        private int _qtdInadimplentes;
        public int QtdInadimplentes { get => _qtdInadimplentes; set => SetProperty(ref _qtdInadimplentes, value); }

        private decimal _saldoTotalAberto;
        public decimal SaldoTotalAberto { get => _saldoTotalAberto; set => SetProperty(ref _saldoTotalAberto, value); }

        private int _qtdTitulosAberto;
        public int QtdTitulosAberto { get => _qtdTitulosAberto; set => SetProperty(ref _qtdTitulosAberto, value); }

        private decimal _aVencer30;
        /// <summary>
        /// Each of the three future buckets recalculates the stacked-bar percentages when its value
        /// changes.
        /// </summary>
        public decimal AVencer30 { get => _aVencer30; set { if (SetProperty(ref _aVencer30, value)) AtualizarPcts(); } }

        private decimal _aVencer31_60;
        public decimal AVencer31_60 { get => _aVencer31_60; set { if (SetProperty(ref _aVencer31_60, value)) AtualizarPcts(); } }

        private decimal _aVencer61_90;
        public decimal AVencer61_90 { get => _aVencer61_90; set { if (SetProperty(ref _aVencer61_90, value)) AtualizarPcts(); } }

        /// <summary>
        /// Open balance due within the next 90 days, the sum of the three future buckets.
        /// </summary>
        public decimal SaldoAVencer90d => AVencer30 + AVencer31_60 + AVencer61_90;

        private decimal _recebidoMes;
        public decimal RecebidoMes { get => _recebidoMes; set => SetProperty(ref _recebidoMes, value); }

        // % para a barra empilhada (só mudam quando os valores mudam)
        public double VencidoPct { get; private set; } = 50;
        /// <summary>
        /// Both shares start at 50 so the stacked bar is split evenly before any data arrives.
        /// </summary>
        public double AVencerPct  { get; private set; } = 50;

        /// <summary>
        /// Splits the stacked bar between overdue and due-within-90-days: 300 overdue and 700 due
        /// gives a total of 1000, so 30.0 and 70.0.
        /// </summary>
        private void AtualizarPcts()
        {
            var total = (double)(TotalInadimplente + SaldoAVencer90d);
            // A zero total (nothing open) falls back to an even 50/50 split instead of dividing by
            // zero.
            if (total > 0)
            {
                VencidoPct = Math.Round((double)TotalInadimplente / total * 100, 1);
                // The second share is taken as 100 minus the first so the two always add up to
                // 100.
                AVencerPct  = Math.Round(100 - VencidoPct, 1);
            }
            else { VencidoPct = 50; AVencerPct = 50; }
            OnPropertyChanged(nameof(VencidoPct));
            OnPropertyChanged(nameof(AVencerPct));
            // SaldoAVencer90d is computed from the buckets, so it is raised here together with the
            // percentages.
            OnPropertyChanged(nameof(SaldoAVencer90d));
        }

        /// <summary>
        /// Three bars for open balances due in 0-30, 31-60 and 61-90 days, rebuilt on each reload.
        /// </summary>
        public ObservableCollection<BarraCobranca> BarrasAVencer { get; } = new();
        /// <summary>
        /// One bar per month for the last six months of receipts, oldest first.
        /// </summary>
        public ObservableCollection<BarraCobranca>  BarrasRecebimentos6m { get; } = new();
        /// <summary>
        /// At most five units with the largest overdue balances, largest first.
        /// </summary>
        public ObservableCollection<InadimplenteItem> TopInadimplentes { get; } = new();

        // ── Commands ─────────────────────────────────────────────────────
        public ICommand NovoClienteCommand { get; }
        public ICommand NovaVendaCommand { get; }
        public ICommand NovoOrcamentoCommand { get; }
        public ICommand AbrirEstoqueCommand { get; }
        public ICommand AtualizarDashboardCommand { get; }
        public ICommand ConfigurarDashboardCommand { get; }

        // ── Carregamento ─────────────────────────────────────────────────
        private Guid EmpresaId => (App.UsuarioLogado?.EmpresaId is { } e && e != Guid.Empty)
                                  ? e : EmpresaAtualId;

        /// <summary>
        /// Runs every dashboard query, collecting results in locals, and applies them to the UI at
        /// the end in one pass.
        /// </summary>
        private async Task CarregarDadosDashboardAsync()
        {
            // The whole load runs through ExecuteAsync with a loading message shown for its
            // duration.
            await ExecuteAsync(async () =>
            {
                using var conn = _dbFactory.CreateConnection();
                // Read once so every company-scoped query in this reload uses the same id.
                var empresaId = EmpresaId;

                // ── Contagens básicas ─────────────────────────────────────
                try { TotalUsuarios = await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM usuarios WHERE status = 'ativo'"); }
                catch { TotalUsuarios = 0; }

                // Each count has its own try, so a failure sets only that count to zero and the
                // load goes on.
                try { TotalClientes = await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM clientes WHERE status = 'ativo'"); }
                catch { TotalClientes = 0; }

                try { TotalProdutos = await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM produtos WHERE status = 'ativo'"); }
                catch { TotalProdutos = 0; }

                // ── Pedidos do mês ────────────────────────────────────────
                int pedidosMesTotal = 0;
                // Built locally and copied into GraficoPedidos later on the UI thread, so the
                // bound collection is only changed there.
                var graficoPedidosData = new List<DonutSlice>();
                try
                {
                    // Counts this calendar month's sales orders per status by comparing month and
                    // year of the issue date with today's.
                    var rows = await conn.QueryAsync(@"SELECT status, COUNT(*) AS qtd FROM pedidos_venda
                          WHERE EXTRACT(MONTH FROM data_emissao) = EXTRACT(MONTH FROM CURRENT_DATE)
                            AND EXTRACT(YEAR  FROM data_emissao) = EXTRACT(YEAR  FROM CURRENT_DATE)
                          GROUP BY status");
                    foreach (var r in rows.AsList())
                    {
                        // A null status is shown as "outros".
                        string st = (string)(r.status ?? "outros");
                        int qtd = (int)r.qtd;
                        pedidosMesTotal += qtd;
                        // Each known order status gets its own fixed color; any other status gets
                        // the shared fallback color.
                        string cor = st switch { "rascunho" => "#94A3B8", "aberto" => "#3B82F6", "aprovado" => "#6366F1", "faturado" => "#10B981", "cancelado" => "#EF4444", _ => "#A78BFA" };
                        graficoPedidosData.Add(new DonutSlice { Rotulo = st, Valor = qtd, Cor = cor });
                    }
                }
                catch { }

                // Total over all statuses, including drafts and cancelled orders; ResumoContextual
                // reads it later.
                PedidosMes = pedidosMesTotal;

                // ── Produtos por situação ─────────────────────────────────
                var graficoEstoqueData = new List<DonutSlice>();
                string estTexto = "0";
                try
                {
                    int totalProd = await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM produtos WHERE status = 'ativo'");
                    // A product counts once if any of its stock rows is below a positive minimum;
                    // products with no minimum set are never flagged.
                    int baixoEst = await conn.ExecuteScalarAsync<int>(@"SELECT COUNT(DISTINCT es.produto_id)
                            FROM estoque_saldos es
                            INNER JOIN produtos p ON p.id = es.produto_id
                           WHERE p.estoque_minimo > 0 AND es.quantidade < p.estoque_minimo");
                    // Clamped at zero because the low-stock count does not filter on product
                    // status and can exceed the active count.
                    int normal = Math.Max(0, totalProd - baixoEst);
                    // Empty categories add no slice, so the donut may end up with one slice or
                    // none.
                    if (normal > 0) graficoEstoqueData.Add(new DonutSlice { Rotulo = "Normal", Valor = normal, Cor = "#10B981" });
                    if (baixoEst > 0) graficoEstoqueData.Add(new DonutSlice { Rotulo = "Abaixo mínimo", Valor = baixoEst, Cor = "#F59E0B" });
                    // The donut's center text is the active product count, not the sum of the
                    // slices.
                    estTexto = totalProd.ToString();
                }
                catch { }

                // ── Orçamentos por status ─────────────────────────────────
                var graficoOrcData = new List<DonutSlice>();
                int orcTotal = 0;
                try
                {
                    // Quotes are counted over all time, grouped by status.
                    var rows = await conn.QueryAsync(@"SELECT status, COUNT(*) AS qtd FROM orcamentos GROUP BY status");
                    foreach (var r in rows.AsList())
                    {
                        string st = (string)(r.status ?? "outros");
                        int qtd = (int)r.qtd;
                        orcTotal += qtd;
                        // Quote statuses use their own color map, with the same fallback color for
                        // unknown values.
                        string cor = st switch { "aberto" => "#3B82F6", "enviado" => "#6366F1", "aprovado" => "#10B981", "expirado" => "#9CA3AF", "cancelado" => "#EF4444", _ => "#A78BFA" };
                        graficoOrcData.Add(new DonutSlice { Rotulo = st, Valor = qtd, Cor = cor });
                    }
                }
                catch { }

                // ── Evolução mensal ───────────────────────────────────────
                double evolucao = 0;
                try
                {
                    // Sums this month's order value leaving out cancelled and draft orders; a null
                    // result becomes 0.
                    decimal mesAtual = await conn.ExecuteScalarAsync<decimal?>(@"SELECT COALESCE(SUM(valor_total),0) FROM pedidos_venda
                          WHERE EXTRACT(MONTH FROM data_emissao) = EXTRACT(MONTH FROM CURRENT_DATE)
                            AND EXTRACT(YEAR  FROM data_emissao) = EXTRACT(YEAR  FROM CURRENT_DATE)
                            AND status NOT IN ('cancelado','rascunho')") ?? 0;
                    // Previous month runs from the first day of last month up to, not including,
                    // the first day of this month.
                    decimal mesAnterior = await conn.ExecuteScalarAsync<decimal?>(@"SELECT COALESCE(SUM(valor_total),0) FROM pedidos_venda
                          WHERE data_emissao >= DATE_TRUNC('month', CURRENT_DATE - INTERVAL '1 month')
                            AND data_emissao <  DATE_TRUNC('month', CURRENT_DATE)
                            AND status NOT IN ('cancelado','rascunho')") ?? 0;
                    // Percent change versus last month: 1500 now and 1200 before gives 25.0; with
                    // no sales last month it is 100 if this month has any, otherwise 0.
                    evolucao = mesAnterior > 0
                        ? Math.Round((double)((mesAtual - mesAnterior) / mesAnterior * 100), 1)
                        : (mesAtual > 0 ? 100 : 0);
                }
                catch { }
                // Set outside the UI block; the setter also raises the dependent text and sign
                // properties.
                EvolucaoVendasPct = evolucao;

                // ── KPI estoque e orçamentos ──────────────────────────────
                int estoqueBaixo = 0;
                int orcPendentes = 0;
                int aVencer7d = 0;

                // Feeds only the alert count; the stock donut above computed the same figure
                // separately.
                try { estoqueBaixo = await conn.ExecuteScalarAsync<int>(
                    @"SELECT COUNT(DISTINCT es.produto_id) FROM estoque_saldos es
                      INNER JOIN produtos p ON p.id = es.produto_id
                      WHERE p.estoque_minimo > 0 AND es.quantidade < p.estoque_minimo"); }
                catch { }

                // Pending quotes are those in status aberto or enviado.
                try { orcPendentes = await conn.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM orcamentos WHERE status IN ('aberto','enviado')"); }
                catch { }

                // ── Cobrança ──────────────────────────────────────────────
                decimal totalInad = 0;
                int qtdInad = 0;
                decimal saldoTotalAberto = 0;
                int qtdTitulosAberto = 0;
                decimal recebMes = 0;
                decimal aVencer30 = 0, aVencer31_60 = 0, aVencer61_90 = 0;
                var recebimentos6m = new List<BarraCobranca>();
                var topInadimplentes = new List<InadimplenteItem>();

                // Every collection query is filtered by company, so with no company id all
                // collection values stay zero and the lists stay empty.
                if (empresaId != Guid.Empty)
                {
                    try
                    {
                        // One aggregate row over open receivables: balances due before today count
                        // as overdue, and the future buckets are inclusive day ranges 0-30, 31-60
                        // and 61-90, so today's due items fall into the first bucket.
                        var row = await conn.QueryFirstOrDefaultAsync(@"SELECT
                                COALESCE(SUM(saldo), 0) AS total_aberto,
                                COUNT(*)               AS qtd_aberto,
                                COALESCE(SUM(CASE WHEN data_vencimento < CURRENT_DATE THEN saldo ELSE 0 END), 0) AS total_vencido,
                                COUNT(CASE WHEN data_vencimento < CURRENT_DATE THEN 1 END)                      AS qtd_vencido,
                                COALESCE(SUM(CASE WHEN data_vencimento BETWEEN CURRENT_DATE    AND CURRENT_DATE+30 THEN saldo ELSE 0 END), 0) AS f0_30,
                                COALESCE(SUM(CASE WHEN data_vencimento BETWEEN CURRENT_DATE+31 AND CURRENT_DATE+60 THEN saldo ELSE 0 END), 0) AS f31_60,
                                COALESCE(SUM(CASE WHEN data_vencimento BETWEEN CURRENT_DATE+61 AND CURRENT_DATE+90 THEN saldo ELSE 0 END), 0) AS f61_90
                              FROM contas_receber
                             WHERE empresa_id = @EId AND status = 'aberto'",
                            new { EId = empresaId });

                        // A null row leaves every collection figure at zero.
                        if (row is not null)
                        {
                            saldoTotalAberto = (decimal)row.total_aberto;
                            qtdTitulosAberto = (int)row.qtd_aberto;
                            totalInad        = (decimal)row.total_vencido;
                            qtdInad          = (int)row.qtd_vencido;
                            aVencer30        = (decimal)row.f0_30;
                            aVencer31_60     = (decimal)row.f31_60;
                            aVencer61_90     = (decimal)row.f61_90;
                        }
                    }
                    catch { }

                    // Titles due from today through seven days ahead, inclusive; used only for an
                    // alert.
                    try { aVencer7d = await conn.ExecuteScalarAsync<int>(
                        @"SELECT COUNT(*) FROM contas_receber
                           WHERE empresa_id = @EId AND status = 'aberto'
                             AND data_vencimento BETWEEN CURRENT_DATE AND CURRENT_DATE + 7",
                        new { EId = empresaId }); }
                    catch { }

                    // Receipts this month from non-reversed write-offs of type CR.
                    try { recebMes = await conn.ExecuteScalarAsync<decimal>(
                        @"SELECT COALESCE(SUM(valor_total),0)
                                FROM baixas_financeiras
                               WHERE empresa_id = @EId AND tipo_titulo = 'CR'
                                 AND estornada = FALSE
                                 AND DATE_TRUNC('month', data_baixa) = DATE_TRUNC('month', CURRENT_DATE)",
                        new { EId = empresaId }); }
                    catch { }

                    try
                    {
                        // generate_series yields the first day of each of the last six months, and
                        // the LEFT JOIN keeps months without receipts as zero.
                        var rows = (await conn.QueryAsync(
                            @"SELECT gs.mes,
                                     COALESCE(SUM(b.valor_total), 0) AS total
                                FROM generate_series(
                                    DATE_TRUNC('month', CURRENT_DATE) - INTERVAL '5 months',
                                    DATE_TRUNC('month', CURRENT_DATE),
                                    INTERVAL '1 month') AS gs(mes)
                                LEFT JOIN baixas_financeiras b
                                    ON DATE_TRUNC('month', b.data_baixa) = gs.mes
                                   AND b.empresa_id = @EId
                                   AND b.tipo_titulo = 'CR'
                                   AND b.estornada = FALSE
                               GROUP BY gs.mes
                               ORDER BY gs.mes",
                            new { EId = empresaId })).AsList();

                        // The largest month scales the bar heights; an empty result or an all-zero
                        // series uses 1 so the division below never hits zero.
                        decimal maxVal = rows.Count > 0
                            ? rows.Max(m => (decimal)m.total) : 1m;
                        if (maxVal == 0) maxVal = 1m;

                        foreach (var m in rows)
                        {
                            // Each bar is labelled with the Portuguese abbreviated month name.
                            DateTime mes = m.mes;
                            decimal val  = (decimal)m.total;
                            // Height is a percent of the largest month: with a largest of 2000,
                            // 500 gives 25, 100 gives 5 raised to the minimum of 10, and 0 gives a
                            // stub of 2.
                            recebimentos6m.Add(new BarraCobranca
                            {
                                Rotulo = mes.ToString("MMM", new System.Globalization.CultureInfo("pt-BR")),
                                Valor  = val,
                                Cor    = "#7C3AED",
                                Altura = val == 0 ? 2 : Math.Max(10d, (double)(val / maxVal * 100))
                            });
                        }
                    }
                    catch { }

                    try
                    {
                        // Sums overdue open balances per unit and resident and keeps the five
                        // largest.
                        var rows = (await conn.QueryAsync(
                            @"SELECT u.identificacao, u.nome_morador, SUM(cr.saldo) AS total
                                FROM contas_receber cr
                                JOIN cliente_unidade u ON u.id = cr.cliente_unidade_id
                               WHERE cr.empresa_id = @EId AND cr.status = 'aberto'
                                 AND cr.data_vencimento < CURRENT_DATE
                               GROUP BY u.identificacao, u.nome_morador
                               ORDER BY total DESC
                               LIMIT 5",
                            new { EId = empresaId })).AsList();
                        // Null identification or resident name become empty strings.
                        foreach (var r in rows)
                            topInadimplentes.Add(new InadimplenteItem
                            {
                                Identificacao = r.identificacao ?? "",
                                NomeMorador   = r.nome_morador  ?? "",
                                TotalSaldo    = (decimal)r.total
                            });
                    }
                    catch { }
                }

                var sparklineData = new List<int>();
                try
                {
                    // Seven days from six days ago through today, always one row per day;
                    // COUNT(pv.id) gives 0 for days with no orders.
                    var rows = await conn.QueryAsync(@"SELECT d::date AS dia, COUNT(pv.id) AS qtd
                            FROM generate_series(CURRENT_DATE - 6, CURRENT_DATE, '1 day') d
                            LEFT JOIN pedidos_venda pv ON pv.data_emissao::date = d::date
                           GROUP BY d ORDER BY d");
                    // Rows come ordered by day, so the list runs oldest to newest and ends with
                    // today.
                    foreach (var r in rows.AsList()) sparklineData.Add((int)r.qtd);
                }
                catch { }

                // ── Atualizar UI ──────────────────────────────────────────
                RunOnUI(() =>
                {
                    // Every bound collection is cleared and refilled, so nothing from the previous
                    // reload is kept.
                    GraficoPedidos.Clear();
                    foreach (var s in graficoPedidosData) GraficoPedidos.Add(s);
                    PedidosTextoCentral = pedidosMesTotal.ToString();
                    PedidosSubtexto = "este mês";

                    GraficoEstoque.Clear();
                    foreach (var s in graficoEstoqueData) GraficoEstoque.Add(s);
                    EstoqueTextoCentral = estTexto;
                    EstoqueSubtexto = "produtos";

                    GraficoOrcamentos.Clear();
                    foreach (var s in graficoOrcData) GraficoOrcamentos.Add(s);
                    OrcamentosTextoCentral = orcTotal.ToString();
                    OrcamentosSubtexto = "orçamentos";

                    PedidosUltimos7Dias.Clear();
                    foreach (var v in sparklineData) PedidosUltimos7Dias.Add(v);
                    // The last point is today because the series ends at the current date; an
                    // empty list, as after a failed query, gives 0.
                    PedidosHoje = sparklineData.Count > 0 ? sparklineData.Last() : 0;

                    // Alerts are built before the summary below, which counts them.
                    MontarAlertas(estoqueBaixo, orcPendentes, aVencer7d, qtdInad);

                    // TotalInadimplente's setter does not recalculate the percentages; the
                    // explicit AtualizarPcts call below covers it.
                    TotalInadimplente   = totalInad;
                    QtdInadimplentes    = qtdInad;
                    SaldoTotalAberto    = saldoTotalAberto;
                    QtdTitulosAberto    = qtdTitulosAberto;
                    RecebidoMes         = recebMes;

                    // Writing the backing fields directly avoids three separate recalculations
                    // through the setters; the changes are raised by hand and the percentages
                    // computed once, after TotalInadimplente is already set.
                    _aVencer30    = aVencer30;
                    _aVencer31_60 = aVencer31_60;
                    _aVencer61_90 = aVencer61_90;
                    OnPropertyChanged(nameof(AVencer30));
                    OnPropertyChanged(nameof(AVencer31_60));
                    OnPropertyChanged(nameof(AVencer61_90));
                    AtualizarPcts();

                    BarrasAVencer.Clear();
                    // Scale is the largest bucket but at least 1, so the divisions are safe when
                    // all buckets are zero.
                    decimal avMax = Math.Max(1m, Math.Max(aVencer30, Math.Max(aVencer31_60, aVencer61_90)));
                    // Same height rule as the monthly bars: zero gives 2, otherwise at least 10
                    // and up to 100.
                    BarrasAVencer.Add(new() { Rotulo = "0-30d",  Valor = aVencer30,    Cor = "#10B981", Altura = aVencer30    == 0 ? 2 : Math.Max(10d, (double)(aVencer30    / avMax * 100)) });
                    BarrasAVencer.Add(new() { Rotulo = "31-60d", Valor = aVencer31_60, Cor = "#F59E0B", Altura = aVencer31_60 == 0 ? 2 : Math.Max(10d, (double)(aVencer31_60 / avMax * 100)) });
                    BarrasAVencer.Add(new() { Rotulo = "61-90d", Valor = aVencer61_90, Cor = "#EF4444", Altura = aVencer61_90 == 0 ? 2 : Math.Max(10d, (double)(aVencer61_90 / avMax * 100)) });

                    BarrasRecebimentos6m.Clear();
                    foreach (var b in recebimentos6m) BarrasRecebimentos6m.Add(b);

                    TopInadimplentes.Clear();
                    foreach (var t in topInadimplentes) TopInadimplentes.Add(t);

                    // The all-clear item is identified by its icon, so it never counts as an
                    // alert.
                    int alertas = Alertas.Count(a => a.Icone != "CheckCircleOutline");
                    ResumoContextual = alertas > 0
                        ? $"Você tem {PedidosMes} pedido(s) este mês e {alertas} alerta(s) para revisar."
                        : $"Você tem {PedidosMes} pedido(s) este mês. Tudo em ordem por aqui.";
                    // Timestamp uses the local clock in hours and minutes.
                    UltimaAtualizacao = $"Atualizado às {DateTime.Now:HH:mm}";
                });
            }, loadingMessage: "Carregando dashboard...");
        }

        /// <summary>
        /// Builds the alert list in a fixed order: stock, quotes, titles due soon, overdue titles;
        /// only the first two open a screen when acted on.
        /// </summary>
        private void MontarAlertas(int estoqueBaixo, int orcPendentes, int aVencer7d, int vencidos)
        {
            Alertas.Clear();
            if (estoqueBaixo > 0)
                Alertas.Add(new AlertaDashboard { Icone = "PackageVariantClosed", Titulo = $"{estoqueBaixo} produto(s) abaixo do estoque mínimo", Descricao = "Verifique o estoque e realize reposição.", CorIcone = "#F59E0B", AcaoCommand = new RelayCommand(_ => NavigationService.NavigateTo<EstoqueViewModel>()) });
            if (orcPendentes > 0)
                Alertas.Add(new AlertaDashboard { Icone = "FileDocumentEditOutline", Titulo = $"{orcPendentes} orçamento(s) aguardando aprovação", Descricao = "Acompanhe os orçamentos em aberto.", CorIcone = "#3B82F6", AcaoCommand = new RelayCommand(_ => NavigationService.NavigateTo<OrcamentoViewModel>()) });
            if (aVencer7d > 0)
                Alertas.Add(new AlertaDashboard { Icone = "CashClock", Titulo = $"{aVencer7d} título(s) a vencer nos próximos 7 dias", Descricao = "Acompanhe as cobranças para evitar inadimplência.", CorIcone = "#6366F1" });
            // Receives the overdue title count from the collection query, so it is zero when there
            // is no company id.
            if (vencidos > 0)
                Alertas.Add(new AlertaDashboard { Icone = "AlertCircleOutline", Titulo = $"{vencidos} título(s) vencido(s) em aberto", Descricao = "Regularize os recebimentos em atraso.", CorIcone = "#EF4444" });
            // The all-clear item is added only when none of the four conditions produced an alert.
            if (Alertas.Count == 0)
                Alertas.Add(new AlertaDashboard { Icone = "CheckCircleOutline", Titulo = "Tudo em ordem!", Descricao = "Nenhum alerta pendente no momento.", CorIcone = "#10B981" });
        }
    }
}
