/*
 * Holds the SMTP settings used for one send. Port 587 and SSL are the defaults, and
 * DeConfiguracaoSistema copies the fields from the stored system configuration.
 */
using ERP.Virtual.Models.Configuracoes;

namespace ERP.Virtual.Services.Email;

public class ConfiguracaoSmtp
{
    public string Host { get; set; }
    public int Porta { get; set; } = 587;
    public bool UsaSsl { get; set; } = true;
    public string Usuario { get; set; }
    public string Senha { get; set; }
    public string Remetente { get; set; }
    public string NomeRemetente { get; set; }

    /// <summary>
    /// Only the host, user and sender are checked, so a blank password or sender name still counts
    /// as configured.
    /// </summary>
    public bool EstaConfigurado =>
        !string.IsNullOrWhiteSpace(Host) &&
        !string.IsNullOrWhiteSpace(Usuario) &&
        !string.IsNullOrWhiteSpace(Remetente);

    public static ConfiguracaoSmtp DeConfiguracaoSistema(ConfiguracaoSistema cfg) => new()
    {
        Host = cfg.SmtpHost,
        Porta = cfg.SmtpPorta,
        UsaSsl = cfg.SmtpUsaSsl,
        Usuario = cfg.SmtpUsuario,
        Senha = cfg.SmtpSenha,
        Remetente = cfg.SmtpRemetente,
        NomeRemetente = cfg.SmtpNomeRemetente
    };
}
