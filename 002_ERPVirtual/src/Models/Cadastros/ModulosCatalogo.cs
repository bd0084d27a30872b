using System.Collections.Generic;
namespace ERP.Virtual.Models.Cadastros
{
    /// <summary>
    /// Static and stateless, so there is nothing to initialize and no call order to keep. Menus can
    /// be rebuilt by grouping on the Grupo item, and because entries of one group sit together, the
    /// order of first appearance gives the group order Cadastros, Comercial, Compras, Estoque,
    /// Financeiro, Fiscal, Logística, Contábil, Relatórios, Contador. Several single-entry groups
    /// use the same text for module and group, e.g. ("Fiscal", "FileDocument", "Fiscal").
    /// </summary>
    public static class ModulosCatalogo
    {
        /// <summary>
        /// Lista central de TODOS os módulos do ERP com ícone Material Design e grupo de menu.
        /// Ao adicionar novos menus no MainWindow.xaml, inclua a entrada correspondente aqui.
        /// </summary>
        public static List<(string Modulo, string Icone, string Grupo)> Todos => new()
        {
            // ── Cadastros ───────────────────────────────────────────────────────────
            ("Produtos",        "Package",              "Cadastros"),
            ("Grupos/Subgrupos","FolderMultiple",       "Cadastros"),
            ("Clientes",        "AccountGroup",         "Cadastros"),
            ("Fornecedores",    "TruckOutline",         "Cadastros"),
            ("Transportadoras", "Truck",                "Cadastros"),
            ("Vendedores",      "AccountTie",           "Cadastros"),
            ("Empresas/Filiais","Domain",               "Cadastros"),
            ("Usuários",        "AccountMultiple",      "Cadastros"),
            ("Perfis de Acesso","ShieldAccount",        "Cadastros"),
            // ── Comercial ───────────────────────────────────────────────────────────
            ("Pedidos de Venda","ClipboardText",        "Comercial"),
            ("Ordem de Serviço","Wrench",               "Comercial"),
            ("Catálogo de Serviços","Toolbox",         "Comercial"),
            ("Orçamentos",      "FileDocumentEdit",     "Comercial"),
            ("Contratos",       "Handshake",            "Comercial"),
            ("Tabela de Preços","TagMultiple",          "Comercial"),
            ("Condição de Pagto","CreditCardOutline",   "Comercial"),

            // ── Compras ─────────────────────────────────────────────────────────────
            ("Compras",         "CartArrowDown",        "Compras"),

            // ── Estoque ─────────────────────────────────────────────────────────────
            ("Estoque",         "PackageVariant",       "Estoque"),
            ("Armazéns",        "Warehouse",            "Estoque"),

            // ── Financeiro ──────────────────────────────────────────────────────────
            ("Financeiro",      "CashMultiple",         "Financeiro"),

            // ── Fiscal ──────────────────────────────────────────────────────────────
            ("Fiscal",          "FileDocument",         "Fiscal"),

            // ── Logística ───────────────────────────────────────────────────────────
            ("Logística",       "TruckDelivery",        "Logística"),

            // ── Contábil ────────────────────────────────────────────────────────────
            ("Contábil",        "BookOpenPageVariant",  "Contábil"),

            // ── Relatórios ──────────────────────────────────────────────────────────
            ("Relatórios",      "FileChartOutline",     "Relatórios"),

            // ── Contador ────────────────────────────────────────────────────────────
            ("Envio ao Contador","EmailFastOutline",    "Contador"),
        };
    }
}
