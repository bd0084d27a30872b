/*
 * Keeps image attachments for a receivable. InserirAsync checks the source's extension and
 * existence, copies the file through AppFolders, then inserts a row and writes the generated id
 * back onto the returned object. ListarAsync reads the rows newest first, and ExcluirAsync removes
 * the stored file before deleting the row. Each method opens and disposes its own connection from
 * the factory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Dapper;
using ERP.Virtual.Data;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Financeiro;

namespace ERP.Virtual.Services.Financeiro;

public class CobrancaAnexoService : ICobrancaAnexoService
{
    private readonly IDbConnectionFactory _dbf;

    public CobrancaAnexoService(IDbConnectionFactory dbf) => _dbf = dbf;

    /// <summary>
    /// Only .jpg, .jpeg and .png pass; the set ignores case, and InserirAsync also lowercases the
    /// extension before the lookup.
    /// </summary>
    private static readonly HashSet<string> _extensoesPermitidas =
        new(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png" };

    /// <summary>
    /// Returns an empty sequence when the receivable has no rows; the column aliases map snake_case
    /// columns onto the model's properties.
    /// </summary>
    public async Task<IEnumerable<CobrancaAnexo>> ListarAsync(Guid contaReceberId)
    {
        using var db = _dbf.CreateConnection();
        return await db.QueryAsync<CobrancaAnexo>(
            """
            SELECT id               AS Id,
                   conta_receber_id AS ContaReceberId,
                   nome_arquivo     AS NomeArquivo,
                   nome_original    AS NomeOriginal,
                   descricao        AS Descricao,
                   criado_em        AS CriadoEm,
                   criado_por       AS CriadoPor
              FROM cobranca_anexo
             WHERE conta_receber_id = @ContaReceberId
             ORDER BY criado_em DESC
            """, new { ContaReceberId = contaReceberId }).ConfigureAwait(false);
    }

    /// <summary>
    /// The extension is checked before existence, so a file with a wrong extension throws
    /// InvalidOperationException even when the file is missing.
    /// </summary>
    public async Task<CobrancaAnexo> InserirAsync(Guid contaReceberId, string sourcePath, string descricao, string criadoPor)
    {
        var extensao = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (!_extensoesPermitidas.Contains(extensao))
            throw new InvalidOperationException("Apenas imagens JPG e PNG sao aceitas como anexo.");

        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("Arquivo de origem nao encontrado.", sourcePath);

        // NomeOriginal keeps the source file name, while NomeArquivo is the name returned by the
        // copy; ExcluirAsync later passes NomeArquivo to GetCobrancaAnexoPath.
        var nomeOriginal = Path.GetFileName(sourcePath);
        var nomeArquivo  = AppFolders.CopiarAnexoCobranca(sourcePath, contaReceberId);

        // CriadoEm is set only on the returned object; the INSERT does not write criado_em.
        var anexo = new CobrancaAnexo
        {
            ContaReceberId = contaReceberId,
            NomeArquivo    = nomeArquivo,
            NomeOriginal   = nomeOriginal,
            Descricao      = descricao,
            CriadoEm       = DateTime.Now,
            CriadoPor      = criadoPor
        };

        using var db = _dbf.CreateConnection();
        // Dapper binds the @ parameters from the anexo properties of the same name, and RETURNING
        // id gives back the new key as a scalar.
        var id = await db.ExecuteScalarAsync<int>(
            """
            INSERT INTO cobranca_anexo
                (conta_receber_id, nome_arquivo, nome_original, descricao, criado_por)
            VALUES
                (@ContaReceberId, @NomeArquivo, @NomeOriginal, @Descricao, @CriadoPor)
            RETURNING id
            """, anexo).ConfigureAwait(false);

        anexo.Id = id;
        return anexo;
    }

    public async Task ExcluirAsync(CobrancaAnexo anexo)
    {
        // A null path or an absent file skips deletion, and a failed delete is swallowed, so the
        // row is removed in every case that reaches the query.
        var caminho = AppFolders.GetCobrancaAnexoPath(anexo.ContaReceberId, anexo.NomeArquivo);
        if (caminho is not null && File.Exists(caminho))
        {
            try { File.Delete(caminho); } catch { }
        }

        using var db = _dbf.CreateConnection();
        await db.ExecuteAsync("DELETE FROM cobranca_anexo WHERE id = @Id", new { anexo.Id }).ConfigureAwait(false);
    }
}
