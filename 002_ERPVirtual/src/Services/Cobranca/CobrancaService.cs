/*
 * Creates, cancels and updates billing charges through an external payment provider chosen per
 * company, keeping a local record and an event history for each charge. Creation saves the charge
 * locally as "pendente" and then asks the provider resolved from the company configuration to
 * register it. Afterwards it writes back either the provider's identifiers and payment data or an
 * "erro" status. Later status changes arrive through CancelarAsync, polling in
 * SincronizarStatusPendentesAsync, or webhooks in AplicarEventoAsync; the last two translate
 * provider statuses through AsaasStatusMapper.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ERP.Virtual.Models.Cobranca;
using ERP.Virtual.Models.Cobranca.Asaas;
using ERP.Virtual.Models.Comercial;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Cobranca;

namespace ERP.Virtual.Services.Cobranca
{
    /// <summary>
    /// Cobranca is null when the request was rejected before anything was saved. It is set once a
    /// local record exists, including when the provider refused the charge.
    /// </summary>
    public class ResultadoCriarCobranca
    {
        public bool Sucesso { get; set; }
        public string Mensagem { get; set; }
        public Models.Cobranca.Cobranca Cobranca { get; set; }
    }

    public class CobrancaService : ICobrancaService
    {
        private readonly ICobrancaRepository           _repo;
        private readonly ICobrancaConfigRepository     _repoCfg;
        private readonly ICobrancaProviderFactory      _providerFactory;
        private readonly IClienteRepository            _repoCliente;
        private readonly ILogger<CobrancaService>      _logger;

        public CobrancaService(
            ICobrancaRepository      repo,
            ICobrancaConfigRepository repoCfg,
            ICobrancaProviderFactory  providerFactory,
            IClienteRepository        repoCliente,
            ILogger<CobrancaService>  logger)
        {
            _repo             = repo;
            _repoCfg          = repoCfg;
            _providerFactory  = providerFactory;
            _repoCliente      = repoCliente;
            _logger           = logger;
        }

        /// <summary>
        /// Rejects orders that already have a charge and requires a ready configuration. It then
        /// saves, registers with the provider, and records "gerada" followed by either "enviada" or
        /// "erro".
        /// </summary>
        public async Task<ResultadoCriarCobranca> GerarParaPedidoAsync(
            PedidoVenda pedido, string formaPagamento, string usuario = null)
        {
            if (await _repo.JaExisteParaPedido(pedido.Id))
                return new ResultadoCriarCobranca { Sucesso = false,
                    Mensagem = "Este pedido já possui cobrança ativa." };

            var cfg = await _repoCfg.BuscarPorEmpresa(pedido.EmpresaId);
            if (cfg == null || !cfg.EstaConfigurado)
                return new ResultadoCriarCobranca { Sucesso = false,
                    Mensagem = "Cobranças não configuradas. Acesse Cobranças → Configuração." };

            var provider = _providerFactory.Resolver(cfg.Provider);

            // The {numero} placeholder is replaced by the order number, so the default with order
            // 123 gives "Pedido nº 123". A template without the placeholder is used unchanged.
            var descricao = (cfg.DescricaoPadrao ?? "Pedido nº {numero}")
                .Replace("{numero}", pedido.Numero.ToString());

            // The e-mail comes from the client record and is null when no client is found, which
            // makes EnviarCobrancaAsync return false. DataEmissao is UTC, but the due date counts
            // from the server's local date: with DiasVencimentoDefault 5 it is local midnight five
            // days from today.
            var cobranca = new Models.Cobranca.Cobranca
            {
                Id              = System.Guid.NewGuid(),
                EmpresaId       = pedido.EmpresaId,
                PedidoVendaId   = pedido.Id,
                PedidoNumero    = pedido.Numero,
                ClienteId       = pedido.ClienteId,
                ClienteNome     = pedido.ClienteNome,
                ClienteCpfCnpj  = pedido.ClienteCpfCnpj ?? "",
                ClienteEmail    = (await _repoCliente.BuscarPorId(pedido.ClienteId))?.Email,
                FormaPagamento  = formaPagamento,
                Parcelas        = 1,
                ValorTotal      = pedido.ValorTotal,
                DataEmissao     = DateTime.UtcNow,
                DataVencimento  = DateTime.Today.AddDays(cfg.DiasVencimentoDefault),
                Provider        = cfg.Provider,
                Status          = "pendente",
                Descricao       = descricao,
                CriadoPor       = usuario
            };

            // Saving before calling the provider means a refusal still leaves a record, marked
            // "erro" with the provider's message in MotivoErro.
            await _repo.Inserir(cobranca);

            await _repo.InserirEvento(new CobrancaEvento
            {
                CobrancaId = cobranca.Id, Tipo = "gerada",
                Descricao  = $"Cobrança criada (origem: pedido nº {pedido.Numero})",
                Origem     = "sistema", Usuario = usuario
            });

            var resultado = await provider.CriarCobrancaAsync(cfg, cobranca);

            if (!resultado.Sucesso)
            {
                cobranca.Status = "erro";
                cobranca.MotivoErro = resultado.Mensagem;
                cobranca.AlteradoPor = usuario;
                await _repo.Atualizar(cobranca);
                await _repo.InserirEvento(new CobrancaEvento
                {
                    CobrancaId = cobranca.Id, Tipo = "erro",
                    Descricao  = resultado.Mensagem, Origem = "sistema", Usuario = usuario
                });
                return new ResultadoCriarCobranca { Sucesso = false, Mensagem = resultado.Mensagem, Cobranca = cobranca };
            }

            // Provider results go into the Asaas-prefixed fields whatever cfg.Provider is. The
            // "enviada" event shows "(pendente remessa)" when no payment id came back.
            cobranca.AsaasPaymentId  = resultado.ProviderPaymentId;
            cobranca.AsaasCustomerId = resultado.ProviderCustomerId;
            cobranca.AsaasInvoiceUrl = resultado.InvoiceUrl;
            cobranca.AsaasBankSlipUrl = resultado.BankSlipUrl;
            cobranca.PixQrCode        = resultado.PixQrCodePayload;
            cobranca.PixQrCodeImage   = resultado.PixQrCodeImage;
            cobranca.PixExpiracao     = resultado.PixExpiracao;
            cobranca.Status           = "gerada";
            cobranca.AlteradoPor      = usuario;
            await _repo.Atualizar(cobranca);

            await _repo.InserirEvento(new CobrancaEvento
            {
                CobrancaId = cobranca.Id, Tipo = "enviada",
                Descricao  = $"Cobrança registrada no provider '{cfg.Provider}': {resultado.ProviderPaymentId ?? "(pendente remessa)"}",
                Origem     = "sistema", Usuario = usuario
            });

            return new ResultadoCriarCobranca { Sucesso = true,
                Mensagem = resultado.Mensagem ?? "Cobrança gerada com sucesso.",
                Cobranca = cobranca };
        }

        /// <summary>
        /// Registers a caller-built charge with no order. Unlike GerarParaPedidoAsync, it runs no
        /// duplicate check, keeps the caller's Id unless that Id is Guid.Empty, writes no events,
        /// and leaves Mensagem null on success.
        /// </summary>
        public async Task<ResultadoCriarCobranca> GerarAvulsaAsync(
            Models.Cobranca.Cobranca cobranca, string usuario = null)
        {
            var cfg = await _repoCfg.BuscarPorEmpresa(cobranca.EmpresaId);
            if (cfg == null || !cfg.EstaConfigurado)
                return new ResultadoCriarCobranca { Sucesso = false,
                    Mensagem = "Cobranças não configuradas." };

            var provider = _providerFactory.Resolver(cfg.Provider);
            if (cobranca.Id == Guid.Empty) cobranca.Id = Guid.NewGuid();
            cobranca.Provider    = cfg.Provider;
            cobranca.Status      = "pendente";
            cobranca.CriadoPor   = usuario;
            await _repo.Inserir(cobranca);

            var resultado = await provider.CriarCobrancaAsync(cfg, cobranca);
            if (!resultado.Sucesso)
            {
                cobranca.Status = "erro"; cobranca.MotivoErro = resultado.Mensagem;
                await _repo.Atualizar(cobranca);
                return new ResultadoCriarCobranca { Sucesso = false, Mensagem = resultado.Mensagem, Cobranca = cobranca };
            }

            cobranca.AsaasPaymentId  = resultado.ProviderPaymentId;
            cobranca.AsaasCustomerId = resultado.ProviderCustomerId;
            cobranca.AsaasInvoiceUrl = resultado.InvoiceUrl;
            cobranca.AsaasBankSlipUrl = resultado.BankSlipUrl;
            cobranca.PixQrCode        = resultado.PixQrCodePayload;
            cobranca.PixQrCodeImage   = resultado.PixQrCodeImage;
            cobranca.PixExpiracao     = resultado.PixExpiracao;
            cobranca.Status           = "gerada";
            await _repo.Atualizar(cobranca);

            return new ResultadoCriarCobranca { Sucesso = true, Cobranca = cobranca };
        }

        /// <summary>
        /// Returns false when the charge is missing or already "confirmado" or "recebido".
        /// Otherwise the charge becomes "cancelada" with a UTC timestamp and gets an event with
        /// origin "usuario".
        /// </summary>
        public async Task<bool> CancelarAsync(
            Guid cobrancaId, string motivo = null, string usuario = null)
        {
            var c = await _repo.BuscarPorId(cobrancaId);
            if (c == null) return false;

            if (c.Status == "confirmado" || c.Status == "recebido")
                return false;

            // The provider is asked to cancel only when it holds a payment id and a ready
            // configuration exists. Its result is not inspected, so the local cancellation
            // proceeds either way. Resolving by c.Provider targets the provider that created the
            // charge, even if the company configuration now names another.
            if (!string.IsNullOrEmpty(c.AsaasPaymentId))
            {
                var cfg = await _repoCfg.BuscarPorEmpresa(c.EmpresaId);
                if (cfg != null && cfg.EstaConfigurado)
                {
                    var provider = _providerFactory.Resolver(c.Provider);
                    await provider.CancelarCobrancaAsync(cfg, c.AsaasPaymentId);
                }
            }

            c.Status           = "cancelada";
            c.DataCancelamento = DateTime.UtcNow;
            // The reason is appended on a new line to any existing note.
            c.Observacao       = string.IsNullOrEmpty(c.Observacao)
                                   ? motivo : c.Observacao + "\n" + motivo;
            c.AlteradoPor      = usuario;
            await _repo.Atualizar(c);

            await _repo.InserirEvento(new CobrancaEvento
            {
                CobrancaId = c.Id, Tipo = "cancelada",
                Descricao  = motivo ?? "Cancelada pelo usuário",
                Origem     = "usuario", Usuario = usuario
            });
            return true;
        }

        /// <summary>
        /// Queries the provider one charge at a time for up to 200 pending charges and returns how
        /// many changed status. Charges without a payment id are skipped, as are failed or empty
        /// lookups.
        /// </summary>
        public async Task<int> SincronizarStatusPendentesAsync(Guid empresaId)
        {
            var cfg = await _repoCfg.BuscarPorEmpresa(empresaId);
            if (cfg == null || !cfg.EstaConfigurado) return 0;

            var lista = await _repo.ListarPendentesParaPolling(empresaId, 200);
            int alteradas = 0;

            foreach (var c in lista)
            {
                if (string.IsNullOrEmpty(c.AsaasPaymentId)) continue;
                var provider  = _providerFactory.Resolver(c.Provider);
                var resultado = await provider.ConsultarStatusAsync(cfg, c.AsaasPaymentId);

                if (resultado.Sucesso && !string.IsNullOrEmpty(resultado.StatusProvider))
                {
                    var novoStatus = AsaasStatusMapper.ParaCobrancaStatus(resultado.StatusProvider);
                    // Only a real change is written, so polling an unchanged charge adds no event.
                    // For a status that CobrancaStatus.Paga accepts, ValorTotal and the current
                    // UTC time are recorded as amount and date paid, because this path passes no
                    // provider amount or date.
                    if (novoStatus != c.Status)
                    {
                        await _repo.AtualizarStatus(c.Id, novoStatus,
                            CobrancaStatus.Paga(novoStatus) ? c.ValorTotal : null,
                            CobrancaStatus.Paga(novoStatus) ? DateTime.UtcNow : null);

                        // c.Status still holds the old value here, so the description reads old →
                        // new.
                        await _repo.InserirEvento(new CobrancaEvento
                        {
                            CobrancaId = c.Id,
                            Tipo       = "atualizada",
                            Descricao  = $"Status sincronizado: {c.Status} → {novoStatus}",
                            Origem     = "sistema"
                        });
                        alteradas++;
                    }
                }
            }
            return alteradas;
        }

        /// <summary>
        /// Unknown payment ids return false. Otherwise the status is overwritten without comparing
        /// it to the current one, so every delivery, repeats included, writes the status and adds
        /// an event holding the raw payload.
        /// </summary>
        public async Task<bool> AplicarEventoAsync(
            string asaasPaymentId, string asaasEvent, string payloadJson)
        {
            var c = await _repo.BuscarPorAsaasPaymentId(asaasPaymentId);
            if (c == null)
            {
                _logger.LogWarning("Webhook Asaas: payment {Id} desconhecido localmente", asaasPaymentId);
                return false;
            }

            string statusStr = null;
            decimal? valorPago = null;
            DateTime? dataPag = null;

            // A malformed body is only logged. The method continues with any fields already read
            // and falls back to the event name for the status.
            try
            {
                using var doc = JsonDocument.Parse(payloadJson);
                var root = doc.RootElement;
                if (root.TryGetProperty("payment", out var payment))
                {
                    // value is kept only when it is a JSON number, and paymentDate only when it is
                    // a string that DateTime.TryParse accepts under the current culture.
                    if (payment.TryGetProperty("status", out var ps)) statusStr = ps.GetString();
                    if (payment.TryGetProperty("value", out var pv) && pv.ValueKind == JsonValueKind.Number)
                        valorPago = pv.GetDecimal();
                    if (payment.TryGetProperty("paymentDate", out var pd)
                        && pd.ValueKind == JsonValueKind.String
                        && DateTime.TryParse(pd.GetString(), out var parsedDate))
                        dataPag = parsedDate;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Webhook Asaas: payload inválido para {Id}", asaasPaymentId);
            }

            // Strips "PAYMENT_" from the event name, so "PAYMENT_RECEIVED" becomes "RECEIVED".
            if (string.IsNullOrEmpty(statusStr))
                statusStr = asaasEvent.Replace("PAYMENT_", "");

            var novoStatus = AsaasStatusMapper.ParaCobrancaStatus(statusStr);
            var tipoEvento = AsaasStatusMapper.ParaTipoEvento(asaasEvent);

            // For a paid status, the payload amount and date take precedence, falling back to
            // ValorTotal and the current UTC time. Other statuses pass null for both.
            await _repo.AtualizarStatus(c.Id, novoStatus,
                CobrancaStatus.Paga(novoStatus) ? (valorPago ?? c.ValorTotal) : null,
                CobrancaStatus.Paga(novoStatus) ? (dataPag ?? DateTime.UtcNow) : null);

            await _repo.InserirEvento(new CobrancaEvento
            {
                CobrancaId  = c.Id,
                Tipo        = tipoEvento,
                Descricao   = $"Webhook Asaas: {asaasEvent}",
                PayloadJson = payloadJson,
                Origem      = "webhook"
            });

            // c was loaded before the update, so {De} logs the previous status.
            _logger.LogInformation("Cobrança {Id}: {De} → {Para} via webhook {Event}",
                c.Id, c.Status, novoStatus, asaasEvent);
            return true;
        }
    }
}
