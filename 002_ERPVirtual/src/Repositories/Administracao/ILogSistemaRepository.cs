/*
 * A contract for storing LogSistema entries and listing them by optional company, date range,
 * level and text. The result is capped by limite, which defaults to 500.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ERP.Virtual.Models.Auditoria;

namespace ERP.Virtual.Repositories.Administracao;

public interface ILogSistemaRepository
{
    Task Inserir(LogSistema log);
    Task<List<LogSistema>> Listar(Guid? empresaId, DateTime ini, DateTime fim, string? nivel, string? textoBusca, int limite = 500);
}
