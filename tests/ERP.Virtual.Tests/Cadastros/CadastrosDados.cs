using ERP.Virtual.Models.Cadastros;

namespace ERP.Virtual.Tests.Cadastros;

/// <summary>
/// Dados dos testes de Cadastros: documentos válidos e únicos, registros com os valores que as telas
/// preenchem ao incluir, e SQL direto só para criar vínculos de outros módulos.
/// </summary>
internal static class CadastrosDados
{
    /// <summary>CNPJ (14 dígitos) ou CPF (11) com dígitos verificadores válidos e base aleatória.</summary>
    public static string NovoCnpj() => ComDigitos(Random.Shared.Next(10_000_000, 99_999_999) + "0001");
    public static string NovoCpf() => ComDigitos(Random.Shared.Next(100_000_000, 999_999_999).ToString());

    private static string ComDigitos(string b)
    {
        for (var i = 0; i < 2; i++)
        {
            int soma = 0, peso = b.Length < 12 ? b.Length + 1 : b.Length - 7;
            foreach (var c in b) { soma += (c - '0') * peso; peso = peso == 2 && b.Length >= 12 ? 9 : peso - 1; }
            b += soma % 11 < 2 ? 0 : 11 - soma % 11;
        }
        return b;
    }

    public static string Unico(string prefixo) => $"{prefixo} {Guid.NewGuid().ToString("N")[..8]}";

    /// <summary>Como ClienteViewModel.ExecutarIncluirAsync e ExecutarSalvarAsync montam o cliente.</summary>
    public static Cliente Cliente(ErpFixture erp, string? cpfCnpj = null) => new()
    {
        Id = Guid.NewGuid(), EmpresaId = erp.Empresa.Id, TipoPessoa = "J", TipoCliente = "F",
        ContribuinteIcms = "1", RiscoCredito = "A", Pais = "Brasil", Status = "ativo", IsAtivo = true,
        RazaoSocial = Unico("Cliente"), CpfCnpj = cpfCnpj ?? NovoCnpj(), Cidade = "Votuporanga", Uf = "SP",
        CreatedAt = DateTime.Now, CriadoPor = "Sistema",
    };

    /// <summary>Como FornecedorViewModel.ExecutarIncluirAsync monta o fornecedor.</summary>
    public static Fornecedor Fornecedor(ErpFixture erp) => new()
    {
        Id = Guid.NewGuid(), EmpresaId = erp.Empresa.Id, TipoPessoa = "J", Pais = "Brasil", Status = "ativo",
        IsAtivo = true, BloqueioPagto = "N", RazaoSocial = Unico("Fornecedor"), CpfCnpj = NovoCnpj(),
    };

    /// <summary>Como ProdutoViewModel.ExecutarIncluirAsync monta o produto.</summary>
    public static Produto Produto(ErpFixture erp, int codigo) => new()
    {
        Id = Guid.NewGuid(), Codigo = codigo, EmpresaId = erp.Empresa.Id, UnidadeMedida = "UN",
        OrigemMercadoria = "0", TipoProduto = "ME", Filial = "01", ArmazemPadrao = "01", Status = "ativo",
        IsAtivo = true, ControlaEstoque = true, ProdutoAtivoVenda = true, QtdPorEmbalagem = 1m,
        Nome = Unico("Produto"), PrecoVenda = 10m, CreatedAt = DateTime.Now, CriadoPor = "Sistema",
    };

    /// <summary>Como UsuarioViewModel monta o usuário ao incluir (senha já com hash BCrypt).</summary>
    public static Usuario Usuario(ErpFixture erp, Guid? perfilId = null) => new()
    {
        Id = Guid.NewGuid(), EmpresaId = erp.Empresa.Id, PerfilId = perfilId, Status = "ativo", IsAtivo = true,
        Nacionalidade = "Brasileiro(a)", Pais = "Brasil", Nome = Unico("Usuario"),
        Login = Unico("login").Replace(" ", ""), Email = $"{Guid.NewGuid():N}@teste.example",
        Celular = "17999990000", CpfCnpj = NovoCpf(), Senha = BCrypt.Net.BCrypt.HashPassword("Senha@123"),
        CreatedAt = DateTime.Now, DataCriacao = DateTime.Now,
    };
}
