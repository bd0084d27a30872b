/*
 * Loads and saves one dashboard layout per company in dashboard_config, using a new connection for
 * each call. Saving is an upsert keyed on empresa_id, so the first save inserts the row and later
 * saves overwrite preset, cards_json and the update stamp.
 */
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models.Dashboard;

namespace ERP.Virtual.Repositories.Dashboard;

public class DashboardConfigRepository : IDashboardConfigRepository
{
    private readonly IDbConnectionFactory _dbFactory;

    public DashboardConfigRepository(IDbConnectionFactory dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<DashboardConfig?> BuscarPorEmpresa(Guid empresaId)
    {
        var conn = _dbFactory.CreateConnection();
        try
        {
            // Returns null when the company has no saved layout yet, so the caller needs its own
            // fallback.
            return await conn.QueryFirstOrDefaultAsync<DashboardConfig>(
                @"SELECT id, empresa_id AS EmpresaId, preset,
                         cards_json AS CardsJson,
                         atualizado_em AS AtualizadoEm,
                         atualizado_por AS AtualizadoPor
                    FROM dashboard_config
                   WHERE empresa_id = @EmpresaId",
                new { EmpresaId = empresaId });
        }
        finally { conn?.Dispose(); }
    }

    public async Task Salvar(DashboardConfig config)
    {
        var conn = _dbFactory.CreateConnection();
        try
        {
            // The id column is not supplied, so a first insert relies on the table to fill it. ON
            // CONFLICT (empresa_id) needs a unique constraint or index on that column in
            // PostgreSQL. The author is the logged-in user's name, or null when App.UsuarioLogado
            // is null.
            await conn.ExecuteAsync(
                @"INSERT INTO dashboard_config
                    (empresa_id, preset, cards_json, atualizado_em, atualizado_por)
                  VALUES
                    (@EmpresaId, @Preset, @CardsJson, NOW(), @AtualizadoPor)
                  ON CONFLICT (empresa_id) DO UPDATE SET
                    preset         = EXCLUDED.preset,
                    cards_json     = EXCLUDED.cards_json,
                    atualizado_em  = NOW(),
                    atualizado_por = EXCLUDED.atualizado_por",
                new
                {
                    config.EmpresaId,
                    config.Preset,
                    config.CardsJson,
                    AtualizadoPor = App.UsuarioLogado?.Nome
                });
        }
        finally { conn?.Dispose(); }
    }
}
