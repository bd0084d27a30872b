/*
 * Models one CT-e with its identification, route, participants, values, cargo, vehicle, driver,
 * transported documents and authorization or cancellation state, alongside small types for
 * participants, value components and transported documents. Only Numero, Serie, ValorPrestacao and
 * Status notify through Set. Every other property is a plain auto-property, and changing it raises
 * nothing. Status also announces StatusTexto, so anything bound to the label refreshes. The static
 * option dictionaries pair stored codes with display labels and are shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ERP.Virtual.Models.Fiscal
{
    /// <summary>
    /// Modelo do Conhecimento de Transporte Eletrônico (CT-e).
    /// </summary>
    public class ConhecimentoTransporte : INotifyPropertyChanged
    {
        /// <summary>
        /// A new Guid is generated for each instance, so a newly constructed object already has an
        /// identity.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid EmpresaId { get; set; }

        // --- Dados da Identificação ---
        private int _numero;
        private string _serie = "1";
        public int Numero
        {
            get => _numero;
            set => Set(ref _numero, value);
        }
        public string Serie
        {
            get => _serie;
            set => Set(ref _serie, value);
        }
        /// <summary>
        /// Pads with zeros to nine digits: Numero 1234 gives "000001234". Longer numbers print in
        /// full, and a negative number keeps its sign ahead of the padding.
        /// </summary>
        public string NumeroFormatado => Numero.ToString("D9");
        public string TipoCte { get; set; } = "0"; // 0-Normal, 1-Comp, 2-Anul, 3-Subst
        public string Cfop { get; set; } = "6351"; // Prestação de serviço interestadual
        public string NaturezaOperacao { get; set; } = "PRESTACAO DE SERVICO DE TRANSPORTE";
        /// <summary>
        /// DateTime.Now is read once, at construction and in local time, and the same goes for
        /// CreatedAt and UpdatedAt. None of them changes on later edits unless it is set.
        /// </summary>
        public DateTime DataEmissao { get; set; } = DateTime.Now;
        public string TipoEmissao { get; set; } = "1"; // 1-Normal
        public string Modal { get; set; } = "01"; // 01-Rodoviário
        public string TipoServico { get; set; } = "0"; // 0-Normal
        /// <summary>
        /// The route municipality codes, names and states start empty and are not validated here.
        /// </summary>
        public string MunicipioIniCodigo { get; set; } = "";
        public string MunicipioIniNome { get; set; } = "";
        public string UfIni { get; set; } = "";
        public string MunicipioFimCodigo { get; set; } = "";
        public string MunicipioFimNome { get; set; } = "";
        public string UfFim { get; set; } = "";
        public string Retira { get; set; } = "0";

        // --- Participantes ---
        public ParticipanteCte Expedidor { get; set; } = new();
        /// <summary>
        /// Each participant starts as its own empty ParticipanteCte, so the participant objects are
        /// not null after construction unless they are replaced.
        /// </summary>
        public ParticipanteCte Recebedor { get; set; } = new();
        public ParticipanteCte Remetente { get; set; } = new();
        public ParticipanteCte Destinatario { get; set; } = new();
        public int Tomador { get; set; } = 3; // 0-Remetente, 1-Expedidor, 2-Recebedor, 3-Destinatário, 4-Outro
        /// <summary>
        /// The Tomador fields hold the payer's data directly. Nothing in this class copies them
        /// from the participant that Tomador selects.
        /// </summary>
        public string TomadorNome { get; set; } = "";
        public string TomadorCpfCnpj { get; set; } = "";
        public string TomadorIe { get; set; } = "";
        public string TomadorEndereco { get; set; } = "";
        public string TomadorCidade { get; set; } = "";
        public string TomadorUf { get; set; } = "";
        public string TomadorCep { get; set; } = "";

        // --- Valores ---
        public decimal ValorPrestacao
        {
            get => _valorPrestacao;
            set => Set(ref _valorPrestacao, value);
        }
        /// <summary>
        /// Stored on its own; nothing here derives it from ValorPrestacao or from Componentes.
        /// </summary>
        public decimal ValorReceber { get; set; }
        /// <summary>
        /// The collection raises its own events when items are added or removed. Replacing the
        /// whole collection through the setter raises none.
        /// </summary>
        public ObservableCollection<ComponenteValorCte> Componentes { get; set; } = new();
        public decimal BaseIcms { get; set; }
        public decimal AliquotaIcms { get; set; }
        /// <summary>
        /// ValorIcms is not computed from BaseIcms and AliquotaIcms in this class, so the caller
        /// supplies all three.
        /// </summary>
        public decimal ValorIcms { get; set; }
        /// <summary>
        /// The default "00" matches the first key of CstIcmsOptions.
        /// </summary>
        public string CstIcms { get; set; } = "00";

        // --- Carga ---
        public string UnidadeMedida { get; set; } = "01"; // 00-m³, 01-kg, 02-ton
        public string TipoCarga { get; set; } = "";
        public decimal ValorCarga { get; set; }
        public decimal PesoBruto { get; set; }
        public string TipoCarroceria { get; set; } = "00";

        // --- Veículo ---
        public string TipoRodado { get; set; } = "06";
        public string Rntrc { get; set; } = "";
        public string PlacaVeiculo { get; set; } = "";
        public string UfVeiculo { get; set; } = "";
        public string Renavam { get; set; } = "";
        public string TaraVeiculo { get; set; } = "";

        // --- Motorista ---
        public string MotoristaNome { get; set; } = "";
        public string MotoristaCpf { get; set; } = "";

        // --- Documentos Transportados (NF-e) ---
        public ObservableCollection<DocumentoTransportadoCte> Documentos { get; set; } = new();

        // --- Controle ---
        public string ChaveAcesso { get; set; } = "";
        public string Protocolo { get; set; } = "";
        public string XmlAutorizado { get; set; } = "";

        private string _status = "digitacao";
        public string Status
        {
            get => _status;
            // Set fires for Status only when the value changes, but the StatusTexto notification
            // is raised on every assignment, including one with the same value.
            set { Set(ref _status, value); OnPropertyChanged(nameof(StatusTexto)); }
        }

        /// <summary>
        /// StatusOptions repeats these labels, so a new status code needs an entry in both places.
        /// Unknown codes fall through and show as the raw Status text.
        /// </summary>
        public string StatusTexto => Status switch
        {
            "digitacao" => "Em Digitação",
            "transmitida" => "Transmitida",
            "autorizada" => "Autorizada",
            "cancelada" => "Cancelada",
            "rejeitada" => "Rejeitada",
            _ => Status
        };

        public string MotivoRejeicao { get; set; } = "";
        public string RetornoSefaz { get; set; } = "";
        public string CodigoRetorno { get; set; } = "";
        public DateTime? DataAutorizacao { get; set; }
        public DateTime? DataCancelamento { get; set; }
        public string ProtocoloCancelamento { get; set; } = "";
        public string MotivoCancelamento { get; set; } = "";

        // --- Observações ---
        public string Observacoes { get; set; } = "";
        public string InformacoesComplementares { get; set; } = "";

        // --- Auditoria ---
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime UpdatedAt { get; set; } = DateTime.Now;
        public string CriadoPor { get; set; } = "";
        public string AlteradoPor { get; set; } = "";

        // --- Enums simples ---
        public static readonly Dictionary<string, string> StatusOptions = new()
        {
            { "digitacao", "Em Digitação" }, { "transmitida", "Transmitida" },
            { "autorizada", "Autorizada" }, { "cancelada", "Cancelada" },
            { "rejeitada", "Rejeitada" }
        };
        /// <summary>
        /// static readonly fixes only the reference. The dictionaries themselves can still be
        /// changed, and any change is seen by every instance.
        /// </summary>
        public static readonly Dictionary<string, string> TipoCteOptions = new()
        {
            { "0", "Normal" }, { "1", "Complementar" }, { "2", "Anulação" }, { "3", "Substituto" }
        };
        /// <summary>
        /// The keys are strings while Tomador is an int, so a lookup needs Tomador.ToString(). The
        /// default 3 maps to "Destinatário".
        /// </summary>
        public static readonly Dictionary<string, string> TomadorOptions = new()
        {
            { "0", "Remetente" }, { "1", "Expedidor" }, { "2", "Recebedor" },
            { "3", "Destinatário" }, { "4", "Outro" }
        };
        public static readonly Dictionary<string, string> CstIcmsOptions = new()
        {
            { "00", "00 – Tributação Normal" }, { "20", "20 – BC Reduzida" },
            { "40", "40 – Isento" }, { "41", "41 – Não Tributado" },
            { "51", "51 – Diferido" }, { "90", "90 – Outros" }
        };
        public static readonly Dictionary<string, string> UnidadeMedidaOptions = new()
        {
            { "00", "m³" }, { "01", "kg" }, { "02", "ton" }
        };

        // --- INotifyPropertyChanged ---
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? p = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
        /// <summary>
        /// Stores the value and raises PropertyChanged only when it differs from the current one,
        /// and returns whether it did so.
        /// </summary>
        private bool Set<T>(ref T f, T v, [CallerMemberName] string? p = null)
        {
            if (EqualityComparer<T>.Default.Equals(f, v)) return false;
            f = v; OnPropertyChanged(p); return true;
        }
        /// <summary>
        /// Backing field for ValorPrestacao, starting at 0.
        /// </summary>
        private decimal _valorPrestacao;
    }

    /// <summary>Participante do CT-e (Expedidor, Recebedor, Remetente, Destinatário).</summary>
    public class ParticipanteCte
    {
        public string Nome { get; set; } = string.Empty;
        public string? CpfCnpj { get; set; }
        public string? Ie { get; set; }
        public string? Endereco { get; set; }
        public string? Numero { get; set; }
        public string? Complemento { get; set; }
        public string? Bairro { get; set; }
        public string? CodMunicipio { get; set; }
        public string? Cidade { get; set; }
        public string? Uf { get; set; }
        public string? Cep { get; set; }
        public string? Telefone { get; set; }

        /// <summary>
        /// Drops every non-digit before counting. "123.456.789-01" has 11 digits and gives true,
        /// while a 14-digit number or a null CpfCnpj gives false. char.IsDigit also accepts
        /// non-ASCII Unicode digits.
        /// </summary>
        public bool IsPessoaFisica =>
            CpfCnpj != null &&
            new string(Array.FindAll(CpfCnpj.ToCharArray(), char.IsDigit)).Length == 11;
    }

    /// <summary>Componente de valor da prestação (frete valor, pedágio, despacho, etc.).</summary>
    public class ComponenteValorCte
    {
        /// <summary>
        /// Id is generated at construction. CteId starts as Guid.Empty, and nothing here assigns it
        /// when the item joins Componentes.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid CteId { get; set; }
        public string Nome { get; set; } = string.Empty; // Frete Valor, Pedágio, Despacho, etc.
        public decimal Valor { get; set; }
    }

    /// <summary>Documento transportado pelo CT-e (NF-e, NF modelo 1/1A, etc.).</summary>
    public class DocumentoTransportadoCte
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid CteId { get; set; }
        /// <summary>
        /// Starts as "NFe". ChaveNfe, NumeroNf and SerieNf are all nullable, and none is checked
        /// against TipoDocumento here.
        /// </summary>
        public string TipoDocumento { get; set; } = "NFe"; // NFe, NF, Outros
        public string? ChaveNfe { get; set; }     // Chave de acesso da NF-e
        public string? NumeroNf { get; set; }
        public string? SerieNf { get; set; }
        public DateTime? DataEmissao { get; set; }
        public decimal Valor { get; set; }
        public string? Cfop { get; set; }
        public string? DescricaoProduto { get; set; }
        public decimal Peso { get; set; }
    }
}
