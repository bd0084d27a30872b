/*
 * Backs the detail view for a single charge. CarregarAsync fetches the charge by id, sets TemPix
 * and TemBoleto from its PIX code and slip URL, decodes the QR image, and refills Eventos. The
 * commands copy the PIX code, open the slip or invoice link with the system handler, and resend
 * the charge email, which reloads the charge so the new event appears. Each command returns early
 * while Cobranca is null or lacks the field it needs.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cobranca;
using ERP.Virtual.Repositories.Cobranca;
using ERP.Virtual.Services;
using ERP.Virtual.Services.Cobranca;

namespace ERP.Virtual.ViewModels.Cobranca
{
    /// <summary>
    /// ViewModel do popup/aba de detalhe de uma cobrança.
    /// Mostra informações completas, eventos da cobrança, link de PIX copiável,
    /// permite reenviar e-mail e abrir boleto e fatura.
    /// </summary>
    public class DetalheCobrancaViewModel : BaseViewModel
    {
        private readonly ICobrancaRepository _repo;
        private readonly ICobrancaEmailService _emailService;
        private readonly IMessageService _msg;

        /// <summary>
        /// Declared non-null, but it holds null until CarregarAsync succeeds and again after a
        /// lookup that finds nothing; commands and PedidoVendaTexto guard for that.
        /// </summary>
        private Models.Cobranca.Cobranca _cobranca = null!;
        private BitmapImage? _pixQrImagem;
        private bool _temPix;
        private bool _temBoleto;
        private bool _carregando;

        public DetalheCobrancaViewModel(
            ICobrancaRepository repo,
            ICobrancaEmailService emailService,
            IMessageService msg)
        {
            _repo = repo;
            _emailService = emailService;
            _msg = msg;

            Eventos = new ObservableCollection<CobrancaEvento>();

            CopiarPixCommand = new RelayCommand(_ => CopiarPix());
            AbrirBoletoCommand = new RelayCommand(_ => AbrirBoleto());
            AbrirFaturaCommand = new RelayCommand(_ => AbrirFatura());
            EnviarEmailCommand = new AsyncRelayCommand(_ => EnviarEmailAsync());
        }

        public ObservableCollection<CobrancaEvento> Eventos { get; }

        public ICommand CopiarPixCommand { get; }
        public ICommand AbrirBoletoCommand { get; }
        public ICommand AbrirFaturaCommand { get; }
        public ICommand EnviarEmailCommand { get; }

        public Models.Cobranca.Cobranca Cobranca
        {
            get => _cobranca;
            set
            {
                // PedidoVendaTexto is computed from the charge, so it is refreshed only when a
                // different charge instance is assigned.
                if (SetProperty(ref _cobranca, value))
                {
                    OnPropertyChanged(nameof(PedidoVendaTexto));
                }
            }
        }

        /// <summary>
        /// For example, PedidoNumero 42 gives "Pedido #42", while a charge with no order number, or
        /// no charge at all, gives "Avulsa".
        /// </summary>
        public string PedidoVendaTexto =>
            _cobranca?.PedidoNumero.HasValue == true
                ? $"Pedido #{_cobranca.PedidoNumero}"
                : "Avulsa";

        public BitmapImage? PixQrImagem { get => _pixQrImagem; set => SetProperty(ref _pixQrImagem, value); }
        public bool TemPix { get => _temPix; set => SetProperty(ref _temPix, value); }
        public bool TemBoleto { get => _temBoleto; set => SetProperty(ref _temBoleto, value); }
        public bool Carregando { get => _carregando; set => SetProperty(ref _carregando, value); }

        public async Task CarregarAsync(Guid cobrancaId)
        {
            try
            {
                Carregando = true;

                // When no charge is found, Cobranca becomes null and the method returns, so
                // TemPix, TemBoleto, PixQrImagem and Eventos keep whatever an earlier load set.
                Cobranca = (await _repo.BuscarPorId(cobrancaId))!;
                if (Cobranca == null)
                {
                    _msg.ShowError("Cobrança não encontrada.", "Erro");
                    return;
                }

                // TemBoleto depends only on AsaasBankSlipUrl; the invoice link does not affect it.
                TemPix = !string.IsNullOrEmpty(Cobranca.PixQrCode);
                TemBoleto = !string.IsNullOrEmpty(Cobranca.AsaasBankSlipUrl);

                // When the charge has no QR image, PixQrImagem is left unchanged rather than
                // cleared. If decoding fails, it becomes null.
                if (!string.IsNullOrEmpty(Cobranca.PixQrCodeImage))
                {
                    PixQrImagem = DecodificarBase64(Cobranca.PixQrCodeImage);
                }

                // The list is cleared before the events are awaited, so events from a previous
                // charge never mix with the new ones.
                Eventos.Clear();
                var eventos = await _repo.ListarEventos(cobrancaId);
                foreach (var e in eventos)
                    Eventos.Add(e);
            }
            catch (Exception ex)
            {
                _msg.ShowError("Erro ao carregar detalhe: " + ex.Message, "Erro");
            }
            finally
            {
                Carregando = false;
            }
        }

        private void CopiarPix()
        {
            if (string.IsNullOrEmpty(Cobranca?.PixQrCode)) return;
            try
            {
                Clipboard.SetText(Cobranca.PixQrCode);
                _msg.ShowSuccess("Código PIX copiado para a área de transferência.", "Sucesso");
            }
            catch
            {
                _msg.ShowWarning("Não foi possível copiar. Selecione o texto manualmente.", "Aviso");
            }
        }

        private void AbrirBoleto()
        {
            if (string.IsNullOrEmpty(Cobranca?.AsaasBankSlipUrl)) return;
            AbrirUrl(Cobranca.AsaasBankSlipUrl!);
        }

        private void AbrirFatura()
        {
            if (string.IsNullOrEmpty(Cobranca?.AsaasInvoiceUrl)) return;
            AbrirUrl(Cobranca.AsaasInvoiceUrl!);
        }

        private async Task EnviarEmailAsync()
        {
            if (Cobranca == null) return;
            if (string.IsNullOrWhiteSpace(Cobranca.ClienteEmail))
            {
                _msg.ShowWarning("Esta cobrança não tem e-mail do cliente cadastrado.", "Aviso");
                return;
            }

            // Success triggers a full reload below, so the sent-email event and any status change
            // show without reopening the view.
            var ok = await _emailService.EnviarCobrancaAsync(Cobranca, null);
            if (ok)
            {
                _msg.ShowSuccess($"E-mail enviado para {Cobranca.ClienteEmail}.", "Sucesso");
                // Recarrega para mostrar o evento de envio
                await CarregarAsync(Cobranca.Id);
            }
            else
            {
                _msg.ShowError("Falha ao enviar e-mail. Verifique a configuração SMTP.", "Erro");
            }
        }

        private static void AbrirUrl(string url)
        {
            try
            {
                // UseShellExecute = true lets the operating system open the address with its
                // default handler; launch errors are swallowed, so a bad URL does nothing.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch { /* silencioso */ }
        }

        private static BitmapImage? DecodificarBase64(string base64)
        {
            try
            {
                // A data-URI prefix such as "data:image/png;base64," is removed by keeping only
                // the text after the first comma; plain base64 is decoded as is.
                var bytes = Convert.FromBase64String(base64.Contains(',') ? base64.Split(',')[1] : base64);
                var img = new BitmapImage();
                using (var ms = new MemoryStream(bytes))
                {
                    img.BeginInit();
                    // OnLoad reads the whole stream during EndInit, which lets the MemoryStream be
                    // disposed right after. Freeze makes the image immutable, so it can be used
                    // from other threads.
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.StreamSource = ms;
                    img.EndInit();
                    img.Freeze();
                }
                return img;
            }
            catch
            {
                // Invalid base64 or undecodable image bytes return null instead of throwing, and
                // the view then shows no QR image.
                return null;
            }
        }
    }
}
