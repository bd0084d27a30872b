/*
 * Supplies a Microsoft.Extensions.Logging provider whose loggers format each entry as one
 * timestamped line with level, category and message, plus the exception text when there is one.
 * They hand that line to their provider, which appends it under a lock to the current day's file.
 */
using System.IO;
using Microsoft.Extensions.Logging;

namespace ERP.Virtual.Helpers.Logging;

/// <summary>
/// Grava o log em <see cref="AppFolders.Logs"/>, um arquivo por dia (erp_yyyyMMdd.log).
/// Entradas abaixo do nível mínimo são descartadas; falha de escrita nunca derruba o app.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly LogLevel _nivelMinimo;
    /// <summary>
    /// This single lock serialises appends from every logger this provider created, so lines
    /// written from concurrent threads do not interleave.
    /// </summary>
    private readonly object _lock = new();

    public FileLoggerProvider(LogLevel nivelMinimo) => _nivelMinimo = nivelMinimo;

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose() { }

    private void Gravar(string linha)
    {
        try
        {
            // The file name is built on each write, so the first entry after midnight starts the
            // new day's file.
            lock (_lock)
                File.AppendAllText(Path.Combine(AppFolders.Logs, $"erp_{DateTime.Now:yyyyMMdd}.log"), linha);
        }
        catch { /* log nunca é crítico */ }
    }

    private sealed class FileLogger : ILogger
    {
        private readonly FileLoggerProvider _provider;
        private readonly string _categoria;

        public FileLogger(FileLoggerProvider provider, string categoria)
        {
            _provider = provider;
            _categoria = categoria;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// With a minimum of Warning, Information is dropped and Warning and above are written; a
        /// minimum of None disables all output.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel)
            => logLevel != LogLevel.None && logLevel >= _provider._nivelMinimo;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var linha = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{logLevel}] {_categoria}: {formatter(state, exception)}";
            if (exception != null) linha += Environment.NewLine + exception;
            _provider.Gravar(linha + Environment.NewLine);
        }
    }
}
