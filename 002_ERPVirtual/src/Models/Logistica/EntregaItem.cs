/*
 * Defines three logistics models: a delivery stop on a route, a reference point with base distance
 * and time, and a selectable pending order used when picking orders for a route. The editable
 * fields of the stop and the order's Selecionado flag go through SetProperty, which raises
 * PropertyChanged only when the value really changes. Plain auto-properties, such as Uf, Bairro,
 * Cep and the coordinates, raise nothing when set. Display strings such as StatusDescricao,
 * EnderecoCompleto and CidadeUf are recomputed on every read and raise no notification of their
 * own.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ERP.Virtual.Models.Logistica
{
    public class EntregaItem : INotifyPropertyChanged
    {
        private int _sequencia;
        private string _clienteNome = string.Empty;
        private string _cidade = string.Empty;
        private string _endereco = string.Empty;
        /// <summary>
        /// Status is a lowercase code, and new stops start as "pendente". StatusDescricao labels
        /// the four known codes by exact, case-sensitive match and shows any other value as it
        /// stands, so "Entregue" would appear unchanged.
        /// </summary>
        private string _statusEntrega = "pendente";
        private decimal _distanciaAnteriorKm;
        private int _tempoAnteriorMin;
        private string _observacoes;
        private DateTime? _horaEntrega;
        private string _recebidoPor;
        private decimal _pesoKg;
        private decimal _volume;
        private string _telefoneContato;

        /// <summary>
        /// A new Guid is generated at construction, so each instance gets a distinct Id unless the
        /// public setter replaces it.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid RotaId { get; set; }
        public Guid? PedidoVendaId { get; set; }
        public int PedidoNumero { get; set; }
        public Guid? ClienteId { get; set; }

        // Sequência na rota
        public int Sequencia
        {
            get => _sequencia;
            set => SetProperty(ref _sequencia, value);
        }

        // Dados do cliente/destino (denormalizado)
        public string ClienteNome
        {
            get => _clienteNome;
            set => SetProperty(ref _clienteNome, value);
        }

        public string Cidade
        {
            get => _cidade;
            set => SetProperty(ref _cidade, value);
        }

        /// <summary>
        /// Uf defaults to "SP". Like Bairro, Cep, Complemento and the coordinates, it is a plain
        /// auto-property, so changing it raises no PropertyChanged even though EnderecoCompleto
        /// reads it.
        /// </summary>
        public string Uf { get; set; } = "SP";

        public string Endereco
        {
            get => _endereco;
            set => SetProperty(ref _endereco, value);
        }

        public string Bairro { get; set; }
        public string Cep { get; set; }
        public string Complemento { get; set; }

        // Coordenadas (para mapear/roteirizar)
        public double Latitude { get; set; }
        public double Longitude { get; set; }

        // Entrega
        public string StatusEntrega
        {
            get => _statusEntrega;
            set => SetProperty(ref _statusEntrega, value);
        }

        /// <summary>
        /// These are stored as given; nothing in this class works out distance or time from the
        /// coordinates or from other stops.
        /// </summary>
        public decimal DistanciaAnteriorKm
        {
            get => _distanciaAnteriorKm;
            set => SetProperty(ref _distanciaAnteriorKm, value);
        }

        public int TempoAnteriorMin
        {
            get => _tempoAnteriorMin;
            set => SetProperty(ref _tempoAnteriorMin, value);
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

        public string TelefoneContato
        {
            get => _telefoneContato;
            set => SetProperty(ref _telefoneContato, value);
        }

        // Dados da entrega confirmada
        public DateTime? HoraEntrega
        {
            get => _horaEntrega;
            set => SetProperty(ref _horaEntrega, value);
        }

        public string RecebidoPor
        {
            get => _recebidoPor;
            set => SetProperty(ref _recebidoPor, value);
        }

        public string Observacoes
        {
            get => _observacoes;
            set => SetProperty(ref _observacoes, value);
        }

        public DateTime CreatedAt { get; set; } = DateTime.Now;

        public string StatusDescricao => StatusEntrega switch
        {
            "pendente" => "Pendente",
            "entregue" => "Entregue",
            "nao_entregue" => "Não Entregue",
            "reagendado" => "Reagendado",
            _ => StatusEntrega
        };

        /// <summary>
        /// Endereco "Rua A, 10", Complemento "Sala 2", Cidade "Campinas" and Uf "SP" give "Rua A,
        /// 10, Sala 2 — Campinas/SP". A null or empty Complemento drops the ", Sala 2" part.
        /// </summary>
        public string EnderecoCompleto => $"{Endereco}{(!string.IsNullOrEmpty(Complemento) ? ", " + Complemento : "")} — {Cidade}/{Uf}";

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Compares with the type's default equality comparer, so strings compare by value and
        /// assigning the same text again raises nothing. CallerMemberName fills in the calling
        /// property's name, so the event names the right property only when this is called from
        /// that property's setter. Returns whether the field changed.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }

    /// <summary>
    /// Has no change notification. ToString yields "Cidade/Uf", for example "Campinas/SP" with the
    /// default Uf.
    /// </summary>
    public class PontoReferencia
    {
        public string Cidade { get; set; } = string.Empty;
        public string Uf { get; set; } = "SP";
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public decimal DistanciaBaseKm { get; set; }
        public int TempoBaseMin { get; set; }

        public override string ToString() => $"{Cidade}/{Uf}";
    }

    // Para seleção de pedidos a incluir na rota
    public class PedidoPendenteEntrega : INotifyPropertyChanged
    {
        private bool _selecionado;

        /// <summary>
        /// Selecionado is the only property of this class that notifies. Changes to the other order
        /// fields raise no PropertyChanged.
        /// </summary>
        public bool Selecionado
        {
            get => _selecionado;
            set => SetProperty(ref _selecionado, value);
        }

        public Guid PedidoId { get; set; }
        public int PedidoNumero { get; set; }
        public Guid? ClienteId { get; set; }
        public string ClienteNome { get; set; } = string.Empty;
        public string Cidade { get; set; } = string.Empty;
        public string Uf { get; set; } = "SP";
        public string Endereco { get; set; } = string.Empty;
        public string Bairro { get; set; }
        public string Cep { get; set; }
        public string Telefone { get; set; }
        public decimal ValorTotal { get; set; }
        public DateTime DataPedido { get; set; }
        public DateTime? DataEntrega { get; set; }
        public decimal PesoKg { get; set; }
        /// <summary>
        /// A null or empty Cidade renders as "/SP" with the default Uf.
        /// </summary>
        public string CidadeUf => $"{Cidade}/{Uf}";

        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}
