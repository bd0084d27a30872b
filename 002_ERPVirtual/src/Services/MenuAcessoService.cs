/*
 * Records which menu modules a user opens in a menu_acessos table and reads them back as that
 * user's most-used and most-recent modules. Every method first asks information_schema whether the
 * table exists; the writer creates it with its indexes when absent, while the readers return an
 * empty list instead. Each method swallows any exception, so a database failure never reaches the
 * caller: writing does nothing and reading yields an empty list. Each call opens its own
 * connection from the factory and disposes it when the method ends.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Models;

namespace ERP.Virtual.Services;

public class MenuAcessoService : IMenuAcessoService
{
    private readonly IDbConnectionFactory _dbFactory;

    public MenuAcessoService(IDbConnectionFactory dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Inserts one row per call, with id and acessado_em filled by column defaults, then deletes
    /// rows older than 60 days before the current date for all users, not only this one, so the
    /// table is pruned on every write.
    /// </summary>
    public async Task RegistrarAcessoAsync(Guid usuarioId, string moduloNome, string? moduloIcone, string? moduloComando)
    {
        try
        {
            using var conn = _dbFactory.CreateConnection();
            
            // Criar tabela se não existir
            var tableExists = await conn.ExecuteScalarAsync<bool>(
                "SELECT EXISTS(SELECT 1 FROM information_schema.tables WHERE table_name = 'menu_acessos')");
            
            // The DDL also uses IF NOT EXISTS, so a table created between the check and this
            // statement does not make it fail.
            if (!tableExists)
            {
                await conn.ExecuteAsync(@"
                        CREATE TABLE IF NOT EXISTS menu_acessos (
                            id              UUID PRIMARY KEY DEFAULT gen_random_uuid(),
                            usuario_id      UUID NOT NULL,
                            modulo_nome     VARCHAR(100) NOT NULL,
                            modulo_icone    VARCHAR(50),
                            modulo_comando  VARCHAR(100),
                            acessado_em     TIMESTAMP DEFAULT CURRENT_TIMESTAMP
                        );
                        CREATE INDEX IF NOT EXISTS idx_menu_acessos_usuario ON menu_acessos(usuario_id);
                        CREATE INDEX IF NOT EXISTS idx_menu_acessos_data ON menu_acessos(acessado_em DESC);
                    ");
            }

            // Registrar acesso
            await conn.ExecuteAsync(@"
                    INSERT INTO menu_acessos (usuario_id, modulo_nome, modulo_icone, modulo_comando)
                    VALUES (@UsuarioId, @ModuloNome, @ModuloIcone, @ModuloComando)",
                new { UsuarioId = usuarioId, ModuloNome = moduloNome, ModuloIcone = moduloIcone, ModuloComando = moduloComando });

            // Limpeza: manter apenas últimos 60 dias
            await conn.ExecuteAsync(@"
                    DELETE FROM menu_acessos 
                    WHERE acessado_em < CURRENT_DATE - INTERVAL '60 days'");
        }
        catch (Exception)
        {
            // Falha silenciosa - não bloquear navegação
        }
    }

    /// <summary>
    /// Groups the user's accesses of the last 30 days by name, icon and command together, so one
    /// module recorded with two different icons counts as two entries. Rows are ranked by count,
    /// with ties broken by the latest access, then cut to limite rows. For example, a module opened
    /// 4 times ranks above one opened 3 times even if the latter was used more recently. Rows
    /// between 30 and 60 days old are kept by the cleanup but ignored here.
    /// </summary>
    public async Task<IEnumerable<MenuAcesso>> ObterMaisAcessadosAsync(Guid usuarioId, int limite = 5)
    {
        try
        {
            using var conn = _dbFactory.CreateConnection();

            // Verifica se a tabela existe antes de consultar
            var tableExists = await conn.ExecuteScalarAsync<bool>(
                "SELECT EXISTS(SELECT 1 FROM information_schema.tables WHERE table_name = 'menu_acessos')");
            
            if (!tableExists)
                return new List<MenuAcesso>();

            var sql = @"
                    SELECT 
                        modulo_nome AS ModuloNome,
                        modulo_icone AS ModuloIcone,
                        modulo_comando AS ModuloComando,
                        COUNT(*) AS TotalAcessos,
                        MAX(acessado_em) AS AcessadoEm
                    FROM menu_acessos
                    WHERE usuario_id = @UsuarioId
                      AND acessado_em >= CURRENT_DATE - INTERVAL '30 days'
                    GROUP BY modulo_nome, modulo_icone, modulo_comando
                    ORDER BY TotalAcessos DESC, AcessadoEm DESC
                    LIMIT @Limite";

            // The aliases match MenuAcesso property names so Dapper can map them; AcessadoEm holds
            // the latest access in each group.
            return await conn.QueryAsync<MenuAcesso>(sql, new { UsuarioId = usuarioId, Limite = limite });
        }
        catch
        {
            // Any failure, including a missing table raced away or a connection error, yields an
            // empty list rather than an exception.
            return new List<MenuAcesso>();
        }
    }

    /// <summary>
    /// Returns up to limite distinct module names, each with its newest access, chosen by recency
    /// and then listed alphabetically. There is no date window, so it sees everything the 60-day
    /// cleanup has kept. For example, if A was last opened at 10:00, B at 11:00 and C at 12:00,
    /// limite 2 picks C and B and returns them as B, C.
    /// </summary>
    public async Task<IEnumerable<MenuAcesso>> ObterUltimosAcessadosAsync(Guid usuarioId, int limite = 5)
    {
        try
        {
            using var conn = _dbFactory.CreateConnection();
            
            // Verifica se a tabela existe antes de consultar
            var tableExists = await conn.ExecuteScalarAsync<bool>(
                "SELECT EXISTS(SELECT 1 FROM information_schema.tables WHERE table_name = 'menu_acessos')");
            
            if (!tableExists)
                return new List<MenuAcesso>();
            
            // DISTINCT ON needs modulo_nome first in ORDER BY, so the middle query re-sorts the
            // rows newest first before LIMIT is applied, and the outer one lists them by name.
            var sql = @"
                    SELECT * FROM (
                    SELECT * FROM (
                    SELECT DISTINCT ON (modulo_nome)
                        modulo_nome AS ModuloNome,
                        modulo_icone AS ModuloIcone,
                        modulo_comando AS ModuloComando,
                        acessado_em AS AcessadoEm
                    FROM menu_acessos
                    WHERE usuario_id = @UsuarioId
                    ORDER BY modulo_nome, acessado_em DESC
                    ) ultimos
                    ORDER BY AcessadoEm DESC
                    LIMIT @Limite
                    ) recentes
                    ORDER BY ModuloNome";
            
            return await conn.QueryAsync<MenuAcesso>(sql, new { UsuarioId = usuarioId, Limite = limite });
        }
        catch
        {
            // As in ObterMaisAcessadosAsync, errors become an empty list so the menu can still
            // render.
            return new List<MenuAcesso>();
        }
    }
}
