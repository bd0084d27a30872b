/*
 * Dialog that builds a batch of ClienteUnidade records for one client from a numeric range and a
 * prefix. BtnGerar_Click fills _geradas and shows it in the grid. BtnConfirmar_Click publishes
 * that list as Resultado and closes with DialogResult true, while cancelling leaves Resultado
 * null. Generating again replaces the earlier batch.
 */
using ERP.Virtual.Models.Cadastros;
using System.Collections.Generic;
using System.Windows;

namespace ERP.Virtual.Views.Cadastros
{
    public partial class GerarUnidadesLoteWindow : Window
    {
        private readonly Cliente _cliente;
        /// <summary>
        /// The list starts empty, so confirming before generating shows a warning instead of
        /// returning an empty batch.
        /// </summary>
        private List<ClienteUnidade> _geradas = new();

        /// <summary>Unidades geradas; preenchido só quando o usuário confirma.</summary>
        public List<ClienteUnidade>? Resultado { get; private set; }

        public GerarUnidadesLoteWindow(Cliente cliente)
        {
            InitializeComponent();
            _cliente = cliente;
            Title = $"Gerar Unidades em Lote — {cliente.RazaoSocial}";
        }

        /// <summary>
        /// One unit per number from start to end, e.g. prefix "Apto " and 101..104 give "Apto 101"
        /// to "Apto 104", each with the condominium's address.
        /// </summary>
        private void BtnGerar_Click(object sender, RoutedEventArgs e)
        {
            // Both ends must parse as integers, and fim may equal inicio, which yields exactly one
            // unit.
            if (!int.TryParse(TxtInicio.Text.Trim(), out var inicio) ||
                !int.TryParse(TxtFim.Text.Trim(), out var fim) || fim < inicio)
            {
                MessageBox.Show("Informe o número inicial e um número final maior ou igual a ele.", "Atenção",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A fresh list is made each time, so a second Gerar discards the earlier batch rather
            // than adding to it.
            _geradas = new List<ClienteUnidade>();
            for (int n = inicio; n <= fim; n++)
            {
                // The prefix is used as typed, without trimming, so the trailing space in "Apto "
                // stays in the name.
                _geradas.Add(new ClienteUnidade
                {
                    ClienteId = _cliente.Id,
                    Identificacao = $"{TxtPrefixo.Text}{n}",
                    Endereco = _cliente.Logradouro,
                    Numero = _cliente.Numero,
                    Complemento = _cliente.Complemento,
                    Bairro = _cliente.Bairro,
                    Cidade = _cliente.Cidade,
                    Uf = _cliente.Uf,
                    Cep = _cliente.Cep,
                    Ativo = true
                });
            }

            GridUnidades.ItemsSource = _geradas;
            TxtContador.Text = $"{_geradas.Count} unidade(s)";
        }

        private void BtnConfirmar_Click(object sender, RoutedEventArgs e)
        {
            if (_geradas.Count == 0)
            {
                MessageBox.Show("Gere as unidades antes de confirmar.", "Atenção",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Resultado = _geradas;
            DialogResult = true;
            Close();
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
