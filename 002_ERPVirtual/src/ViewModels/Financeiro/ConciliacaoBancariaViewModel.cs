/*
 * Runs a bank reconciliation screen: it loads the active banks of the current company, lists the
 * selected bank's movements within a date range, and lets the user reconcile them one at a time,
 * all at once or automatically, or undo reconciliation for the whole period. OFX and CNAB files
 * are parsed into movements, inserted in one batch through the repository, and then the list is
 * reloaded, after which automatic matching can be run. Choosing a bank triggers a reload, and
 * every change to the list or to reconciliation flags is followed by AtualizarTotais so the totals
 * and counts match the list. The constructor starts loading banks without awaiting; selecting the
 * first bank then loads its movements.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Financeiro;
using ERP.Virtual.Repositories.Financeiro;
using ERP.Virtual.ViewModels.Cadastros;
using ERP.Virtual.Services.Financeiro;

namespace ERP.Virtual.ViewModels.Financeiro;

public class ConciliacaoBancariaViewModel : BaseViewModel
{
    private readonly IMovimentacaoBancariaRepository _movRepo;
    private readonly IBancoRepository _bancoRepo;

    private ObservableCollection<Banco> _bancos = new();
    private Banco? _bancoSelecionado;
    private ObservableCollection<MovimentacaoBancaria> _movimentos = new();
    /// <summary>
    /// The period defaults to the first day of the current month through today; opened on the 15th,
    /// it covers the 1st to the 15th.
    /// </summary>
    private DateTime _dataInicio = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    private DateTime _dataFim = DateTime.Today;
    private decimal _totalCreditos;
    private decimal _totalDebitos;
    private int _qtdConciliados;
    private int _qtdPendentes;
    private string _statusImportacao = string.Empty;
    /// <summary>
    /// Both parsers return a result that the import methods check in order: Sucesso first, then an
    /// empty Movimentos list, and only then the batch insert.
    /// </summary>
    private readonly OFXParserService _ofxParser = new();
    private readonly CNABParserService _cnabParser = new();

    public ObservableCollection<Banco> Bancos
    {
        get => _bancos;
        set => SetProperty(ref _bancos, value);
    }

    public Banco? BancoSelecionado
    {
        get => _bancoSelecionado;
        set
        {
            SetProperty(ref _bancoSelecionado, value);
            // The reload is fire-and-forget and runs on every non-null assignment, because the
            // result of SetProperty is not checked, so reassigning the same bank reloads too; a
            // null selection leaves the previous Movimentos on screen.
            if (value != null)
                _ = CarregarMovimentos();
        }
    }

    public ObservableCollection<MovimentacaoBancaria> Movimentos
    {
        get => _movimentos;
        set => SetProperty(ref _movimentos, value);
    }

    public DateTime DataInicio { get => _dataInicio; set => SetProperty(ref _dataInicio, value); }
    public DateTime DataFim { get => _dataFim; set => SetProperty(ref _dataFim, value); }
    public decimal TotalCreditos { get => _totalCreditos; set => SetProperty(ref _totalCreditos, value); }
    public decimal TotalDebitos { get => _totalDebitos; set => SetProperty(ref _totalDebitos, value); }
    public int QtdConciliados { get => _qtdConciliados; set => SetProperty(ref _qtdConciliados, value); }
    public int QtdPendentes { get => _qtdPendentes; set => SetProperty(ref _qtdPendentes, value); }
    public string StatusImportacao { get => _statusImportacao; set => SetProperty(ref _statusImportacao, value); }

    public ICommand PesquisarCommand { get; }
    public ICommand ConciliarCommand { get; }
    public ICommand ConciliarTodosCommand { get; }
    public ICommand ConciliarAutomaticoCommand { get; }
    public ICommand DesconciliarCommand { get; }
    public ICommand ImportarOFXCommand { get; }
    public ICommand ImportarCNABCommand { get; }
    public ICommand VoltarCommand { get; }

    /// <summary>
    /// Uses the logged-in user's company when there is a user, otherwise App.EmpresaAtual, and
    /// yields Guid.Empty when neither exists.
    /// </summary>
    public Guid EmpresaId
    {
        get
        {
            var usuario = App.UsuarioLogado;
            if (usuario == null)
                return App.EmpresaAtual?.Id ?? Guid.Empty;
            return usuario.EmpresaId;
        }
    }

    public ConciliacaoBancariaViewModel(
        IMovimentacaoBancariaRepository movRepo,
        IBancoRepository bancoRepo)
    {
        _movRepo  = movRepo;
        _bancoRepo = bancoRepo;

        PesquisarCommand = new AsyncRelayCommand(async _ => await CarregarMovimentos());

        // Acts only on a MovimentacaoBancaria that is still unreconciled; anything else is
        // ignored. The row is persisted first and only then flagged in memory, so a failing
        // repository call leaves the row and the totals unchanged.
        ConciliarCommand = new AsyncRelayCommand(async param =>
        {
            if (param is MovimentacaoBancaria mov && !mov.Conciliado)
            {
                await _movRepo.Conciliar(mov.Id, DateTime.Today);
                mov.Conciliado       = true;
                mov.DataConciliacao  = DateTime.Today;
                AtualizarTotais();
            }
        });

        // Rows are persisted one by one in list order. If a call fails partway, the rows already
        // done stay reconciled both in storage and in memory, and the totals and success message
        // are skipped.
        ConciliarTodosCommand = new AsyncRelayCommand(async _ =>
        {
            if (!MessageService.ShowQuestion("Conciliar todos os movimentos do período?", "Confirmar"))
                return;
            foreach (var mov in Movimentos.Where(m => !m.Conciliado))
            {
                await _movRepo.Conciliar(mov.Id, DateTime.Today);
                mov.Conciliado      = true;
                mov.DataConciliacao = DateTime.Today;
            }
            AtualizarTotais();
            MessageService.ShowSuccess("Todos os movimentos foram conciliados.", "Sucesso");
        });

        ConciliarAutomaticoCommand = new AsyncRelayCommand(async _ =>
        {
            await ExecutarConciliacaoAutomatica();
        });

        // Undoes reconciliation in storage for the selected bank and the whole DataInicio–DataFim
        // range, then reloads from the repository instead of clearing the flags in memory, so the
        // screen reflects what was actually stored.
        DesconciliarCommand = new AsyncRelayCommand(async _ =>
        {
            if (BancoSelecionado == null) return;
            if (!MessageService.ShowQuestion("Desconciliar todos os movimentos do período?", "Confirmar"))
                return;
            await _movRepo.DesconciliarPorPeriodo(BancoSelecionado.Id, DataInicio, DataFim);
            await CarregarMovimentos();
            MessageService.ShowSuccess("Movimentos desconciliados.", "Sucesso");
        });

        ImportarOFXCommand = new AsyncRelayCommand(async _ => await ImportarOFX());
        ImportarCNABCommand = new AsyncRelayCommand(async _ => await ImportarCNAB());

        // Without navigation history, this goes to the dashboard so the button always leads
        // somewhere.
        VoltarCommand = new RelayCommand(_ =>
        {
            if (NavigationService.CanGoBack)
                NavigationService.GoBack();
            else
                NavigationService.NavigateTo<DashboardViewModel>();
        });

        // Not awaited, so the constructor returns before banks are loaded; movements appear once
        // CarregarBancos selects a bank.
        _ = CarregarBancos();
    }

    /// <summary>
    /// A bank must be selected first because its Id is stamped on every parsed movement.
    /// </summary>
    private async Task ImportarOFX()
    {
        if (BancoSelecionado == null)
        {
            MessageService.ShowWarning("Selecione um banco antes de importar.", "Aviso");
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Importar Extrato OFX",
            Filter = "Extratos OFX (*.ofx;*.OFX)|*.ofx;*.OFX|Todos os Arquivos (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        // ShowDialog returns a nullable bool, so both cancel (false) and null end the import
        // without a message.
        if (dialog.ShowDialog() != true)
            return;

        await ExecuteAsync(async () =>
        {
            StatusImportacao = "Lendo arquivo OFX...";

            var resultado = _ofxParser.Parse(dialog.FileName, EmpresaId, BancoSelecionado.Id);

            if (!resultado.Sucesso)
            {
                MessageService.ShowError($"Erro ao ler OFX:\n{resultado.Erro}", "Erro");
                return;
            }

            if (resultado.Movimentos.Count == 0)
            {
                MessageService.ShowInfo("Nenhum movimento encontrado no arquivo OFX.", "Informação");
                return;
            }

            StatusImportacao = $"Inserindo {resultado.Movimentos.Count} movimento(s)...";

            // The tuple holds the number of rows inserted and the number reported as duplicates,
            // and both are shown in the summary.
            var (inseridos, duplicados) = await _movRepo.InserirLote(resultado.Movimentos);

            // Atualiza o período para cobrir o OFX importado
            if (resultado.DataInicio.HasValue && resultado.DataInicio < DataInicio)
                DataInicio = resultado.DataInicio.Value;
            // The period is only ever widened. Example: with a period of the 1st to the 15th and
            // an OFX from the 28th of the previous month to the 10th, DataInicio moves to the 28th
            // and DataFim stays on the 15th.
            if (resultado.DataFim.HasValue && resultado.DataFim > DataFim)
                DataFim = resultado.DataFim.Value;

            await CarregarMovimentos();

            StatusImportacao = string.Empty;

            var msg = $"Importação OFX concluída!\n\n" +
                      $"• Banco: {resultado.BancoNome}\n" +
                      $"• Conta: {resultado.Conta}\n" +
                      $"• Inseridos: {inseridos}\n" +
                      $"• Duplicatas ignoradas: {duplicados}\n\n" +
                      $"Deseja executar a conciliação automática agora?";

            // Automatic matching is offered only when something new was inserted; declining the
            // question ends the import without another message.
            if (inseridos > 0 && MessageService.ShowQuestion(msg, "Confirmar"))
                await ExecutarConciliacaoAutomatica();
        }, "Importando OFX...");
    }

    private async Task ImportarCNAB()
    {
        if (BancoSelecionado == null)
        {
            MessageService.ShowWarning("Selecione um banco antes de importar.", "Aviso");
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Importar Retorno CNAB (240 ou 400)",
            Filter = "Arquivos CNAB (*.ret;*.txt;*.RET;*.TXT)|*.ret;*.txt;*.RET;*.TXT|Todos os Arquivos (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog() != true)
            return;

        await ExecuteAsync(async () =>
        {
            StatusImportacao = "Lendo arquivo CNAB...";

            // Unlike the OFX path, the period is not adjusted after a CNAB import, so inserted
            // titles dated outside DataInicio–DataFim do not show in Movimentos and are not
            // considered by automatic matching.
            var resultado = _cnabParser.Parse(dialog.FileName, EmpresaId, BancoSelecionado.Id);

            if (!resultado.Sucesso)
            {
                MessageService.ShowError($"Erro ao ler CNAB:\n{resultado.Erro}", "Erro");
                return;
            }

            if (resultado.Movimentos.Count == 0)
            {
                MessageService.ShowInfo(
                    $"Nenhum movimento de liquidação encontrado no arquivo {resultado.Formato}.\n" +
                    $"O arquivo pode conter apenas entradas/remessas sem retorno de pagamento.",
                    "Informação");
                return;
            }

            StatusImportacao = $"Inserindo {resultado.Movimentos.Count} título(s) liquidado(s)...";

            var (inseridos, duplicados) = await _movRepo.InserirLote(resultado.Movimentos);

            await CarregarMovimentos();

            StatusImportacao = string.Empty;

            // With the notices "a" and "b" this produces "\n\nAvisos:\n• a\n• b"; with none, the
            // summary goes straight to the closing question.
            var avisosTexto = resultado.Avisos.Count > 0
                ? $"\n\nAvisos:\n• " + string.Join("\n• ", resultado.Avisos)
                : string.Empty;

            var msg = $"Importação {resultado.Formato} concluída!\n\n" +
                      $"• Formato: {resultado.Formato}\n" +
                      $"• Empresa: {resultado.NomeEmpresa}\n" +
                      $"• Banco: {resultado.CodigoBanco}\n" +
                      $"• Inseridos: {inseridos}\n" +
                      $"• Duplicatas ignoradas: {duplicados}" +
                      avisosTexto +
                      $"\n\nDeseja executar a conciliação automática agora?";

            if (inseridos > 0 && MessageService.ShowQuestion(msg, "Confirmar"))
                await ExecutarConciliacaoAutomatica();
        }, "Importando CNAB...");
    }

    private async Task ExecutarConciliacaoAutomatica()
    {
        // Candidates come from the list on screen, not from storage: unreconciled rows whose
        // Origem is "ofx" or "cnab". The or-pattern belongs to the is-expression, so both origins
        // are accepted. When there are none, only an info message is shown and ExecuteAsync is
        // never entered.
        var pendentes = Movimentos.Where(m => !m.Conciliado && m.Origem is "ofx" or "cnab").ToList();
        if (pendentes.Count == 0)
        {
            MessageService.ShowInfo("Não há movimentos pendentes para conciliar.", "Informação");
            return;
        }

        await ExecuteAsync(async () =>
        {
            StatusImportacao = "Executando conciliação automática...";

            // Settlement rows are read fresh from the repository for the same bank and period;
            // they are separate instances from the ones in Movimentos.
            var extratos = (await _movRepo.ListarPorBanco(
                BancoSelecionado!.Id, DataInicio, DataFim)).ToList();

            // Only the imported statement lines (OFX/CNAB) are pending here, and they can match only
            // settlement rows, the ones linked to a receivable or payable.
            var extratosVinc = extratos
                .Where(m => m.ContaReceberId.HasValue || m.ContaPagarId.HasValue)
                .ToList();

            int conciliados = 0;

            foreach (var pendente in pendentes)
            {
                // A pending entry matches the first linked settlement row that is still
                // unreconciled, has the same Tipo and exactly the same Valor, and is dated at most
                // 3 days apart in either direction. Example: an entry on the 10th matches a row
                // dated the 7th to the 13th, but not one on the 14th.
                var match = extratosVinc.FirstOrDefault(b =>
                    !b.Conciliado &&
                    b.Tipo == pendente.Tipo &&
                    b.Valor == pendente.Valor &&
                    Math.Abs((b.DataMovimento - pendente.DataMovimento).TotalDays) <= 3);

                // Pending entries are processed in list order, so when two entries share type,
                // value and date, the first one takes the earliest qualifying settlement row and
                // the second needs another.
                if (match != null)
                {
                    await _movRepo.Conciliar(pendente.Id, DateTime.Today);
                    pendente.Conciliado = true;
                    pendente.DataConciliacao = DateTime.Today;

                    // Setting match.Conciliado removes the settlement row from later
                    // FirstOrDefault searches, so each settlement row pairs with at most one
                    // imported entry.
                    if (!match.Conciliado)
                    {
                        await _movRepo.Conciliar(match.Id, DateTime.Today);
                        match.Conciliado = true;
                    }

                    conciliados++;
                }
            }

            // The totals reflect the pending entries flagged in Movimentos; the matched settlement
            // rows were flagged on the separately loaded instances.
            RunOnUI(() =>
            {
                AtualizarTotais();
            });

            StatusImportacao = string.Empty;

            // Example: 5 pending and 3 matched gives "Ainda pendentes: 2" and the manual
            // reconciliation hint; 0 remaining gives the all-done text.
            var restantes = pendentes.Count - conciliados;
            MessageService.ShowSuccess(
                $"Conciliação automática concluída!\n\n" +
                $"• Conciliados automaticamente: {conciliados}\n" +
                $"• Ainda pendentes: {restantes}\n\n" +
                (restantes > 0 ? "Os movimentos restantes precisam de conciliação manual." : "Todos os movimentos foram conciliados!"),
                "Sucesso");
        }, "Conciliando automaticamente...");
    }

    private async Task CarregarBancos()
    {
        await ExecuteAsync(async () =>
        {
            var bancos = await _bancoRepo.ListarPorEmpresa(EmpresaId);
            RunOnUI(() =>
            {
                // Only banks whose Status is exactly "ativo" are kept. Selecting the first one
                // goes through the BancoSelecionado setter, which starts CarregarMovimentos; with
                // no active bank nothing is selected and the list stays empty.
                Bancos = new ObservableCollection<Banco>(bancos.Where(b => b.Status == "ativo"));
                if (Bancos.Any())
                    BancoSelecionado = Bancos.First();
            });
        });
    }

    private async Task CarregarMovimentos()
    {
        // Without a selected bank this returns silently, which makes the search command a no-op.
        if (BancoSelecionado == null) return;
        await ExecuteAsync(async () =>
        {
            var movs = await _movRepo.ListarPorBanco(BancoSelecionado.Id, DataInicio, DataFim);
            RunOnUI(() =>
            {
                // A new collection replaces the old one instead of being filled in place, so the
                // Movimentos setter raises one change notification, and the totals are recomputed
                // right after.
                Movimentos = new ObservableCollection<MovimentacaoBancaria>(movs);
                AtualizarTotais();
            });
        });
    }

    private void AtualizarTotais()
    {
        // Example: rows C 100 (reconciled), D 40 and C 10 give TotalCreditos 110, TotalDebitos 40,
        // QtdConciliados 1 and QtdPendentes 2; a Tipo other than "C" or "D" counts in neither
        // total but still counts in one of the two quantities.
        TotalCreditos = Movimentos.Where(m => m.Tipo == "C").Sum(m => m.Valor);
        TotalDebitos = Movimentos.Where(m => m.Tipo == "D").Sum(m => m.Valor);
        QtdConciliados = Movimentos.Count(m => m.Conciliado);
        QtdPendentes = Movimentos.Count(m => !m.Conciliado);
    }
}
