/*
 * Backs the company's billing setup screen. CarregarAsync reads the company's configuration row
 * into bindable properties, and the commands validate and save it, test SMTP delivery with the
 * unsaved values, or copy the webhook address. The flags _ehNovo and _provedorOriginal are set on
 * load and refreshed after each successful save; they decide between insert and update, and
 * whether to confirm a provider switch. When saving with the "asaas" provider and no webhook
 * token, a token is requested from a license server, or generated locally if that fails, and it
 * then drives the displayed webhook URL. CarregarAsync sets the company id every save writes;
 * before it succeeds that id stays Guid.Empty.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cobranca;
using ERP.Virtual.Repositories.Cobranca;
using ERP.Virtual.Services;
using ERP.Virtual.Services.Cobranca;

namespace ERP.Virtual.ViewModels.Cobranca
{
    /// <summary>
    /// ViewModel para a tela de configuração da cobrança da empresa.
    ///
    /// Provedores suportados:
    /// - "asaas" (intermediado): boleto, PIX e cartão via Asaas
    /// - "cnab_bb" (boleto próprio via CNAB do Banco do Brasil)
    /// </summary>
    public class ConfiguracaoCobrancaViewModel : BaseViewModel
    {
        private readonly ICobrancaConfigRepository _repo;
        private readonly ICobrancaEmailService _emailService;
        private readonly IMessageService _msg;
        /// <summary>
        /// Company whose row is read and written. It is assigned only in CarregarAsync, after the
        /// logged user's company id is found to be non-empty.
        /// </summary>
        private Guid _empresaId;
        /// <summary>
        /// True when no configuration row exists yet, so SalvarAsync inserts instead of updating;
        /// cleared after the first successful insert so later saves update.
        /// </summary>
        private bool _ehNovo;
        private bool _ambienteProducao;
        private bool _carregando;
        private bool _configurado;
        /// <summary>
        /// Provider as last loaded or saved. SalvarAsync compares it with ProvedorCobranca to
        /// decide whether to ask before switching, and replaces it only after a successful save.
        /// </summary>
        private string _provedorOriginal = "asaas";

        /// <summary>
        /// Each option's first value is the exact string compared by IsProvAsaas, IsProvCnabBb and
        /// SalvarAsync, so a new provider needs matching checks there.
        /// </summary>
        public List<ProvedorOpcao> ProvedoresDisponiveis { get; } = new()
        {
            new ProvedorOpcao("asaas", "Intermediado (Asaas — boleto, PIX, cartão)"),
            new ProvedorOpcao("cnab_bb", "Boleto próprio (CNAB — Banco do Brasil)")
        };

        private string _provedorCobranca = "asaas";
        private string _asaasApiKey = string.Empty;
        private string _webhookToken = string.Empty;
        private string _webhookUrl = string.Empty;
        private string _cnabAgencia = string.Empty;
        private string _cnabConta = string.Empty;
        private string _cnabConvenio = string.Empty;
        private string _cnabCarteira = string.Empty;
        private string _cnabCedente = string.Empty;
        private string _cnabVariacaoCarteira = string.Empty;
        /// <summary>
        /// These defaults stay in effect for a company with no saved row, because CarregarAsync
        /// overwrites fields only when a row exists: 7 days to due date, 2.0 percent fine, 0.033
        /// percent daily interest, and SMTP port 587 with SSL.
        /// </summary>
        private bool _gerarAutomatico = true;
        private bool _enviarEmailAuto = true;
        private int _diasVencimentoDefault = 7;
        private decimal _multaPct = 2.0m;
        private decimal _jurosDiaPct = 0.033m;
        private string _smtpServidor = string.Empty;
        private int _smtpPorta = 587;
        private string _smtpUsuario = string.Empty;
        private string _smtpSenha = string.Empty;
        private bool _smtpUsarSsl = true;
        private string _smtpRemetenteNome = string.Empty;
        private string _smtpRemetenteEmail = string.Empty;
        private string _emailTeste = string.Empty;

        public ConfiguracaoCobrancaViewModel(
            ICobrancaConfigRepository repo,
            ICobrancaEmailService emailService,
            IMessageService msg)
        {
            _repo = repo;
            _emailService = emailService;
            _msg = msg;

            // Save and SMTP test go through AsyncRelayCommand because they await I/O; copying the
            // webhook URL is synchronous.
            SalvarCommand = new AsyncRelayCommand(_ => SalvarAsync());
            TestarSmtpCommand = new AsyncRelayCommand(_ => TestarSmtpAsync());
            CopiarWebhookUrlCommand = new RelayCommand(_ => CopiarWebhookUrl());
        }

        public ICommand SalvarCommand { get; }
        public ICommand TestarSmtpCommand { get; }
        public ICommand CopiarWebhookUrlCommand { get; }

        /// <summary>
        /// Also raises change notices for IsProvAsaas and IsProvCnabBb, since those are computed
        /// from this value and have no setters of their own.
        /// </summary>
        public string ProvedorCobranca { get => _provedorCobranca; set { SetProperty(ref _provedorCobranca, value); OnPropertyChanged(nameof(IsProvAsaas)); OnPropertyChanged(nameof(IsProvCnabBb)); } }
        public bool IsProvAsaas => ProvedorCobranca == "asaas";
        public bool IsProvCnabBb => ProvedorCobranca == "cnab_bb";

        public string AsaasApiKey { get => _asaasApiKey; set => SetProperty(ref _asaasApiKey, value); }
        /// <summary>
        /// Persisted as AsaasAmbiente: true saves "producao", false saves "sandbox"; on load any
        /// stored value other than "producao" reads as false.
        /// </summary>
        public bool AmbienteProducao
        {
            get => _ambienteProducao;
            set => SetProperty(ref _ambienteProducao, value);
        }

        public string WebhookToken { get => _webhookToken; set => SetProperty(ref _webhookToken, value); }
        /// <summary>
        /// Filled only by AtualizarWebhookUrl, which runs after a load or a successful save, so
        /// editing WebhookToken alone does not change it.
        /// </summary>
        public string WebhookUrl { get => _webhookUrl; set => SetProperty(ref _webhookUrl, value); }
        public string CnabAgencia { get => _cnabAgencia; set => SetProperty(ref _cnabAgencia, value); }
        public string CnabConta { get => _cnabConta; set => SetProperty(ref _cnabConta, value); }
        public string CnabConvenio { get => _cnabConvenio; set => SetProperty(ref _cnabConvenio, value); }
        public string CnabCarteira { get => _cnabCarteira; set => SetProperty(ref _cnabCarteira, value); }
        public string CnabCedente { get => _cnabCedente; set => SetProperty(ref _cnabCedente, value); }
        public string CnabVariacaoCarteira { get => _cnabVariacaoCarteira; set => SetProperty(ref _cnabVariacaoCarteira, value); }
        public bool GerarAutomatico { get => _gerarAutomatico; set => SetProperty(ref _gerarAutomatico, value); }
        public bool EnviarEmailAuto { get => _enviarEmailAuto; set => SetProperty(ref _enviarEmailAuto, value); }
        public int DiasVencimentoDefault { get => _diasVencimentoDefault; set => SetProperty(ref _diasVencimentoDefault, value); }
        public decimal MultaPct { get => _multaPct; set => SetProperty(ref _multaPct, value); }
        public decimal JurosDiaPct { get => _jurosDiaPct; set => SetProperty(ref _jurosDiaPct, value); }

        // SMTP
        public string SmtpServidor { get => _smtpServidor; set => SetProperty(ref _smtpServidor, value); }
        public int SmtpPorta { get => _smtpPorta; set => SetProperty(ref _smtpPorta, value); }
        public string SmtpUsuario { get => _smtpUsuario; set => SetProperty(ref _smtpUsuario, value); }
        public string SmtpSenha { get => _smtpSenha; set => SetProperty(ref _smtpSenha, value); }
        public bool SmtpUsarSsl { get => _smtpUsarSsl; set => SetProperty(ref _smtpUsarSsl, value); }
        public string SmtpRemetenteNome { get => _smtpRemetenteNome; set => SetProperty(ref _smtpRemetenteNome, value); }
        public string SmtpRemetenteEmail { get => _smtpRemetenteEmail; set => SetProperty(ref _smtpRemetenteEmail, value); }
        public string EmailTeste { get => _emailTeste; set => SetProperty(ref _emailTeste, value); }

        /// <summary>
        /// True while a load, save or SMTP test is running; each of those resets it in a finally
        /// block.
        /// </summary>
        public bool Carregando { get => _carregando; set => SetProperty(ref _carregando, value); }
        /// <summary>
        /// Mirrors the model's EstaConfigurado after a load or successful save; false when no row
        /// exists.
        /// </summary>
        public bool Configurado { get => _configurado; set => SetProperty(ref _configurado, value); }

        /// <summary>
        /// Carrega a configuração existente. Se não existir, mantém os campos vazios
        /// e marca _ehNovo=true para que o save faz INSERT (em vez de UPDATE).
        /// </summary>
        public async Task CarregarAsync()
        {
            try
            {
                Carregando = true;
                // With no logged user or no company id the method warns and returns early, leaving
                // _empresaId and every field as they were; finally still clears Carregando.
                var empresaId = App.UsuarioLogado?.EmpresaId ?? Guid.Empty;
                if (empresaId == Guid.Empty)
                {
                    _msg.ShowWarning("Empresa não identificada. Faça login novamente.", "Aviso");
                    return;
                }
                _empresaId = empresaId;

                var cfg = await _repo.BuscarPorEmpresa(_empresaId);
                if (cfg != null)
                {
                    _ehNovo = false;
                    // A null provider in the row is treated as "asaas" for both the baseline and
                    // the current value, so no switch prompt appears unless the user changes it.
                    _provedorOriginal = cfg.Provider ?? "asaas";
                    ProvedorCobranca = cfg.Provider ?? "asaas";
                    AsaasApiKey = cfg.AsaasApiKey ?? "";
                    AmbienteProducao = cfg.AsaasAmbiente == "producao";
                    WebhookToken = cfg.AsaasWebhookToken ?? "";
                    CnabAgencia = cfg.CnabAgencia ?? "";
                    CnabConta = cfg.CnabConta ?? "";
                    CnabConvenio = cfg.CnabConvenio ?? "";
                    CnabCarteira = cfg.CnabCarteira ?? "";
                    CnabCedente = cfg.CnabCedente ?? "";
                    CnabVariacaoCarteira = cfg.CnabVariacaoCarteira ?? "";
                    GerarAutomatico = cfg.GerarAutomatico;
                    EnviarEmailAuto = cfg.EnviarEmailAuto;
                    DiasVencimentoDefault = cfg.DiasVencimentoDefault;
                    MultaPct = cfg.MultaPct;
                    JurosDiaPct = cfg.JurosDiaPct;
                    SmtpServidor = cfg.SmtpServidor ?? "";
                    SmtpPorta = cfg.SmtpPorta;
                    SmtpUsuario = cfg.SmtpUsuario ?? "";
                    SmtpSenha = cfg.SmtpSenha ?? "";
                    SmtpUsarSsl = cfg.SmtpUsarSsl;
                    SmtpRemetenteNome = cfg.SmtpRemetenteNome ?? "";
                    SmtpRemetenteEmail = cfg.SmtpRemetenteEmail ?? "";
                    Configurado = cfg.EstaConfigurado;
                    // Runs after WebhookToken is assigned above, so the URL is built from the
                    // loaded token.
                    AtualizarWebhookUrl();
                }
                else
                {
                    // Only the flags and the provider are reset here; the other fields keep the
                    // values already on the instance, which on a fresh view model are the field
                    // defaults.
                    _ehNovo = true;
                    Configurado = false;
                    ProvedorCobranca = "asaas";
                    _provedorOriginal = "asaas";
                }
            }
            catch (Exception ex)
            {
                _msg.ShowError("Erro ao carregar configuração: " + ex.Message, "Erro");
            }
            finally
            {
                Carregando = false;
            }
        }

        private async Task SalvarAsync()
        {
            // Validation runs before Carregando is set. "asaas" needs an API key, and "cnab_bb"
            // needs agency, account and agreement; other CNAB and SMTP fields are optional.
            if (ProvedorCobranca == "asaas" && string.IsNullOrWhiteSpace(AsaasApiKey))
            {
                _msg.ShowWarning("Informe a API Key do Asaas.", "Aviso");
                return;
            }
            
            if (ProvedorCobranca == "cnab_bb")
            {
                if (string.IsNullOrWhiteSpace(CnabAgencia) || string.IsNullOrWhiteSpace(CnabConta) || string.IsNullOrWhiteSpace(CnabConvenio))
                {
                    _msg.ShowWarning("Informe Agência, Conta e Convênio para o CNAB-BB.", "Aviso");
                    return;
                }
            }

            // Aviso ao trocar de provedor (cobranças antigas continuam no provedor anterior)
            if (!_ehNovo && ProvedorCobranca != _provedorOriginal)
            {
                var confirm = _msg.Confirm(
                    $"Você está trocando o provedor de \"{_provedorOriginal}\" para \"{ProvedorCobranca}\".\n\n" +
                    $"Cobranças já geradas continuarão vinculadas ao provedor anterior. Novas cobranças " +
                    $"usarão o provedor selecionado.\n\nDeseja continuar?",
                    "Confirmar troca de provedor");
                if (!confirm) return;
            }

            try
            {
                Carregando = true;

                // Gera webhook token automaticamente apenas para Asaas
                if (ProvedorCobranca == "asaas" && string.IsNullOrWhiteSpace(WebhookToken))
                    WebhookToken = await ObterTokenDoServidorAsync();

                var cfg = new CobrancaConfig
                {
                    EmpresaId = _empresaId,
                    Provider = ProvedorCobranca,
                    AsaasApiKey = AsaasApiKey.Trim(),
                    AsaasAmbiente = AmbienteProducao ? "producao" : "sandbox",
                    AsaasWebhookToken = WebhookToken,
                    CnabAgencia = CnabAgencia.Trim().NullIfEmpty(),
                    CnabConta = CnabConta.Trim().NullIfEmpty(),
                    CnabConvenio = CnabConvenio.Trim().NullIfEmpty(),
                    CnabCarteira = CnabCarteira.Trim().NullIfEmpty(),
                    CnabCedente = CnabCedente.Trim().NullIfEmpty(),
                    CnabVariacaoCarteira = CnabVariacaoCarteira.Trim().NullIfEmpty(),
                    GerarAutomatico = GerarAutomatico,
                    EnviarEmailAuto = EnviarEmailAuto,
                    DiasVencimentoDefault = DiasVencimentoDefault,
                    MultaPct = MultaPct,
                    JurosDiaPct = JurosDiaPct,
                    SmtpServidor = SmtpServidor?.Trim(),
                    SmtpPorta = SmtpPorta,
                    SmtpUsuario = SmtpUsuario?.Trim(),
                    SmtpSenha = SmtpSenha,
                    SmtpUsarSsl = SmtpUsarSsl,
                    SmtpRemetenteNome = SmtpRemetenteNome?.Trim(),
                    SmtpRemetenteEmail = SmtpRemetenteEmail?.Trim(),
                    Ativo = true
                };

                bool ok;
                if (_ehNovo)
                {
                    // A returned Guid.Empty counts as failure and keeps _ehNovo true, so the next
                    // save retries the insert; any other id switches later saves to the update
                    // path.
                    var id = await _repo.Inserir(cfg);
                    ok = id != Guid.Empty;
                    _ehNovo = !ok;
                }
                else
                {
                    // The update needs the row's primary key, which this view model does not keep,
                    // so the row is read again by company before updating.
                    var existente = await _repo.BuscarPorEmpresa(_empresaId);
                    cfg.Id = existente!.Id;
                    ok = await _repo.Atualizar(cfg);
                }

                if (ok)
                {
                    // The new provider becomes the baseline only on success, so after a failed
                    // save the switch prompt is shown again.
                    _provedorOriginal = ProvedorCobranca;
                    Configurado = cfg.EstaConfigurado;
                    AtualizarWebhookUrl();
                    _msg.ShowSuccess("Configuração salva com sucesso.", "Sucesso");
                }
                else
                {
                    _msg.ShowError("Falha ao salvar configuração.", "Erro");
                }
            }
            catch (Exception ex)
            {
                _msg.ShowError("Erro ao salvar: " + ex.Message, "Erro");
            }
            finally
            {
                Carregando = false;
            }
        }

        private async Task TestarSmtpAsync()
        {
            // Only the destination address is required here; the SMTP fields are sent as they
            // stand, without the checks SalvarAsync applies.
            if (string.IsNullOrWhiteSpace(EmailTeste))
            {
                _msg.ShowWarning("Informe um e-mail de destino para o teste.", "Aviso");
                return;
            }

            // Cria uma config temporária só com os campos SMTP (não persiste)
            var cfg = new CobrancaConfig
            {
                SmtpServidor = SmtpServidor?.Trim(),
                SmtpPorta = SmtpPorta,
                SmtpUsuario = SmtpUsuario?.Trim(),
                SmtpSenha = SmtpSenha,
                SmtpUsarSsl = SmtpUsarSsl,
                SmtpRemetenteNome = SmtpRemetenteNome?.Trim(),
                SmtpRemetenteEmail = SmtpRemetenteEmail?.Trim()
            };

            try
            {
                Carregando = true;
                // Uses the current screen values rather than the saved row, so settings can be
                // tried before saving; Carregando is reset in finally even when the service
                // throws.
                var ok = await _emailService.TestarSmtpAsync(cfg, EmailTeste.Trim());
                if (ok)
                    _msg.ShowSuccess($"E-mail de teste enviado para {EmailTeste}. Verifique a caixa de entrada.", "Sucesso");
                else
                    _msg.ShowError("Falha ao enviar e-mail de teste. Confira servidor, porta, usuário e senha.", "Erro");
            }
            finally
            {
                Carregando = false;
            }
        }

        private void CopiarWebhookUrl()
        {
            // An empty URL, meaning no webhook token yet, makes the command do nothing.
            if (string.IsNullOrEmpty(WebhookUrl)) return;
            try
            {
                // A clipboard error is caught and shown as a warning instead of reaching the
                // command.
                Clipboard.SetText(WebhookUrl);
                _msg.ShowSuccess("URL do webhook copiada. Cole no painel do Asaas.", "Sucesso");
            }
            catch
            {
                _msg.ShowWarning("Não foi possível copiar automaticamente.", "Aviso");
            }
        }

        private void AtualizarWebhookUrl()
        {
            // Without a token there is no URL, and the copy command becomes a no-op.
            if (string.IsNullOrEmpty(WebhookToken))
            {
                WebhookUrl = "";
                return;
            }
            // The base address comes from the "LicencaServerPublicUrl" app setting, with a
            // built-in fallback. TrimEnd('/') keeps a base ending in a slash from producing "//"
            // before "/api/webhook/asaas/<token>".
            var baseUrl = ConfigurationManager.AppSettings["LicencaServerPublicUrl"]
                          ?? "https://licencas.example/licmensal";
            WebhookUrl = baseUrl.TrimEnd('/') + "/api/webhook/asaas/" + WebhookToken;
        }

        private async Task<string> ObterTokenDoServidorAsync()
        {
            try
            {
                // The server address and admin key come from app settings, with a local fallback
                // address and an empty key when missing. The key is sent in the X-Admin-Key
                // header, and the request body carries null name and company id.
                var serverUrl = ConfigurationManager.AppSettings["LicencaServerUrl"] ?? "http://localhost:5101";
                var adminKey = ConfigurationManager.AppSettings["LicencaAdminKey"] ?? "";

                // The 15-second timeout bounds how long a save waits before falling back to a
                // local token.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                http.DefaultRequestHeaders.Add("X-Admin-Key", adminKey);

                var resp = await http.PostAsJsonAsync(serverUrl.TrimEnd('/') + "/api/admin/webhook-token", new { nome = (string?)null, empresaId = (Guid?)null });
                // A non-success status, a missing "token" property, a null token, a network error
                // or a timeout all end in GerarTokenLocal, so the method always returns a non-null
                // token.
                if (resp.IsSuccessStatusCode)
                {
                    var json = await resp.Content.ReadFromJsonAsync<JsonElement>();
                    if (json.TryGetProperty("token", out var tk))
                        return tk.GetString() ?? GerarTokenLocal();
                }
            }
            catch { }
            return GerarTokenLocal();
        }

        private static string GerarTokenLocal()
        {
            // Builds "wh_" followed by 40 symbols drawn with RandomNumberGenerator from a
            // 55-symbol alphabet without I, O, i, l, o, 0 and 1, giving a 43-character token.
            var sb = new StringBuilder("wh_");
            const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghjkmnpqrstuvwxyz23456789";
            for (int i = 0; i < 40; i++)
                sb.Append(chars[RandomNumberGenerator.GetInt32(chars.Length)]);
            return sb.ToString();
        }
    }

    internal static class StringExtensions
    {
        /// <summary>
        /// Returns null for an empty or whitespace-only string and the input unchanged otherwise;
        /// the callers in SalvarAsync trim first, so stored values carry no surrounding spaces.
        /// </summary>
        public static string? NullIfEmpty(this string s) => string.IsNullOrWhiteSpace(s) ? null : s;
    }
}
