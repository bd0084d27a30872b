/*
 * Lets a target receive an untyped object parameter, which implementers must cast.
 */
namespace ERP.Virtual.Services;

public interface IParameterReceiver
{
    void ReceiveParameter(object parameter);
}
