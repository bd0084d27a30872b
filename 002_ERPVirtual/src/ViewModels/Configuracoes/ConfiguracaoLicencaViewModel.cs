/*
 * Declares a parameterless view model that adds nothing to BaseViewModel.
 */
namespace ERP.Virtual.ViewModels.Configuracoes
{
    public class ConfiguracaoLicencaViewModel : BaseViewModel
    {
        public ConfiguracaoLicencaViewModel() { }
    }
}
