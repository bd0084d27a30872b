/*
 * Lets a user choose which dashboard cards their company sees and saves that choice through
 * IDashboardConfigRepository. The constructor starts an unawaited load of the logged-in company's
 * saved map. If nothing is saved, the load uses the full map with the "erp_completo" preset.
 * Choosing a preset rewrites all fourteen card flags from DashboardCardChaves.MapaPreset, and
 * toggling any single card switches the preset to "personalizado". The _atualizandoPreset flag
 * stops these two paths from triggering each other during bulk updates. Saving turns the flags
 * back into the same key map, stores it with the preset and the user's name, and then navigates to
 * the dashboard.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Dashboard;
using ERP.Virtual.Repositories.Dashboard;
using ERP.Virtual.Services;

namespace ERP.Virtual.ViewModels.Configuracoes;

public class DashboardConfigViewModel : BaseViewModel
{
    private readonly IDashboardConfigRepository _repo;
    private readonly IMessageService _msg;

    // ── Preset ──
    private string _presetSelecionado = "erp_completo";
    /// <summary>
    /// These strings must match the ones compared in AplicarPreset and MarcarPersonalizado.
    /// "personalizado" gets no map; it only marks a manual selection.
    /// </summary>
    public string[] Presets { get; } =
        ["erp_completo", "cobranca_financeiro", "personalizado"];

    public string PresetSelecionado
    {
        get => _presetSelecionado;
        set
        {
            // When the value is unchanged, SetProperty returns false, so picking the current
            // preset again does not reset the cards.
            if (!SetProperty(ref _presetSelecionado, value)) return;
            AplicarPreset(value);
        }
    }

    // ── Cards disponíveis (populados do DB ou preset) ──
    private bool _cardNovaVenda      = true;
    private bool _cardOrcamento      = true;
    private bool _cardEstoque        = true;
    private bool _cardKpiPedidos     = true;
    private bool _cardKpiEvolucao    = true;
    private bool _cardKpiEstoque     = true;
    private bool _cardDistPedidos    = true;
    private bool _cardDistEstoque    = true;
    private bool _cardDistOrc        = true;

    public bool CardNovaVenda
    {
        get => _cardNovaVenda;
        // MarcarPersonalizado runs whatever SetProperty returns. It exits early during bulk
        // updates or when the preset is already "personalizado".
        set { SetProperty(ref _cardNovaVenda, value); MarcarPersonalizado(); }
    }
    public bool CardOrcamento
    {
        get => _cardOrcamento;
        set { SetProperty(ref _cardOrcamento, value); MarcarPersonalizado(); }
    }
    public bool CardEstoque
    {
        get => _cardEstoque;
        set { SetProperty(ref _cardEstoque, value); MarcarPersonalizado(); }
    }
    public bool CardKpiPedidos
    {
        get => _cardKpiPedidos;
        set { SetProperty(ref _cardKpiPedidos, value); MarcarPersonalizado(); }
    }
    public bool CardKpiEvolucao
    {
        get => _cardKpiEvolucao;
        set { SetProperty(ref _cardKpiEvolucao, value); MarcarPersonalizado(); }
    }
    public bool CardKpiEstoque
    {
        get => _cardKpiEstoque;
        set { SetProperty(ref _cardKpiEstoque, value); MarcarPersonalizado(); }
    }
    public bool CardDistPedidos
    {
        get => _cardDistPedidos;
        set { SetProperty(ref _cardDistPedidos, value); MarcarPersonalizado(); }
    }
    public bool CardDistEstoque
    {
        get => _cardDistEstoque;
        set { SetProperty(ref _cardDistEstoque, value); MarcarPersonalizado(); }
    }
    public bool CardDistOrc
    {
        get => _cardDistOrc;
        set { SetProperty(ref _cardDistOrc, value); MarcarPersonalizado(); }
    }

    // ── Cards de cobrança (desativados por padrão) ──
    private bool _cardKpisCobranca;
    private bool _cardSituacaoCarteira;
    private bool _cardRecebimentos6m;
    private bool _cardAgingCarteira;
    private bool _cardTopInadimplentes;

    public bool CardKpisCobranca
    {
        get => _cardKpisCobranca;
        set { SetProperty(ref _cardKpisCobranca, value); MarcarPersonalizado(); }
    }
    public bool CardSituacaoCarteira
    {
        get => _cardSituacaoCarteira;
        set { SetProperty(ref _cardSituacaoCarteira, value); MarcarPersonalizado(); }
    }
    public bool CardRecebimentos6m
    {
        get => _cardRecebimentos6m;
        set { SetProperty(ref _cardRecebimentos6m, value); MarcarPersonalizado(); }
    }
    public bool CardAgingCarteira
    {
        get => _cardAgingCarteira;
        set { SetProperty(ref _cardAgingCarteira, value); MarcarPersonalizado(); }
    }
    public bool CardTopInadimplentes
    {
        get => _cardTopInadimplentes;
        set { SetProperty(ref _cardTopInadimplentes, value); MarcarPersonalizado(); }
    }

    public ICommand SalvarCommand   { get; }
    public ICommand CancelarCommand { get; }

    /// <summary>
    /// Only AplicarCards sets this flag. While it is set, MarcarPersonalizado and AplicarPreset do
    /// nothing, so loading a preset cannot flip it to "personalizado" or re-enter AplicarPreset.
    /// </summary>
    private bool _atualizandoPreset;

    public DashboardConfigViewModel(IDashboardConfigRepository repo, IMessageService msg)
    {
        _repo = repo;
        _msg  = msg;

        SalvarCommand   = new AsyncRelayCommand(_ => SalvarAsync());
        CancelarCommand = new RelayCommand(_ => NavigationService.GoBack());

        // The load is not awaited; CarregarAsync handles its own errors. The field defaults stay
        // visible until it finishes.
        _ = CarregarAsync();
    }

    private async Task CarregarAsync()
    {
        try
        {
            // With no logged-in user or an empty company id, the load ends without touching the
            // defaults.
            var empresaId = App.UsuarioLogado?.EmpresaId ?? Guid.Empty;
            if (empresaId == Guid.Empty) return;

            // ConfigureAwait(false) can resume off the UI thread, which is why the card update
            // goes through RunOnUI.
            var cfg = await _repo.BuscarPorEmpresa(empresaId).ConfigureAwait(false);
            var cards  = cfg?.ObterCards() ?? DashboardCardChaves.MapaCompleto();
            var preset = cfg?.Preset ?? "erp_completo";

            RunOnUI(() => AplicarCards(cards, preset));
        }
        catch (Exception ex)
        {
            _msg.ShowError("Erro ao carregar configuração: " + ex.Message, "Erro");
        }
    }

    private void AplicarPreset(string preset)
    {
        if (_atualizandoPreset) return;
        // "personalizado" keeps the current flags; every other name is looked up with MapaPreset.
        if (preset == "personalizado") return;

        var cards = DashboardCardChaves.MapaPreset(preset);
        AplicarCards(cards, preset);
    }

    private void AplicarCards(Dictionary<string, bool> cards, string preset)
    {
        // Missing keys fall back to the given default: true for base cards and false for billing
        // cards. For example, a saved map holding only the nine base keys loads with all five
        // billing cards off.
        bool Get(string k, bool def = true) => cards.TryGetValue(k, out var v) ? v : def;

        _atualizandoPreset = true;
        try
        {
            // Writing the backing fields directly skips the setters, so MarcarPersonalizado does
            // not run fourteen times. The notifications are raised together below.
            _cardNovaVenda      = Get("nova_venda");
            _cardOrcamento      = Get("orcamento");
            _cardEstoque        = Get("acesso_estoque");
            _cardKpiPedidos     = Get("kpi_pedidos");
            _cardKpiEvolucao    = Get("kpi_evolucao");
            _cardKpiEstoque     = Get("kpi_estoque");
            _cardDistPedidos    = Get("dist_pedidos");
            _cardDistEstoque    = Get("dist_estoque");
            _cardDistOrc        = Get("dist_orcamentos");
            _cardKpisCobranca       = Get("kpis_cobranca",       false);
            _cardSituacaoCarteira   = Get("situacao_carteira",   false);
            _cardRecebimentos6m     = Get("recebimentos_6m",     false);
            _cardAgingCarteira      = Get("aging_carteira",      false);
            _cardTopInadimplentes   = Get("top_inadimplentes",   false);

            // The field is set directly so the PresetSelecionado setter does not call
            // AplicarPreset again.
            _presetSelecionado = preset;

            OnPropertyChanged(nameof(CardNovaVenda));
            OnPropertyChanged(nameof(CardOrcamento));
            OnPropertyChanged(nameof(CardEstoque));
            OnPropertyChanged(nameof(CardKpiPedidos));
            OnPropertyChanged(nameof(CardKpiEvolucao));
            OnPropertyChanged(nameof(CardKpiEstoque));
            OnPropertyChanged(nameof(CardDistPedidos));
            OnPropertyChanged(nameof(CardDistEstoque));
            OnPropertyChanged(nameof(CardDistOrc));
            OnPropertyChanged(nameof(CardKpisCobranca));
            OnPropertyChanged(nameof(CardSituacaoCarteira));
            OnPropertyChanged(nameof(CardRecebimentos6m));
            OnPropertyChanged(nameof(CardAgingCarteira));
            OnPropertyChanged(nameof(CardTopInadimplentes));
            OnPropertyChanged(nameof(PresetSelecionado));
        }
        finally
        {
            // The finally block clears the guard even if a PropertyChanged handler throws, so
            // later card toggles still mark the preset as custom.
            _atualizandoPreset = false;
        }
    }

    private void MarcarPersonalizado()
    {
        if (_atualizandoPreset) return;
        // If the preset is already custom, no repeated notification is raised.
        if (_presetSelecionado == "personalizado") return;
        _presetSelecionado = "personalizado";
        OnPropertyChanged(nameof(PresetSelecionado));
    }

    private async Task SalvarAsync()
    {
        var empresaId = App.UsuarioLogado?.EmpresaId ?? Guid.Empty;
        if (empresaId == Guid.Empty)
        {
            _msg.ShowWarning("Empresa não identificada.", "Aviso");
            return;
        }

        // These keys must be the same strings AplicarCards reads, or a saved value would be
        // ignored on the next load and replaced by its default.
        var cards = new Dictionary<string, bool>
        {
            ["nova_venda"]      = CardNovaVenda,
            ["orcamento"]       = CardOrcamento,
            ["acesso_estoque"]  = CardEstoque,
            ["kpi_pedidos"]     = CardKpiPedidos,
            ["kpi_evolucao"]    = CardKpiEvolucao,
            ["kpi_estoque"]     = CardKpiEstoque,
            ["dist_pedidos"]    = CardDistPedidos,
            ["dist_estoque"]    = CardDistEstoque,
            ["dist_orcamentos"] = CardDistOrc,
            ["kpis_cobranca"]         = CardKpisCobranca,
            ["situacao_carteira"]     = CardSituacaoCarteira,
            ["recebimentos_6m"]       = CardRecebimentos6m,
            ["aging_carteira"]        = CardAgingCarteira,
            ["top_inadimplentes"]     = CardTopInadimplentes,
        };

        var cfg = new DashboardConfig
        {
            EmpresaId    = empresaId,
            Preset       = PresetSelecionado,
            AtualizadoPor = App.UsuarioLogado?.Nome
        };
        // The map goes in through DefinirCards, the counterpart of ObterCards used when loading.
        cfg.DefinirCards(cards);

        try
        {
            // There is no ConfigureAwait(false) here, so the continuation resumes on the captured
            // context before showing messages and navigating.
            await _repo.Salvar(cfg);
            _msg.ShowSuccess("Configuração salva. O dashboard foi atualizado.", "Sucesso");
            NavigationService.NavigateReplacing<DashboardViewModel>();
        }
        catch (Exception ex)
        {
            // On failure the user stays on this screen with the flags unchanged and can save
            // again.
            _msg.ShowError("Erro ao salvar configuração: " + ex.Message, "Erro");
        }
    }
}
