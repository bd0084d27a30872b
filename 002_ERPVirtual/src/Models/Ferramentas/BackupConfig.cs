/*
 * Holds one company's automatic-backup settings: whether backups are enabled, how often they run,
 * the hour and weekday they run on, a retention value, a destination and the time of the last run.
 * New settings default to daily, hour 2, weekday 1 and retention 7.
 */
using System;

namespace ERP.Virtual.Models.Ferramentas;

/// <summary>
/// Configuração de backup automático por empresa.
/// </summary>
public class BackupConfig
{
    public int Id { get; set; }
    public Guid EmpresaId { get; set; }
    public bool Habilitado { get; set; }
    public string Frequencia { get; set; } = "diario";
    public int HoraAgendamento { get; set; } = 2;
    public int DiaSemana { get; set; } = 1;
    public int Retencao { get; set; } = 7;
    public string? Destino { get; set; }
    public DateTime? UltimaExecucao { get; set; }
}
