/*
 * Declares a log contract with synchronous and awaitable forms that take level, category and
 * action as plain strings plus an optional detail, and constant classes holding the level and
 * category values callers pass.
 */
namespace ERP.Virtual.Services.Auditoria;

public interface ILogSistemaService
{
    void Registrar(string nivel, string categoria, string acao, string? detalhe = null);
    Task RegistrarAsync(string nivel, string categoria, string acao, string? detalhe = null);
}

/// <summary>
/// Because the parameters are plain strings, nothing forces callers to use these constants.
/// </summary>
public static class LogNivel
{
    public const string Info = "INFO";
    public const string Warn = "WARN";
    public const string Erro = "ERRO";
}

public static class LogCategoria
{
    public const string Login = "Login";
    public const string Financeiro = "Financeiro";
    public const string Cobranca = "Cobranca";
    public const string Fiscal = "Fiscal";
    public const string Relatorio = "Relatorio";
    public const string Seguranca = "Seguranca";
    public const string Sistema = "Sistema";
}
