/*
 * The outcome of a send: a success flag and the error text.
 */
namespace ERP.Virtual.Services.Email;

public class EmailEnvioResultado
{
    public bool Sucesso { get; set; }
    public string MensagemErro { get; set; }
}
