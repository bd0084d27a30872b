/*
 * Declares CRUD, count and batch insert for a client's units; units use int ids while clients use
 * Guids, and InserirAsync returns an int.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ERP.Virtual.Models.Cadastros;

namespace ERP.Virtual.Services;

public interface IClienteUnidadeService
{
    Task<List<ClienteUnidade>> ListarPorClienteAsync(Guid clienteId);
    Task<int> InserirAsync(ClienteUnidade unidade);
    Task AtualizarAsync(ClienteUnidade unidade);
    Task ExcluirAsync(int id);
    Task<int> ContarPorClienteAsync(Guid clienteId);
    Task InserirLoteAsync(Guid clienteId, List<ClienteUnidade> unidades);
}
