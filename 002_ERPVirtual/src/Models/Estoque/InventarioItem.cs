/*
 * Holds one product line of an inventory count: the system quantity and average cost captured for
 * comparison, and the quantity actually counted, if any. The difference, its value and the counted
 * and divergent flags are computed on each read. The setters of their three inputs call
 * OnContagemMudou so bound grids refresh them. A null QtdContada marks an item that has not been
 * counted yet.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ERP.Virtual.Models.Estoque
{
    public class InventarioItem : INotifyPropertyChanged
    {
        // ---------------- PROPRIEDADES ----------------

        public Guid Id { get; set; }
        public Guid InventarioId { get; set; }
        public Guid ProdutoId { get; set; }

        private string _produtoCodigo = string.Empty;
        /// <summary>
        /// Here the product code is text, while the stock balance and movement models hold it as an
        /// int.
        /// </summary>
        public string ProdutoCodigo
        {
            get => _produtoCodigo;
            set => SetProperty(ref _produtoCodigo, value);
        }

        private string _produtoDescricao = string.Empty;
        public string ProdutoDescricao
        {
            get => _produtoDescricao;
            set => SetProperty(ref _produtoDescricao, value);
        }

        private string _produtoUnidade = string.Empty;
        public string ProdutoUnidade
        {
            get => _produtoUnidade;
            set => SetProperty(ref _produtoUnidade, value);
        }

        private decimal _qtdSistema;
        public decimal QtdSistema
        {
            get => _qtdSistema;
            set
            {
                if (SetProperty(ref _qtdSistema, value))
                    OnContagemMudou();
            }
        }

        private decimal _custoMedioSistema;
        public decimal CustoMedioSistema
        {
            get => _custoMedioSistema;
            set
            {
                if (SetProperty(ref _custoMedioSistema, value))
                    OnContagemMudou();
            }
        }

        private string _lote;
        public string Lote
        {
            get => _lote;
            set => SetProperty(ref _lote, value);
        }

        private string _localizacao;
        public string Localizacao
        {
            get => _localizacao;
            set => SetProperty(ref _localizacao, value);
        }

        /// <summary>
        /// Null means not counted. Zero is a valid count meaning nothing was found.
        /// </summary>
        private decimal? _qtdContada;
        public decimal? QtdContada
        {
            get => _qtdContada;
            set
            {
                if (SetProperty(ref _qtdContada, value))
                    OnContagemMudou();
            }
        }

        private DateTime? _contadoEm;
        public DateTime? ContadoEm
        {
            get => _contadoEm;
            set => SetProperty(ref _contadoEm, value);
        }

        private string _contadoPor;
        public string ContadoPor
        {
            get => _contadoPor;
            set => SetProperty(ref _contadoPor, value);
        }

        // ---------------- CALCULATED ----------------
        public decimal Diferenca => (QtdContada ?? 0) - QtdSistema;
        /// <summary>
        /// For example, system 10, counted 7 and cost 2.50 give Diferenca -3 and ValorDiferenca
        /// -7.50. A positive value means more was found than was recorded.
        /// </summary>
        public decimal ValorDiferenca => Diferenca * CustoMedioSistema;
        /// <summary>
        /// An uncounted item has Diferenca equal to minus the system quantity, since null counts as
        /// 0. TemDivergencia still stays false, because it first requires a count.
        /// </summary>
        public bool TemDivergencia => QtdContada != null && Diferenca != 0;
        public bool FoiContado => QtdContada != null;

        private Guid? _estoqueMovimentoId;
        public Guid? EstoqueMovimentoId
        {
            get => _estoqueMovimentoId;
            set => SetProperty(ref _estoqueMovimentoId, value);
        }

        private string _observacoes;
        public string Observacoes
        {
            get => _observacoes;
            set => SetProperty(ref _observacoes, value);
        }

        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        // ---------------- HELPER ----------------
        private void OnContagemMudou()
        {
            // Runs after the changed input's own notification and covers each computed property in
            // this class, so none of them shows a stale value.
            OnPropertyChanged(nameof(Diferenca));
            OnPropertyChanged(nameof(ValorDiferenca));
            OnPropertyChanged(nameof(TemDivergencia));
            OnPropertyChanged(nameof(FoiContado));
        }

        // ---------------- INotifyPropertyChanged ----------------
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string prop = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));

        /// <summary>
        /// Returns true only when the value actually changed, which is what gates the
        /// OnContagemMudou calls above.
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
