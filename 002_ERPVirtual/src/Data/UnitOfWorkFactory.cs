/*
 * Hands each caller a new unit of work around a fresh, still-closed connection from the connection
 * factory.
 */
namespace ERP.Virtual.Data;

public class UnitOfWorkFactory : IUnitOfWorkFactory
{
    private readonly IDbConnectionFactory _dbFactory;

    public UnitOfWorkFactory(IDbConnectionFactory dbFactory) => _dbFactory = dbFactory;

    public IUnitOfWork Create() => new UnitOfWork(_dbFactory.CreateNpgsqlConnection());
}
