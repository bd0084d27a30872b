using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ERP.Virtual.Enums;

namespace ERP.Virtual.Models.Cadastros;

/// <summary>
/// Segmento de aplicação da empresa. Controla a visibilidade de módulos
/// específicos na interface.
/// </summary>
public enum SegmentoEmpresa
{
    /// <summary>Empresa de uso geral — módulos genéricos (padrão)</summary>
    Generico = 0,

    /// <summary>Oficina mecânica</summary>
    OficinaMecanica = 1
}
