/*
 * Models a dispatch record and its line items: the header carries the date, vehicle, plate,
 * driver, carrier, freight mode, totals and status, and the items carry per-customer order,
 * invoice, volume and weight data. Both classes raise PropertyChanged through their own
 * SetProperty helper, which skips values that are unchanged. Status and freight mode are short
 * string codes, each with a computed description and a static code-to-label dictionary. Header
 * totals are stored values; nothing here sums them from Itens. The header also implements
 * IDataErrorInfo and validates only the dispatch date.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ERP.Virtual.Models.Logistica
{
    public class Romaneio : INotifyPropertyChanged, IDataErrorInfo
    {
        private int _numero;
        /// <summary>
        /// Starts at today's date with no time part, so the indexer's required-date check fails
        /// only if a caller sets default(DateTime).
        /// </summary>
        private DateTime _dataExpedicao = DateTime.Today;
        private string _responsavelExpedicao;
        private string _veiculo;
        private string _placa;
        private string _motorista;
        private Guid? _transportadoraId;
        private string _transportadoraNome;
        private decimal _pesoTotalKg;
        private decimal _volumeTotal;
        private int _totalVolumes;
        private string _status = "aberto";
        private string _observacoes;
        private DateTime? _dataFechamento;
        /// <summary>
        /// Defaults to "1". ModalidadeFreteDescricao and ModalidadeFreteOptions also accept "9",
        /// and any unknown code is shown as its raw string.
        /// </summary>
        private string _modalidadeFrete = "1"; // CIF=0, FOB=1, 3rdParty=2

        /// <summary>
        /// A fresh Guid is assigned at construction; EmpresaId has no default and stays Guid.Empty
        /// until it is set.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid EmpresaId { get; set; }

        public int Numero
        {
            get => _numero;
            set => SetProperty(ref _numero, value);
        }

        /// <summary>
        /// D6 pads with zeros to at least six digits: 42 becomes "000042", 1234567 stays "1234567",
        /// and -5 becomes "-000005".
        /// </summary>
        public string NumeroFormatado => Numero.ToString("D6");

        public DateTime DataExpedicao
        {
            get => _dataExpedicao;
            set => SetProperty(ref _dataExpedicao, value);
        }

        public string ResponsavelExpedicao
        {
            get => _responsavelExpedicao;
            set => SetProperty(ref _responsavelExpedicao, value);
        }

        public string Veiculo
        {
            get => _veiculo;
            set => SetProperty(ref _veiculo, value);
        }

        public string Placa
        {
            get => _placa;
            set => SetProperty(ref _placa, value);
        }

        public string Motorista
        {
            get => _motorista;
            set => SetProperty(ref _motorista, value);
        }

        public Guid? TransportadoraId
        {
            get => _transportadoraId;
            set => SetProperty(ref _transportadoraId, value);
        }

        public string TransportadoraNome
        {
            get => _transportadoraNome;
            set => SetProperty(ref _transportadoraNome, value);
        }

        public string ModalidadeFrete
        {
            get => _modalidadeFrete;
            set => SetProperty(ref _modalidadeFrete, value);
        }

        /// <summary>
        /// Covers the same codes as ModalidadeFreteOptions but with longer wording, so a new code
        /// has to be added in both places. Unknown codes fall through and are shown as stored.
        /// </summary>
        public string ModalidadeFreteDescricao => ModalidadeFrete switch
        {
            "0" => "CIF (Por conta do Remetente)",
            "1" => "FOB (Por conta do Destinatário)",
            "2" => "Por conta de Terceiros",
            "9" => "Sem Cobrança de Frete",
            _ => ModalidadeFrete
        };

        /// <summary>
        /// Stored as assigned; adding or removing entries in Itens does not update this or the
        /// other totals.
        /// </summary>
        public decimal PesoTotalKg
        {
            get => _pesoTotalKg;
            set => SetProperty(ref _pesoTotalKg, value);
        }

        public decimal VolumeTotal
        {
            get => _volumeTotal;
            set => SetProperty(ref _volumeTotal, value);
        }

        public int TotalVolumes
        {
            get => _totalVolumes;
            set => SetProperty(ref _totalVolumes, value);
        }

        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        /// <summary>
        /// Matches codes exactly and case-sensitively. Its keys are the same as those of
        /// StatusOptions, so a new status needs an entry in both.
        /// </summary>
        public string StatusDescricao => Status switch
        {
            "aberto" => "Aberto",
            "conferido" => "Conferido",
            "expedido" => "Expedido",
            "cancelado" => "Cancelado",
            _ => Status
        };

        public DateTime? DataFechamento
        {
            get => _dataFechamento;
            set => SetProperty(ref _dataFechamento, value);
        }

        public string Observacoes
        {
            get => _observacoes;
            set => SetProperty(ref _observacoes, value);
        }

        public string CriadoPor { get; set; }
        public string AlteradoPor { get; set; }

        /// <summary>
        /// Both timestamps take the local time at construction. No setter here touches UpdatedAt,
        /// so it only changes when assigned directly.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime UpdatedAt { get; set; } = DateTime.Now;

        // Navegação
        public ObservableCollection<RomaneioItem> Itens { get; set; } = new();

        /// <summary>
        /// Static, so one instance is shared by every Romaneio. It maps the same four codes as
        /// StatusDescricao to the same labels.
        /// </summary>
        public static readonly Dictionary<string, string> StatusOptions = new()
        {
            { "aberto", "Aberto" },
            { "conferido", "Conferido" },
            { "expedido", "Expedido" },
            { "cancelado", "Cancelado" }
        };

        /// <summary>
        /// Same codes as ModalidadeFreteDescricao with shorter labels, for example "0" maps to "CIF
        /// (Remetente)".
        /// </summary>
        public static readonly Dictionary<string, string> ModalidadeFreteOptions = new()
        {
            { "0", "CIF (Remetente)" },
            { "1", "FOB (Destinatário)" },
            { "2", "Por Terceiros" },
            { "9", "Sem Frete" }
        };

        // INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Same compare-then-notify logic as the item class. The event carries the setter's
        /// property name, and no event fires when the value is equal.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? prop = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
            return true;
        }

        // IDataErrorInfo
        public string Error => string.Empty;
        /// <summary>
        /// Only DataExpedicao is checked. Every other column name, and DataExpedicao with a
        /// non-default date, yields an empty string, which IDataErrorInfo consumers read as no
        /// error.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                return columnName switch
                {
                    nameof(DataExpedicao) when DataExpedicao == default => "Data de expedição é obrigatória",
                    _ => string.Empty
                };
            }
        }
    }

    /// <summary>
    /// One line of a dispatch record, linked to its header by RomaneioId and optionally to a sales
    /// order and an invoice. Cidade, Uf and Endereco are plain properties that raise no
    /// notification.
    /// </summary>
    public class RomaneioItem : INotifyPropertyChanged
    {
        private int _sequencia;
        private string _clienteNome = string.Empty;
        private int _quantidadeVolumes;
        private decimal _pesoKg;
        private decimal _volume;
        private string _notaFiscalNumero;
        private string _observacoes;
        private bool _conferido;

        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid RomaneioId { get; set; }
        public Guid? PedidoVendaId { get; set; }
        public int? PedidoVendaNumero { get; set; }
        public Guid? NotaFiscalId { get; set; }

        public int Sequencia
        {
            get => _sequencia;
            set => SetProperty(ref _sequencia, value);
        }

        public Guid? ClienteId { get; set; }

        public string ClienteNome
        {
            get => _clienteNome;
            set => SetProperty(ref _clienteNome, value);
        }

        public string Cidade { get; set; }
        public string Uf { get; set; } = "SP";
        public string Endereco { get; set; }

        public int QuantidadeVolumes
        {
            get => _quantidadeVolumes;
            set => SetProperty(ref _quantidadeVolumes, value);
        }

        public decimal PesoKg
        {
            get => _pesoKg;
            set => SetProperty(ref _pesoKg, value);
        }

        public decimal Volume
        {
            get => _volume;
            set => SetProperty(ref _volume, value);
        }

        public string NotaFiscalNumero
        {
            get => _notaFiscalNumero;
            set => SetProperty(ref _notaFiscalNumero, value);
        }

        public string Observacoes
        {
            get => _observacoes;
            set => SetProperty(ref _observacoes, value);
        }

        public bool Conferido
        {
            get => _conferido;
            set => SetProperty(ref _conferido, value);
        }

        public DateTime CreatedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// A null order number shows "-", and 123 shows "000123".
        /// </summary>
        public string PedidoNumeroFormatado => PedidoVendaNumero?.ToString("D6") ?? "-";
        /// <summary>
        /// A null Cidade gives "/SP" with the default Uf. Because Cidade and Uf do not notify,
        /// bound displays of this value are not refreshed when they change.
        /// </summary>
        public string CidadeUf => $"{Cidade}/{Uf}";

        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? prop = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
            return true;
        }
    }
}
