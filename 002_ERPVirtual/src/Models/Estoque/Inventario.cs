/*
 * Models a stock count of one warehouse: header data, a status code from StatusInventario, result
 * totals and the list of counted items. The Status setter also notifies the description and the
 * four permission flags, which a screen can bind to enable editing, counting or adjustment.
 * StatusInventario holds the status codes and their labels, and both StatusDescricao and the flags
 * compare against those constants. Validation requires a description and a warehouse.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ERP.Virtual.Models.Estoque
{
    public class Inventario : INotifyPropertyChanged, IDataErrorInfo
    {
        // ---------------- PROPRIEDADES ----------------

        public Guid Id { get; set; }
        public int Numero { get; set; }
        public Guid EmpresaId { get; set; }
        /// <summary>
        /// ArmazemId is a plain auto-property, so setting it raises no notification.
        /// ArmazemDescricao below is a separate text copy.
        /// </summary>
        public Guid ArmazemId { get; set; }

        private string _armazemDescricao = string.Empty;
        public string ArmazemDescricao
        {
            get => _armazemDescricao;
            set => SetProperty(ref _armazemDescricao, value);
        }

        [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "Descrição é obrigatória.")]
        [System.ComponentModel.DataAnnotations.StringLength(200)]
        public string Descricao
        {
            get => _descricao;
            set => SetProperty(ref _descricao, value);
        }
        private string _descricao = string.Empty;

        /// <summary>
        /// Defaults to today's date at midnight when the object is created.
        /// </summary>
        private DateTime _dataInventario = DateTime.Today;
        public DateTime DataInventario
        {
            get => _dataInventario;
            set => SetProperty(ref _dataInventario, value);
        }

        [System.ComponentModel.DataAnnotations.StringLength(200)]
        public string Responsavel
        {
            get => _responsavel;
            set => SetProperty(ref _responsavel, value);
        }
        private string _responsavel;

        /// <summary>
        /// A new inventory starts as planned, where PodeEditar is the only flag that is true.
        /// </summary>
        private string _status = StatusInventario.Planejado;
        public string Status
        {
            get => _status;
            set
            {
                // These computed properties all read Status, so each must be notified on every
                // change or bindings would show the old state.
                if (SetProperty(ref _status, value))
                {
                    OnPropertyChanged(nameof(StatusDescricao));
                    OnPropertyChanged(nameof(PodeEditar));
                    OnPropertyChanged(nameof(PodeContagem));
                    OnPropertyChanged(nameof(PodeAjustar));
                    OnPropertyChanged(nameof(EstaFinalizado));
                }
            }
        }

        public string StatusDescricao => StatusInventario.Descricao(Status);

        [System.ComponentModel.DataAnnotations.StringLength(500)]
        public string MotivoCancelamento
        {
            get => _motivoCancelamento;
            set => SetProperty(ref _motivoCancelamento, value);
        }
        private string _motivoCancelamento;

        public DateTime? SnapshotEm
        {
            get => _snapshotEm;
            set => SetProperty(ref _snapshotEm, value);
        }
        private DateTime? _snapshotEm;

        public DateTime? AjustadoEm
        {
            get => _ajustadoEm;
            set => SetProperty(ref _ajustadoEm, value);
        }
        private DateTime? _ajustadoEm;

        [System.ComponentModel.DataAnnotations.StringLength(100)]
        public string AjustadoPor
        {
            get => _ajustadoPor;
            set => SetProperty(ref _ajustadoPor, value);
        }
        private string _ajustadoPor;

        /// <summary>
        /// The totals are stored values set from outside. Nothing in this class derives them from
        /// Itens.
        /// </summary>
        public int QtdTotalItens
        {
            get => _qtdTotalItens;
            set => SetProperty(ref _qtdTotalItens, value);
        }
        private int _qtdTotalItens;

        public int QtdItensDivergentes
        {
            get => _qtdItensDivergentes;
            set => SetProperty(ref _qtdItensDivergentes, value);
        }
        private int _qtdItensDivergentes;

        public decimal ValorDiferencaTotal
        {
            get => _valorDiferencaTotal;
            set => SetProperty(ref _valorDiferencaTotal, value);
        }
        private decimal _valorDiferencaTotal;

        [System.ComponentModel.DataAnnotations.StringLength(2000)]
        public string Observacoes
        {
            get => _observacoes;
            set => SetProperty(ref _observacoes, value);
        }
        private string _observacoes;

        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string CriadoPor { get; set; }
        public string AlteradoPor { get; set; }

        /// <summary>
        /// Starts as an empty list. Being a plain List, it raises no change notification when items
        /// are added or removed.
        /// </summary>
        public List<InventarioItem> Itens { get; set; } = new();

        // ---------------- PROPRIEDADES CALCULADAS ----------------
        public bool EstaFinalizado => Status == StatusInventario.Ajustado || Status == StatusInventario.Cancelado;
        public bool PodeEditar => Status == StatusInventario.Planejado;
        /// <summary>
        /// Counting stays open through both em_contagem and em_conferencia, while adjustment is
        /// allowed only in em_conferencia.
        /// </summary>
        public bool PodeContagem => Status == StatusInventario.EmContagem || Status == StatusInventario.EmConferencia;
        public bool PodeAjustar => Status == StatusInventario.EmConferencia;

        // ---------------- INotifyPropertyChanged ----------------
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string prop = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));

        /// <summary>
        /// The equality check avoids redundant events. The returned bool lets the Status setter
        /// raise its dependent notifications only on a real change.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string prop = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            OnPropertyChanged(prop);
            return true;
        }

        // ---------------- IDataErrorInfo ----------------
        public string Error => string.Empty;

        /// <summary>
        /// Unlike IsValid, this yields a separate message for each field. Unknown column names
        /// report no error.
        /// </summary>
        public string this[string columnName] => columnName switch
        {
            "Descricao" => string.IsNullOrWhiteSpace(Descricao) ? "Descrição é obrigatória." : string.Empty,
            "ArmazemId" => ArmazemId == Guid.Empty ? "Armazém é obrigatório." : string.Empty,
            _           => string.Empty
        };

        /// <summary>
        /// Combines both rules of the indexer: a blank description or an empty ArmazemId makes the
        /// record invalid.
        /// </summary>
        public bool IsValid() => !string.IsNullOrWhiteSpace(Descricao) && ArmazemId != Guid.Empty;
    }

    /// <summary>Constantes de status do inventário.</summary>
    public static class StatusInventario
    {
        /// <summary>
        /// The stored codes are lowercase with underscores. The labels in Descricao are for display
        /// only.
        /// </summary>
        public const string Planejado     = "planejado";
        public const string EmContagem    = "em_contagem";
        public const string EmConferencia = "em_conferencia";
        public const string Ajustado      = "ajustado";
        public const string Cancelado     = "cancelado";

        /// <summary>
        /// Unknown codes pass through unchanged, so an unrecognized status still shows as its raw
        /// text. A null status matches no constant and returns null.
        /// </summary>
        public static string Descricao(string status) => status switch
        {
            Planejado     => "Planejado",
            EmContagem    => "Em Contagem",
            EmConferencia => "Em Conferência",
            Ajustado      => "Ajustado",
            Cancelado     => "Cancelado",
            _             => status,
        };
    }
}
