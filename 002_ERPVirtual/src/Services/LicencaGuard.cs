/*
 * Decides at startup whether the application may open and, once it has, rechecks the licence on a
 * timer, showing the reason and shutting down when the licence is blocked. Workstations skip the
 * licence service. They read one status row from the shared database and accept it only if it is
 * not blocked, was validated within 7 days and carries a valid signature. Installs with no local
 * serial go to a first-run flow, which opens the trial welcome window or the manual activation
 * window depending on whether an active head-office company exists. Every path that lets a
 * non-workstation start also starts the periodic check.
 */
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Helpers;
using ERP.Virtual.Views.Licenca;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Windows;

namespace ERP.Virtual.Services;

/// <summary>
/// Guarda de licença — verificado ao iniciar e periodicamente durante a execução.
/// Se bloqueada, exibe o motivo e encerra a aplicação.
/// </summary>
public class LicencaGuard
{
    /// <summary>
    /// Used both as the timer's first delay and as its repeat period, so the first recheck comes 30
    /// minutes after startup. The startup log reports it in minutes.
    /// </summary>
    private static readonly TimeSpan IntervaloVerificacao = TimeSpan.FromMinutes(30);

    private readonly ILicencaService _licenca;
    private readonly IMessageService _messageService;
    private readonly IDbConnectionFactory _dbFactory;
    private readonly ILogger<LicencaGuard> _logger;
    /// <summary>
    /// Kept so that a later start can dispose of the previous timer. A guard therefore runs at most
    /// one periodic check at a time.
    /// </summary>
    private System.Threading.Timer? _timer;

    public LicencaGuard(
        ILicencaService licenca,
        IMessageService messageService,
        IDbConnectionFactory dbFactory,
        ILogger<LicencaGuard> logger)
    {
        _licenca = licenca;
        _messageService = messageService;
        _dbFactory = dbFactory;
        _logger = logger;
    }

    /// <summary>
    /// Faz validação ao iniciar. Retorna true se o sistema deve continuar, false se bloqueado.
    /// </summary>
    public async Task<bool> VerificarAoIniciarAsync()
    {
        // MODO ESTAÇÃO — não chama a API de licenças (não tem serial/cnpj local).
        // Em vez disso, lê o status da licença do servidor pelo banco compartilhado.
        // Se o servidor está com licença ok, a estação abre. Senão, bloqueia.
        if (ConfiguracaoModo.EhEstacao())
        {
            // Workstations return here without ever starting the periodic timer, so their licence
            // is checked only at startup.
            return await VerificarLicencaEstacaoAsync().ConfigureAwait(true);
        }

        // Serial vazio = instalação TRIAL. Checa se há empresa matriz no banco:
        //   - Sem empresa → BoasVindasWindow (trial automático)
        //   - Com empresa mas sem licença → AtivarLicencaWindow
        var serialLocal = LicencaService.LerSerialLocal();
        if (string.IsNullOrEmpty(serialLocal))
            return await AbrirFluxoInicialAsync().ConfigureAwait(true);

        // Only reached when a local serial exists. Bloqueado picks the branch, while Aviso and
        // Resultado are only shown or logged.
        var res = await _licenca.ValidarAsync();
        if (!res.Bloqueado)
        {
            // A warning does not stop startup. It is shown once, before the timer starts.
            if (!string.IsNullOrEmpty(res.Aviso))
                _messageService.ShowWarning(res.Aviso, "ERP.Virtual — Atenção");

            _logger.LogInformation("Licença OK (resultado={R}). Iniciando verificação periódica a cada {Min} min.",
                res.Resultado, IntervaloVerificacao.TotalMinutes);
            IniciarVerificacaoPeriodica();
            return true;
        }

        // The message is shown and false is returned, so no timer is started for a blocked
        // licence.
        ExibirBloqueio(res);
        return false;
    }

    /// <summary>
    /// PRE-FLIGHT do fluxo inicial. Decide se abre BoasVindasWindow (trial)
    /// ou AtivarLicencaWindow (empresa já cadastrada).
    /// </summary>
    private async Task<bool> AbrirFluxoInicialAsync()
    {
        // Starts as false, so a failed query falls through to the trial welcome window, not the
        // activation window.
        bool temEmpresa = false;
        try
        {
            using var conn = _dbFactory.CreateConnection();
            // Any active row with tipo_unidade 'M' gives a count above zero, which sends the user
            // to manual activation instead of the trial.
            const string sql = "SELECT COUNT(*) FROM empresas WHERE tipo_unidade = 'M' AND ativo = true";
            var n = await conn.ExecuteScalarAsync<int>(sql);
            temEmpresa = n > 0;
        }
        catch (Exception ex)
        {
            // Degrada graciosamente: se não conseguir conectar, assume sem empresa (trial).
            _logger.LogWarning(ex, "Falha ao verificar empresa matriz — assumindo banco vazio");
        }

        if (!temEmpresa)
        {
            // TRIAL AUTOMÁTICO
            _logger.LogInformation("Banco sem empresa cadastrada — abrindo tela de boas-vindas (trial automático).");
            var boasVindasWin = new Views.Licenca.BoasVindasWindow();
            // ShowDialog blocks until the window closes, so TrialAtivado is read only after the
            // user has finished with it.
            boasVindasWin.ShowDialog();

            if (boasVindasWin.TrialAtivado)
            {
                _logger.LogInformation("Trial ativado com sucesso. Iniciando verificação periódica.");
                IniciarVerificacaoPeriodica();
                return true;
            }
            // Closing the welcome window without activating the trial refuses startup.
            return false;
        }

        // Banco com empresa matriz mas sem licença local.
        // Força ativação manual.
        _logger.LogInformation("Empresa já cadastrada mas sem licença local — abrindo tela de ativação manual.");
        // Same pattern as the welcome window: the modal result in Ativado alone decides whether
        // startup continues.
        var ativarWin = new Views.Licenca.AtivarLicencaWindow();
        ativarWin.ShowDialog();

        if (ativarWin.Ativado)
        {
            IniciarVerificacaoPeriodica();
            return true;
        }
        return false;
    }

    private void IniciarVerificacaoPeriodica()
    {
        // Disposing first means a second call replaces the existing timer instead of adding
        // another.
        _timer?.Dispose();
        // The callback runs on a thread-pool thread, first after IntervaloVerificacao and then
        // every IntervaloVerificacao. Exceptions are caught inside it so they never escape into
        // the timer.
        _timer = new System.Threading.Timer(async _ =>
        {
            try
            {
                var resultado = await _licenca.ValidarAsync().ConfigureAwait(false);
                if (resultado.Bloqueado)
                {
                    _logger.LogWarning("Licença bloqueada na verificação periódica: {R}", resultado.Resultado);
                    // The dialog and Shutdown must run on the UI thread, so they are marshalled
                    // through the dispatcher. Invoke waits until both have run.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        ExibirBloqueio(resultado);
                        System.Windows.Application.Current.Shutdown();
                    });
                }
                else if (resultado.ForceRecheck)
                {
                    // Servidor pediu re-checagem (cache invalidado) — re-valida após 30s
                    _logger.LogInformation("ForceRecheck recebido — cache invalidado, próxima checagem em 30s.");
                    // On ForceRecheck the callback waits 30 seconds and validates once more. Only
                    // a blocked second result acts; a clear one is left until the next tick.
                    await Task.Delay(TimeSpan.FromSeconds(30)).ConfigureAwait(false);
                    var resultado2 = await _licenca.ValidarAsync().ConfigureAwait(false);
                    if (resultado2.Bloqueado)
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            ExibirBloqueio(resultado2);
                            System.Windows.Application.Current.Shutdown();
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a failed validation call, is only logged. The application
                // keeps running and the next tick tries again.
                _logger.LogError(ex, "Falha na verificação periódica de licença");
            }
        }, null, IntervaloVerificacao, IntervaloVerificacao);
    }

    private void ExibirBloqueio(LicencaValidacaoResult res)
    {
        // Maps the result code to user text. Most cases append the server's Mensagem, but
        // sem_serial and sem_conexao use fixed text. Any unknown code falls to the generic last
        // case, which still includes Mensagem.
        var mensagem = res.Resultado switch
        {
            "vencida" =>
                $"Sua licença venceu.\n\n{res.Mensagem}\n\n" +
                $"Entre em contato com a Nortec Sistemas para renovação:\n\n📧 contato@nortecsistemas.example",

            "suspensa" =>
                $"Licença suspensa.\n\n{res.Mensagem}\n\n" +
                $"Entre em contato com o suporte:\n📧 contato@nortecsistemas.example",

            "cancelada" =>
                $"Licença cancelada.\n\n{res.Mensagem}\n\n" +
                $"Entre em contato com a Nortec Sistemas.",

            "hardware_invalido" =>
                $"Licença vinculada a outro computador.\n\n{res.Mensagem}\n\n" +
                $"Se você trocou de equipamento, contate o suporte.",

            "cnpj_divergente" =>
                $"O CNPJ desta empresa não corresponde ao cadastrado para a licença.\n\n{res.Mensagem}\n\n" +
                $"Verifique se está usando o ERP na empresa correta.",

            "cnpj_invalido" =>
                $"CNPJ inválido na ativação.\n\n{res.Mensagem}",

            "serial_invalido" =>
                $"Serial não reconhecido.\n\n{res.Mensagem}\n\n" +
                $"Verifique se digitou corretamente ou entre em contato com a Nortec Sistemas.",

            "sem_serial" =>
                "Sistema sem ativação. Reinicie para cadastrar.",

            "sem_conexao" =>
                "Sem conexão com o servidor de licenças.\n\n" +
                "Verifique sua internet. Se o problema persistir, contate o suporte:\n" +
                "📧 contato@nortecsistemas.example",

            _ => $"Licença bloqueada.\n\n{res.Mensagem}"
        };

        // Only logs and shows the message. The timer path shuts down afterwards, and the startup
        // path returns false instead.
        _logger.LogWarning("Aplicação bloqueada por licença: {Resultado}", res.Resultado);
        _messageService.ShowError(mensagem, "ERP.Virtual — Licença");
    }

    // ════════════════════════════════════════════════════════════════════════
    // MODO ESTAÇÃO — verifica licença via banco
    // ════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Fallback OFFLINE da licença em estação — lê licenca_status do
    /// banco compartilhado (escrito pelo servidor). Três camadas:
    ///   1ª — assinatura HMAC: licença confiável só se veio assinada pelo servidor.
    ///   2ª — TTL: servidor precisa ter validado há ≤7 dias.
    ///   3ª — dados: status não bloqueado.
    /// </summary>
    private async Task<bool> VerificarLicencaEstacaoAsync()
    {
        try
        {
            // The connection is disposed when the try block ends, on both success and failure.
            using var conn = _dbFactory.CreateConnection();

            // Garante que a tabela existe (idempotente)
            await conn.ExecuteAsync("""
                CREATE TABLE IF NOT EXISTS public.licenca_status (
                    id              INTEGER PRIMARY KEY CHECK (id = 1),
                    status          TEXT        NOT NULL DEFAULT 'desconhecido',
                    bloqueado       BOOLEAN     NOT NULL DEFAULT TRUE,
                    data_vencimento TIMESTAMPTZ,
                    validado_em     TIMESTAMPTZ NOT NULL DEFAULT NOW(),
                    modulos         TEXT,
                    max_usuarios    INTEGER
                );
                ALTER TABLE public.licenca_status ADD COLUMN IF NOT EXISTS max_usuarios INTEGER;
                ALTER TABLE public.licenca_status ADD COLUMN IF NOT EXISTS serial TEXT;
                ALTER TABLE public.licenca_status ADD COLUMN IF NOT EXISTS assinatura TEXT;
                ALTER TABLE public.licenca_status ADD COLUMN IF NOT EXISTS assinado_em BIGINT;
                """).ConfigureAwait(false);

            // The aliases turn snake_case columns into names that Dapper matches to the properties
            // case-insensitively, for example data_vencimento to datavencimento to DataVencimento.
            var row = await conn.QueryFirstOrDefaultAsync<LicencaStatusLinha>(
                "SELECT status, " +
                "       bloqueado, " +
                "       data_vencimento AS datavencimento, " +
                "       validado_em     AS validadoem, " +
                "       serial, modulos, " +
                "       max_usuarios    AS maxusuarios, " +
                "       assinatura, " +
                "       assinado_em     AS assinadoem " +
                "FROM licenca_status WHERE id = 1").ConfigureAwait(false);

            // No row means the server has never written its status, so the workstation refuses to
            // open.
            if (row is null)
            {
                _logger.LogWarning("Estação: licenca_status sem registro — servidor ainda não validou.");
                _messageService.ShowError(
                    "Aguardando validação de licença no servidor.\n\n" +
                    "O servidor precisa ter feito ao menos uma validação online antes de as estações abrirem.\n\n" +
                    "Contate o administrador do servidor.",
                    "ERP.Virtual — Licença");
                return false;
            }

            // CAMADA 3 (dados): status (inclui autoridade do servidor sobre estações)
            var statusBloqueado = row.Status is "suspensa" or "bloqueada" or "cancelada" or "vencida";
            if (row.Bloqueado || statusBloqueado)
            {
                _logger.LogWarning(
                    "Estação: licença do servidor com status '{S}' (bloqueado={B}) — bloqueando.",
                    row.Status, row.Bloqueado);
                _messageService.ShowError(
                    $"Licença do servidor {DescricaoStatus(row.Status)}.\n\n" +
                    $"Contate o administrador do servidor para regularizar a situação.",
                    "ERP.Virtual — Licença");
                return false;
            }

            // CAMADA 2 (TTL): servidor não valida há muito tempo → bloqueia estações
            var horasSemValidar = (DateTime.UtcNow - row.ValidadoEm).TotalDays;
            if (horasSemValidar > 7)
            {
                _logger.LogWarning(
                    "Estação: servidor não valida há {D:F1} dias (limite={L}) — bloqueando.",
                    horasSemValidar, 7);
                _messageService.ShowError(
                    "O servidor não valida a licença há mais de 7 dias.\n\n" +
                    "Verifique a conexão do servidor com o servidor de licenças.\n\n" +
                    "Contate o administrador do servidor.",
                    "ERP.Virtual — Licença");
                return false;
            }

            // CAMADA 1 (assinatura): confia SE E SOMENTE SE a assinatura
            // HMAC da linha for válida. Sem assinatura (ou inválida) = não confiável.
            var modulosArr = !string.IsNullOrWhiteSpace(row.Modulos)
                ? System.Text.Json.JsonSerializer.Deserialize<List<string>>(row.Modulos) ?? new List<string>()
                : new List<string>();
            // The module list is parsed as a JSON string array, or left empty when blank. The due
            // date is formatted as yyyy-MM-dd in invariant culture, or as an empty string when
            // null, so both can be passed to the verifier as text. Malformed JSON throws and ends
            // in the catch block, which blocks.
            var vencStr = row.DataVencimento?.ToString("yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture) ?? "";

            // A missing serial or timestamp short-circuits to invalid without calling the
            // verifier. Bloqueado is passed as false, which matches the row here because blocked
            // rows have already returned.
            var assinaturaValida = !string.IsNullOrEmpty(row.Serial)
                                   && row.AssinadoEm.HasValue
                                   && LicencaAssinaturaVerificador.Verificar(
                                       serial: row.Serial,
                                       bloqueado: false,
                                       dataVencimentoIso: vencStr,
                                       modulos: modulosArr,
                                       maxUsuarios: row.MaxUsuarios,
                                       assinadoEmUnix: row.AssinadoEm.Value,
                                       assinaturaBase64: row.Assinatura);

            // An unsigned or badly signed row is refused even though its status and age looked
            // acceptable.
            if (!assinaturaValida)
            {
                _logger.LogWarning("Estação: licenca_status sem assinatura válida — tratando como não confiável.");
                _messageService.ShowError(
                    "Aguardando validação de licença assinada pelo servidor.\n\n" +
                    "O servidor de aplicação precisa validar a licença com uma versão atualizada antes de as estações abrirem (até 30 minutos).\n\n" +
                    "Se a mensagem persistir, contate o administrador do servidor.",
                    "ERP.Virtual — Licença");
                return false;
            }

            // Reaching this point means all three checks passed. The age is logged in hours here,
            // although the limit was checked in days.
            _logger.LogInformation(
                "Estação: licença OK via banco do servidor (status={S}, validado há {H:F1}h, assinatura verificada).",
                row.Status, (DateTime.UtcNow - row.ValidadoEm).TotalHours);
            return true;
        }
        catch (Exception ex)
        {
            // Every failure fails closed: connection, DDL, query or JSON errors all show the
            // exception text and return false.
            _logger.LogError(ex, "Estação: falha ao ler licenca_status — bloqueando por segurança.");
            _messageService.ShowError(
                "Não foi possível verificar a licença com o servidor.\n\n" +
                $"Erro: {ex.Message}\n\n" +
                "Verifique a conexão com o servidor e contate o administrador.",
                "ERP.Virtual — Licença");
            return false;
        }
    }

    /// <summary>
    /// Dapper target for the single licenca_status row. Nullable properties mirror the nullable
    /// columns, and Status defaults to an empty string.
    /// </summary>
    private sealed class LicencaStatusLinha
    {
        public string Status { get; init; } = "";
        public bool Bloqueado { get; init; }
        public DateTime? DataVencimento { get; init; }
        public DateTime ValidadoEm { get; init; }
        public string? Serial { get; init; }
        public string? Modulos { get; init; }
        public int? MaxUsuarios { get; init; }
        // Assinatura HMAC
        public string? Assinatura { get; init; }
        public long? AssinadoEm { get; init; }
    }

    /// <summary>
    /// Supplies the wording after "Licença do servidor" in the blocked message. The four blocking
    /// statuses print as themselves. Anything else reads as an invalid status. For example, a row
    /// blocked only by its flag with status 'desconhecido' becomes "com status inválido
    /// 'desconhecido'".
    /// </summary>
    private static string DescricaoStatus(string status) => status switch
    {
        "suspensa"  => "suspensa",
        "bloqueada" => "bloqueada",
        "cancelada" => "cancelada",
        "vencida"   => "vencida",
        _           => $"com status inválido '{status}'"
    };
}
