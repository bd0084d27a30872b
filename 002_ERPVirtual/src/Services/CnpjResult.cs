namespace ERP.Virtual.Services
{
    /// <summary>
    /// Company data found by CnpjService, in the same form whichever API answered. When Sucesso is
    /// false only MensagemErro is filled.
    /// </summary>
    public class CnpjResult
    {
        public bool Sucesso { get; set; }
        public string MensagemErro { get; set; } = "";
        public string FonteApi { get; set; } = "";

        public string Cnpj { get; set; } = "";
        public string RazaoSocial { get; set; } = "";
        public string NomeFantasia { get; set; } = "";

        public string Cep { get; set; } = "";
        public string TipoLogradouro { get; set; } = "";
        public string Logradouro { get; set; } = "";
        public string Numero { get; set; } = "";
        public string Complemento { get; set; } = "";
        public string Bairro { get; set; } = "";
        public string Cidade { get; set; } = "";
        public string Uf { get; set; } = "";
        public string CodigoIbge { get; set; } = "";

        public string Telefone { get; set; } = "";
        public string Email { get; set; } = "";

        public string CnaePrincipal { get; set; } = "";
        public string CnaeDescricao { get; set; } = "";
        public string NaturezaJuridica { get; set; } = "";
        public string Porte { get; set; } = "";
        public string SituacaoCadastral { get; set; } = "";
        public string DataAbertura { get; set; } = "";
        public bool OptanteSimples { get; set; }
        public bool OptanteMei { get; set; }
        public decimal CapitalSocial { get; set; }

        /// <summary>
        /// Street type and name together, e.g. "RUA" + "AUGUSTA" gives "RUA AUGUSTA".
        /// </summary>
        public string LogradouroCompleto => $"{TipoLogradouro} {Logradouro}".Trim();
    }
}
