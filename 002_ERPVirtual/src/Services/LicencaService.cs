using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using ERP.Virtual.Data;
using Microsoft.Extensions.Logging;

namespace ERP.Virtual.Services;

/// <summary>
/// Validação online de licença.
/// Cada chamada à API RC é feita contra o servidor — o bloqueio reflete imediatamente
/// qualquer mudança feita no admin (ativa/desativa/bloqueia/desbloqueia).
///
/// Grava licenca_status no banco a cada checagem bem-sucedida, para que o app
/// WPF possa ler o estado mesmo offline (sem internet).
/// </summary>
public class LicencaService : ILicencaService
{
    // Cache curto pra não martelar o servidor a cada navegação — mas o controller
    // do sistema deve chamar InvalidarCache() sempre que precisar refletir mudança
    // imediata (ex: ao salvar config ou ativar serial).
    private static readonly TimeSpan IntervaloChecagem = TimeSpan.FromMinutes(30);

    private readonly string _serverUrl;
    private readonly ILogger<LicencaService> _logger;
    private readonly IDbConnectionFactory _dbFactory;

    private bool _valida;
    private List<string> _modulos = new();
    private int? _maxUsuarios;
    private string? _aviso;
    private DateTime _ultimaChecagem = DateTime.MinValue;

    // CNPJ cacheado em memória para evitar query a cada checagem de licença
    private string? _cnpjCache;

    // Garante que a tabela licenca_status tem as colunas mais recentes antes do INSERT
    private static bool _tabelaStatusGarantida;

    // Estado persistido em disco para operar offline por até N dias após a última validação
    private const int DiasAvisoVencimento = 7;
    private const int TetoDiasOfflineAbsoluto = 35;

    public LicencaService(ILogger<LicencaService> logger, IDbConnectionFactory dbFactory)
    {
        _logger = logger;
        _dbFactory = dbFactory;
        // The trailing slash is trimmed so the "/api/..." suffixes join with a single slash.
        _serverUrl = (ConfigurationManager.AppSettings["LicencaServerUrl"] ?? "https://licencas.example/licmensal")
            .TrimEnd('/');
    }

    public bool EstaValida() => _valida;

    public IReadOnlyList<string> ModulosLiberados => _modulos.AsReadOnly();

    /// <summary>Limite de usuários CONCORRENTES da licença; null = sem limite.</summary>
    public int? MaxUsuarios => _maxUsuarios;

    public string? AvisoVencimento => _aviso;

    /// <summary>Força re-validação na próxima chamada (ignora cache).</summary>
    public void InvalidarCache()
    {
        // Setting MinValue makes the next interval comparison always exceed 30 minutes.
        _ultimaChecagem = DateTime.MinValue;
        // Zera CNPJ cacheado para refletir mudanças na matriz (ex: troca de empresa)
        _cnpjCache = null;
    }

    /// <summary>
    /// Busca o CNPJ da matriz no banco para enviar na validação de licença.
    /// O CNPJ é normalizado (apenas 14 dígitos). Retorna null se a tabela empresas
    /// ainda não existir (caso de banco virgem, antes do primeiro login).
    /// </summary>
    private async Task<string?> ObterCnpjMatrizAsync()
    {
        // Only a normalised 14-digit value is ever cached, so a missing or malformed CNPJ is
        // queried again on every call.
        if (!string.IsNullOrWhiteSpace(_cnpjCache))
            return _cnpjCache;

        try
        {
            using var conn = _dbFactory.CreateConnection();
            var cnpjRaw = await conn.ExecuteScalarAsync<string?>(
                "SELECT cnpj FROM empresas WHERE tipo_unidade = 'M' AND ativo = true ORDER BY codigo LIMIT 1");

            // Normaliza: remove formatação → apenas dígitos (caso o banco esteja com máscara)
            _cnpjCache = NormalizarCnpj(cnpjRaw);
            return _cnpjCache;
        }
        catch (Exception ex)
        {
            // Tabela empresas ainda não existe (banco virgem) ou CNPJ não preenchido
            _logger.LogWarning(ex, "Falha ao ler CNPJ da matriz — provavelmente banco ainda não inicializado");
            return null;
        }
    }

    /// <summary>
    /// Garante CNPJ apenas com dígitos. CNPJ é válido com 14 caracteres numéricos.
    /// Retorna null se vazio ou inválido.
    /// </summary>
    private static string? NormalizarCnpj(string? cnpj)
    {
        if (string.IsNullOrWhiteSpace(cnpj))
            return null;
        var digits = new string(cnpj.Where(char.IsDigit).ToArray());
        // Example: "12.345.678/0001-90" becomes "12345678000190". Anything that does not leave
        // exactly 14 digits becomes null.
        return digits.Length == 14 ? digits : null;
    }

    /// <summary>
    /// Valida a licença:
    /// 1) Consulta o servidor (com hardware_hash).
    /// 2) Grava licenca_status no banco (usado pelo app desktop offline e pelo portal).
    /// 3) Se o servidor estiver inatingível, cai no estado local (cache permissivo por N dias).
    /// </summary>
    public async Task<LicencaValidacaoResult> ValidarAsync()
    {
        // The memory cache only short-circuits while the licence is valid; a blocked or
        // never-checked state always goes back to the server. Example: validated at 10:00, a call
        // at 10:20 is answered from memory and one at 10:31 contacts the server.
        if (_valida && DateTime.UtcNow - _ultimaChecagem < IntervaloChecagem)
            return new LicencaValidacaoResult(false, "ok", "Licença válida (cache local).", null, _modulos, _aviso);

        var serial = ObterSerialEfetivo();
        if (string.IsNullOrWhiteSpace(serial))
        {
            _valida = false;
            return new LicencaValidacaoResult(true, "sem_serial",
                "Serial não configurado. Ative o sistema antes de continuar.", null, new(), null);
        }

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

            // CNPJ é enviado para validar o serial associado
            var cnpj = await ObterCnpjMatrizAsync().ConfigureAwait(false) ?? "";
            var resp = await http.PostAsJsonAsync(_serverUrl + "/api/licenca/validar", new
            {
                serial,
                hardwareHash = ObterHardwareHash(),
                versaoErp = ObterVersaoErp(),
                tipoInstancia = "",
                cnpj
            }).ConfigureAwait(false);

            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

            // Respostas de erro do servidor frequentemente retornam corpo vazio (ex: 404 sem body, 500).
            // Nesse caso preferimos tratar como falha de comunicação e cair no estado persistido (modo offline gracioso).
            if (string.IsNullOrWhiteSpace(body))
            {
                _logger.LogWarning("Servidor de licenca retornou resposta vazia (status {Status})", resp.StatusCode);
                _valida = false;
                // _valida is cleared first; the offline policy may set it to true again from a
                // verified local state.
                return RetornarOfflineOuBloquear(serial);
            }

            // Tenta parsear o JSON da resposta — caso falhe (HTML de erro, JSON inválido etc),
            // também cai no fluxo de offline.
            JsonElement root;
            try
            {
                using var doc = JsonDocument.Parse(body);
                // The root is cloned because the JsonDocument is disposed at the end of the using,
                // which would invalidate the original element.
                root = doc.RootElement.Clone();
            }
            catch (JsonException je)
            {
                _logger.LogWarning(je, "Resposta do servidor de licenca nao e JSON valido: {Inicio}",
                    body.Length > 100 ? body[..100] : body);
                _valida = false;
                return RetornarOfflineOuBloquear(serial);
            }

            // GetProperty throws when bloqueado or resultado is missing. The outer catch turns
            // that into the offline path rather than a block.
            var bloqueado     = root.GetProperty("bloqueado").GetBoolean();
            var resultado     = root.GetProperty("resultado").GetString() ?? "";
            var mensagem      = root.TryGetProperty("mensagem", out var m)    ? m.GetString() ?? "" : "";
            var aviso         = root.TryGetProperty("aviso",    out var av)   ? av.GetString()           : null;
            var dataVencStr   = root.TryGetProperty("dataVencimento", out var dv) ? dv.GetString()        : null;
            var forceRecheck  = root.TryGetProperty("forceRecheck", out var fr) && fr.GetBoolean();
            var maxUsuarios   = root.TryGetProperty("maxUsuarios", out var muEl) && muEl.ValueKind == JsonValueKind.Number
                                    ? muEl.GetInt32() as int? : null;
            var modulos       = new List<string>();
            if (root.TryGetProperty("modulos", out var mods) && mods.ValueKind == JsonValueKind.Array)
                foreach (var item in mods.EnumerateArray()) { var s = item.GetString(); if (s != null) modulos.Add(s); }

            // Campos da assinatura criptográfica — sem eles a resposta não é aceita como liberação.
            var assinatura    = root.TryGetProperty("assinatura", out var asg)  ? asg.GetString()       : null;
            var assinadoEmMs  = root.TryGetProperty("assinadoEm", out var aem) && aem.ValueKind == JsonValueKind.Number
                                    ? aem.GetInt64() as long? : null;

            // The date is parsed with the invariant culture so the server's date string reads the
            // same on any machine locale.
            DateTime? dataVencimento = dataVencStr != null
                ? DateTime.Parse(dataVencStr, CultureInfo.InvariantCulture)
                : null;

            // ── Anti-fake: rejeita resposta de servidor não-assinada ou com assinatura inválida ──
            if (!bloqueado)
            {
                // An unblocked answer is accepted only when it has dataVencimento, assinadoEm and
                // a signature that verifies over serial, due-date string, modules and max users.
                // If any piece is missing or fails, the answer goes to the offline path, so its
                // modules never reach memory or disk.
                if (!(dataVencStr != null && assinadoEmMs != null
                    && LicencaAssinaturaVerificador.Verificar(
                        serial, false, dataVencStr,
                        modulos, maxUsuarios, assinadoEmMs.Value, assinatura)))
                {
                    _logger.LogError("Resposta de /api/licenca/validar SEM assinatura válida (serial={Serial}) — " +
                        "tratando como falha de comunicação, por segurança.", serial);
                    // Cai no fluxo offline em vez de bloquear — só segue se houver cache válido
                    return RetornarOfflineOuBloquear(serial);
                }
            }

            // These fields are only assigned after the signature check, so a rejected answer never
            // overwrites the modules or limit held in memory.
            _valida        = !bloqueado;
            _modulos       = modulos;
            _maxUsuarios   = maxUsuarios;
            _ultimaChecagem = DateTime.UtcNow;

            // Aviso de vencimento iminente (se não veio do servidor, gera localmente)
            if (!bloqueado && dataVencimento.HasValue)
            {
                // Only whole calendar days are compared. A licence due in 0 to 7 days gets a local
                // warning unless the server already sent one.
                var diasRestantes = (dataVencimento.Value.Date - DateTime.Today).Days;
                if (diasRestantes <= DiasAvisoVencimento && diasRestantes >= 0 && string.IsNullOrEmpty(aviso))
                    aviso = $"Licença vence em {diasRestantes} dia(s). " +
                            $"Conecte-se à internet para renovar.";
            }

            _aviso = aviso;

            // Persiste estado local para permitir operar offline até o vencimento
            if (!bloqueado && dataVencimento.HasValue)
                SalvarEstadoLocal(serial, dataVencimento.Value, modulos, maxUsuarios, assinatura, assinadoEmMs);

            // This runs after _ultimaChecagem was set above, so it cancels the 30-minute cache and
            // the very next ValidarAsync call contacts the server again.
            if (forceRecheck)
            {
                _logger.LogInformation("Servidor solicitou forceRecheck — cache invalidado para próxima checagem");
                _ultimaChecagem = DateTime.MinValue;
            }

            _logger.LogInformation(
                "Licença validada (resultado={Resultado}, bloqueado={Bloq}, forceRecheck={FR}, modulos={Mod})",
                resultado, bloqueado, forceRecheck, string.Join(",", modulos));

            // ── Grava no banco para o app desktop poder ler offline ──
            // ESTAÇÕES (VS_MODO=estacao) apontam o ConnectionString pro Postgres da matriz remota
            // — gravar licenca_status lá dispararia um INSERT escondido na rede WAN. A estação é
            // síncrona e nunca web, então não tem portal Cloud nenhum olhando esse dado.
            if (!Helpers.ConfiguracaoModo.EhEstacao())
                await GravarStatusNoBancoAsync(resultado, bloqueado, dataVencimento, modulos, maxUsuarios, serial, assinatura, assinadoEmMs)
                    .ConfigureAwait(false);

            return new LicencaValidacaoResult(bloqueado, resultado, mensagem, dataVencimento, modulos, aviso, forceRecheck, maxUsuarios);
        }
        catch (Exception ex)
        {
            // Servidor inatingível — usa estado local persistido
            _logger.LogWarning(ex, "Falha de conexão com servidor de licença — consultando cache persistido");
            return RetornarOfflineOuBloquear(serial);
        }
    }

    /// <summary>
    /// Quando o servidor de licenças está inatingível, aplica a política offline:
    /// — Se há estado local persistido com data de vencimento futura: libera operação (permissivo).
    /// — Se pass-through mensal excedeu o teto (35 dias sem revalidar): bloqueia.
    /// — Se vencimento já passou: bloqueia.
    /// — Sem estado local: mantém comportamento antigo (bloqueado, modo totalmente offline).
    /// </summary>
    private LicencaValidacaoResult RetornarOfflineOuBloquear(string serial)
    {
        var estado = LerEstadoLocal();

        // Estado local sem assinatura válida do servidor é tratado como inexistente
        // (sem_conexao → bloqueio total até a próxima conexão bem-sucedida).
        if (estado is { Valido: true })
        {
            var dataIso = estado.DataVencimento.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            // The stored date is re-formatted as yyyy-MM-dd before it is re-verified. Offline
            // verification therefore only matches when the server signed its due date in exactly
            // that form.
            if (!(estado.AssinadoEm != null
                  && LicencaAssinaturaVerificador.Verificar(
                      estado.Serial, false, dataIso, estado.Modulos,
                      estado.MaxUsuarios, estado.AssinadoEm.Value, estado.Assinatura)))
            {
                _logger.LogError("Cache local de licença (licenca_estado.dat) sem assinatura válida — " +
                    "tratando como inexistente. Conecte-se à internet para revalidar.");
                // A stored state that fails verification is treated as absent, which falls through
                // to the sem_conexao block below.
                estado = null;
            }
        }

        if (estado is { Valido: true })
        {
            var hoje = DateTime.Today;
            // Both timestamps are UTC, so the local time zone does not shift the count.
            var diasSemValidar = (DateTime.UtcNow - estado.DataUltimaValidacaoOnline).TotalDays;

            // The offline ceiling is checked before the due date. A machine last validated 40 days
            // ago is blocked even if its licence runs until next year.
            if (diasSemValidar > TetoDiasOfflineAbsoluto)
            {
                _valida = false;
                _logger.LogWarning(
                    "Teto de dias offline excedido ({Dias:F1} dias, limite={Limite}) — bloqueando.",
                    diasSemValidar, TetoDiasOfflineAbsoluto);
                return new LicencaValidacaoResult(true, "offline_expirado",
                    $"Sem conexão com o servidor de licenças há mais de {TetoDiasOfflineAbsoluto} dias. " +
                    $"Conecte-se à internet para continuar usando o sistema.",
                    estado.DataVencimento, new(), null);
            }

            // Dentro do vencimento
            if (hoje <= estado.DataVencimento.Date)
            {
                // The due day itself counts as valid and yields 0 days remaining.
                var diasRestantes = (estado.DataVencimento.Date - hoje).Days;
                // Inside 7 days the offline message becomes an expiry warning; otherwise it only
                // says the system is working offline.
                var aviso = diasRestantes <= DiasAvisoVencimento
                    ? $"Licença vence em {diasRestantes} dia(s). Conecte-se à internet para renovar."
                    : $"Operando offline. Licença válida até {estado.DataVencimento:dd/MM/yyyy}.";

                _valida  = true;
                _modulos = estado.Modulos;
                _maxUsuarios = estado.MaxUsuarios;
                _aviso   = aviso;

                _logger.LogWarning(
                    "Servidor de licença indisponível — operando offline (vencimento: {Data})",
                    estado.DataVencimento.ToString("dd/MM/yyyy"));

                return new LicencaValidacaoResult(false, "offline_valido",
                    "Operando sem conexão com o servidor de licenças.",
                    estado.DataVencimento, estado.Modulos, aviso, false, estado.MaxUsuarios);
            }

            _valida = false;
            _logger.LogWarning(
                "Servidor de licença indisponível e licença vencida (vencimento: {Data})",
                estado.DataVencimento.ToString("dd/MM/yyyy"));
            return new LicencaValidacaoResult(true, "vencida",
                $"Licença vencida em {estado.DataVencimento:dd/MM/yyyy}. " +
                $"Conecte-se para renovar.",
                estado.DataVencimento, new(), null);
        }

        // Sem estado local — primeiro uso sem internet: bloqueia (correto, precisa de ativação inicial)
        _valida = false;
        // This is reached both when no file exists and when its signature failed.
        _logger.LogError("Falha ao validar licença e sem estado persistido (nunca validou online)");
        return new LicencaValidacaoResult(true, "sem_conexao",
            "Não foi possível verificar a licença. Verifique sua conexão com a internet.", null, new(), null);
    }

    // Estado persistido em disco — permite operar offline por até TetoDiasOfflineAbsoluto dias após a última validação.
    // Formato JSON serializado e codificado em Base64.
    private sealed class EstadoPersistido
    {
        public string Serial { get; set; } = "";
        public DateTime DataVencimento { get; set; }
        public DateTime DataUltimaValidacaoOnline { get; set; }
        public List<string> Modulos { get; set; } = new();
        public int? MaxUsuarios { get; set; }
        public bool Valido { get; set; }
        // Assinatura que veio do servidor — re-verificável offline para detectar estado.dat forjado.
        public string? Assinatura { get; set; }
        public long? AssinadoEm { get; set; }
    }

    /// <inheritdoc />
    public async Task<TrialCriacaoResult> IniciarTrialAsync(DadosTrialRequest dados)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

            var resp = await http.PostAsJsonAsync(_serverUrl + "/api/licenca/trial", new
            {
                cnpj            = dados.Cnpj,
                razaoSocial     = dados.RazaoSocial,
                nomeFantasia    = dados.NomeFantasia,
                email           = dados.Email,
                telefone        = dados.Telefone,
                contatoNome     = dados.ContatoNome,
                cnae            = dados.Cnae,
                endereco        = dados.Endereco,
                numero          = dados.Numero,
                complemento     = dados.Complemento,
                bairro          = dados.Bairro,
                cidade          = dados.Cidade,
                uf              = dados.Uf,
                cep             = dados.Cep,
                qtdFuncionarios = dados.QtdFuncionarios,
                sistemaAtual    = dados.SistemaAtual,
                comoConheceu    = dados.ComoConheceu,
                hardwareHash    = ObterHardwareHash(),
                versaoErp       = ObterVersaoErp()
            }).ConfigureAwait(false);

            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Parse throws on an empty or non-JSON body. The catch below reports that as a
            // connection error.
            var root = JsonDocument.Parse(body).RootElement;

            if (resp.IsSuccessStatusCode)
            {
                var serial      = root.GetProperty("serial").GetString() ?? "";
                var vencStr     = root.TryGetProperty("dataVencimento", out var v) ? v.GetString() : null;
                // Defaults to 15 days when the server omits diasTrial.
                var diasTrial   = root.TryGetProperty("diasTrial", out var d) ? d.GetInt32() : 15;
                var mensagem    = root.TryGetProperty("mensagem", out var m) ? m.GetString() : "Trial ativado!";

                var modulos = new List<string>();
                if (root.TryGetProperty("modulos", out var mods) && mods.ValueKind == JsonValueKind.Array)
                    foreach (var item in mods.EnumerateArray())
                    { var s = item.GetString(); if (s != null) modulos.Add(s); }

                // Salva em licenca.dat — para o sistema reconhecer no próximo start
                SalvarSerialLocal(serial);
                InvalidarCache();           // força re-validação na próxima chamada
                // This must come after InvalidarCache, which clears _cnpjCache.
                _cnpjCache = NormalizarCnpj(dados.Cnpj); // pre-popula cache do CNPJ informado

                _logger.LogInformation("Trial criado para CNPJ {Cnpj}: serial {Serial}, válido até {Venc}",
                    dados.Cnpj, serial, vencStr);

                return new TrialCriacaoResult(
                    Sucesso: true,
                    Mensagem: mensagem ?? $"Trial de {diasTrial} dias ativado!",
                    Serial: serial,
                    DataVencimento: vencStr != null ? DateTime.Parse(vencStr) : null,
                    DiasTrial: diasTrial,
                    Modulos: modulos);
            }

            // Erro vindo do servidor (CNPJ já existe, inválido, etc.)
            var erro = root.TryGetProperty("erro", out var e) ? e.GetString() ?? "Não foi possível criar o trial." : "Não foi possível criar o trial.";

            // Known status codes replace whatever error text the server sent with a fixed message.
            if (resp.StatusCode == HttpStatusCode.Conflict)
                erro = "Este CNPJ já está cadastrado com uma licença ativa. Use a opção 'Já tenho serial' ou entre em contato com o suporte.";
            else if (resp.StatusCode == HttpStatusCode.ServiceUnavailable)
                erro = "Trials estão temporariamente desabilitados. Entre em contato com a Fornecedora Exemplo para obter uma licença.";

            _logger.LogWarning("Falha ao criar trial para CNPJ {Cnpj}: {Erro}", dados.Cnpj, erro);
            return new TrialCriacaoResult(false, erro, null, null, null, null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exceção ao criar trial para CNPJ {Cnpj}", dados.Cnpj);
            return new TrialCriacaoResult(false, "Não foi possível conectar ao servidor: " + ex.Message, null, null, null, null);
        }
    }

    /// <inheritdoc />
    public async Task<(bool sucesso, string mensagem)> AtivarAsync(string serial)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

            // CNPJ obrigatório na ativação — server rejeita se faltar
            var cnpj = await ObterCnpjMatrizAsync().ConfigureAwait(false) ?? "";
            var resp = await http.PostAsJsonAsync(_serverUrl + "/api/licenca/ativar", new
            {
                serial,
                hardwareHash = ObterHardwareHash(),
                cnpj
            }).ConfigureAwait(false);

            // An empty or non-JSON body throws here, and the user sees it as a connection failure
            // even if the server answered.
            var body = JsonDocument.Parse(
                await resp.Content.ReadAsStringAsync().ConfigureAwait(false)).RootElement;

            if (resp.IsSuccessStatusCode)
            {
                // Only a successful status stores the serial; a failed activation leaves any
                // existing licenca.dat untouched.
                SalvarSerialLocal(serial);
                InvalidarCache();
                _logger.LogInformation("Licença ativada com sucesso (serial {Serial})", serial);
                return (true, body.TryGetProperty("mensagem", out var m) ? m.GetString() ?? "Ativado com sucesso!" : "Ativado com sucesso!");
            }

            var erro = body.TryGetProperty("erro", out var e) ? e.GetString() ?? "Erro desconhecido." : "Erro desconhecido.";
            _logger.LogWarning("Falha na ativação do serial {Serial}: {Erro}", serial, erro);
            return (false, erro);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exceção ao ativar serial {Serial}", serial);
            return (false, "Sem conexão com o servidor: " + ex.Message);
        }
    }

    // ── Hardware identification ───────────────────────────────────────────────

    /// <summary>
    /// Gera hash estável do hardware do host (Processor ID + Disk Serial).
    /// Estável entre reinicializações; muda se trocar de máquina.
    /// </summary>
    public static string ObterHardwareHash()
    {
        try
        {
            string cpuId = "";
            string diskId = "";

            // With several processors the loop keeps the last ProcessorId returned.
            using (var cpuSearch = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
            {
                foreach (ManagementObject obj in cpuSearch.Get())
                    cpuId = obj["ProcessorId"]?.ToString() ?? "";
            }

            // Only drive C: is read; a machine without it hashes an empty volume serial.
            using (var diskSearch = new ManagementObjectSearcher(
                "SELECT VolumeSerialNumber FROM Win32_LogicalDisk WHERE DeviceID='C:'"))
            {
                foreach (ManagementObject obj in diskSearch.Get())
                    diskId = obj["VolumeSerialNumber"]?.ToString() ?? "";
            }

            // Hash SHA-256 truncado para reduzir risco de colisão entre instalações: as duas colunas
            // (cpu+volume serial) são identificadores de hardware pouco únicos isoladamente.
            var raw = $"{cpuId}|{diskId}";
            var hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
            // Keeps the first 32 of the 64 hex characters of the SHA-256 digest.
            return Convert.ToHexString(hashBytes)[..32]; // 32 hex = 128 bits — folga generosa
        }
        catch
        {
            // Every machine whose WMI queries fail sends this same value.
            return "UNKNOWN-HW";
        }
    }

    private static string ObterVersaoErp()
        => Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0";

    // Caminhos centralizados em AppFolders.RaizLocal: a pasta Raiz (pasta do executável) pode não
    // ser gravável por usuário sem admin. O .dat legado da pasta Raiz é migrado na primeira leitura.

    private static string CaminhoLicencaDat => Path.Combine(Helpers.AppFolders.RaizLocal, "licenca.dat");

    /// <summary>
    /// Grava o serial em arquivo local, codificado em Base64.
    /// </summary>
    public static void SalvarSerialLocal(string serial)
    {
        try
        {
            Directory.CreateDirectory(Helpers.AppFolders.RaizLocal);
            // Base64 is an encoding only; the serial can be read back from the file as is.
            var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(serial));
            File.WriteAllText(CaminhoLicencaDat, encoded);
        }
        catch { /* não crítico */ }
    }

    /// <summary>
    /// Lê o serial gravado localmente — fallback offline quando servidor de licença está inatingível.
    /// </summary>
    public static string? LerSerialLocal()
    {
        try
        {
            // The old file is copied in before the existence check, so an installation with the
            // file beside the executable still finds its serial.
            if (!File.Exists(CaminhoLicencaDat))
                MigrarDatParaRaizLocal("licenca.dat", CaminhoLicencaDat);
            if (!File.Exists(CaminhoLicencaDat)) return null;
            var encoded = File.ReadAllText(CaminhoLicencaDat);
            if (string.IsNullOrWhiteSpace(encoded)) return null;
            return Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
        }
        catch { return null; }
    }

    private static string? ObterSerialEfetivo()
    {
        // 1) Ordem de precedência: licenca.dat (escrito pelo wizard de ativação)
        //    → entrada LicencaSerial no app.config (apenas compat com dev/admin).
        var salvo = LerSerialLocal();
        // A stored serial always takes precedence over the app.config entry.
        if (!string.IsNullOrWhiteSpace(salvo)) return salvo;

        // 2) Fallback só para dev local (sem licenca.dat ainda)
        var configurado = ConfigurationManager.AppSettings["LicencaSerial"];
        if (!string.IsNullOrWhiteSpace(configurado)) return configurado;

        return null;
    }

    private static string CaminhoEstadoDat => Path.Combine(Helpers.AppFolders.RaizLocal, "licenca_estado.dat");

    private static void SalvarEstadoLocal(string serial, DateTime dataVencimento, List<string> modulos, int? maxUsuarios, string? assinatura = null, long? assinadoEm = null)
    {
        try
        {
            var estado = new EstadoPersistido
            {
                Serial = serial,
                DataVencimento = dataVencimento,
                DataUltimaValidacaoOnline = DateTime.UtcNow,
                Modulos = modulos,
                MaxUsuarios = maxUsuarios,
                Valido = true,
                Assinatura = assinatura,
                AssinadoEm = assinadoEm
            };
            var json = JsonSerializer.Serialize(estado);
            var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
            Directory.CreateDirectory(Helpers.AppFolders.RaizLocal);
            File.WriteAllText(CaminhoEstadoDat, encoded);
        }
        catch { /* não crítico */ }
    }

    private static EstadoPersistido? LerEstadoLocal()
    {
        try
        {
            // Same migration as the serial file, done lazily on first read.
            if (!File.Exists(CaminhoEstadoDat))
                MigrarDatParaRaizLocal("licenca_estado.dat", CaminhoEstadoDat);
            if (!File.Exists(CaminhoEstadoDat)) return null;
            var encoded = File.ReadAllText(CaminhoEstadoDat);
            if (string.IsNullOrWhiteSpace(encoded)) return null;
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
            // Any unreadable or undecodable content returns null, which the offline policy treats
            // as never validated.
            return JsonSerializer.Deserialize<EstadoPersistido>(json);
        }
        catch { return null; }
    }

    /// <summary>
    /// Migração de instalações antigas: .dat que estava na pasta Raiz (mesma pasta do
    /// .exe). Copia (não move — rollback fica trivial) se o destino novo ainda não existe e a
    /// origem antiga sim. Tolerante a erro.
    /// </summary>
    private static void MigrarDatParaRaizLocal(string nomeArquivo, string destino)
    {
        try
        {
            var raiz = Helpers.AppFolders.Raiz;
            var origem = Path.Combine(raiz, nomeArquivo);
            if (!File.Exists(origem)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
            // With overwrite false, an existing destination is never replaced; the source stays in
            // place.
            File.Copy(origem, destino, overwrite: false);
        }
        catch (Exception ex) { Debug.WriteLine($"[licenca] migração de .dat falhou (ignorado): {ex.Message}"); }
    }

    /// <summary>
    /// Upsert na tabela licenca_status do banco de dados.
    /// Usado pelo app desktop para ler o estado da licença mesmo sem internet.
    /// Garante que as colunas max_usuarios e serial existem antes de gravar.
    /// Falha silenciosamente se o banco não estiver acessível.
    /// </summary>
    private async Task GravarStatusNoBancoAsync(
        string resultado, bool bloqueado, DateTime? dataVencimento, List<string> modulos, int? maxUsuarios, string serial,
        string? assinatura = null, long? assinadoEm = null)
    {
        try
        {
            using var conn = _dbFactory.CreateConnection();

            // Garante schema atualizado (colunas adicionadas após a criação original da tabela)
            if (!_tabelaStatusGarantida)
            {
                // The schema step runs at most once per process, since the flag is static. The
                // flag is set only after the statements succeed, so a failure is retried on the
                // next write.
                await conn.ExecuteAsync(@"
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
                        ").ConfigureAwait(false);
                _tabelaStatusGarantida = true;
            }

            // Modules are stored as a JSON array text, for example ["fiscal","estoque"].
            var modulosJson = JsonSerializer.Serialize(modulos);
            // The CHECK (id = 1) constraint keeps a single row, and each validation overwrites it
            // through the conflict on id.
            await conn.ExecuteAsync(@"
                    INSERT INTO licenca_status (id, status, bloqueado, data_vencimento, validado_em, modulos, max_usuarios, serial, assinatura, assinado_em)
                    VALUES (1, @status, @bloqueado, @dataVencimento, @validadoEm, @modulos, @maxUsuarios, @serial, @assinatura, @assinadoEm)
                    ON CONFLICT (id) DO UPDATE SET
                        status          = EXCLUDED.status,
                        bloqueado       = EXCLUDED.bloqueado,
                        data_vencimento = EXCLUDED.data_vencimento,
                        validado_em     = EXCLUDED.validado_em,
                        modulos         = EXCLUDED.modulos,
                        max_usuarios    = EXCLUDED.max_usuarios,
                        serial          = EXCLUDED.serial,
                        assinatura      = EXCLUDED.assinatura,
                        assinado_em     = EXCLUDED.assinado_em",
                new { status = resultado, bloqueado, dataVencimento, validadoEm = DateTime.UtcNow,
                      modulos = modulosJson, maxUsuarios, serial, assinatura, assinadoEm })
                .ConfigureAwait(false);

            _logger.LogInformation("licenca_status atualizado no banco (status={S}, bloqueado={B}, maxUsuarios={M}, assinado={As})",
                resultado, bloqueado, maxUsuarios, assinatura != null);
        }
        catch (Exception ex)
        {
            // Não é crítico — o app ainda valida online normalmente
            _logger.LogWarning(ex, "Falha ao gravar licenca_status — não impede o fluxo");
        }
    }
}
