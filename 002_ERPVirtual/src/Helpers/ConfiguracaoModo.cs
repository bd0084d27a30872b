using System.IO;
using System.Text.Json;

namespace ERP.Virtual.Helpers;

/// <summary>
/// Modo desta instalação, gravado pelo instalador em modo.json na <see cref="AppFolders.RaizLocal"/>
/// (ex.: { "Modo": "Estacao" }). O ERP só lê; sem arquivo o modo é Indefinido, tratado como servidor.
/// </summary>
public static class ConfiguracaoModo
{
    private sealed class Dados
    {
        public ModoInstalacao Modo { get; set; }
    }

    public static ModoInstalacao Carregar()
    {
        try
        {
            var caminho = Path.Combine(AppFolders.RaizLocal, "modo.json");
            return File.Exists(caminho)
                ? JsonSerializer.Deserialize<Dados>(File.ReadAllText(caminho))?.Modo ?? ModoInstalacao.Indefinido
                : ModoInstalacao.Indefinido;
        }
        catch { return ModoInstalacao.Indefinido; }
    }

    public static bool EhEstacao() => Carregar() == ModoInstalacao.Estacao;
}
