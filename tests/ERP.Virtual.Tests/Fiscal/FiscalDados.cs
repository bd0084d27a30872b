using System.Security.Cryptography.X509Certificates;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Fiscal;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Fiscal;
using ERP.Virtual.Services.Fiscal;
using Xunit;

namespace ERP.Virtual.Tests.Fiscal;

/// <summary>
/// Dados dos testes fiscais: filiais próprias com certificado A1 de teste (a empresa da fixture fica
/// como está), clientes, notas gravadas como o NotaFiscalViewModel grava e a transmissão na
/// sequência do comando Transmitir.
/// </summary>
internal static class FiscalDados
{
    private static int _contador = Environment.ProcessId % 1000 * 1000;
    public static int Proximo() => Interlocked.Increment(ref _contador);

    /// <summary>CNPJ com dígitos verificadores certos a partir de uma raiz de 12 dígitos.</summary>
    public static string Cnpj(long raiz)
    {
        var d = raiz.ToString("D12");
        int Dv(string s)
        {
            int soma = 0, peso = 2;
            for (int i = s.Length - 1; i >= 0; i--) { soma += (s[i] - '0') * peso; peso = peso == 9 ? 2 : peso + 1; }
            return soma % 11 < 2 ? 0 : 11 - soma % 11;
        }
        d += Dv(d);
        return d + Dv(d);
    }

    /// <summary>Certificado A1 autoassinado (RSA 2048) em PFX com senha, como o cadastro de empresa guarda.</summary>
    public static byte[] CertificadoA1(string titular, string senha)
    {
        using var cert = Apoio.CertificadoAutoassinado(titular);
        return cert.Export(X509ContentType.Pkcs12, senha);
    }

    /// <summary>Filial (tipo F) com IE, endereço, regime normal, homologação e certificado A1.</summary>
    public static async Task<Empresa> NovaFilialAsync(ErpFixture erp, string uf = "SP", string? cnpj = null, bool certificado = true)
    {
        var repo = erp.Obter<IEmpresaRepository>();
        var n = Proximo();
        var empresa = new Empresa
        {
            Id = Guid.NewGuid(),
            Codigo = await repo.ObterProximoCodigo(),
            RazaoSocial = $"Filial Fiscal {n} Ltda",
            NomeFantasia = $"Filial {n}",
            Cnpj = cnpj ?? Cnpj(330000000000 + n),
            InscricaoEstadual = "110042490114",
            Uf = uf,
            Cidade = uf == "SP" ? "Votuporanga" : "Curitiba",
            CodigoIbge = uf == "SP" ? "3557105" : "4106902",
            Logradouro = "Rua das Notas",
            Numero = "100",
            Bairro = "Centro",
            Cep = "15500000",
            TipoUnidade = "F",
            MatrizId = erp.Empresa.Id,
            RegimeTributario = "3",
            AmbienteNfe = "2",
            SerieNfe = 1,
        };
        if (certificado)
        {
            empresa.CertificadoDigitalTipo = "A1";
            empresa.CertificadoDigitalSenha = "senha-teste";
            empresa.CertificadoDigitalConteudo = CertificadoA1(empresa.RazaoSocial, "senha-teste");
            empresa.CertificadoDigitalNomeArquivo = "teste.pfx";
        }
        Assert.True(await repo.Inserir(empresa));
        return (await repo.BuscarPorId(empresa.Id))!;
    }

    public static async Task<Cliente> NovoClienteAsync(ErpFixture erp, Guid empresaId, string? email = null)
    {
        var repo = erp.Obter<IClienteRepository>();
        var n = Proximo();
        var cliente = new Cliente
        {
            Id = Guid.NewGuid(),
            EmpresaId = empresaId,
            Codigo = await repo.ObterProximoCodigo(),
            RazaoSocial = $"Cliente Fiscal {n} Ltda",
            NomeFantasia = $"Cliente {n}",
            CpfCnpj = Cnpj(440000000000 + n),
            InscricaoEstadual = "ISENTO",
            Logradouro = "Avenida Brasil",
            Numero = "55",
            Bairro = "Jardim",
            Cidade = "Votuporanga",
            Uf = "SP",
            Cep = "15500-000",
            CodigoIbge = "3557105",
            Email = email,
            TipoCliente = "R",
        };
        Assert.True(await repo.Inserir(cliente));
        return cliente;
    }

    /// <summary>
    /// Nota em digitação com um item, como na tela: o produto entra com quantidade 1, a quantidade é trocada no grid,
    /// os totais são os do cabeçalho, e o Salvar grava o cabeçalho e depois os itens.
    /// </summary>
    public static async Task<NotaFiscal> NovaNotaAsync(ErpFixture erp, Empresa empresa, Cliente? cliente = null,
        decimal quantidade = 2, decimal preco = 500, DateTime? emissao = null, string cfop = "5102")
    {
        var repo = erp.Obter<INotaFiscalRepository>();
        var nf = new NotaFiscal
        {
            EmpresaId = empresa.Id,
            Serie = "1",
            Numero = await repo.ObterProximoNumeroEfetivo(empresa.Id, "1", "55"),
            DataEmissao = emissao ?? DateTime.Now,
            DataSaida = emissao ?? DateTime.Now,
            Status = "digitacao",
            NaturezaOperacao = "VENDA DE MERCADORIAS",
            ClienteId = cliente?.Id,
            DestinatarioNome = cliente?.RazaoSocial ?? "Consumidor Teste",
            DestinatarioCpfCnpj = cliente?.CpfCnpj,
            DestinatarioEndereco = "Avenida Brasil, 55",
            DestinatarioBairro = "Jardim",
            DestinatarioCidade = "Votuporanga",
            DestinatarioUf = "SP",
            DestinatarioCep = "15500000",
            DestinatarioCodigoIbge = "3557105",
        };
        var item = new NotaFiscalItem
        {
            NotaFiscalId = nf.Id,
            Item = 1,
            ProdutoCodigo = "P" + Proximo(),
            ProdutoNome = "PARAFUSO SEXTAVADO",
            Ncm = "73181500",
            Cfop = cfop,
            Cst = "00",
            Origem = "0",
            Quantidade = 1,
            ValorUnitario = preco,
            ValorTotal = preco,
            AliquotaIcms = 18m,
            AliquotaPis = 1.65m,
            AliquotaCofins = 7.6m,
        };
        item.Quantidade = quantidade;
        nf.Itens.Add(item);
        nf.ValorProdutos = nf.ValorTotal = item.Quantidade * item.ValorUnitario;
        nf.ValorIcms = item.ValorIcms;
        nf.ValorPis = item.ValorPis;
        nf.ValorCofins = item.ValorCofins;

        await repo.Inserir(nf);
        await repo.InserirItem(item);
        return nf;
    }

    /// <summary>
    /// A sequência do Transmitir da tela: marca "transmitida", autoriza na SEFAZ, grava o retorno e,
    /// autorizada, o status com protocolo e chave e o XML autorizado. Devolve a nota relida do banco.
    /// </summary>
    public static async Task<(NotaFiscal Nota, SefazResult Resultado)> TransmitirAsync(ErpFixture erp, NotaFiscal nf, Empresa empresa)
    {
        var repo = erp.Obter<INotaFiscalRepository>();
        if (!nf.Itens.Any()) nf.Itens.AddRange(await repo.ListarItensPorNota(nf.Id));
        await repo.AlterarStatus(nf.Id, "transmitida", usuario: "teste");
        var r = await erp.Obter<ISefazService>().AutorizarAsync(nf, empresa);
        await repo.GravarRetornoSefaz(nf.Id, r.CodigoStatus, r.RespostaRaw ?? $"[{r.CodigoStatus}] {r.Mensagem}");
        if (r.Sucesso)
        {
            await repo.AlterarStatus(nf.Id, "autorizada", r.Protocolo, r.ChaveAcesso, usuario: "teste");
            await repo.SalvarXmlAutorizado(nf.Id, r.XmlAutorizado!);
            await erp.Obter<IEmpresaRepository>().IncrementarProximoNumeroNfe(empresa.Id, nf.Numero + 1);
        }
        else
            await repo.AlterarStatus(nf.Id, "rejeitada", null, null, r.MotivoRejeicao, "teste");
        var lida = (await repo.ObterPorId(nf.Id))!;
        lida.Itens.AddRange(await repo.ListarItensPorNota(nf.Id));
        return (lida, r);
    }

    public static async Task<NotaFiscal> NotaAutorizadaAsync(ErpFixture erp, Empresa empresa, Cliente? cliente = null, DateTime? emissao = null)
    {
        var (nota, r) = await TransmitirAsync(erp, await NovaNotaAsync(erp, empresa, cliente, emissao: emissao), empresa);
        Assert.True(r.Sucesso, r.Mensagem);
        return nota;
    }
}
