/*
 * Reads and writes delivery routes (rotas_entrega) and their stops (entregas_itens) in PostgreSQL
 * through Npgsql, and lists approved sales orders that are still free to be put on a route. Every
 * public method opens its own connection from the stored connection string, runs a parameterized
 * command and disposes everything before returning. Row readers go through MapRota and MapItem,
 * which look up columns by name. Only Excluir uses a transaction, so it can delete a route
 * together with its stops. No other shared state is kept between calls.
 */
using ERP.Virtual.Data;
using ERP.Virtual.Models.Logistica;
using Npgsql;

namespace ERP.Virtual.Repositories.Logistica;

public class EntregaRotaRepository : IEntregaRotaRepository
{
    /// <summary>
    /// The one piece of instance state: a connection string, read once in the constructor and used
    /// by every method to open a new connection.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// The factory connection serves only to read its connection string and is then disposed. If
    /// the factory returns something other than an NpgsqlConnection, the cast gives null and
    /// _connectionString ends up as an empty string.
    /// </summary>
    public EntregaRotaRepository(IDbConnectionFactory dbFactory)
    {
        var conn = dbFactory.CreateConnection() as NpgsqlConnection;
        _connectionString = conn?.ConnectionString ?? "";
        conn?.Dispose();
    }

    private const string SelectRota = @"
            SELECT id, numero, empresa_id, data_rota, motorista, veiculo, placa,
                   status, total_paradas, distancia_total_km, tempo_estimado_min,
                   ordem_otimizada, peso_total_kg, volume_total, is_otimizada,
                   motivo_cancelamento, data_inicio_real, data_fim_real,
                   observacoes, created_at, updated_at, criado_por, alterado_por
            FROM rotas_entrega";

    private const string SelectItem = @"
            SELECT id, rota_id, pedido_venda_id, pedido_numero, cliente_id, cliente_nome,
                   sequencia, cidade, uf, endereco, bairro, cep, complemento,
                   latitude, longitude, status_entrega, distancia_anterior_km, tempo_anterior_min,
                   peso_kg, volume, telefone_contato, hora_entrega, recebido_por, observacoes, created_at
            FROM entregas_itens";

    public async Task<IEnumerable<RotaEntrega>> ListarPorEmpresa(Guid empresaId, DateTime? dataInicio = null, DateTime? dataFim = null, string? status = null)
    {
        var sql = @"
            SELECT id, numero, empresa_id, data_rota, motorista, veiculo, placa,
                   status, total_paradas, distancia_total_km, tempo_estimado_min,
                   ordem_otimizada, peso_total_kg, volume_total, is_otimizada,
                   motivo_cancelamento, data_inicio_real, data_fim_real,
                   observacoes, created_at, updated_at, criado_por, alterado_por
            FROM rotas_entrega WHERE empresa_id = @empresaId";

        // Both date bounds are inclusive. Each clause is added only when its value exists, so a
        // null bound leaves that side of the range open.
        if (dataInicio.HasValue) sql += " AND data_rota >= @dataInicio";
        if (dataFim.HasValue) sql += " AND data_rota <= @dataFim";
        // A null or empty status means no status filter, not a search for routes whose status is
        // empty.
        if (!string.IsNullOrEmpty(status)) sql += " AND status = @status";
        // Newest routes come first, and among routes on the same date the higher number comes
        // first.
        sql += " ORDER BY data_rota DESC, numero DESC";

        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@empresaId", empresaId);
        // These conditions must mirror the ones that appended the SQL clauses. A placeholder
        // without a bound value, or a value bound for a placeholder that is not in the SQL, would
        // go out of sync with the query text.
        if (dataInicio.HasValue) cmd.Parameters.AddWithValue("@dataInicio", dataInicio.Value);
        if (dataFim.HasValue) cmd.Parameters.AddWithValue("@dataFim", dataFim.Value);
        if (!string.IsNullOrEmpty(status)) cmd.Parameters.AddWithValue("@status", status);

        // Every row is materialized into the list before returning, so the reader and connection
        // are closed by the time the caller enumerates.
        var rotas = new List<RotaEntrega>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            rotas.Add(MapRota(reader));
        return rotas;
    }

    /// <summary>
    /// Looks up one route by primary key and maps the first row, or returns null when no row
    /// matches.
    /// </summary>
    public async Task<RotaEntrega?> BuscarPorId(Guid id)
    {
        var sql = @"
            SELECT id, numero, empresa_id, data_rota, motorista, veiculo, placa,
                   status, total_paradas, distancia_total_km, tempo_estimado_min,
                   ordem_otimizada, peso_total_kg, volume_total, is_otimizada,
                   motivo_cancelamento, data_inicio_real, data_fim_real,
                   observacoes, created_at, updated_at, criado_por, alterado_por
            FROM rotas_entrega WHERE id = @id";

        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", id);
        await using var reader = await cmd.ExecuteReaderAsync();
        return await reader.ReadAsync() ? MapRota(reader) : null;
    }

    /// <summary>
    /// Next route number for a company is the current maximum plus one, with COALESCE turning "no
    /// routes yet" into 0. A company with no routes gets 1, and one whose highest number is 7 gets
    /// 8. Numbering is counted separately for each empresa_id.
    /// </summary>
    public async Task<int> ObterProximoNumero(Guid empresaId)
    {
        var sql = "SELECT COALESCE(MAX(numero), 0) + 1 FROM rotas_entrega WHERE empresa_id = @empresaId";
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@empresaId", empresaId);
        // ExecuteScalar returns the single computed value boxed, and Convert.ToInt32 unboxes it
        // into the int the caller receives.
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }

    public async Task<bool> Inserir(RotaEntrega rota)
    {
        // motivo_cancelamento, data_inicio_real, data_fim_real, created_at, updated_at and
        // alterado_por are not listed, so the insert supplies no value for them. The initial
        // status is taken from the entity as given.
        var sql = @"
                INSERT INTO rotas_entrega (id, numero, empresa_id, data_rota, motorista, veiculo, placa,
                    status, total_paradas, distancia_total_km, tempo_estimado_min, ordem_otimizada,
                    peso_total_kg, volume_total, is_otimizada, observacoes, criado_por)
                VALUES (@id, @numero, @empresaId, @dataRota, @motorista, @veiculo, @placa,
                    @status, @totalParadas, @distanciaKm, @tempoMin, @ordemOtimizada,
                    @pesoKg, @volume, @isOtimizada, @obs, @criadoPor)";

        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", rota.Id);
        cmd.Parameters.AddWithValue("@numero", rota.Numero);
        cmd.Parameters.AddWithValue("@empresaId", rota.EmpresaId);
        cmd.Parameters.AddWithValue("@dataRota", rota.DataRota);
        cmd.Parameters.AddWithValue("@motorista", rota.Motorista);
        cmd.Parameters.AddWithValue("@veiculo", rota.Veiculo);
        // Nullable reference fields are sent as DBNull.Value when null, because AddWithValue needs
        // a non-null object to bind a SQL NULL.
        cmd.Parameters.AddWithValue("@placa", rota.Placa ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@status", rota.Status);
        cmd.Parameters.AddWithValue("@totalParadas", rota.TotalParadas);
        cmd.Parameters.AddWithValue("@distanciaKm", rota.DistanciaTotalKm);
        cmd.Parameters.AddWithValue("@tempoMin", rota.TempoEstimadoMin);
        cmd.Parameters.AddWithValue("@ordemOtimizada", rota.OrdemOtimizada ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@pesoKg", rota.PesoTotalKg);
        cmd.Parameters.AddWithValue("@volume", rota.VolumeTotal);
        cmd.Parameters.AddWithValue("@isOtimizada", rota.IsOtimizada);
        cmd.Parameters.AddWithValue("@obs", rota.Observacoes ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@criadoPor", rota.CriadoPor ?? (object)DBNull.Value);

        var rows = await cmd.ExecuteNonQueryAsync();
        // True when the INSERT reported at least one affected row.
        return rows > 0;
    }

    public async Task<bool> Atualizar(RotaEntrega rota)
    {
        // Rewrites the editable route fields but leaves numero, empresa_id, status,
        // motivo_cancelamento, the real start and end times and criado_por alone. Status changes
        // go through AlterarStatus. updated_at comes from the database clock, not from the entity.
        var sql = @"
                UPDATE rotas_entrega SET
                    data_rota = @dataRota, motorista = @motorista, veiculo = @veiculo, placa = @placa,
                    total_paradas = @totalParadas, distancia_total_km = @distanciaKm,
                    tempo_estimado_min = @tempoMin, ordem_otimizada = @ordemOtimizada,
                    peso_total_kg = @pesoKg, volume_total = @volume, is_otimizada = @isOtimizada,
                    observacoes = @obs, alterado_por = @alteradoPor, updated_at = NOW()
                WHERE id = @id";

        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", rota.Id);
        cmd.Parameters.AddWithValue("@dataRota", rota.DataRota);
        cmd.Parameters.AddWithValue("@motorista", rota.Motorista);
        cmd.Parameters.AddWithValue("@veiculo", rota.Veiculo);
        cmd.Parameters.AddWithValue("@placa", rota.Placa ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@totalParadas", rota.TotalParadas);
        cmd.Parameters.AddWithValue("@distanciaKm", rota.DistanciaTotalKm);
        cmd.Parameters.AddWithValue("@tempoMin", rota.TempoEstimadoMin);
        cmd.Parameters.AddWithValue("@ordemOtimizada", rota.OrdemOtimizada ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@pesoKg", rota.PesoTotalKg);
        cmd.Parameters.AddWithValue("@volume", rota.VolumeTotal);
        cmd.Parameters.AddWithValue("@isOtimizada", rota.IsOtimizada);
        cmd.Parameters.AddWithValue("@obs", rota.Observacoes ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@alteradoPor", rota.AlteradoPor ?? (object)DBNull.Value);

        var rows = await cmd.ExecuteNonQueryAsync();
        // False when no route has the given id, since the UPDATE then affects zero rows.
        return rows > 0;
    }

    /// <summary>
    /// Sets the new status and overwrites motivo_cancelamento and alterado_por on every call, so a
    /// null motivo clears any earlier reason. The status strings are matched exactly and
    /// case-sensitively.
    /// </summary>
    public async Task<bool> AlterarStatus(Guid id, string novoStatus, string? motivo, string? usuario)
    {
        var sql = @"UPDATE rotas_entrega SET status = @status, motivo_cancelamento = @motivo,
                        alterado_por = @usuario, updated_at = NOW()";

        // Entering "em_rota" stamps the real start time with NOW(). Calling it again with the same
        // status moves that timestamp.
        if (novoStatus == "em_rota")
            sql += ", data_inicio_real = NOW()";
        // "concluida" stamps the real end time. Any other status leaves both real timestamps as
        // they were.
        if (novoStatus == "concluida")
            sql += ", data_fim_real = NOW()";

        // WHERE is appended last so the optional SET clauses above land before it.
        sql += " WHERE id = @id";

        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@status", novoStatus);
        cmd.Parameters.AddWithValue("@motivo", motivo ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@usuario", usuario ?? (object)DBNull.Value);
        var rows = await cmd.ExecuteNonQueryAsync();
        return rows > 0;
    }

    /// <summary>
    /// Deletes a route and its stops in one transaction, but only when the route is still
    /// "pendente". If the stops were deleted and the route then turned out not to be deletable, the
    /// rollback brings the stops back.
    /// </summary>
    public async Task<bool> Excluir(Guid id)
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();

        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // Stops are removed first, so no stop row is left referring to a route that has just
            // been deleted.
            await using var cmdItens = new NpgsqlCommand("DELETE FROM entregas_itens WHERE rota_id = @id", conn) { Transaction = tx };
            cmdItens.Parameters.Add(new NpgsqlParameter("@id", id));
            await cmdItens.ExecuteNonQueryAsync();

            // The status condition lives in the SQL itself. A route in any other status, or an
            // unknown id, deletes zero rows here.
            await using var cmdRota = new NpgsqlCommand("DELETE FROM rotas_entrega WHERE id = @id AND status = 'pendente'", conn) { Transaction = tx };
            cmdRota.Parameters.Add(new NpgsqlParameter("@id", id));
            var del = await cmdRota.ExecuteNonQueryAsync();

            // Zero rows means the route is missing or not "pendente". The rollback undoes the stop
            // deletion above, and the caller gets false with nothing changed.
            if (del == 0)
            {
                await tx.RollbackAsync();
                return false;
            }

            await tx.CommitAsync();
            return del > 0;
        }
        catch
        {
            // Any database error also undoes the partial delete before being rethrown to the
            // caller.
            await tx.RollbackAsync();
            throw;
        }
    }

    // ═══════════════ EntregaItem CRUD ═══════════════

    public async Task<IEnumerable<EntregaItem>> ListarItensPorRota(Guid rotaId)
    {
        // Stops come back in their delivery order by sequencia, which is the field AtualizarItem
        // rewrites when a route is reordered.
        var sql = @"
            SELECT id, rota_id, pedido_venda_id, pedido_numero, cliente_id, cliente_nome,
                   sequencia, cidade, uf, endereco, bairro, cep, complemento,
                   latitude, longitude, status_entrega, distancia_anterior_km, tempo_anterior_min,
                   peso_kg, volume, telefone_contato, hora_entrega, recebido_por, observacoes, created_at
            FROM entregas_itens WHERE rota_id = @rotaId ORDER BY sequencia";

        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@rotaId", rotaId);
        var itens = new List<EntregaItem>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            itens.Add(MapItem(reader));
        return itens;
    }

    public async Task<bool> InserirItem(EntregaItem item)
    {
        // hora_entrega and recebido_por are not inserted. They are filled later by
        // AtualizarStatusEntrega.
        var sql = @"
                INSERT INTO entregas_itens (id, rota_id, pedido_venda_id, pedido_numero, cliente_id, cliente_nome,
                    sequencia, cidade, uf, endereco, bairro, cep, complemento,
                    latitude, longitude, status_entrega, distancia_anterior_km, tempo_anterior_min,
                    peso_kg, volume, telefone_contato, observacoes)
                VALUES (@id, @rotaId, @pvId, @pvNum, @cliId, @cliNome,
                    @seq, @cidade, @uf, @end, @bairro, @cep, @comp,
                    @lat, @lon, @status, @distKm, @tempoMin,
                    @peso, @vol, @tel, @obs)";

        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", item.Id);
        cmd.Parameters.AddWithValue("@rotaId", item.RotaId);
        cmd.Parameters.AddWithValue("@pvId", item.PedidoVendaId ?? (object)DBNull.Value);
        // PedidoNumero, ClienteNome, Cidade and Endereco are bound directly with no null check,
        // unlike the optional fields around them.
        cmd.Parameters.AddWithValue("@pvNum", item.PedidoNumero);
        cmd.Parameters.AddWithValue("@cliId", item.ClienteId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@cliNome", item.ClienteNome);
        cmd.Parameters.AddWithValue("@seq", item.Sequencia);
        cmd.Parameters.AddWithValue("@cidade", item.Cidade);
        cmd.Parameters.AddWithValue("@uf", item.Uf ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@end", item.Endereco);
        cmd.Parameters.AddWithValue("@bairro", item.Bairro ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@cep", item.Cep ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@comp", item.Complemento ?? (object)DBNull.Value);
        // Latitude and Longitude are bound as they are, and MapItem reads these columns back as
        // non-nullable doubles.
        cmd.Parameters.AddWithValue("@lat", item.Latitude);
        cmd.Parameters.AddWithValue("@lon", item.Longitude);
        cmd.Parameters.AddWithValue("@status", item.StatusEntrega);
        cmd.Parameters.AddWithValue("@distKm", item.DistanciaAnteriorKm);
        cmd.Parameters.AddWithValue("@tempoMin", item.TempoAnteriorMin);
        cmd.Parameters.AddWithValue("@peso", item.PesoKg);
        cmd.Parameters.AddWithValue("@vol", item.Volume);
        cmd.Parameters.AddWithValue("@tel", item.TelefoneContato ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@obs", item.Observacoes ?? (object)DBNull.Value);

        var rows = await cmd.ExecuteNonQueryAsync();
        return rows > 0;
    }

    public async Task<bool> AtualizarItem(EntregaItem item)
    {
        // Changes only the stop's position, its leg distance and time from the previous stop, and
        // its notes. Address, order link, weight and status are left as stored.
        var sql = @"UPDATE entregas_itens SET sequencia=@seq, distancia_anterior_km=@dist, tempo_anterior_min=@tempo,
                        observacoes=@obs WHERE id=@id";

        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", item.Id);
        cmd.Parameters.AddWithValue("@seq", item.Sequencia);
        cmd.Parameters.AddWithValue("@dist", item.DistanciaAnteriorKm);
        cmd.Parameters.AddWithValue("@tempo", item.TempoAnteriorMin);
        cmd.Parameters.AddWithValue("@obs", item.Observacoes ?? (object)DBNull.Value);
        var rows = await cmd.ExecuteNonQueryAsync();
        return rows > 0;
    }

    /// <summary>
    /// Deletes a single stop by id. Route totals such as total_paradas, distance and weight are not
    /// recalculated by this method.
    /// </summary>
    public async Task<bool> RemoverItem(Guid itemId)
    {
        var sql = "DELETE FROM entregas_itens WHERE id = @id";
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", itemId);
        var rows = await cmd.ExecuteNonQueryAsync();
        return rows > 0;
    }

    public async Task<bool> AtualizarStatusEntrega(Guid itemId, string status, string? recebidoPor, DateTime? horaEntrega)
    {
        // Overwrites status, receiver and delivery time together. A null recebidoPor or
        // horaEntrega clears any value stored before.
        var sql = @"UPDATE entregas_itens SET status_entrega=@status, recebido_por=@receb, hora_entrega=@hora WHERE id=@id";
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", itemId);
        cmd.Parameters.AddWithValue("@status", status);
        cmd.Parameters.AddWithValue("@receb", recebidoPor ?? (object)DBNull.Value);
        // The cast to object? gives DateTime? and DBNull a common type, so the null-coalescing
        // operator can pick between them.
        cmd.Parameters.AddWithValue("@hora", (object?)horaEntrega ?? DBNull.Value);
        var rows = await cmd.ExecuteNonQueryAsync();
        return rows > 0;
    }

    // ═══════════════════════════════════════════════════
    // LISTAR PEDIDOS PENDENTES (aprovados SEM entrega em rota ativa)
    // ═══════════════════════════════════════════════════
    public async Task<IEnumerable<PedidoPendenteEntrega>> ListarPedidosPendentesEntrega(Guid empresaId)
    {
        // Returns the company's "aprovado" sales orders that no stop on a non-cancelled route
        // points to. A route in any status other than "cancelada", including a finished one, keeps
        // its orders off this list. Address fields prefer the order's delivery data: NULLIF turns
        // an empty string into NULL, so COALESCE falls through to the client's value and then to a
        // fixed literal. With entrega_cidade '' and the client's cidade 'Marília', the result is
        // 'Marília'. If both are missing, the literal city is used. The LEFT JOIN keeps orders
        // that have no matching client, with telefone coming back NULL. Orders with a due date
        // come first, earliest first, then by number.
        var sql = @"
                SELECT pv.id AS pedido_id, pv.numero AS pedido_numero,
                       pv.cliente_nome, pv.cliente_id,
                       COALESCE(NULLIF(pv.entrega_cidade,''), c.cidade, 'Votuporanga') AS cidade,
                       COALESCE(NULLIF(pv.entrega_uf,''), c.uf, 'SP') AS uf,
                       COALESCE(NULLIF(pv.entrega_logradouro,''), c.logradouro, '') AS endereco,
                       COALESCE(NULLIF(pv.entrega_bairro,''), c.bairro) AS bairro,
                       COALESCE(NULLIF(pv.entrega_cep,''), c.cep) AS cep,
                       c.telefone, pv.valor_total, pv.data_emissao, pv.data_entrega, pv.peso_bruto AS peso_kg
                FROM pedidos_venda pv
                LEFT JOIN clientes c ON c.id = pv.cliente_id
                WHERE pv.empresa_id = @empresaId
                  AND pv.status = 'aprovado'
                  AND NOT EXISTS (
                      SELECT 1 FROM entregas_itens ei
                      INNER JOIN rotas_entrega re ON re.id = ei.rota_id
                      WHERE ei.pedido_venda_id = pv.id
                        AND re.status NOT IN ('cancelada')
                  )
                ORDER BY pv.data_entrega NULLS LAST, pv.numero";
        await using var conn = new NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@empresaId", empresaId);
        var pedidos = new List<PedidoPendenteEntrega>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // uf and endereco are already defaulted in SQL, so these null checks are a second
            // guard. bairro, cep and telefone stay nullable. A NULL peso_bruto becomes 0 kg.
            pedidos.Add(new PedidoPendenteEntrega
            {
                PedidoId = reader.GetGuid(reader.GetOrdinal("pedido_id")),
                PedidoNumero = reader.GetInt32(reader.GetOrdinal("pedido_numero")),
                ClienteNome = reader.GetString(reader.GetOrdinal("cliente_nome")),
                ClienteId = reader.IsDBNull(reader.GetOrdinal("cliente_id")) ? null : reader.GetGuid(reader.GetOrdinal("cliente_id")),
                Cidade = reader.GetString(reader.GetOrdinal("cidade")),
                Uf = reader.IsDBNull(reader.GetOrdinal("uf")) ? "SP" : reader.GetString(reader.GetOrdinal("uf")),
                Endereco = reader.IsDBNull(reader.GetOrdinal("endereco")) ? "" : reader.GetString(reader.GetOrdinal("endereco")),
                Bairro = reader.IsDBNull(reader.GetOrdinal("bairro")) ? null : reader.GetString(reader.GetOrdinal("bairro")),
                Cep = reader.IsDBNull(reader.GetOrdinal("cep")) ? null : reader.GetString(reader.GetOrdinal("cep")),
                Telefone = reader.IsDBNull(reader.GetOrdinal("telefone")) ? null : reader.GetString(reader.GetOrdinal("telefone")),
                ValorTotal = reader.GetDecimal(reader.GetOrdinal("valor_total")),
                DataPedido = reader.GetDateTime(reader.GetOrdinal("data_emissao")),
                DataEntrega = reader.IsDBNull(reader.GetOrdinal("data_entrega")) ? null : reader.GetDateTime(reader.GetOrdinal("data_entrega")),
                PesoKg = reader.IsDBNull(reader.GetOrdinal("peso_kg")) ? 0 : reader.GetDecimal(reader.GetOrdinal("peso_kg"))
            });
        }
        return pedidos;
    }

    /// <summary>
    /// Columns are found by name through GetOrdinal, so the SELECT's column order does not matter,
    /// but every name read here must appear in the query. Columns read without IsDBNull must be
    /// non-NULL, because GetString, GetInt32 and similar calls throw on a database NULL.
    /// </summary>
    private static RotaEntrega MapRota(NpgsqlDataReader r) => new()
    {
        Id = r.GetGuid(r.GetOrdinal("id")),
        Numero = r.GetInt32(r.GetOrdinal("numero")),
        EmpresaId = r.GetGuid(r.GetOrdinal("empresa_id")),
        DataRota = r.GetDateTime(r.GetOrdinal("data_rota")),
        Motorista = r.GetString(r.GetOrdinal("motorista")),
        Veiculo = r.GetString(r.GetOrdinal("veiculo")),
        Placa = r.IsDBNull(r.GetOrdinal("placa")) ? "" : r.GetString(r.GetOrdinal("placa")),
        Status = r.GetString(r.GetOrdinal("status")),
        TotalParadas = r.GetInt32(r.GetOrdinal("total_paradas")),
        DistanciaTotalKm = r.GetDecimal(r.GetOrdinal("distancia_total_km")),
        TempoEstimadoMin = r.GetInt32(r.GetOrdinal("tempo_estimado_min")),
        OrdemOtimizada = r.IsDBNull(r.GetOrdinal("ordem_otimizada")) ? null : r.GetString(r.GetOrdinal("ordem_otimizada")),
        PesoTotalKg = r.GetDecimal(r.GetOrdinal("peso_total_kg")),
        VolumeTotal = r.GetDecimal(r.GetOrdinal("volume_total")),
        IsOtimizada = r.GetBoolean(r.GetOrdinal("is_otimizada")),
        MotivoCancelamento = r.IsDBNull(r.GetOrdinal("motivo_cancelamento")) ? null : r.GetString(r.GetOrdinal("motivo_cancelamento")),
        DataInicioReal = r.IsDBNull(r.GetOrdinal("data_inicio_real")) ? null : r.GetDateTime(r.GetOrdinal("data_inicio_real")),
        DataFimReal = r.IsDBNull(r.GetOrdinal("data_fim_real")) ? null : r.GetDateTime(r.GetOrdinal("data_fim_real")),
        Observacoes = r.IsDBNull(r.GetOrdinal("observacoes")) ? null : r.GetString(r.GetOrdinal("observacoes")),
        CreatedAt = r.GetDateTime(r.GetOrdinal("created_at")),
        UpdatedAt = r.GetDateTime(r.GetOrdinal("updated_at")),
        CriadoPor = r.IsDBNull(r.GetOrdinal("criado_por")) ? null : r.GetString(r.GetOrdinal("criado_por")),
        AlteradoPor = r.IsDBNull(r.GetOrdinal("alterado_por")) ? null : r.GetString(r.GetOrdinal("alterado_por"))
    };

    /// <summary>
    /// Maps one entregas_itens row by column name. A NULL uf becomes "SP", and latitude and
    /// longitude are read as doubles.
    /// </summary>
    private static EntregaItem MapItem(NpgsqlDataReader r) => new()
    {
        Id = r.GetGuid(r.GetOrdinal("id")),
        RotaId = r.GetGuid(r.GetOrdinal("rota_id")),
        PedidoVendaId = r.IsDBNull(r.GetOrdinal("pedido_venda_id")) ? null : r.GetGuid(r.GetOrdinal("pedido_venda_id")),
        PedidoNumero = r.GetInt32(r.GetOrdinal("pedido_numero")),
        ClienteId = r.IsDBNull(r.GetOrdinal("cliente_id")) ? null : r.GetGuid(r.GetOrdinal("cliente_id")),
        ClienteNome = r.GetString(r.GetOrdinal("cliente_nome")),
        Sequencia = r.GetInt32(r.GetOrdinal("sequencia")),
        Cidade = r.GetString(r.GetOrdinal("cidade")),
        Uf = r.IsDBNull(r.GetOrdinal("uf")) ? "SP" : r.GetString(r.GetOrdinal("uf")),
        Endereco = r.GetString(r.GetOrdinal("endereco")),
        Bairro = r.IsDBNull(r.GetOrdinal("bairro")) ? null : r.GetString(r.GetOrdinal("bairro")),
        Cep = r.IsDBNull(r.GetOrdinal("cep")) ? null : r.GetString(r.GetOrdinal("cep")),
        Complemento = r.IsDBNull(r.GetOrdinal("complemento")) ? null : r.GetString(r.GetOrdinal("complemento")),
        Latitude = r.GetDouble(r.GetOrdinal("latitude")),
        Longitude = r.GetDouble(r.GetOrdinal("longitude")),
        StatusEntrega = r.GetString(r.GetOrdinal("status_entrega")),
        DistanciaAnteriorKm = r.GetDecimal(r.GetOrdinal("distancia_anterior_km")),
        TempoAnteriorMin = r.GetInt32(r.GetOrdinal("tempo_anterior_min")),
        PesoKg = r.GetDecimal(r.GetOrdinal("peso_kg")),
        Volume = r.GetDecimal(r.GetOrdinal("volume")),
        TelefoneContato = r.IsDBNull(r.GetOrdinal("telefone_contato")) ? null : r.GetString(r.GetOrdinal("telefone_contato")),
        HoraEntrega = r.IsDBNull(r.GetOrdinal("hora_entrega")) ? null : r.GetDateTime(r.GetOrdinal("hora_entrega")),
        RecebidoPor = r.IsDBNull(r.GetOrdinal("recebido_por")) ? null : r.GetString(r.GetOrdinal("recebido_por")),
        Observacoes = r.IsDBNull(r.GetOrdinal("observacoes")) ? null : r.GetString(r.GetOrdinal("observacoes")),
        CreatedAt = r.GetDateTime(r.GetOrdinal("created_at"))
    };
}
