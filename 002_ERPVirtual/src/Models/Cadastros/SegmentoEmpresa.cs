using System;

namespace ERP.Virtual.Models.Cadastros
{
    /// <summary>
    /// Segmento de atuação da empresa.
    /// </summary>
    public enum SegmentoEmpresa
    {
        /// <summary>Sem template — empresa configura as categorias manualmente.</summary>
        Generico,

        /// <summary>Oficina mecânica.</summary>
        OficinaMecanica
    }

    /// <summary>
    /// Helpers de conversão do enum SegmentoEmpresa para/de string do banco e humanização.
    /// </summary>
    public static class SegmentoEmpresaExtensions
    {
        /// <summary>Devolve a string que vai para o banco.</summary>
        public static string ParaBanco(this SegmentoEmpresa segmento)
        {
            // Values stored in the database; renaming one breaks reading of existing rows, since
            // Parse matches these exact strings.
            return segmento switch
            {
                SegmentoEmpresa.Generico        => "generico",
                SegmentoEmpresa.OficinaMecanica => "oficina_mecanica",
                _ => throw new ArgumentOutOfRangeException(nameof(segmento))
            };
        }

        /// <summary>Interpreta a string vinda do banco (ou null/desconhecida → Generico).</summary>
        public static SegmentoEmpresa Parse(string valor)
        {
            // Case and surrounding spaces are ignored; null, empty or any unknown value yields
            // Generico instead of throwing, unlike ParaBanco and Descricao.
            return valor?.Trim().ToLowerInvariant() switch
            {
                "oficina_mecanica" => SegmentoEmpresa.OficinaMecanica,
                _ => SegmentoEmpresa.Generico
            };
        }

        /// <summary>Texto humano do segmento.</summary>
        public static string Descricao(this SegmentoEmpresa segmento)
        {
            // Throws for values outside the enum, e.g. a cast integer, so every new member needs a
            // case here and in ParaBanco.
            return segmento switch
            {
                SegmentoEmpresa.Generico        => "Genérico",
                SegmentoEmpresa.OficinaMecanica => "Oficina Mecânica",
                _ => throw new ArgumentOutOfRangeException(nameof(segmento))
            };
        }
    }
}
