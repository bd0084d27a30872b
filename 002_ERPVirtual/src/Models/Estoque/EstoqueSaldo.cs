/*
 * Holds the balance of one product in one warehouse: quantity, reservations, average cost, lot and
 * location, for display in bound lists. The quantity, reserved and cost setters notify the
 * computed properties that read them. The Produto and Armazem text fields feed ProdutoDisplay and
 * ArmazemDisplay. StatusEstoque classifies the available quantity into three labels.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ERP.Virtual.Models.Estoque
{
    public class EstoqueSaldo : INotifyPropertyChanged
    {
        // ---------------- PROPRIEDADES ----------------

        public Guid Id { get; set; }
        public Guid ProdutoId { get; set; }
        public Guid ArmazemId { get; set; }
        public Guid EmpresaId { get; set; }

        private decimal _quantidade;
        public decimal Quantidade
        {
            get => _quantidade;
            set
            {
                if (SetProperty(ref _quantidade, value))
                    OnPropertyChanged(nameof(Disponivel));
            }
        }

        private decimal _reservado;
        public decimal Reservado
        {
            get => _reservado;
            set
            {
                if (SetProperty(ref _reservado, value))
                    OnPropertyChanged(nameof(Disponivel));
            }
        }

        /// <summary>
        /// Available stock can go negative. For example, 5 on hand with 8 reserved gives -3.
        /// </summary>
        public decimal Disponivel => Quantidade - Reservado;

        private decimal _custoMedio;
        public decimal CustoMedio
        {
            get => _custoMedio;
            set
            {
                if (SetProperty(ref _custoMedio, value))
                    OnPropertyChanged(nameof(CustoTotal));
            }
        }

        /// <summary>
        /// Values the stock at average cost, so 10 units at 3.20 gives 32.00.
        /// </summary>
        public decimal CustoTotal => Quantidade * CustoMedio;

        private string _lote;
        public string Lote
        {
            get => _lote;
            set => SetProperty(ref _lote, value);
        }

        private DateTime? _dataValidade;
        public DateTime? DataValidade
        {
            get => _dataValidade;
            set => SetProperty(ref _dataValidade, value);
        }

        private string _localizacao;
        public string Localizacao
        {
            get => _localizacao;
            set => SetProperty(ref _localizacao, value);
        }

        public DateTime? UpdatedAt { get; set; }

        // ---------------- DESCRIÇÕES AUXILIARES ----------------
        public string ProdutoDescricao { get; set; } = string.Empty;
        public int ProdutoCodigo { get; set; }
        public string ProdutoUnidade { get; set; }
        public string ProdutoNcm { get; set; }

        public string ArmazemDescricao { get; set; } = string.Empty;
        public string ArmazemSigla { get; set; }

        public string ProdutoDisplay => $"{ProdutoCodigo:D6} - {ProdutoDescricao}";
        /// <summary>
        /// With no sigla, only the description is shown. With "CD" and "Central" it reads "CD -
        /// Central".
        /// </summary>
        public string ArmazemDisplay => string.IsNullOrWhiteSpace(ArmazemSigla)
            ? ArmazemDescricao
            : $"{ArmazemSigla} - {ArmazemDescricao}";

        /// <summary>
        /// Zero available gives "Zerado", anything below zero gives "Negativo", and anything above
        /// gives "OK". With 10 on hand and 10 reserved, the result is "Zerado".
        /// </summary>
        public string StatusEstoque => Disponivel <= 0
            ? (Disponivel == 0 ? "Zerado" : "Negativo")
            : "OK";

        // ---------------- INotifyPropertyChanged ----------------
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string prop = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));

        /// <summary>
        /// Stores and notifies only on a real change. It returns true so the setters above can
        /// raise their dependent notifications.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string prop = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            OnPropertyChanged(prop);
            return true;
        }
    }
}
