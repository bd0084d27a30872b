/*
 * Stores and reads correction-letter rows in the PostgreSQL table notas_fiscais_cce, keyed to a
 * fiscal note by nota_fiscal_id. The constructor keeps only the connection string from the
 * injected factory. Every method then opens its own connection with it and runs one parameterised
 * command. The connection and command are disposed at the end of the call, so no connection is
 * shared between calls.
 */
using ERP.Virtual.Data;
using Npgsql;

namespace ERP.Virtual.Services.Fiscal;

// ── Repositório CCe ───────────────────────────────────────────────────────────
public class CartaCorrecaoRepository : ICartaCorrecaoRepository
{
    private readonly string _cs;
    public CartaCorrecaoRepository(IDbConnectionFactory dbFactory)
    {
        // The factory's connection is cast to NpgsqlConnection only to read its string and is
        // disposed right away; a factory returning another type throws InvalidCastException here.
        var conn = (NpgsqlConnection)dbFactory.CreateConnection();
        _cs = conn.ConnectionString;
        conn.Dispose();
    }

    public async Task InserirCCe(CartaCorrecaoEntity e)
    {
        await using var conn = new NpgsqlConnection(_cs);
        await conn.OpenAsync();
        await using var cmd  = new NpgsqlCommand(@"
                INSERT INTO notas_fiscais_cce
                    (id, nota_fiscal_id, n_seq_evento, correcao,
                     protocolo_evento, data_evento, status, xml_evento)
                VALUES
                    (@id, @nfId, @nSeq, @corr,
                     @prot, @dt, @status, @xml)", conn);
        cmd.Parameters.AddWithValue("@id",      e.Id);
        cmd.Parameters.AddWithValue("@nfId",    e.NotaFiscalId);
        cmd.Parameters.AddWithValue("@nSeq",    e.NSeqEvento);
        cmd.Parameters.AddWithValue("@corr",    e.Correcao);
        cmd.Parameters.AddWithValue("@prot",    e.ProtocoloEvento);
        cmd.Parameters.AddWithValue("@dt",      e.DataEvento);
        cmd.Parameters.AddWithValue("@status",  e.Status);
        // A null XmlEvento is mapped to DBNull so the column is written as SQL NULL.
        cmd.Parameters.AddWithValue("@xml",     (object?)e.XmlEvento ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns the note's rows in ascending n_seq_evento order, or an empty list when the note has
    /// none; only xml_evento is checked for NULL, and the other columns are read as non-null.
    /// </summary>
    public async Task<IEnumerable<CartaCorrecaoEntity>> ListarPorNota(Guid notaFiscalId)
    {
        var lista = new List<CartaCorrecaoEntity>();
        await using var conn = new NpgsqlConnection(_cs);
        await conn.OpenAsync();
        await using var cmd  = new NpgsqlCommand(@"
                SELECT * FROM notas_fiscais_cce
                WHERE nota_fiscal_id = @nfId
                ORDER BY n_seq_evento", conn);
        cmd.Parameters.AddWithValue("@nfId", notaFiscalId);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            lista.Add(new CartaCorrecaoEntity
            {
                Id              = r.GetGuid(r.GetOrdinal("id")),
                NotaFiscalId    = r.GetGuid(r.GetOrdinal("nota_fiscal_id")),
                NSeqEvento      = r.GetInt32(r.GetOrdinal("n_seq_evento")),
                Correcao        = r.GetString(r.GetOrdinal("correcao")),
                ProtocoloEvento = r.GetString(r.GetOrdinal("protocolo_evento")),
                DataEvento      = r.GetDateTime(r.GetOrdinal("data_evento")),
                Status          = r.GetString(r.GetOrdinal("status")),
                XmlEvento       = r.IsDBNull(r.GetOrdinal("xml_evento")) ? null : r.GetString(r.GetOrdinal("xml_evento"))
            });
        return lista;
    }

    /// <summary>
    /// Computes the next sequence number as the highest stored one plus one. COALESCE turns the
    /// NULL MAX of a note without rows into 0, so the first value is 1, and stored 1, 2, 3 give 4.
    /// </summary>
    public async Task<int> ProximoNSeq(Guid notaFiscalId)
    {
        await using var conn = new NpgsqlConnection(_cs);
        await conn.OpenAsync();
        await using var cmd  = new NpgsqlCommand(@"
                SELECT COALESCE(MAX(n_seq_evento), 0) + 1
                FROM notas_fiscais_cce
                WHERE nota_fiscal_id = @nfId", conn);
        cmd.Parameters.AddWithValue("@nfId", notaFiscalId);
        var r = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(r);
    }
}
