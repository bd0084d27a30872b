namespace ERP.Virtual.Data
{
    /// <summary>
    /// Fábrica de Unit-of-Works. Injetada nos comandos que precisam de transação.
    ///
    /// Padrão de uso num comando:
    /// <code>
    /// using var uow = _uowFactory.Create();
    /// await uow.BeginAsync();
    /// try
    /// {
    ///     await CriarOperacao(uow, ...);
    ///     await CriarTransferencia(uow, ...);
    ///     await uow.CommitAsync();
    /// }
    /// catch
    /// {
    ///     await uow.RollbackAsync();
    ///     throw;
    /// }
    /// </code>
    /// </summary>
    public interface IUnitOfWorkFactory
    {
        /// <summary>
        /// Each call returns a new unit of work. The caller owns it, must call BeginAsync before
        /// using it, and disposes it.
        /// </summary>
        IUnitOfWork Create();
    }
}
