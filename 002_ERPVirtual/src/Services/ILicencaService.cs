/*
 * Declares license validation, serial activation and trial start, plus state exposed for reading:
 * a valid flag, modules, user limit and expiry warning.
 */
namespace ERP.Virtual.Services;

public interface ILicencaService
{
    Task<LicencaValidacaoResult> ValidarAsync();
    Task<(bool sucesso, string mensagem)> AtivarAsync(string serial);
    Task<TrialCriacaoResult> IniciarTrialAsync(DadosTrialRequest dados);
    bool EstaValida();
    IReadOnlyList<string> ModulosLiberados { get; }
    int? MaxUsuarios { get; }
    string? AvisoVencimento { get; }
    void InvalidarCache();
}
