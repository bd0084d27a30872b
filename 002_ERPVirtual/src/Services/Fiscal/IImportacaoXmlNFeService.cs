using System;

namespace ERP.Virtual.Services.Fiscal;

/// <summary>
/// Parseia XMLs de NFe de terceiros (entrada) e extrai cabeçalho,
/// itens com tributação e totais. Não persiste — o caller é responsável
/// por chamar o repositório de Compras.
/// </summary>
public interface IImportacaoXmlNFeService
{
    ImportacaoXmlResult ParsearXml(string xmlContent, Guid empresaId);
}
