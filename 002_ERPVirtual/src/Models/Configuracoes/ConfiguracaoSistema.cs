namespace ERP.Virtual.Models.Configuracoes;

public class ConfiguracaoSistema
{
    // ── Identificação ──────────────────────────────────────────────────────
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid EmpresaId { get; set; }

    // ── Configuração SMTP ──────────────────────────────────────────────────
    public string? SmtpHost { get; set; }
    public int SmtpPorta { get; set; } = 587;
    public bool SmtpUsaSsl { get; set; } = true;
    public string? SmtpUsuario { get; set; }
    public string? SmtpSenha { get; set; }
    public string? SmtpRemetente { get; set; }
    public string? SmtpNomeRemetente { get; set; }

    // ── E-mail de NF-e ────────────────────────────────────────────────────
    public string? NfeCorpoEmail { get; set; }
    /// <summary>
    /// Placeholders {numero} and {empresa} are left literal here; substitution happens elsewhere.
    /// </summary>
    public string NfeAssunto { get; set; } = "NF-e {numero} — {empresa}";

    // ── Alertas no sistema ─────────────────────────────────────────────────
    /// <summary>
    /// Periodicidade do lembrete "Enviar XMLs para Contador" (0=desativado, 5=⭐ padrão, até 15 dias).
    /// Pergunta exibida no login/acesso apenas após superar esse intervalo.
    /// </summary>
    public int AlertaVencimentoDias { get; set; } = 5;
    public bool AlertaEstoqueMinimo { get; set; } = true;

    /// <summary>Pasta raiz onde o ERP abre Configuração de XML de contador, E-mails e Clientes/anexos.</summary>
    public string? PastaArquivosBase { get; set; }

    // ── Segurança / Sessão ─────────────────────────────────────────────────
    public bool MenuFixo { get; set; }
    public int LogoutInativiadadMin { get; set; }

    // ── Outros ────────────────────────────────────────────────────────────
    public bool AbrirPdfAutomaticamente { get; set; } = true;

    public DateTime? CriadoEm { get; set; }
    public DateTime? AtualizadoEm { get; set; }

    // ── Helpers ────────────────────────────────────────────────────────────
    public bool SmtpConfigurado =>
        !string.IsNullOrWhiteSpace(SmtpHost) &&
        !string.IsNullOrWhiteSpace(SmtpUsuario) &&
        !string.IsNullOrWhiteSpace(SmtpRemetente);
}
