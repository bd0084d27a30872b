/*
 * Installation mode, which System.Text.Json serializes as its member name rather than its number.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace ERP.Virtual.Helpers;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ModoInstalacao
{
    Indefinido,
    Servidor,
    Estacao
}
