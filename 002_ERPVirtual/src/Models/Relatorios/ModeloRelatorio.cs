/*
 * Shapes a report result as a list of columns, rows keyed by field name, and preformatted summary
 * lines ready to print or export. Each row's dictionary keys are expected to match a
 * ColunaRelatorio.Campo, and the values are stored as object. The parameterless constructors allow
 * initializers, and the others fill every field at once.
 */
namespace ERP.Virtual.Models.Relatorios;

/// <summary>Uma coluna do resultado.</summary>
public class ColunaRelatorio
{
    public string Campo { get; set; } = string.Empty;
    public string Cabecalho { get; set; } = string.Empty;
    public TipoColuna Tipo { get; set; }
    /// <summary>
    /// Passed as 0 by default through the constructor.
    /// </summary>
    public double Largura { get; set; }

    public ColunaRelatorio() { }
    public ColunaRelatorio(string campo, string cabecalho, TipoColuna tipo = TipoColuna.Texto, double largura = 0)
    {
        // All four properties are set together, with Tipo defaulting to Texto.
        Campo = campo; Cabecalho = cabecalho; Tipo = tipo; Largura = largura;
    }
}

/// <summary>Linha de totalização do relatório.</summary>
public class TotalizadorRelatorio
{
    public string Rotulo { get; set; } = string.Empty;
    /// <summary>
    /// Holds already formatted text, so totals are not recomputed from the rows.
    /// </summary>
    public string Valor { get; set; } = string.Empty;
    public bool Destaque { get; set; }

    public TotalizadorRelatorio() { }
    public TotalizadorRelatorio(string rotulo, string valor, bool destaque = false)
    {
        Rotulo = rotulo; Valor = valor; Destaque = destaque;
    }
}

/// <summary>Resultado montado por um relatório — tabela tabular pronta para imprimir/exportar.</summary>
public class ResultadoRelatorio
{
    public string Titulo { get; set; } = string.Empty;
    public string Subtitulo { get; set; } = string.Empty;
    /// <summary>
    /// Set when the result object is created, not when it is printed.
    /// </summary>
    public DateTime GeradoEm { get; set; } = DateTime.Now;
    public List<ColunaRelatorio> Colunas { get; set; } = new();
    /// <summary>Cada linha é um dicionário campo → valor.</summary>
    public List<Dictionary<string, object?>> Linhas { get; set; } = new();
    public List<TotalizadorRelatorio> Totalizadores { get; set; } = new();
    /// <summary>
    /// Both read Linhas on each access, so they follow rows added later.
    /// </summary>
    public int QtdLinhas => Linhas.Count;
    public bool Vazio => Linhas.Count == 0;
}
