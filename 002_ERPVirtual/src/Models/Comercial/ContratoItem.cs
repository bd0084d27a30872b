using System;

namespace ERP.Virtual.Models.Comercial
{
    /// <summary>
    /// Produto com condição especial dentro de um contrato de parceria (preço, quantidade mínima e
    /// desconto).
    /// </summary>
    public class ContratoItem
    {
        public Guid Id { get; set; }
        public Guid ContratoId { get; set; }

        public Guid ProdutoId { get; set; }
        public string ProdutoCodigo { get; set; } = string.Empty;
        public string ProdutoNome { get; set; } = string.Empty;

        public decimal PrecoEspecial { get; set; }
        public decimal QuantidadeMinima { get; set; }
        public decimal PercentualDesconto { get; set; }
    }
}
