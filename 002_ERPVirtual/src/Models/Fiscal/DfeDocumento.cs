using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ERP.Virtual.Models.Fiscal
{
    /// <summary>
    /// Documento recebido via Distribuição de DF-e da SEFAZ Nacional.
    /// Cada NF-e destinada ao CNPJ da empresa gera um registro desse tipo.
    /// </summary>
    public class DfeDocumento : INotifyPropertyChanged
    {
        // ── Identificadores ────────────────────────────────────────────────
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid EmpresaId { get; set; }

        // ── Dados Fiscais ──────────────────────────────────────────────────
        /// <summary>NSU da SEFAZ — chave para o banco de dados do ambiente nacional.</summary>
        public long? Nsu { get; set; }

        /// <summary>Chave de acesso da NF-e (44 dígitos).</summary>
        public string? Chave { get; set; }

        /// <summary>Tipo do documento: "resumo" ou "completo" (resNFe vs procNFe).</summary>
        public string Tipo { get; set; } = "resumo";

        // ── Dados do Emitente (resumo) ──────────────────────────────────
        public string? CnpjEmitente { get; set; }
        public string? NomeEmitente { get; set; }
        public decimal? Valor { get; set; }
        public DateTime? DataEmissao { get; set; }
        public string? SituacaoNfe { get; set; }

        // ── Manifestação ───────────────────────────────────────────────────
        /// <summary>Situação atual da manifestação do destinatário.</summary>
        private string _situacaoManifesto = "nenhuma";
        public string SituacaoManifesto
        {
            get => _situacaoManifesto;
            // SituacaoManifestoTexto is derived, so it is raised only when SetProperty reports a
            // real change.
            set { if (SetProperty(ref _situacaoManifesto, value)) OnPropertyChanged(nameof(SituacaoManifestoTexto)); }
        }

        // ── XML ────────────────────────────────────────────────────────────
        /// <summary>XML do resumo (resNFe).</summary>
        public string? XmlResumo { get; set; }

        /// <summary>XML completo (procNFe).</summary>
        public string? XmlCompleto { get; set; }

        // ── Controle de Estado ────────────────────────────────────────────────
        /// <summary>Estado atual do documento no ciclo: novo, manifestado, entrada_feita, ignorado.</summary>
        private string _statusInterno = "novo";
        public string StatusInterno
        {
            get => _statusInterno;
            // Like the manifesto state, the text is refreshed only when the value really changes.
            set { if (SetProperty(ref _statusInterno, value)) OnPropertyChanged(nameof(StatusInternoTexto)); }
        }

        // ── Propriedades Calculadas ──────────────────────────────────────────
        public string NsuFormatado => Nsu.HasValue ? Nsu.Value.ToString("D15") : "— Manual —";
        /// <summary>
        /// Shortens only a 44-character key to its first and last six characters with "..." between
        /// them; any other length is shown whole, and null shows as empty.
        /// </summary>
        public string ChaveResumida => Chave?.Length == 44
            ? Chave[..6] + "..." + Chave[^6..]
            : Chave ?? "";

        /// <summary>
        /// Formats with the current culture's group and decimal separators and two decimals.
        /// </summary>
        public string ValorFormatado => Valor.HasValue ? Valor.Value.ToString("N2") : "";
        public string DataEmissaoFormatada => DataEmissao.HasValue
            ? DataEmissao.Value.ToString("dd/MM/yyyy")
            : "";
        public DateTime CriadoEm { get; set; } = DateTime.Now;

        public string SituacaoManifestoTexto => SituacaoManifesto switch
        {
            "nenhuma" => "Sem manifestação",
            "ciencia" => "Ciência da Operação",
            "confirmada" => "Confirmada",
            "desconhecida" => "Desconhecida",
            "nao_realizada" => "Não Realizada",
            _ => SituacaoManifesto
        };
        public string StatusInternoTexto => StatusInterno switch
        {
            "novo" => "Nova",
            "manifestado" => "Manifestado",
            "entrada_feita" => "Entrada Feita",
            "ignorado" => "Ignorado",
            _ => StatusInterno
        };
        /// <summary>
        /// Origem is a plain property, so this text is not refreshed by change notification when
        /// Origem is set.
        /// </summary>
        public string OrigemTexto => Origem switch
        {
            "manual" => "Manual",
            "distribuicao" => "Distribuição",
            _ => Origem
        };

        /// <summary>
        /// Unknown situations show the raw code, and null shows as an empty string.
        /// </summary>
        public string SituacaoNfeTexto => SituacaoNfe switch
        {
            "autorizada" => "Autorizada",
            "cancelada" => "Cancelada",
            "denegada" => "Denegada",
            _ => SituacaoNfe ?? ""
        };

        /// <summary>
        /// Treats both null and an empty string as no full XML.
        /// </summary>
        public bool TemXmlCompleto => !string.IsNullOrEmpty(XmlCompleto);

        // --- INotifyPropertyChanged ---
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? name = null)
        {
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value; OnPropertyChanged(name!); return true;
        }

        // ── Origem ──────────────────────────────────────────────────────────
        /// <summary>Origem do documento: "distribuicao" (veio da Distribuição de DF-e) ou "manual".</summary>
        public string Origem { get; set; } = "distribuicao";
    }
}
