/*
 * Stores and reads warehouse records in the armazens table through Dapper, each method opening its
 * own connection from the injected factory and disposing it when done. Reads list a company's
 * warehouses, fetch one by id or by company and code, and check whether a warehouse has stock
 * activity; writes insert, update and hard-delete rows. Codes are per company: ObterProximoCodigo
 * computes the next one from the current maximum, while Inserir leaves codigo out of the insert
 * and reads back whatever the database stored. Snake_case columns are aliased to lowercase names
 * so Dapper's case-insensitive mapping fills the model's properties.
 */
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Estoque;

namespace ERP.Virtual.Repositories.Estoque;

public class ArmazemRepository : IArmazemRepository
{
    /// <summary>
    /// Connection source; every method creates and disposes its own connection, so no connection is
    /// shared between calls.
    /// </summary>
    private readonly IDbConnectionFactory _dbFactory;

    public ArmazemRepository(IDbConnectionFactory dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<IEnumerable<Armazem>> ListarPorEmpresa(Guid empresaId)
    {
        using var conn = _dbFactory.CreateConnection();
        // Returns every warehouse of the company whatever its status, ordered by code; an empty
        // sequence when there are none.
        return await conn.QueryAsync<Armazem>(
            @"SELECT id, codigo, descricao, sigla, empresa_id AS empresaid, tipo,
                         responsavel, telefone, cep, logradouro, numero, complemento,
                         bairro, cidade, uf, observacoes, status,
                         created_at AS createdat, updated_at AS updatedat,
                         criado_por AS criadopor, alterado_por AS alteradopor
                  FROM armazens
                  WHERE empresa_id = @EmpresaId
                  ORDER BY codigo",
            new { EmpresaId = empresaId });
    }

    public async Task<Armazem?> ObterPorId(Guid id)
    {
        using var conn = _dbFactory.CreateConnection();
        // Yields null when no row has the id; unlike ObterPorCodigo it does not filter by status,
        // so inactive warehouses are found too.
        return await conn.QueryFirstOrDefaultAsync<Armazem>(
            @"SELECT id, codigo, descricao, sigla, empresa_id AS empresaid, tipo,
                         responsavel, telefone, cep, logradouro, numero, complemento,
                         bairro, cidade, uf, observacoes, status,
                         created_at AS createdat, updated_at AS updatedat,
                         criado_por AS criadopor, alterado_por AS alteradopor
                  FROM armazens
                  WHERE id = @Id",
            new { Id = id });
    }

    public async Task<Armazem?> ObterPorCodigo(Guid empresaId, int codigo)
    {
        using var conn = _dbFactory.CreateConnection();
        // Only active warehouses match, so the code of an inactive warehouse returns null even
        // though the row exists.
        return await conn.QueryFirstOrDefaultAsync<Armazem>(
            @"SELECT id, codigo, descricao, sigla, empresa_id AS empresaid, tipo,
                         responsavel, telefone, cep, logradouro, numero, complemento,
                         bairro, cidade, uf, observacoes, status,
                         created_at AS createdat, updated_at AS updatedat,
                         criado_por AS criadopor, alterado_por AS alteradopor
                  FROM armazens
                  WHERE empresa_id = @EmpresaId AND codigo = @Codigo AND status = 'ativo'",
            new { EmpresaId = empresaId, Codigo = codigo });
    }

    public async Task<int> ObterProximoCodigo(Guid empresaId)
    {
        using var conn = _dbFactory.CreateConnection();
        // MAX over no rows gives SQL NULL, which arrives here as a null int?.
        var ultimo = await conn.ExecuteScalarAsync<int?>(
            "SELECT MAX(codigo) FROM armazens WHERE empresa_id = @EmpresaId",
            new { EmpresaId = empresaId });
        // Example: existing codes 1, 2 and 7 give 7 + 1 = 8; a company with no warehouses gives 0
        // + 1 = 1. Gaps below the maximum are not reused.
        return (ultimo ?? 0) + 1;
    }

    public async Task Inserir(Armazem a)
    {
        using var conn = _dbFactory.CreateConnection();
        // codigo is left out of the column list, so its value comes from the database side; Status
        // is sent as text and cast to the status_registro type.
        await conn.ExecuteAsync(
            @"INSERT INTO armazens
                    (id, descricao, sigla, empresa_id, tipo,
                     responsavel, telefone, cep, logradouro, numero, complemento,
                     bairro, cidade, uf, observacoes, status, criado_por)
                  VALUES
                    (@Id, @Descricao, @Sigla, @EmpresaId, @Tipo,
                     @Responsavel, @Telefone, @Cep, @Logradouro, @Numero, @Complemento,
                     @Bairro, @Cidade, @Uf, @Observacoes, @Status::status_registro, @CriadoPor)",
            new
            {
                a.Id, a.Descricao, a.Sigla, a.EmpresaId, a.Tipo,
                a.Responsavel, a.Telefone, a.Cep, a.Logradouro, a.Numero, a.Complemento,
                a.Bairro, a.Cidade, a.Uf, a.Observacoes, a.Status, a.CriadoPor
            });
        // Reads the stored code back by id and writes it into the passed object, so the caller
        // sees the code once Inserir returns.
        a.Codigo = await conn.ExecuteScalarAsync<int>(
            "SELECT codigo FROM armazens WHERE id = @Id", new { a.Id });
    }

    public async Task Atualizar(Armazem a)
    {
        using var conn = _dbFactory.CreateConnection();
        // id, codigo, empresa_id and criado_por are not in the SET list, so an update never moves
        // a warehouse to another company or changes its code.
        await conn.ExecuteAsync(
            @"UPDATE armazens SET
                    descricao = @Descricao, sigla = @Sigla, tipo = @Tipo,
                    responsavel = @Responsavel, telefone = @Telefone,
                    cep = @Cep, logradouro = @Logradouro, numero = @Numero,
                    complemento = @Complemento, bairro = @Bairro, cidade = @Cidade, uf = @Uf,
                    observacoes = @Observacoes, status = @Status::status_registro, alterado_por = @AlteradoPor
                  WHERE id = @Id",
            new
            {
                a.Id, a.Descricao, a.Sigla, a.Tipo,
                a.Responsavel, a.Telefone, a.Cep, a.Logradouro, a.Numero, a.Complemento,
                a.Bairro, a.Cidade, a.Uf, a.Observacoes, a.Status, a.AlteradoPor
            });
    }

    public async Task Excluir(Guid id)
    {
        using var conn = _dbFactory.CreateConnection();
        // Removes the row outright rather than marking it inactive; PossuiMovimentacao can be
        // checked first.
        await conn.ExecuteAsync("DELETE FROM armazens WHERE id = @Id", new { Id = id });
    }

    public async Task<bool> PossuiMovimentacao(Guid armazemId)
    {
        using var conn = _dbFactory.CreateConnection();
        // True when any stock movement references the warehouse or any balance row for it has a
        // non-zero quantity; balance rows at zero do not count. EXISTS needs only one row from
        // either branch.
        return await conn.ExecuteScalarAsync<bool>(
            @"SELECT EXISTS(
                    SELECT 1 FROM estoque_movimentos WHERE armazem_id = @Id
                    UNION ALL
                    SELECT 1 FROM estoque_saldos WHERE armazem_id = @Id AND quantidade <> 0
                  )",
            new { Id = armazemId });
    }
}
