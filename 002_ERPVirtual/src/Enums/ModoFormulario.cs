/*
 * The four states a form can be in: list, inclusion, editing and viewing.
 */
namespace ERP.Virtual.Enums;

public enum ModoFormulario
{
    Lista,
    Inclusao,
    Edicao,
    Visualizacao
}
