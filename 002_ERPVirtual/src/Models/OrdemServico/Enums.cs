/*
 * Service order type, status and priority, all with explicit numbers. PrioridadeOs rises from
 * Baixa at 0 to Urgente at 3, so numeric order matches urgency.
 */
namespace ERP.Virtual.Models.OrdemServico;

public enum TipoOrdemServico
{
    AssistenciaTecnica = 0,
    ServicoExterno = 1
}

public enum StatusOrdemServico
{
    Aberta = 0,
    EmAnalise = 1,
    AguardandoAprovacao = 2,
    Aprovada = 3,
    EmExecucao = 4,
    AguardandoPeca = 5,
    Concluida = 6,
    Entregue = 7,
    Faturada = 8,
    Cancelada = 9,
}

public enum PrioridadeOs
{
    Baixa = 0,
    Normal = 1,
    Alta = 2,
    Urgente = 3,
}
