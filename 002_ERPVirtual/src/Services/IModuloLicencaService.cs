/*
 * Declares a yes/no check of whether a catalog module name is licensed.
 */
namespace ERP.Virtual.Services;

public interface IModuloLicencaService
{
    bool TemModulo(string moduloCatalogo);
}
