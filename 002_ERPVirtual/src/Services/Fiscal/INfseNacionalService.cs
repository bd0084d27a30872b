using System.Threading.Tasks;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Fiscal;

namespace ERP.Virtual.Services.Fiscal;

/// <summary>
/// Issues and manages NFS-e on the national service, keyed by access key.
/// </summary>
public interface INfseNacionalService
{
    Task<NfseResult> EmitirAsync(NotaFiscalServico nfse, Empresa empresa);
    Task<NfseResult> CancelarAsync(string chaveAcesso, string motivo, Empresa empresa);
    Task<NfseResult> ConsultarAsync(string chaveAcesso, Empresa empresa);

    /// <summary>
    /// Verifica se o webservice da NFS-e Nacional está online.
    /// </summary>
    Task<NfseResult> ConsultarStatusServicoAsync(Empresa empresa);
}
