/*
 * Reads and writes carrier rows in the PostgreSQL table transportadoras through Npgsql. Each
 * public method opens its own connection from the stored connection string, runs parameterized
 * SQL, and disposes the connection, command and reader when it returns. All reads append a WHERE
 * or ORDER BY suffix to one shared SELECT text, and MapearTransportadora turns each row into a
 * Transportadora. Inserir and Atualizar fill their placeholders through the same
 * AdicionarParametros helper. Deactivation writes the text 'ativo' or 'inativo' to status, while
 * ExcluirFisico deletes the row; PossuiVinculos looks for rows in other tables that point at a
 * carrier.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using Npgsql;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Data;

namespace ERP.Virtual.Repositories.Cadastros
{
    public class TransportadoraRepository : ITransportadoraRepository
    {
        /// <summary>
        /// Holds only the connection string and never an open connection, so no database state is
        /// shared between calls on the same instance.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// The factory is asked for the string once, here; a later change in what the factory
        /// returns is not seen by this instance.
        /// </summary>
        public TransportadoraRepository(IDbConnectionFactory connectionFactory)
        {
            _connectionString = connectionFactory.GetConnectionString();
        }

        /// <summary>
        /// Returns carriers of every company, ordered by codigo; with no rows the result is an
        /// empty list, never null.
        /// </summary>
        public async Task<IEnumerable<Transportadora>> ListarTodos()
        {
            var lista = new List<Transportadora>();
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // The suffix is plain string concatenation, so the SELECT text must end at its FROM
            // clause with no WHERE or ORDER BY of its own.
            using var cmd = new NpgsqlCommand(ObterQuerySelect() + " ORDER BY codigo", conn);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                lista.Add(MapearTransportadora(reader));
            return lista;
        }

        /// <summary>
        /// Unlike ListarTodos, this restricts the rows to one empresa_id and sorts them by
        /// razao_social.
        /// </summary>
        public async Task<IEnumerable<Transportadora>> ListarPorEmpresa(Guid empresaId)
        {
            var lista = new List<Transportadora>();
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = new NpgsqlCommand(ObterQuerySelect() + " WHERE empresa_id = @empresaId ORDER BY razao_social", conn);
            cmd.Parameters.AddWithValue("@empresaId", empresaId);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                lista.Add(MapearTransportadora(reader));
            return lista;
        }

        public async Task<IEnumerable<Transportadora>> ListarAtivas(Guid empresaId)
        {
            var lista = new List<Transportadora>();
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // The literal 'ativo' must match the text AlterarStatus writes. Rows holding 'inativo'
            // or any other status text are left out.
            using var cmd = new NpgsqlCommand(ObterQuerySelect() + " WHERE empresa_id = @empresaId AND status = 'ativo' ORDER BY razao_social", conn);
            cmd.Parameters.AddWithValue("@empresaId", empresaId);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                lista.Add(MapearTransportadora(reader));
            return lista;
        }

        /// <summary>
        /// Only the first row read is mapped. When no row has this id, ReadAsync returns false and
        /// the result is null.
        /// </summary>
        public async Task<Transportadora?> BuscarPorId(Guid id)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = new NpgsqlCommand(ObterQuerySelect() + " WHERE id = @id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            using var reader = await cmd.ExecuteReaderAsync();
            return await reader.ReadAsync() ? MapearTransportadora(reader) : null;
        }

        /// <summary>
        /// Looks a carrier up by the integer codigo, the value Inserir returns for a new row; null
        /// when no row matches.
        /// </summary>
        public async Task<Transportadora?> BuscarPorCodigo(int codigo)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = new NpgsqlCommand(ObterQuerySelect() + " WHERE codigo = @codigo", conn);
            cmd.Parameters.AddWithValue("@codigo", codigo);
            using var reader = await cmd.ExecuteReaderAsync();
            return await reader.ReadAsync() ? MapearTransportadora(reader) : null;
        }

        /// <summary>
        /// The comparison is literal SQL equality on the text passed in. A formatted value and a
        /// digits-only value for the same number are different strings here and do not match each
        /// other.
        /// </summary>
        public async Task<Transportadora?> BuscarPorCnpj(string cnpj)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = new NpgsqlCommand(ObterQuerySelect() + " WHERE cnpj = @cnpj", conn);
            cmd.Parameters.AddWithValue("@cnpj", cnpj);
            using var reader = await cmd.ExecuteReaderAsync();
            return await reader.ReadAsync() ? MapearTransportadora(reader) : null;
        }

        /// <summary>
        /// The column list has no codigo, so the database sets it, and RETURNING hands that value
        /// back as the method's result. created_at is taken from the database clock through NOW().
        /// </summary>
        public async Task<int> Inserir(Transportadora t)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = new NpgsqlCommand(@"
                INSERT INTO transportadoras (
                    id, empresa_id, razao_social, nome_fantasia, cnpj, inscricao_estadual,
                    placa, placa_reboque, tipo_veiculo, uf, municipio,
                    rntrc, antt, modalidade_frete, prazo_entrega_dias,
                    valor_minimo_frete, percentual_frete,
                    cep, logradouro, numero, complemento, bairro,
                    telefone, celular, email, contato, website,
                    status, observacoes, created_at, criado_por
                ) VALUES (
                    @id, @empresa_id, @razao_social, @nome_fantasia, @cnpj, @inscricao_estadual,
                    @placa, @placa_reboque, @tipo_veiculo, @uf, @municipio,
                    @rntrc, @antt, @modalidade_frete, @prazo_entrega,
                    @valor_min_frete, @perc_frete,
                    @cep, @logradouro, @numero, @complemento, @bairro,
                    @telefone, @celular, @email, @contato, @website,
                    @status, @observacoes, NOW(), @criado_por
                )
                RETURNING codigo", conn);

            // When t.Id is Guid.Empty a new Guid is generated for the row but is not written back
            // to t, so the caller learns only the returned codigo.
            AdicionarParametros(cmd, t);
            var result = await cmd.ExecuteScalarAsync();
            // ExecuteScalarAsync returns an object. A boxed int is returned directly; any other
            // numeric type goes through Convert.ToInt32, so a long 42 becomes 42.
            return result is int id ? id : Convert.ToInt32(result);
        }

        /// <summary>
        /// Overwrites every editable column of the row whose id matches and returns true when at
        /// least one row changed. empresa_id, created_at and criado_por are not in the SET list, so
        /// an update never changes them. If t.Id is Guid.Empty, AdicionarParametros sends a fresh
        /// Guid, the WHERE matches nothing, and the result is false.
        /// </summary>
        public async Task<bool> Atualizar(Transportadora t)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = new NpgsqlCommand(@"
                UPDATE transportadoras SET
                    razao_social          = @razao_social,
                    nome_fantasia         = @nome_fantasia,
                    cnpj                  = @cnpj,
                    inscricao_estadual    = @inscricao_estadual,
                    placa                 = @placa,
                    placa_reboque         = @placa_reboque,
                    tipo_veiculo          = @tipo_veiculo,
                    uf                    = @uf,
                    municipio             = @municipio,
                    rntrc                 = @rntrc,
                    antt                  = @antt,
                    modalidade_frete      = @modalidade_frete,
                    prazo_entrega_dias    = @prazo_entrega,
                    valor_minimo_frete    = @valor_min_frete,
                    percentual_frete      = @perc_frete,
                    cep                   = @cep,
                    logradouro            = @logradouro,
                    numero                = @numero,
                    complemento           = @complemento,
                    bairro                = @bairro,
                    telefone              = @telefone,
                    celular               = @celular,
                    email                 = @email,
                    contato               = @contato,
                    website               = @website,
                    status                = @status,
                    observacoes           = @observacoes,
                    updated_at            = NOW(),
                    alterado_por          = @alterado_por
                WHERE id = @id", conn);

            AdicionarParametros(cmd, t);
            // Added here and not in AdicionarParametros because only the UPDATE text has an
            // alterado_por placeholder.
            cmd.Parameters.AddWithValue("@alterado_por", (object?)t.AlteradoPor ?? DBNull.Value);
            return await cmd.ExecuteNonQueryAsync() > 0;
        }

        /// <summary>
        /// Maps true to 'ativo' and false to 'inativo'. updated_at comes from the database clock.
        /// The result is false when no row has this id.
        /// </summary>
        public async Task<bool> AlterarStatus(Guid id, bool ativo)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = new NpgsqlCommand("UPDATE transportadoras SET status = @status, updated_at = NOW() WHERE id = @id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@status", ativo ? "ativo" : "inativo");
            return await cmd.ExecuteNonQueryAsync() > 0;
        }

        /// <summary>
        /// Soft delete: the row stays and only its status becomes 'inativo'. Unlike AlterarStatus,
        /// updated_at is the application's local DateTime.Now sent as a parameter, not the
        /// database's NOW().
        /// </summary>
        public async Task<bool> Excluir(Guid id)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = new NpgsqlCommand("UPDATE transportadoras SET status = 'inativo', updated_at = @updatedAt WHERE id = @id", conn);
            cmd.Parameters.AddWithValue("@updatedAt", DateTime.Now);
            cmd.Parameters.AddWithValue("@id", id);
            return await cmd.ExecuteNonQueryAsync() > 0;
        }

        /// <summary>
        /// Returns true as soon as any of the listed tables has a row pointing at this carrier, so
        /// later tables are not queried once a match is found. Returns false only when every query
        /// found nothing or its table does not exist.
        /// </summary>
        public async Task<bool> PossuiVinculos(Guid id)
        {
            // One connection is opened and reused for every table query in the loop.
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            // Each pair is a table and the expression compared with @id. For clientes the
            // expression is a correlated subquery: it finds the carrier whose codigo, as text,
            // equals clientes.codigo_transportadora with leading zeros removed. For example,
            // '00042' becomes '42', matches codigo 42, and that carrier's id is then compared with
            // @id.
            var tabelas = new[] { ("pedidos_venda", "transportadora_id"), ("notas_fiscais", "transportadora_id"),
                                   ("clientes", "(SELECT t.id FROM transportadoras t WHERE t.codigo::text = LTRIM(clientes.codigo_transportadora, '0'))"),
                                   ("pedidos_compra", "transportadora_id") };
            foreach (var (tabela, coluna) in tabelas)
            {
                // Only a missing table is skipped and the loop moves on to the next table; any
                // other failure propagates and stops the check.
                try
                {
                    // Table and column are inserted from the fixed array above, and only the id
                    // travels as a parameter. LIMIT 1 means the query yields either the value 1 or
                    // no row at all.
                    using var cmd = new NpgsqlCommand($"SELECT 1 FROM {tabela} WHERE {coluna} = @id LIMIT 1", conn);
                    cmd.Parameters.AddWithValue("@id", id);
                    // ExecuteScalarAsync gives null when the query returns no row, so any non-null
                    // result is a reference and ends the method at once.
                    if (await cmd.ExecuteScalarAsync() != null) return true;
                }
                catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UndefinedTable) { /* tabela pode não existir */ }
            }
            return false;
        }

        /// <summary>
        /// Permanently removes the row and returns true when one was deleted. It does not call
        /// PossuiVinculos itself.
        /// </summary>
        public async Task<bool> ExcluirFisico(Guid id)
        {
            using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = new NpgsqlCommand("DELETE FROM transportadoras WHERE id = @id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            return await cmd.ExecuteNonQueryAsync() > 0;
        }

        // ─── HELPERS ───────────────────────────────────────────────────────

        private static string ObterQuerySelect() => @"SELECT id, codigo, empresa_id, razao_social, nome_fantasia, cnpj, inscricao_estadual,
                     placa, placa_reboque, tipo_veiculo, uf, municipio,
                     rntrc, antt, modalidade_frete, prazo_entrega_dias,
                     valor_minimo_frete, percentual_frete,
                     cep, logradouro, numero, complemento, bairro,
                     telefone, celular, email, contato, website,
                     status, observacoes, created_at, updated_at, criado_por, alterado_por
              FROM transportadoras";

        /// <summary>
        /// Supplies every placeholder the INSERT uses, so placeholder names here must match that
        /// SQL text. Optional fields go to the database as DBNull when null. EmpresaId,
        /// RazaoSocial, ModalidadeFrete and Status are passed as they are, with no DBNull
        /// conversion.
        /// </summary>
        private static void AdicionarParametros(NpgsqlCommand cmd, Transportadora t)
        {
            // Replaces an empty id with a new Guid. Because this runs for Atualizar too, an update
            // with an empty id targets a row that cannot exist.
            cmd.Parameters.AddWithValue("@id",                   t.Id == Guid.Empty ? Guid.NewGuid() : t.Id);
            cmd.Parameters.AddWithValue("@empresa_id",           t.EmpresaId);
            cmd.Parameters.AddWithValue("@razao_social",         t.RazaoSocial);
            cmd.Parameters.AddWithValue("@nome_fantasia",        (object?)t.NomeFantasia         ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@cnpj",                 (object?)t.Cnpj                 ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@inscricao_estadual",   (object?)t.InscricaoEstadual    ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@placa",                (object?)t.Placa                ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@placa_reboque",        (object?)t.PlacaReboque         ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@tipo_veiculo",         (object?)t.TipoVeiculo          ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@uf",                   (object?)t.Uf                   ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@municipio",            (object?)t.Municipio            ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@rntrc",                (object?)t.Rntrc                ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@antt",                 (object?)t.Antt                 ?? DBNull.Value);
            // ModalidadeFrete and Status are bound directly, unlike the optional fields around
            // them. Status should hold 'ativo' or 'inativo' so that ListarAtivas and IsAtivo read
            // it as intended.
            cmd.Parameters.AddWithValue("@modalidade_frete",     t.ModalidadeFrete);
            cmd.Parameters.AddWithValue("@prazo_entrega",        (object?)t.PrazoEntregaDias     ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@valor_min_frete",      (object?)t.ValorMinimoFrete     ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@perc_frete",           (object?)t.PercentualFrete      ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@cep",                  (object?)t.Cep                  ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@logradouro",           (object?)t.Logradouro           ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@numero",               (object?)t.Numero               ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@complemento",          (object?)t.Complemento          ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@bairro",               (object?)t.Bairro               ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@telefone",             (object?)t.Telefone             ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@celular",              (object?)t.Celular              ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@email",                (object?)t.Email                ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@contato",              (object?)t.Contato              ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@website",              (object?)t.Website              ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@status",               t.Status);
            cmd.Parameters.AddWithValue("@observacoes",          (object?)t.Observacoes          ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@criado_por",           (object?)t.CriadoPor            ?? DBNull.Value);
        }

        /// <summary>
        /// Columns are looked up by name through GetOrdinal, so the mapping depends on the column
        /// names in ObterQuerySelect, not on their order. id, codigo, empresa_id, razao_social,
        /// modalidade_frete and status are read with no null check, so a NULL in any of them makes
        /// the read throw. A NULL nome_fantasia becomes an empty string, while every other optional
        /// text stays null. IsAtivo is a case-sensitive comparison of status with "ativo":
        /// 'inativo' and 'Ativo' both give false.
        /// </summary>
        private static Transportadora MapearTransportadora(NpgsqlDataReader r) => new Transportadora
        {
            Id                 = r.GetGuid(r.GetOrdinal("id")),
            Codigo             = r.GetInt32(r.GetOrdinal("codigo")),
            EmpresaId          = r.GetGuid(r.GetOrdinal("empresa_id")),
            RazaoSocial        = r.GetString(r.GetOrdinal("razao_social")),
            NomeFantasia       = LerStringOuNulo(r, "nome_fantasia") ?? string.Empty,
            Cnpj               = LerStringOuNulo(r, "cnpj"),
            InscricaoEstadual  = LerStringOuNulo(r, "inscricao_estadual"),
            Placa              = LerStringOuNulo(r, "placa"),
            PlacaReboque       = LerStringOuNulo(r, "placa_reboque"),
            TipoVeiculo        = LerStringOuNulo(r, "tipo_veiculo"),
            Uf                 = LerStringOuNulo(r, "uf"),
            Municipio          = LerStringOuNulo(r, "municipio"),
            Rntrc              = LerStringOuNulo(r, "rntrc"),
            Antt               = LerStringOuNulo(r, "antt"),
            ModalidadeFrete    = r.GetString(r.GetOrdinal("modalidade_frete")),
            PrazoEntregaDias   = r.IsDBNull(r.GetOrdinal("prazo_entrega_dias")) ? null : r.GetInt32(r.GetOrdinal("prazo_entrega_dias")),
            ValorMinimoFrete   = r.IsDBNull(r.GetOrdinal("valor_minimo_frete")) ? null : r.GetDecimal(r.GetOrdinal("valor_minimo_frete")),
            PercentualFrete    = r.IsDBNull(r.GetOrdinal("percentual_frete")) ? null : r.GetDecimal(r.GetOrdinal("percentual_frete")),
            Cep                = LerStringOuNulo(r, "cep"),
            Logradouro         = LerStringOuNulo(r, "logradouro"),
            Numero             = LerStringOuNulo(r, "numero"),
            Complemento        = LerStringOuNulo(r, "complemento"),
            Bairro             = LerStringOuNulo(r, "bairro"),
            Telefone           = LerStringOuNulo(r, "telefone"),
            Celular            = LerStringOuNulo(r, "celular"),
            Email              = LerStringOuNulo(r, "email"),
            Contato            = LerStringOuNulo(r, "contato"),
            Website            = LerStringOuNulo(r, "website"),
            Status             = r.GetString(r.GetOrdinal("status")),
            IsAtivo            = r.GetString(r.GetOrdinal("status")) == "ativo",
            Observacoes        = LerStringOuNulo(r, "observacoes"),
            CreatedAt          = r.IsDBNull(r.GetOrdinal("created_at")) ? null : r.GetDateTime(r.GetOrdinal("created_at")),
            UpdatedAt          = r.IsDBNull(r.GetOrdinal("updated_at")) ? null : r.GetDateTime(r.GetOrdinal("updated_at")),
            CriadoPor          = LerStringOuNulo(r, "criado_por"),
            AlteradoPor        = LerStringOuNulo(r, "alterado_por"),
        };

        /// <summary>
        /// Returns null for a database NULL and the column's string otherwise. The ordinal is
        /// resolved once for the null check and again for the read.
        /// </summary>
        internal static string? LerStringOuNulo(NpgsqlDataReader rd, string col) =>
            rd.IsDBNull(rd.GetOrdinal(col)) ? null : rd.GetString(rd.GetOrdinal(col));
    }
}
