using System.Windows;

namespace ERP.Virtual.Updater;

/// <summary>
/// Ponto de entrada do Updater.
/// </summary>
public partial class App : Application
{
}
