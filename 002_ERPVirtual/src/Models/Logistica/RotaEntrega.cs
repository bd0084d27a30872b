/*
 * Models a delivery route header: driver, vehicle, plate, date, totals, timing, optimization flags
 * and status, with its stops held in an ObservableCollection of EntregaItem. Each property backed
 * by a private field notifies through SetProperty only when its value changes.
 * TempoEstimadoFormatado and StatusDescricao are computed on each read and raise no notification
 * of their own. Validation through IDataErrorInfo requires only a driver and a vehicle. Totals
 * such as TotalParadas and DistanciaTotalKm are stored values; nothing here derives them from
 * Entregas.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ERP.Virtual.Models.Logistica
{
    public class RotaEntrega : INotifyPropertyChanged, IDataErrorInfo
    {
        private int _numero;
        private DateTime _dataRota = DateTime.Today;
        /// <summary>
        /// Motorista and Veiculo start as empty strings, so a newly created route fails validation
        /// on both until they are filled.
        /// </summary>
        private string _motorista = string.Empty;
        private string _veiculo = string.Empty;
        private string _placa = string.Empty;
        private int _totalParadas;
        private decimal _distanciaTotalKm;
        private int _tempoEstimadoMin;
        /// <summary>
        /// Stored as an opaque string; nothing in this class parses it or keeps it in step with
        /// IsOtimizada or with the order of Entregas.
        /// </summary>
        private string _ordemOtimizada;
        private string _observacoes;
        /// <summary>
        /// New routes start as "pendente". The codes are lowercase with underscores, such as
        /// "em_rota" and "concluida", and must match StatusOptions and StatusDescricao exactly.
        /// </summary>
        private string _status = "pendente";
        private decimal _pesoTotalKg;
        private decimal _volumeTotal;
        private bool _isOtimizada;
        private string _motivoCancelamento;
        private DateTime? _dataInicioReal;
        private DateTime? _dataFimReal;

        /// <summary>
        /// A fresh Guid is assigned at construction; the stops in Entregas refer back to a route
        /// through their own RotaId, which is not set here.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid EmpresaId { get; set; }

        public int Numero
        {
            get => _numero;
            set => SetProperty(ref _numero, value);
        }

        public DateTime DataRota
        {
            get => _dataRota;
            set => SetProperty(ref _dataRota, value);
        }

        public string Motorista
        {
            get => _motorista;
            set => SetProperty(ref _motorista, value);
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

        public int TotalParadas
        {
            get => _totalParadas;
            set => SetProperty(ref _totalParadas, value);
        }

        public decimal DistanciaTotalKm
        {
            get => _distanciaTotalKm;
            set => SetProperty(ref _distanciaTotalKm, value);
        }

        public int TempoEstimadoMin
        {
            get => _tempoEstimadoMin;
            set => SetProperty(ref _tempoEstimadoMin, value);
        }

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

        public bool IsOtimizada
        {
            get => _isOtimizada;
            set => SetProperty(ref _isOtimizada, value);
        }

        public string OrdemOtimizada
        {
            get => _ordemOtimizada;
            set => SetProperty(ref _ordemOtimizada, value);
        }

        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        public string MotivoCancelamento
        {
            get => _motivoCancelamento;
            set => SetProperty(ref _motivoCancelamento, value);
        }

        public DateTime? DataInicioReal
        {
            get => _dataInicioReal;
            set => SetProperty(ref _dataInicioReal, value);
        }

        public DateTime? DataFimReal
        {
            get => _dataFimReal;
            set => SetProperty(ref _dataFimReal, value);
        }

        public string Observacoes
        {
            get => _observacoes;
            set => SetProperty(ref _observacoes, value);
        }

        public string CriadoPor { get; set; }
        public string AlteradoPor { get; set; }

        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime UpdatedAt { get; set; } = DateTime.Now;

        // Navegação
        public ObservableCollection<EntregaItem> Entregas { get; set; } = new();

        /// <summary>
        /// Static and shared by all routes. It maps the same four codes to the same labels as
        /// StatusDescricao, so both need the same update when a status is added.
        /// </summary>
        public static readonly Dictionary<string, string> StatusOptions = new()
        {
            { "pendente", "Pendente" },
            { "em_rota", "Em Rota" },
            { "concluida", "Concluída" },
            { "cancelada", "Cancelada" }
        };

        /// <summary>
        /// Values under 60 print as minutes only, and longer values split into hours and
        /// zero-padded minutes. For example, 45 gives "45min", 60 gives "1h00min" and 135 gives
        /// "2h15min". A negative value such as -30 is also under 60, so it prints "-30min".
        /// </summary>
        public string TempoEstimadoFormatado
        {
            get
            {
                if (TempoEstimadoMin < 60) return $"{TempoEstimadoMin}min";
                var horas = TempoEstimadoMin / 60;
                var minutos = TempoEstimadoMin % 60;
                return $"{horas}h{minutos:00}min";
            }
        }

        /// <summary>
        /// Unknown or differently cased codes are returned as stored instead of a label.
        /// </summary>
        public string StatusDescricao => Status switch
        {
            "pendente" => "Pendente",
            "em_rota" => "Em Rota",
            "concluida" => "Concluída",
            "cancelada" => "Cancelada",
            _ => Status
        };

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Assigning an equal value returns false and raises nothing. Otherwise the field is stored
        /// first and then PropertyChanged fires with the caller's member name.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }

        public string Error => string.Empty;
        /// <summary>
        /// Whitespace-only text counts as missing for Motorista and Veiculo. Placa and every other
        /// column name return an empty string, which means no error.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                return columnName switch
                {
                    nameof(Motorista) when string.IsNullOrWhiteSpace(Motorista) => "Motorista é obrigatório",
                    nameof(Veiculo) when string.IsNullOrWhiteSpace(Veiculo) => "Veículo é obrigatório",
                    _ => string.Empty
                };
            }
        }
    }
}
