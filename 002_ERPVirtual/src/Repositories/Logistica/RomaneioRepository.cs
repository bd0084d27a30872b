/*
 * Reads and writes shipping manifests in the romaneios table, and their delivery lines in
 * romaneios_itens, on PostgreSQL through Npgsql. The constructor takes a connection string once
 * from the injected factory. After that, each method opens its own connection, runs one
 * parameterized command and closes it, so no connection or transaction spans two calls. Rows come
 * back through MapRomaneio and MapItem, which look columns up by name, so every SELECT here must
 * list each column they read. Atualizar and Excluir act only on manifests in certain statuses, and
 * AlterarStatus stamps the closing date when a manifest becomes 'expedido'.
 */
namespace ERP.Virtual.Repositories.Logistica;

public class RomaneioRepository : IRomaneioRepository
{
    /// <summary>
    /// Holds only the connection string. Every method builds a new NpgsqlConnection from it, so the
    /// instance keeps no open connection between calls.
    /// </summary>
    private readonly string _connectionString;

    public RomaneioRepository(ERP.Virtual.Data.IDbConnectionFactory dbFactory)
    {
        // One connection is created just to read its connection string and is disposed at once
        // without being opened. If the factory returns anything other than an NpgsqlConnection,
        // the cast gives null and the string is left empty.
        using var conn = dbFactory.CreateConnection() as Npgsql.NpgsqlConnection;
        _connectionString = conn?.ConnectionString ?? "";
    }

    /// <summary>
    /// Column list shared with ListarPorEmpresa, which appends its WHERE and ORDER BY to it.
    /// ObterPorId repeats the same list inline, so a column added here must also be added there and
    /// in MapRomaneio.
    /// </summary>
    private const string SelectRomaneio = @"
            SELECT id, empresa_id, numero, data_expedicao, responsavel_expedicao,
                   veiculo, placa, motorista, transportadora_id, transportadora_nome,
                   modalidade_frete, peso_total_kg, volume_total, total_volumes,
                   status, data_fechamento, observacoes,
                   created_at, updated_at, criado_por, alterado_por
            FROM romaneios";

    public async Task<IEnumerable<ERP.Virtual.Models.Logistica.Romaneio>> ListarPorEmpresa(
        Guid empresaId, string? status = null, DateTime? dataInicio = null,
        DateTime? dataFim = null, string? filtro = null)
    {
        // The company filter is always present. Each optional filter is appended only when its
        // argument is given.
        var sql = SelectRomaneio + " WHERE empresa_id = @empresaId";
        if (!string.IsNullOrEmpty(status) && status != "todos")
            sql += " AND status = @status";
        // dataInicio is used as given, time of day included, and compared with >=. A start of day
        // D at 14:00 therefore drops that day's earlier shipments, unlike the end date, which is
        // widened to the whole day below.
        if (dataInicio.HasValue)
            sql += " AND data_expedicao >= @dataInicio";
        if (dataFim.HasValue)
            sql += " AND data_expedicao < @dataFim";
        // The text filter matches any of three columns. The number is cast to text and compared
        // with LIKE, while driver and carrier names use ILIKE, which ignores case.
        if (!string.IsNullOrWhiteSpace(filtro))
            sql += " AND (CAST(numero AS TEXT) LIKE @filtro OR motorista ILIKE @filtro OR transportadora_nome ILIKE @filtro)";

        // Newest shipping date first. Manifests with the same date are ordered by number, highest
        // first.
        sql += " ORDER BY data_expedicao DESC, numero DESC";

        // A fresh connection is used per call. The reader, command and connection are disposed in
        // reverse order when the method returns.
        await using var conn = new Npgsql.NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new Npgsql.NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@empresaId", empresaId);
        // Each parameter is added under the same test that added its placeholder to the SQL. The
        // two tests must stay in step so that every placeholder has exactly one value.
        if (!string.IsNullOrEmpty(status) && status != "todos") cmd.Parameters.AddWithValue("@status", status);
        if (dataInicio.HasValue) cmd.Parameters.AddWithValue("@dataInicio", dataInicio.Value);
        // The end date is truncated to its day, moved forward one day and compared with <, so the
        // range includes the whole end day and nothing from the following day. For
        // example, an end date of day D at 00:00 becomes D+1 at 00:00.
        if (dataFim.HasValue) cmd.Parameters.AddWithValue("@dataFim", dataFim.Value.Date.AddDays(1));
        // The filter is wrapped in % on both sides, so it matches anywhere in the value. For
        // example, '12' matches manifest numbers 12, 112 and 1203.
        if (!string.IsNullOrWhiteSpace(filtro)) cmd.Parameters.AddWithValue("@filtro", $"%{filtro}%");

        // All rows are read into a list before the connection is disposed, so the returned
        // sequence stays usable afterwards. When nothing matches, the result is an empty list, not
        // null.
        var lista = new List<ERP.Virtual.Models.Logistica.Romaneio>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) lista.Add(MapRomaneio(r));
        return lista;
    }

    public async Task<ERP.Virtual.Models.Logistica.Romaneio?> ObterPorId(Guid id)
    {
        await using var conn = new Npgsql.NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        // Same columns as SelectRomaneio, filtered by primary key only and not by company.
        await using var cmd = new Npgsql.NpgsqlCommand(@"
            SELECT id, empresa_id, numero, data_expedicao, responsavel_expedicao,
                   veiculo, placa, motorista, transportadora_id, transportadora_nome,
                   modalidade_frete, peso_total_kg, volume_total, total_volumes,
                   status, data_fechamento, observacoes,
                   created_at, updated_at, criado_por, alterado_por
            FROM romaneios WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", id);
        await using var r = await cmd.ExecuteReaderAsync();
        // Reads at most one row. An unknown id returns null instead of throwing.
        return await r.ReadAsync() ? MapRomaneio(r) : null;
    }

    public async Task<int> ObterProximoNumero(Guid empresaId)
    {
        // The next number is the company's highest existing number plus one, and COALESCE makes a
        // company with no manifests start at 1. With numbers 1, 2 and 41 present, it returns 42.
        // Numbering is per company, so two companies can each hold number 1.
        var sql = "SELECT COALESCE(MAX(numero), 0) + 1 FROM romaneios WHERE empresa_id = @e";
        await using var conn = new Npgsql.NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new Npgsql.NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@e", empresaId);
        var r = await cmd.ExecuteScalarAsync();
        // Convert.ToInt32 turns the boxed scalar into an int whatever its integer CLR type.
        return Convert.ToInt32(r);
    }

    public async Task Inserir(ERP.Virtual.Models.Logistica.Romaneio rom)
    {
        // Id, number and status come from the caller; nothing here generates them. created_at,
        // updated_at, data_fechamento and alterado_por are not in the column list, so they take
        // whatever the table supplies, while MapRomaneio later reads created_at and updated_at as
        // non-null.
        var sql = @"INSERT INTO romaneios (
                id, empresa_id, numero, data_expedicao, responsavel_expedicao,
                veiculo, placa, motorista, transportadora_id, transportadora_nome,
                modalidade_frete, peso_total_kg, volume_total, total_volumes,
                status, observacoes, criado_por)
            VALUES (
                @id, @empId, @numero, @dtExp, @resp,
                @veiculo, @placa, @motorista, @transpId, @transpNome,
                @modFrete, @pesoKg, @volume, @totVol,
                @status, @obs, @criado)";

        await using var conn = new Npgsql.NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new Npgsql.NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", rom.Id);
        cmd.Parameters.AddWithValue("@empId", rom.EmpresaId);
        cmd.Parameters.AddWithValue("@numero", rom.Numero);
        cmd.Parameters.AddWithValue("@dtExp", rom.DataExpedicao);
        // ADO.NET uses DBNull.Value for SQL NULL, so each nullable property is cast to object and
        // replaced by DBNull.Value when it is null.
        cmd.Parameters.AddWithValue("@resp", (object?)rom.ResponsavelExpedicao ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@veiculo", (object?)rom.Veiculo ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@placa", (object?)rom.Placa ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@motorista", (object?)rom.Motorista ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@transpId", (object?)rom.TransportadoraId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@transpNome", (object?)rom.TransportadoraNome ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@modFrete", rom.ModalidadeFrete);
        cmd.Parameters.AddWithValue("@pesoKg", rom.PesoTotalKg);
        cmd.Parameters.AddWithValue("@volume", rom.VolumeTotal);
        cmd.Parameters.AddWithValue("@totVol", rom.TotalVolumes);
        cmd.Parameters.AddWithValue("@status", rom.Status);
        cmd.Parameters.AddWithValue("@obs", (object?)rom.Observacoes ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@criado", (object?)rom.CriadoPor ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task Atualizar(ERP.Virtual.Models.Logistica.Romaneio rom)
    {
        // Every editable column is rewritten from the object, so a property the caller left null
        // is stored as NULL. Number, company, status and creator are not touched, and updated_at
        // takes the database clock. For a manifest not in 'aberto' or 'conferido', or an unknown
        // id, no row changes. The affected-row count is discarded, so the caller is not told
        // either way.
        var sql = @"UPDATE romaneios SET
                data_expedicao=@dtExp, responsavel_expedicao=@resp,
                veiculo=@veiculo, placa=@placa, motorista=@motorista,
                transportadora_id=@transpId, transportadora_nome=@transpNome,
                modalidade_frete=@modFrete, peso_total_kg=@pesoKg,
                volume_total=@volume, total_volumes=@totVol,
                observacoes=@obs, alterado_por=@alterado, updated_at=NOW()
                WHERE id=@id AND status IN ('aberto','conferido')";

        await using var conn = new Npgsql.NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new Npgsql.NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", rom.Id);
        cmd.Parameters.AddWithValue("@dtExp", rom.DataExpedicao);
        cmd.Parameters.AddWithValue("@resp", (object?)rom.ResponsavelExpedicao ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@veiculo", (object?)rom.Veiculo ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@placa", (object?)rom.Placa ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@motorista", (object?)rom.Motorista ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@transpId", (object?)rom.TransportadoraId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@transpNome", (object?)rom.TransportadoraNome ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@modFrete", rom.ModalidadeFrete);
        cmd.Parameters.AddWithValue("@pesoKg", rom.PesoTotalKg);
        cmd.Parameters.AddWithValue("@volume", rom.VolumeTotal);
        cmd.Parameters.AddWithValue("@totVol", rom.TotalVolumes);
        cmd.Parameters.AddWithValue("@obs", (object?)rom.Observacoes ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@alterado", (object?)rom.AlteradoPor ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task AlterarStatus(Guid id, string status, string? usuario)
    {
        // There is no status check here, so any status can be written over any other. The database
        // clock sets updated_at.
        var sql = "UPDATE romaneios SET status=@s, alterado_por=@u, updated_at=NOW()";
        // Only a change to 'expedido' stamps data_fechamento. Other statuses keep the existing
        // closing date, and setting 'expedido' again replaces it with the current time.
        if (status == "expedido") sql += ", data_fechamento=NOW()";
        sql += " WHERE id=@id";

        await using var conn = new Npgsql.NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new Npgsql.NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@s", status);
        cmd.Parameters.AddWithValue("@u", (object?)usuario ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task InserirItem(ERP.Virtual.Models.Logistica.RomaneioItem item)
    {
        // The sequence number comes from the caller, and ListarItensPorRomaneio orders lines by
        // it. The manifest id is only written here; nothing checks that the manifest exists or
        // what status it has.
        var sql = @"INSERT INTO romaneios_itens (
                id, romaneio_id, sequencia, cliente_id, cliente_nome,
                cidade, uf, endereco, pedido_venda_id, pedido_venda_numero,
                nota_fiscal_id, nota_fiscal_numero,
                quantidade_volumes, peso_kg, volume, conferido, observacoes)
            VALUES (
                @id, @romId, @seq, @cliId, @cliNome,
                @cidade, @uf, @end, @pvId, @pvNum,
                @nfId, @nfNum,
                @qtdVol, @pesoKg, @vol, @conf, @obs)";

        await using var conn = new Npgsql.NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new Npgsql.NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", item.Id);
        cmd.Parameters.AddWithValue("@romId", item.RomaneioId);
        cmd.Parameters.AddWithValue("@seq", item.Sequencia);
        cmd.Parameters.AddWithValue("@cliId", (object?)item.ClienteId ?? DBNull.Value);
        // cliente_nome is passed without the DBNull mapping used for the other optional text
        // columns, and MapItem reads it as non-null.
        cmd.Parameters.AddWithValue("@cliNome", item.ClienteNome);
        cmd.Parameters.AddWithValue("@cidade", (object?)item.Cidade ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@uf", (object?)item.Uf ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@end", (object?)item.Endereco ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@pvId", (object?)item.PedidoVendaId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@pvNum", (object?)item.PedidoVendaNumero ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@nfId", (object?)item.NotaFiscalId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@nfNum", (object?)item.NotaFiscalNumero ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@qtdVol", item.QuantidadeVolumes);
        cmd.Parameters.AddWithValue("@pesoKg", item.PesoKg);
        cmd.Parameters.AddWithValue("@vol", item.Volume);
        cmd.Parameters.AddWithValue("@conf", item.Conferido);
        cmd.Parameters.AddWithValue("@obs", (object?)item.Observacoes ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task RemoverItensPorRomaneio(Guid romaneioId)
    {
        await using var conn = new Npgsql.NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        // Deletes every delivery line of the manifest regardless of the manifest's status. A
        // manifest with no lines, or an unknown id, changes nothing.
        var cmd = new Npgsql.NpgsqlCommand("DELETE FROM romaneios_itens WHERE romaneio_id=@id", conn);
        cmd.Parameters.Add(new Npgsql.NpgsqlParameter("@id", romaneioId));
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task Excluir(Guid id)
    {
        await using var conn = new Npgsql.NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        // Only manifests in 'aberto' or 'cancelado' can be deleted. For other statuses or an
        // unknown id, nothing is removed and no error is raised. Delivery lines go with their
        // manifest through the foreign key's ON DELETE CASCADE.
        var cmd = new Npgsql.NpgsqlCommand("DELETE FROM romaneios WHERE id=@id AND status IN ('aberto','cancelado')", conn);
        cmd.Parameters.Add(new Npgsql.NpgsqlParameter("@id", id));
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<IEnumerable<ERP.Virtual.Models.Logistica.RomaneioItem>> ListarItensPorRomaneio(Guid romaneioId)
    {
        // Lines come back in sequencia order. A manifest with no lines, or an unknown id, gives an
        // empty list.
        var sql = @"SELECT id, romaneio_id, sequencia, cliente_id, cliente_nome,
                cidade, uf, endereco, pedido_venda_id, pedido_venda_numero,
                nota_fiscal_id, nota_fiscal_numero,
                quantidade_volumes, peso_kg, volume, conferido, observacoes, created_at
                FROM romaneios_itens WHERE romaneio_id=@rid ORDER BY sequencia";

        await using var conn = new Npgsql.NpgsqlConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = new Npgsql.NpgsqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@rid", romaneioId);
        var itens = new List<ERP.Virtual.Models.Logistica.RomaneioItem>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) itens.Add(MapItem(r));
        return itens;
    }

    /// <summary>
    /// Maps the current reader row by column name, so column order in the SELECT does not matter.
    /// Nullable columns are checked with IsDBNull first, while the rest are read directly and need
    /// a value in the row.
    /// </summary>
    private static ERP.Virtual.Models.Logistica.Romaneio MapRomaneio(Npgsql.NpgsqlDataReader r)
        => new()
        {
            Id = r.GetGuid(r.GetOrdinal("id")),
            EmpresaId = r.GetGuid(r.GetOrdinal("empresa_id")),
            Numero = r.GetInt32(r.GetOrdinal("numero")),
            DataExpedicao = r.GetDateTime(r.GetOrdinal("data_expedicao")),
            ResponsavelExpedicao = r.IsDBNull(r.GetOrdinal("responsavel_expedicao")) ? null : r.GetString(r.GetOrdinal("responsavel_expedicao")),
            Veiculo = r.IsDBNull(r.GetOrdinal("veiculo")) ? null : r.GetString(r.GetOrdinal("veiculo")),
            Placa = r.IsDBNull(r.GetOrdinal("placa")) ? null : r.GetString(r.GetOrdinal("placa")),
            Motorista = r.IsDBNull(r.GetOrdinal("motorista")) ? null : r.GetString(r.GetOrdinal("motorista")),
            TransportadoraId = r.IsDBNull(r.GetOrdinal("transportadora_id")) ? null : r.GetGuid(r.GetOrdinal("transportadora_id")),
            TransportadoraNome = r.IsDBNull(r.GetOrdinal("transportadora_nome")) ? null : r.GetString(r.GetOrdinal("transportadora_nome")),
            ModalidadeFrete = r.GetString(r.GetOrdinal("modalidade_frete")),
            PesoTotalKg = r.GetDecimal(r.GetOrdinal("peso_total_kg")),
            VolumeTotal = r.GetDecimal(r.GetOrdinal("volume_total")),
            TotalVolumes = r.GetInt32(r.GetOrdinal("total_volumes")),
            Status = r.GetString(r.GetOrdinal("status")),
            DataFechamento = r.IsDBNull(r.GetOrdinal("data_fechamento")) ? null : r.GetDateTime(r.GetOrdinal("data_fechamento")),
            Observacoes = r.IsDBNull(r.GetOrdinal("observacoes")) ? null : r.GetString(r.GetOrdinal("observacoes")),
            CreatedAt = r.GetDateTime(r.GetOrdinal("created_at")),
            UpdatedAt = r.GetDateTime(r.GetOrdinal("updated_at")),
            CriadoPor = r.IsDBNull(r.GetOrdinal("criado_por")) ? null : r.GetString(r.GetOrdinal("criado_por")),
            AlteradoPor = r.IsDBNull(r.GetOrdinal("alterado_por")) ? null : r.GetString(r.GetOrdinal("alterado_por")),
        };

    /// <summary>
    /// Maps one romaneios_itens row the same way as MapRomaneio, with one difference: a NULL uf
    /// becomes "SP" instead of null, so a line stored without a state reads back as SP.
    /// </summary>
    private static ERP.Virtual.Models.Logistica.RomaneioItem MapItem(Npgsql.NpgsqlDataReader r)
        => new()
        {
            Id = r.GetGuid(r.GetOrdinal("id")),
            RomaneioId = r.GetGuid(r.GetOrdinal("romaneio_id")),
            Sequencia = r.GetInt32(r.GetOrdinal("sequencia")),
            ClienteId = r.IsDBNull(r.GetOrdinal("cliente_id")) ? null : r.GetGuid(r.GetOrdinal("cliente_id")),
            ClienteNome = r.GetString(r.GetOrdinal("cliente_nome")),
            Cidade = r.IsDBNull(r.GetOrdinal("cidade")) ? null : r.GetString(r.GetOrdinal("cidade")),
            Uf = r.IsDBNull(r.GetOrdinal("uf")) ? "SP" : r.GetString(r.GetOrdinal("uf")),
            Endereco = r.IsDBNull(r.GetOrdinal("endereco")) ? null : r.GetString(r.GetOrdinal("endereco")),
            PedidoVendaId = r.IsDBNull(r.GetOrdinal("pedido_venda_id")) ? null : r.GetGuid(r.GetOrdinal("pedido_venda_id")),
            PedidoVendaNumero = r.IsDBNull(r.GetOrdinal("pedido_venda_numero")) ? null : r.GetInt32(r.GetOrdinal("pedido_venda_numero")),
            NotaFiscalId = r.IsDBNull(r.GetOrdinal("nota_fiscal_id")) ? null : r.GetGuid(r.GetOrdinal("nota_fiscal_id")),
            NotaFiscalNumero = r.IsDBNull(r.GetOrdinal("nota_fiscal_numero")) ? null : r.GetString(r.GetOrdinal("nota_fiscal_numero")),
            QuantidadeVolumes = r.GetInt32(r.GetOrdinal("quantidade_volumes")),
            PesoKg = r.GetDecimal(r.GetOrdinal("peso_kg")),
            Volume = r.GetDecimal(r.GetOrdinal("volume")),
            Conferido = r.GetBoolean(r.GetOrdinal("conferido")),
            Observacoes = r.IsDBNull(r.GetOrdinal("observacoes")) ? null : r.GetString(r.GetOrdinal("observacoes")),
            CreatedAt = r.GetDateTime(r.GetOrdinal("created_at")),
        };
}
