/*
 * Groups one client's receivable titles under a condominium name for an expandable row, raising
 * its own change notifications. The totals are computed from Titulos on every read, and their
 * notifications are raised only when Titulos is replaced, so in-place additions or removals reach
 * bound totals only after the collection is assigned again.
 */
using ERP.Virtual.Helpers;
using ERP.Virtual.Models.Cadastros;
using ERP.Virtual.Models.Financeiro;
using ERP.Virtual.Repositories.Financeiro;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace ERP.Virtual.ViewModels.Financeiro
{
    // ═════════════════════════════════════════════════════════════════
    // VIEWMODELS
    // ═════════════════════════════════════════════════════════════════
    public class GrupoCondominioVM : INotifyPropertyChanged
    {
        public Guid ClienteId { get; set; }

        private string _nomeCondominio = string.Empty;
        public string NomeCondominio { get => _nomeCondominio; set { _nomeCondominio = value; OnPropertyChanged(); } }

        private bool _isExpanded;
        public bool IsExpanded { get => _isExpanded; set { _isExpanded = value; OnPropertyChanged(); } }

        private ObservableCollection<ContaReceber> _titulos = new();
        public ObservableCollection<ContaReceber> Titulos
        {
            get => _titulos;
            set
            {
                _titulos = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(QtdTitulos));
                OnPropertyChanged(nameof(ValorTotal));
                OnPropertyChanged(nameof(ValorEmAberto));
                OnPropertyChanged(nameof(QtdVencidos));
            }
        }

        public int QtdTitulos => Titulos.Count;
        /// <summary>
        /// Sums Saldo of every title whatever its status, while ValorEmAberto keeps only "aberto"
        /// and "baixado_parcial".
        /// </summary>
        public decimal ValorTotal => Titulos.Sum(t => t.Saldo);
        public decimal ValorEmAberto => Titulos.Where(t => t.Status is "aberto" or "baixado_parcial").Sum(t => t.Saldo);
        /// <summary>
        /// The pattern "or" binds inside "is", so a title counts when it is due before today and
        /// its status is one of the two open values.
        /// </summary>
        public int QtdVencidos => Titulos.Count(t => t.DataVencimento < DateTime.Today && t.Status is "aberto" or "baixado_parcial");

        public ICommand ToggleExpandirCommand { get; }

        public GrupoCondominioVM()
        {
            // Flips IsExpanded, whose setter raises the change notification.
            ToggleExpandirCommand = new RelayCommand(_ => IsExpanded = !IsExpanded);
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
