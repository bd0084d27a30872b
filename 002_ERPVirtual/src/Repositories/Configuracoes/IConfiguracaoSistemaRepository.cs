/*
 * Reads and saves per-company system settings, with separate calls for the base file folder path.
 */
using ERP.Virtual.Models.Configuracoes;

namespace ERP.Virtual.Repositories.Configuracoes;

public interface IConfiguracaoSistemaRepository
{
    Task<ConfiguracaoSistema?> ObterPorEmpresa(Guid empresaId);
    Task Salvar(ConfiguracaoSistema config);

    Task<string> ObterPastaArquivosBase(Guid empresaId);
    Task SalvarPastaArquivosBase(Guid empresaId, string pasta);
}
