/*
 * Enumerations for report category, default period and column data type, each member with an
 * explicit number.
 */
namespace ERP.Virtual.Models.Relatorios;

public enum CategoriaRelatorio
{
    Comercial = 0,
    Financeiro = 1,
    Estoque = 2,
    FiscalCompras = 3,
}

public enum PeriodoPadraoRelatorio
{
    UltimoMes = 0,
    Proximos90Dias = 1,
}

public enum TipoColuna
{
    Texto = 0,
    Numero = 1,
    Moeda = 2,
    Data = 3,
    DataHora = 4,
    Percentual = 5,
    Inteiro = 6,
}
