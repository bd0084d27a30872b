using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Fiscal.Sped;

namespace ERP.Virtual.Services.Fiscal;

/// <summary>
/// Avalia a obrigatoriedade da entrega do SPED Fiscal (EFD ICMS/IPI) por empresa.
/// </summary>
public interface ISpedObrigatoriedadeService
{
    /// <summary>
    /// Tells whether the company must file SPED Fiscal.
    /// </summary>
    ObrigatoriedadeSpedResultado Avaliar(Empresa empresa);
}
