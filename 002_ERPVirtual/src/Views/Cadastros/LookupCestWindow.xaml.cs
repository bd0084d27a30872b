using ERP.Virtual.Models.Fiscal;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ERP.Virtual.Views.Cadastros
{
    public partial class LookupCestWindow : Window
    {
        /// <summary>
        /// Tabela CEST (Convênio ICMS 142/18) lida de cest.json na pasta do programa:
        /// [{ "cest": "0100100", "ncm": "3815", "segmento": "01", "descricao": "..." }].
        /// </summary>
        private static readonly string CaminhoTabela = Path.Combine(AppContext.BaseDirectory, "cest.json");

        /// <summary>
        /// Entries whose NCM is a prefix of the product's NCM; the whole table when no NCM was given.
        /// </summary>
        private readonly List<CestItem> _itens = new();

        /// <summary>CEST selecionado no formato formatado, ex: "01.001.00"</summary>
        public string? CestSelecionado { get; private set; }

        public LookupCestWindow(string? ncm)
        {
            InitializeComponent();

            string ncmDigitos = new string((ncm ?? "").Where(char.IsDigit).ToArray());
            try
            {
                var tabela = File.Exists(CaminhoTabela)
                    ? JsonConvert.DeserializeObject<List<CestItem>>(File.ReadAllText(CaminhoTabela)) ?? new()
                    : new List<CestItem>();

                // Um CEST vale para o NCM do produto quando o NCM da tabela (2, 4, 6 ou 8 dígitos)
                // é o começo dele, ex: "8708" cobre "87089990".
                _itens = tabela
                    .Where(c => ncmDigitos.Length == 0 ||
                                ncmDigitos.StartsWith(new string(c.Ncm.Where(char.IsDigit).ToArray())))
                    .OrderBy(c => c.Cest)
                    .ToList();

                TxtStatus.Text = !File.Exists(CaminhoTabela)
                    ? $"Tabela CEST não encontrada ({CaminhoTabela})."
                    : _itens.Count == 0
                        ? $"Nenhum CEST para o NCM {ncm}."
                        : ncmDigitos.Length > 0 ? $"CEST do NCM {ncm}." : "Todos os CEST.";
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Erro ao ler a tabela CEST: " + ex.Message;
            }

            GridCest.ItemsSource = _itens;
            AtualizarContador(_itens.Count);

            Loaded += (_, _) => TxtBusca.Focus();
        }

        // ── busca dinâmica ────────────────────────────────────────────────
        private void TxtBusca_TextChanged(object sender, TextChangedEventArgs e)
        {
            string filtro = TxtBusca.Text.Trim().ToUpperInvariant();
            string filtroDigitos = new string(filtro.Where(char.IsDigit).ToArray());

            var filtrados = string.IsNullOrEmpty(filtro)
                ? _itens
                : _itens.Where(c =>
                    (filtroDigitos.Length > 0 && c.Cest.Contains(filtroDigitos)) ||
                    (c.Descricao?.ToUpperInvariant().Contains(filtro) ?? false)).ToList();

            GridCest.ItemsSource = filtrados;
            AtualizarContador(filtrados.Count);
        }

        private void AtualizarContador(int total)
        {
            TxtContador.Text = $"{total} registro(s)";
        }

        // ── confirmação (duplo clique na lista ou botão Confirmar) ─────────
        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Confirmar_Click(object sender, RoutedEventArgs e)
        {
            if (GridCest.SelectedItem is CestItem item)
            {
                CestSelecionado = item.CestFormatado;
                DialogResult = true;
                Close();
            }
            else
            {
                MessageBox.Show("Selecione um CEST na lista.", "Atenção",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
