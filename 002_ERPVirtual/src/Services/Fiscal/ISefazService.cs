using System.Threading.Tasks;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Fiscal;

namespace ERP.Virtual.Services.Fiscal;

/// <summary>
/// NF-e authorization, cancellation and queries with SEFAZ.
/// </summary>
public interface ISefazService
{
    Task<SefazResult> AutorizarAsync(NotaFiscal nf, Empresa empresa);
    Task<SefazResult> CancelarAsync(string chave, string protocolo, string motivo, Empresa empresa);
    Task<SefazResult> ConsultarAsync(string chave, Empresa empresa);
    /// <summary>
    /// Consulta leve do status do serviço SEFAZ (homologacao/producao).
    /// Use para popular indicadores de status no UI.
    /// </summary>
    Task<SefazResult> ConsultarStatusServicoAsync(Empresa empresa);
}
