using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Fiscal;
using ERP.Virtual.Models.Fiscal.Sped;
using ERP.Virtual.Models.Fiscal.Sped.Bloco0;
using ERP.Virtual.Models.Fiscal.Sped.Bloco9;
using ERP.Virtual.Models.Fiscal.Sped.BlocoC;
using ERP.Virtual.Models.Fiscal.Sped.BlocoE;
using ERP.Virtual.Repositories.Cadastros;
using ERP.Virtual.Repositories.Fiscal;

namespace ERP.Virtual.Services.Fiscal
{
    /// <summary>
    /// Gerador do conteúdo do SPED Fiscal: Bloco 0 (abertura + cadastros),
    /// Bloco C (documentos fiscais), Bloco E (apuração do ICMS) e Bloco 9 (encerramento).
    ///
    /// Os participantes da NF-e são registrados como 0150 com código derivado
    /// do Cliente.Codigo ou Fornecedor.Codigo (prefixado por C/F) — o documento
    /// C100 (Bloco C) referencia esse mesmo código de participante.
    /// </summary>
    public class SpedFiscalExportService : ISpedFiscalExportService
    {
        private readonly IClienteRepository _clienteRepository;
        private readonly IFornecedorRepository _fornecedorRepository;
        private readonly IProdutoRepository _produtoRepository;
        private readonly INotaFiscalRepository _notaFiscalRepository;
        private readonly ICfopTributoRepository _cfopTributoRepository;

        public SpedFiscalExportService(
            IClienteRepository clienteRepository,
            IFornecedorRepository fornecedorRepository,
            IProdutoRepository produtoRepository,
            INotaFiscalRepository notaFiscalRepository,
            ICfopTributoRepository cfopTributoRepository)
        {
            _clienteRepository = clienteRepository;
            _fornecedorRepository = fornecedorRepository;
            _produtoRepository = produtoRepository;
            _notaFiscalRepository = notaFiscalRepository;
            _cfopTributoRepository = cfopTributoRepository;
        }

        /// <summary>
        /// Código de versão do leiaute do SPED Fiscal informado no registro 0000.
        /// </summary>
        private const string CodigoVersaoLeiautePendenteConfirmacao = "017";

        public async Task<IReadOnlyList<string>> GerarBloco0Async(Empresa empresa, SpedPeriodoApuracao periodo)
        {
            if (empresa == null) throw new ArgumentNullException(nameof(empresa));
            if (periodo == null) throw new ArgumentNullException(nameof(periodo));

            // Day 1 of the competence month through its last day; month 4 covers days 1 to 30,
            // month 2 ends on day 28 or 29 depending on the year. An out-of-range month throws in
            // the DateTime constructor.
            var dataInicial = new DateTime(periodo.CompetenciaAno, periodo.CompetenciaMes, 1);
            var dataFinal = dataInicial.AddMonths(1).AddDays(-1);

            var linhasCadastro = new List<string>();

            // Participantes (clientes e fornecedores).
            var clientes = await _clienteRepository.ListarPorEmpresa(empresa.Id);
            foreach (var cliente in clientes)
            {
                var reg = MontarRegistro0150DeCliente(cliente);
                linhasCadastro.Add(reg.ParaLinha());
            }

            var fornecedores = await _fornecedorRepository.ListarPorEmpresa(empresa.Id);
            foreach (var fornecedor in fornecedores)
            {
                var reg = MontarRegistro0150DeFornecedor(fornecedor);
                linhasCadastro.Add(reg.ParaLinha());
            }

            // Catálogo de itens e unidades de medida (registros 0190 + 0200).
            // 1) Descobrimos os códigos de unidade distintos de todos os produtos.
            // 2) Para cada código distinto, emitimos um 0190.
            // 3) Somente depois emitimos os 0200 dos itens.
            var produtosDaEmpresa = await _produtoRepository.ListarPorEmpresa(empresa.Id);
            // Codes are trimmed and uppercased before Distinct, so "un" and "UN " yield a single
            // 0190; ordinal ordering keeps the output stable across runs.
            var unidadesDistintas = produtosDaEmpresa
                .Select(p => p.UnidadeMedida)
                .Where(u => !string.IsNullOrWhiteSpace(u))
                .Select(u => u!.Trim().ToUpperInvariant())
                .Distinct(StringComparer.Ordinal)
                .OrderBy(u => u, StringComparer.Ordinal);

            foreach (var unid in unidadesDistintas)
            {
                var reg = new Registro0190
                {
                    Unidade = unid,
                    Descricao = Registro0190.DescreverUnidade(unid)
                };
                linhasCadastro.Add(reg.ParaLinha());
            }

            // The 0200 lines go after all 0190 lines, keeping the order units first, then items.
            foreach (var produto in produtosDaEmpresa)
            {
                var reg = MontarRegistro0200(produto);
                linhasCadastro.Add(reg.ParaLinha());
            }

            var registro0000 = new Registro0000
            {
                CodVer = CodigoVersaoLeiautePendenteConfirmacao,
                CodFin = "0",
                DataInicial = dataInicial,
                DataFinal = dataFinal,
                Nome = empresa.RazaoSocial,
                Cnpj = Formatters.ApenasNumeros(empresa.Cnpj),
                Cpf = null,
                Uf = empresa.Uf ?? string.Empty,
                Ie = empresa.InscricaoEstadual,
                CodMunicipio = empresa.CodigoIbge ?? string.Empty,
                Im = empresa.InscricaoMunicipal,
                Suframa = empresa.Suframa,
                Perfil = periodo.Perfil,
                IndAtividade = string.IsNullOrWhiteSpace(empresa.SpedIndicadorAtividade)
                    ? "1"
                    : empresa.SpedIndicadorAtividade
            };

            // IND_MOV: 0 = bloco com informações de cadastro, 1 = sem informações.
            var registro0001 = new Registro0001
            {
                IndMov = linhasCadastro.Count > 0 ? "0" : "1"
            };

            // 0000 and 0001 must open the block ahead of the registration lines, and 0990 closes
            // it.
            var linhas = new List<string>
            {
                registro0000.ParaLinha(),
                registro0001.ParaLinha()
            };
            linhas.AddRange(linhasCadastro);

            // Every block closer counts itself, hence the +1 after the lines are assembled; with
            // 30 register lines, 0000 and 0001 already in the list (32), QTD_LIN_0 is 33.
            var registro0990 = new Registro0990
            {
                // Quantidade total de linhas do bloco 0 = 2 (0000 + 0001) + cadastros + 1 (0990 contando ele próprio)
                QtdLinhas0 = linhas.Count + 1
            };
            linhas.Add(registro0990.ParaLinha());

            return linhas;
        }

        private static Registro0150 MontarRegistro0150DeCliente(Cliente cliente)
        {
            // Only "F" (any case) is an individual; any other value, including null, puts the
            // document in the CNPJ field.
            var ehPessoaFisica = string.Equals(cliente.TipoPessoa, "F", StringComparison.OrdinalIgnoreCase);
            var doc = Formatters.ApenasNumeros(cliente.CpfCnpj);
            return new Registro0150
            {
                // Prefixo C diferencia o participante dos códigos de fornecedor (F)
                // que vêm da tabela de Fornecedores com a mesma numeração interna.
                CodParticipante = "C" + cliente.Codigo.ToString(),
                Nome = cliente.RazaoSocial,
                // País resolvido por tabela (SpedCodigoPais).
                CodPais = SpedCodigoPais.Resolver(cliente.Pais),
                Cnpj = ehPessoaFisica ? null : doc,
                Cpf = ehPessoaFisica ? doc : null,
                Ie = cliente.InscricaoEstadual,
                CodMunicipio = cliente.CodigoIbge,
                Suframa = cliente.Suframa,
                Endereco = cliente.Logradouro,
                Numero = cliente.Numero,
                Complemento = cliente.Complemento,
                Bairro = cliente.Bairro
            };
        }

        private static Registro0150 MontarRegistro0150DeFornecedor(Fornecedor fornecedor)
        {
            var ehPessoaFisica = string.Equals(fornecedor.TipoPessoa, "F", StringComparison.OrdinalIgnoreCase);
            var doc = Formatters.ApenasNumeros(fornecedor.CpfCnpj);
            return new Registro0150
            {
                CodParticipante = "F" + fornecedor.Codigo.ToString(),
                Nome = fornecedor.RazaoSocial,
                CodPais = SpedCodigoPais.Resolver(fornecedor.Pais),
                Cnpj = ehPessoaFisica ? null : doc,
                Cpf = ehPessoaFisica ? doc : null,
                Ie = fornecedor.InscricaoEstadual,
                CodMunicipio = fornecedor.CodigoIbge,
                Suframa = null,
                Endereco = fornecedor.Logradouro,
                Numero = fornecedor.Numero,
                Complemento = fornecedor.Complemento,
                Bairro = fornecedor.Bairro
            };
        }

        private static Registro0200 MontarRegistro0200(Produto produto)
        {
            return new Registro0200
            {
                CodItem = produto.Codigo.ToString(),
                DescrItem = !string.IsNullOrWhiteSpace(produto.Descricao)
                    ? produto.Descricao!
                    : produto.Nome,
                CodBarra = produto.CodigoBarras,
                // Unidade de inventário usa o mesmo código cadastrado em Produto.UnidadeMedida.
                // A exportação do bloco 0 emite registros 0190 para cada código distinto
                // encontrado nos produtos (ver laço em GerarBloco0Async).
                UnidadeInventario = produto.UnidadeMedida,
                TipoItem = SpedTipoItemMapper.Mapear(produto.TipoProduto),
                CodNcm = produto.Ncm,
                // Campo 09 (COD_GEN): derivado do NCM do produto.
                CodGenero = produto.GeneroNcm,
                AliquotaIcms = 0m
            };
        }

        public async Task<IReadOnlyList<string>> GerarBlocoCAsync(Empresa empresa, SpedPeriodoApuracao periodo)
        {
            // Each public entry point runs the whole Bloco C pass and keeps only the part it
            // needs; calling several of them repeats every query.
            var (linhas, _, _) = await MontarBlocoCAsync(empresa, periodo);
            return MontarLinhasBlocoC(linhas);
        }

        /// <summary>
        /// Envelopa as linhas do Bloco C com C001 + C990 e retorna o bloco completo.
        /// </summary>
        private static List<string> MontarLinhasBlocoC(List<string> linhasDocumentos)
        {
            var registroC001 = new RegistroC001
            {
                IndMov = linhasDocumentos.Count > 0 ? "0" : "1"
            };

            var linhas = new List<string> { registroC001.ParaLinha() };
            linhas.AddRange(linhasDocumentos);

            // C001 is already in the list, so with 5 document lines the count is 1 + 5 + 1 = 7.
            var registroC990 = new RegistroC990
            {
                QtdLinhasC = linhas.Count + 1
            };
            linhas.Add(registroC990.ParaLinha());

            return linhas;
        }

        public async Task<IReadOnlyList<SpedDivergenciaCst>> ListarDivergenciasCstAsync(Empresa empresa, SpedPeriodoApuracao periodo)
        {
            var (_, divergencias, _) = await MontarBlocoCAsync(empresa, periodo);
            return divergencias;
        }

        public async Task<IReadOnlyList<ComposicaoIcmsC190>> ListarComposicaoApuracaoIcmsAsync(Empresa empresa, SpedPeriodoApuracao periodo)
        {
            var (_, _, composicao) = await MontarBlocoCAsync(empresa, periodo);
            return composicao;
        }

        /// <summary>
        /// Gera o Bloco E para o período: E100 (datas do período), E110 agregando
        /// os C190 das NFs autorizadas como crédito ou débito e E990 com a contagem do bloco.
        /// </summary>
        public async Task<IReadOnlyList<string>> GerarBlocoEAsync(Empresa empresa, SpedPeriodoApuracao periodo)
        {
            if (empresa == null) throw new ArgumentNullException(nameof(empresa));
            if (periodo == null) throw new ArgumentNullException(nameof(periodo));

            var dataInicial = new DateTime(periodo.CompetenciaAno, periodo.CompetenciaMes, 1);
            var dataFinal = dataInicial.AddMonths(1).AddDays(-1);

            // This repeats the full Bloco C pass only to get the ICMS composition.
            var (_, _, composicaoIcms) = await MontarBlocoCAsync(empresa, periodo);

            return MontarLinhasBlocoE(composicaoIcms, dataInicial, dataFinal);
        }

        private static List<string> MontarLinhasBlocoE(
            IReadOnlyList<ComposicaoIcmsC190> composicaoIcms,
            DateTime dataInicial,
            DateTime dataFinal)
        {
            var registroE100 = new RegistroE100
            {
                DataInicial = dataInicial,
                DataFinal = dataFinal
            };

            var registroE110 = MontarRegistroE110(composicaoIcms);

            // E100 e E110 sempre existem (a empresa apresenta o período de apuração),
            // por isso o E001 sai sempre com IND_MOV = '0'.
            var registroE001 = new RegistroE001
            {
                IndMov = "0"
            };

            var linhas = new List<string>
            {
                registroE001.ParaLinha(),
                registroE100.ParaLinha(),
                registroE110.ParaLinha()
            };

            // E001, E100 and E110 are always present, so QTD_LIN_E is always 4.
            var registroE990 = new RegistroE990
            {
                QtdLinhasE = linhas.Count + 1
            };
            linhas.Add(registroE990.ParaLinha());

            return linhas;
        }

        private static RegistroE110 MontarRegistroE110(IReadOnlyList<ComposicaoIcmsC190> composicaoIcms)
        {
            // The split relies on EhCredito, which is derived only from the first CFOP digit of
            // each C190 group.
            var totalDebitos = composicaoIcms.Where(c => !c.EhCredito).Sum(c => c.ValorIcms);
            var totalCreditos = composicaoIcms.Where(c => c.EhCredito).Sum(c => c.ValorIcms);
            // Debits minus credits; debits of 1000 and credits of 1200 give -200, so ICMS to pay
            // is 0 and 200 is carried forward as credit. Exactly one of the two fields below can
            // be non-zero.
            var saldoApurado = totalDebitos - totalCreditos;

            return new RegistroE110
            {
                ValorTotalDebitos = totalDebitos,
                ValorTotalCreditos = totalCreditos,
                SaldoApurado = saldoApurado,
                ValorIcmsRecolher = saldoApurado > 0 ? saldoApurado : 0m,
                SaldoCredorTransportar = saldoApurado < 0 ? -saldoApurado : 0m
            };
        }

        /// <summary>
        /// Heurística simples baseada no primeiro dígito do CFOP: 1/2/3 = entrada (crédito),
        /// resto = saída (débito).
        /// </summary>
        private static bool EhCfopEntrada(string? cfop)
        {
            if (string.IsNullOrEmpty(cfop)) return false;
            // Only the first character is looked at; "5102" is a debit and "1102" a credit. A null
            // or empty CFOP counts as a debit.
            var primeiro = cfop[0];
            return primeiro == '1' || primeiro == '2' || primeiro == '3';
        }

        /// <summary>
        /// Núcleo compartilhado entre GerarBlocoCAsync, ListarDivergenciasCstAsync,
        /// ListarComposicaoApuracaoIcmsAsync e o Bloco E: percorre as NFs autorizadas, canceladas e
        /// denegadas do período uma vez só e devolve linhas prontas para arquivo + lista de divergências
        /// + dados de composição do ICMS (para geração do E110).
        /// </summary>
        private async Task<(List<string> linhasDocumentos, List<SpedDivergenciaCst> divergencias, List<ComposicaoIcmsC190> composicaoIcms)> MontarBlocoCAsync(Empresa empresa, SpedPeriodoApuracao periodo)
        {
            if (empresa == null) throw new ArgumentNullException(nameof(empresa));
            if (periodo == null) throw new ArgumentNullException(nameof(periodo));

            var dataInicial = new DateTime(periodo.CompetenciaAno, periodo.CompetenciaMes, 1);
            var dataFinal = dataInicial.AddMonths(1).AddDays(-1);

            var nfs = await _notaFiscalRepository.ListarPorEmpresa(
                empresa.Id,
                null,
                dataInicial,
                dataFinal,
                null);

            // Notes are written in issue date order and then by number, so the same period always
            // produces the same line order.
            var notas = nfs
                .Where(n => n.Status == "autorizada" || n.Status == "cancelada" || n.Status == "denegada")
                .OrderBy(n => n.DataEmissao)
                .ThenBy(n => n.Numero);

            // ToDictionary throws on a repeated Id; the dictionaries give O(1) lookup of the
            // participant per note.
            var clientes = (await _clienteRepository.ListarPorEmpresa(empresa.Id))
                .ToDictionary(c => c.Id);
            var fornecedores = (await _fornecedorRepository.ListarPorEmpresa(empresa.Id))
                .ToDictionary(f => f.Id);

            // Regime codes "1" and "2" make the divergence check compare against the CSOSN fields
            // instead of the CST fields.
            var regimeSimples = empresa.RegimeTributario == "1" || empresa.RegimeTributario == "2";

            var linhasDocumentos = new List<string>();
            var divergencias = new List<SpedDivergenciaCst>();
            var composicaoIcms = new List<ComposicaoIcmsC190>();
            // Misses are cached as null too, so a TesId with no rule is looked up once per run and
            // not once per item.
            var cacheCfopTributo = new Dictionary<Guid, CfopTributo?>();

            foreach (var nota in notas)
            {
                var itens = (await _notaFiscalRepository.ListarItensPorNota(nota.Id))
                    .OrderBy(i => i.Item)
                    .ToList();

                // TipoOperacao "1" is output; any other value, including null, is treated as input
                // and resolves the participant from suppliers.
                var ehSaida = nota.TipoOperacao == "1";

                // Resolve o participante (Cliente em saída, Fornecedor em entrada) e emite o
                // código padronizado prefixado por letra — mesma convenção do registro 0150. Se
                // o registro do participante não for encontrado, o campo sai vazio.
                string? codigoParticipante = null;
                // The same "C"/"F" prefix as the 0150 records must be used so that the C100 points
                // to an existing participant; a missing id or record leaves the field null.
                if (ehSaida && nota.ClienteId.HasValue && clientes.TryGetValue(nota.ClienteId.Value, out var cliente))
                {
                    codigoParticipante = "C" + cliente.Codigo;
                }
                else if (!ehSaida && nota.FornecedorId.HasValue && fornecedores.TryGetValue(nota.FornecedorId.Value, out var fornecedor))
                {
                    codigoParticipante = "F" + fornecedor.Codigo;
                }

                var registroC100 = new RegistroC100
                {
                    IndOper = nota.TipoOperacao,
                    IndEmit = "0",
                    CodParticipante = codigoParticipante,
                    CodModelo = nota.Modelo,
                    CodSituacao = ResolverCodigoSituacaoDocumento(nota),
                    Serie = nota.Serie,
                    NumeroDocumento = nota.Numero.ToString(),
                    ChaveNfe = nota.ChaveAcesso,
                    DataDocumento = nota.DataEmissao,
                    DataEntradaSaida = nota.DataSaida,
                    ValorDocumento = nota.ValorTotal,
                    IndPagamento = "2",
                    ValorDesconto = nota.ValorDesconto,
                    ValorAbatimentoNaoTributado = 0m,
                    ValorMercadorias = nota.ValorProdutos,
                    IndFrete = string.IsNullOrWhiteSpace(nota.ModalidadeFrete) ? "9" : nota.ModalidadeFrete,
                    ValorFrete = nota.ValorFrete,
                    ValorSeguro = nota.ValorSeguro,
                    ValorOutrasDespesas = nota.ValorOutras,
                    ValorBaseIcms = itens.Sum(i => i.BaseIcms),
                    ValorIcms = nota.ValorIcms,
                    ValorBaseIcmsSt = itens.Sum(i => i.BaseIcmsSt),
                    ValorIcmsSt = nota.ValorIcmsSt,
                    ValorIpi = nota.ValorIpi,
                    ValorPis = nota.ValorPis,
                    ValorCofins = nota.ValorCofins,
                    ValorPisSt = 0m,
                    ValorCofinsSt = 0m
                };
                linhasDocumentos.Add(registroC100.ParaLinha());
                // Cancelada (02) ou denegada (04): só o C100, sem C170/C190 e fora do E110.
                if (registroC100.CodSituacao == "02" || registroC100.CodSituacao == "04") continue;

                // Acumuladores por trio CST_ICMS+CFOP+alíquota — formam o C190 (resumo por
                // CST/CFOP/alíquota do documento fiscal), para NF-e de entrada ou saída.
                var gruposC190 = new Dictionary<(string cst, string cfop, decimal aliquotaIcms), RegistroC190>();

                foreach (var item in itens)
                {
                    var cstGravado = item.Cst;
                    // Without a TesId or without a rule, the item is reported with physical
                    // movement "0".
                    var indMovimentoFisico = "0";
                    CfopTributo? regra = null;
                    if (item.TesId.HasValue)
                    {
                        if (!cacheCfopTributo.TryGetValue(item.TesId.Value, out regra))
                        {
                            regra = await _cfopTributoRepository.ObterPorId(item.TesId.Value);
                            cacheCfopTributo[item.TesId.Value] = regra;
                        }
                        if (regra != null)
                        {
                            // Regra que movimenta estoque → movimentação física (0);
                            // se não movimenta → sem movimentação (1).
                            indMovimentoFisico = regra.MovimentaEstoque ? "0" : "1";
                        }
                        // Divergences are checked only on output notes and only when a rule was
                        // found; input notes never produce divergences.
                        if (ehSaida && regra != null)
                        {
                            RegistrarDivergenciaSeHouver(nota, item, regra, regimeSimples, cstGravado, clientes, divergencias);
                        }
                    }

                    var registroC170 = new RegistroC170
                    {
                        NumeroItem = item.Item,
                        CodItem = item.ProdutoCodigo,
                        // Descrição gravada no item na época da venda (ProdutoNome), refletindo
                        // o que foi efetivamente remetido e não o nome atual do cadastro.
                        DescricaoComplementar = item.ProdutoNome,
                        Quantidade = item.Quantidade,
                        Unidade = item.Unidade,
                        ValorItem = item.ValorTotal,
                        ValorDesconto = item.ValorDesconto,
                        IndMovimentoFisico = indMovimentoFisico,
                        CstIcms = cstGravado,
                        Cfop = item.Cfop,
                        BaseIcms = item.BaseIcms,
                        AliquotaIcms = item.AliquotaIcms,
                        ValorIcms = item.ValorIcms,
                        BaseIcmsSt = item.BaseIcmsSt,
                        AliquotaIcmsSt = item.AliquotaIcmsSt,
                        ValorIcmsSt = item.ValorIcmsSt,
                        CstIpi = item.CstIpi,
                        BaseIpi = item.BaseIpi,
                        AliquotaIpi = item.AliquotaIpi,
                        ValorIpi = item.ValorIpi,
                        CstPis = item.CstPis,
                        BasePis = item.BasePis,
                        AliquotaPis = item.AliquotaPis,
                        ValorPis = item.ValorPis,
                        CstCofins = item.CstCofins,
                        BaseCofins = item.BaseCofins,
                        AliquotaCofins = item.AliquotaCofins,
                        ValorCofins = item.ValorCofins
                    };
                    linhasDocumentos.Add(registroC170.ParaLinha());

                    // Acumula em C190: agrupa por CST+CFOP+alíquota. Se o CFOP/CST
                    // mudar entre itens da mesma NF, o resumo ganha uma linha por trio.
                    var chaveGrupo = (cst: cstGravado ?? string.Empty, cfop: item.Cfop ?? string.Empty, aliquotaIcms: item.AliquotaIcms);
                    if (!gruposC190.TryGetValue(chaveGrupo, out var c190))
                    {
                        c190 = new RegistroC190
                        {
                            CstIcms = cstGravado,
                            Cfop = item.Cfop,
                            AliquotaIcms = item.AliquotaIcms
                        };
                        gruposC190[chaveGrupo] = c190;
                    }
                    c190.ValorOperacao += item.ValorTotal;
                    c190.BaseIcms += item.BaseIcms;
                    c190.ValorIcms += item.ValorIcms;
                    c190.BaseIcmsSt += item.BaseIcmsSt;
                    c190.ValorIcmsSt += item.ValorIcmsSt;
                    c190.ValorIpi += item.ValorIpi;
                }

                // One C190 per distinct CST/CFOP/rate trio of this note is written right after its
                // C170 lines, and the same groups feed the E110 composition below.
                foreach (var c190 in gruposC190.Values)
                {
                    linhasDocumentos.Add(c190.ParaLinha());
                }

                // Espelha cada C190 como registro de composição ICMS para o Bloco E110.
                foreach (var c190 in gruposC190.Values)
                {
                    composicaoIcms.Add(new ComposicaoIcmsC190
                    {
                        NumeroNota = nota.Numero.ToString(),
                        Serie = nota.Serie,
                        Cfop = c190.Cfop,
                        CstIcms = c190.CstIcms,
                        AliquotaIcms = c190.AliquotaIcms,
                        ValorIcms = c190.ValorIcms,
                        EhCredito = EhCfopEntrada(c190.Cfop)
                    });
                }
            }

            return (linhasDocumentos, divergencias, composicaoIcms);
        }

        private static void RegistrarDivergenciaSeHouver(
            NotaFiscal nota,
            NotaFiscalItem item,
            CfopTributo regra,
            bool regimeSimples,
            string cstGravado,
            Dictionary<Guid, Cliente> clientes,
            List<SpedDivergenciaCst> divergencias)
        {
            // Any note without a client found, or with TipoCliente other than "R"
            // (case-insensitive), is checked against the final consumer fields.
            var contexto = "ConsumidorFinal";
            if (nota.ClienteId.HasValue && clientes.TryGetValue(nota.ClienteId.Value, out var cliente)
                && string.Equals(cliente.TipoCliente, "R", StringComparison.OrdinalIgnoreCase))
            {
                contexto = "Revenda";
            }

            var cstEsperado = contexto == "Revenda"
                ? (regimeSimples ? regra.CsosnRevenda : regra.CstIcmsRevenda)
                : (regimeSimples ? regra.CsosnConsFinal : regra.CstIcmsConsFinal);

            // An empty expected code or empty recorded code is not reported, so rules left blank
            // never generate divergences.
            if (string.IsNullOrWhiteSpace(cstEsperado) || string.IsNullOrWhiteSpace(cstGravado))
            {
                return;
            }

            // The comparison ignores case, so "0a" and "0A" match.
            if (string.Equals(cstEsperado, cstGravado, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            divergencias.Add(new SpedDivergenciaCst
            {
                NumeroNota = nota.Numero.ToString(),
                Serie = nota.Serie,
                ChaveAcesso = nota.ChaveAcesso,
                NumeroItem = item.Item,
                ProdutoCodigo = item.ProdutoCodigo,
                ProdutoNome = item.ProdutoNome,
                Cfop = item.Cfop,
                CstGravado = cstGravado,
                CstEsperado = cstEsperado,
                Contexto = contexto
            });
        }

        // Mapeia status local → código de situação do documento no leiaute SPED Fiscal:
        //   00 = documento regular
        //   02 = documento cancelado
        //   04 = NF-e denegada
        //   06 = NF-e complementar (finalidade 2)
        private static string ResolverCodigoSituacaoDocumento(NotaFiscal nota)
        {
            // Status is tested before purpose, so a cancelled complementary note reports "02" and
            // not "06".
            if (nota.Status == "cancelada") return "02";
            if (nota.Status == "denegada") return "04";
            if (nota.FinalidadeEmissao == "2") return "06";
            return "00";
        }

        public Task<IReadOnlyList<string>> GerarBlocoDAsync(Empresa empresa, SpedPeriodoApuracao periodo)
            => throw new NotSupportedException("Bloco D será implementado em fase futura do roadmap SPED Fiscal.");

        public Task<IReadOnlyList<string>> GerarBlocoGAsync(Empresa empresa, SpedPeriodoApuracao periodo)
            => throw new NotSupportedException("Bloco G será implementado em fase futura do roadmap SPED Fiscal.");

        public Task<IReadOnlyList<string>> GerarBlocoHAsync(Empresa empresa, SpedPeriodoApuracao periodo)
            => throw new NotSupportedException("Bloco H será implementado em fase futura do roadmap SPED Fiscal.");

        public Task<IReadOnlyList<string>> GerarBlocoKAsync(Empresa empresa, SpedPeriodoApuracao periodo)
            => throw new NotSupportedException("Bloco K será implementado em fase futura do roadmap SPED Fiscal.");

        public Task<IReadOnlyList<string>> GerarBloco1Async(Empresa empresa, SpedPeriodoApuracao periodo)
            => throw new NotSupportedException("Bloco 1 será implementado em fase futura do roadmap SPED Fiscal.");

        public Task<IReadOnlyList<string>> GerarBloco9Async(IReadOnlyDictionary<string, int> contagemPorRegistro)
        {
            if (contagemPorRegistro == null) throw new ArgumentNullException(nameof(contagemPorRegistro));

            // Bloco 9 segue o leiaute: |9001|..| + |9900|..| para cada tipo de registro
            // presente no arquivo + |9990|..| do bloco. Os próprios registros do Bloco 9
            // (9001, 9900, 9990, 9999) também entram na contagem do 9900.

            // Primeiro os registros contados, na ordem recebida; depois os do Bloco 9.
            var contagemPor9900 = new List<(string RegistroBloco, int Quantidade)>();
            // Counts keep the order in which the dictionary yields them, followed by the four
            // Bloco 9 entries.
            foreach (var kvp in contagemPorRegistro)
            {
                contagemPor9900.Add((kvp.Key, kvp.Value));
            }

            // Total de linhas 9900 = um por registro contado + 4 dos registros do Bloco 9.
            var totalRegistrosContagem = contagemPorRegistro.Count + 4;
            contagemPor9900.Add(("9001", 1));
            // This value must match the number of 9900 lines in the loop below; adding or removing
            // a fixed Bloco 9 entry means changing the +4 above as well.
            contagemPor9900.Add(("9900", totalRegistrosContagem));
            contagemPor9900.Add(("9990", 1));
            contagemPor9900.Add(("9999", 1));

            // IND_MOV depends only on the counts received from blocks 0, C and E; an empty
            // dictionary still yields the four Bloco 9 entries.
            var registro9001 = new Registro9001
            {
                IndMov = contagemPorRegistro.Count > 0 ? "0" : "1"
            };
            var linhas = new List<string> { registro9001.ParaLinha() };

            foreach (var (registroBloco, quantidade) in contagemPor9900)
            {
                var r9900 = new Registro9900
                {
                    RegistroBloco = registroBloco,
                    QuantidadeRegistros = quantidade
                };
                linhas.Add(r9900.ParaLinha());
            }

            // With 7 entries in contagemPor9900, the 9001 plus 7 lines make 8 and QTD_LIN_9 is 10.
            var registro9990 = new Registro9990
            {
                // Total = 9001 + registros 9900 gerados + 9990 contando ele próprio + o 9999 que
                // fecha o arquivo (o leiaute conta o 9999 no bloco 9).
                QtdLinhas9 = linhas.Count + 2
            };
            linhas.Add(registro9990.ParaLinha());

            return Task.FromResult<IReadOnlyList<string>>(linhas);
        }

        public async Task<string> GerarArquivoCompletoAsync(Empresa empresa, SpedPeriodoApuracao periodo)
        {
            if (empresa == null) throw new ArgumentNullException(nameof(empresa));
            if (periodo == null) throw new ArgumentNullException(nameof(periodo));

            var dataInicial = new DateTime(periodo.CompetenciaAno, periodo.CompetenciaMes, 1);
            var dataFinal = dataInicial.AddMonths(1).AddDays(-1);

            // 1) Bloco 0 — Abertura, participantes, unidades e catálogo de itens.
            var linhasBloco0 = await GerarBloco0Async(empresa, periodo);

            // 2) Bloco C — documentos fiscais (NF-e saída + entrada). Devolve, além das
            //    linhas prontas, a composição ICMS agregada para o bloco E.
            //    As linhas de C passam por MontarLinhasBlocoC para envelopar com C001/C990.
            var (linhasDocC, _, composicaoIcms) = await MontarBlocoCAsync(empresa, periodo);
            var linhasBlocoC = MontarLinhasBlocoC(linhasDocC);

            // 3) Bloco E — apuração do ICMS (E100 + E110), sempre presente.
            var linhasBlocoE = MontarLinhasBlocoE(composicaoIcms, dataInicial, dataFinal);

            // 4) Contagem por tipo de registro das linhas geradas até aqui, para o 9900.
            var linhasAntesDoBloco9 = new List<string>();
            // Blocks are counted in the same order they are stacked below, 0, C, E.
            linhasAntesDoBloco9.AddRange(linhasBloco0);
            linhasAntesDoBloco9.AddRange(linhasBlocoC);
            linhasAntesDoBloco9.AddRange(linhasBlocoE);

            var contagemPorRegistro = new Dictionary<string, int>();
            // Only blocks 0, C and E are counted here; Bloco 9 adds its own four registers, and
            // the 9999 line is appended after GerarBloco9Async, so it is never seen by this loop.
            foreach (var linha in linhasAntesDoBloco9)
            {
                var registro = ExtrairRegistro(linha);
                // Keys come from ExtrairRegistro, so every line must already carry its register
                // between the first two pipes; a repeated register increments its entry instead of
                // adding a new 9900 line.
                contagemPorRegistro[registro] = contagemPorRegistro.TryGetValue(registro, out var c)
                    ? c + 1
                    : 1;
            }

            // 5) Bloco 9 — 9001 + 9900 (quantidade por registro) + 9990 (fim de bloco).
            var linhasBloco9 = await GerarBloco9Async(contagemPorRegistro);

            // 6) Empilha na ordem 0 → C → E → 9.
            var todasAsLinhas = new List<string>();
            todasAsLinhas.AddRange(linhasBloco0);
            todasAsLinhas.AddRange(linhasBlocoC);
            todasAsLinhas.AddRange(linhasBlocoE);
            todasAsLinhas.AddRange(linhasBloco9);

            // 7) Fecha com o 9999, cujo QTD_LIN = total de linhas do arquivo final
            //    (incluindo a própria linha 9999).
            var registro9999 = new Registro9999
            {
                QtdLinhasArquivo = todasAsLinhas.Count + 1
            };
            todasAsLinhas.Add(registro9999.ParaLinha());

            // Cada linha termina no pipe; as linhas são unidas com \r\n e o arquivo
            // termina com \r\n.
            return string.Join("\r\n", todasAsLinhas) + "\r\n";
        }

        private static string ExtrairRegistro(string linha)
        {
            // Linhas SPED começam com pipe e o registro vem entre o primeiro e o
            // segundo pipe ('|C100|..|' extrai 'C100').
            return linha.Split('|')[1];
        }

        public string GerarNomeArquivo(Empresa empresa, SpedPeriodoApuracao periodo)
        {
            if (empresa == null) throw new ArgumentNullException(nameof(empresa));
            if (periodo == null) throw new ArgumentNullException(nameof(periodo));

            var cnpjLimpo = Formatters.ApenasNumeros(empresa.Cnpj);
            // Month is zero-padded to two digits and followed by the year; month 3 gives "03" plus
            // the four-digit year.
            var competencia = $"{periodo.CompetenciaMes:D2}{periodo.CompetenciaAno}";

            // Padrão: SPED_<CNPJ>_<MMYYYY>.txt
            return $"SPED_{cnpjLimpo}_{competencia}.txt";
        }
    }
}
