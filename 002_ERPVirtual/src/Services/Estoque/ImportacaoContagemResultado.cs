/*
 * Plain result holder with three counters and an error message list that starts empty, so callers
 * can add to it without a null check.
 */
using System.Collections.Generic;

namespace ERP.Virtual.Services.Estoque;

public class ImportacaoContagemResultado
{
    public int Atualizados { get; set; }
    public int Ignorados { get; set; }
    public int Erros { get; set; }
    public List<string> MensagensErro { get; set; } = new();
}
