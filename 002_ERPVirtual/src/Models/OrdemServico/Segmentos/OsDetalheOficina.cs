using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ERP.Virtual.Models.OrdemServico.Segmentos;

/// <summary>Item do checklist de entrada do veículo das configurações da empresa.</summary>
public class ChecklistItemOficina
{
    public Guid Id { get; set; }
    public Guid EmpresaId { get; set; }
    public string Nome { get; set; } = string.Empty;
    public bool Ativo { get; set; } = true;
    public int Ordem { get; set; }
    public DateTime? CreatedAt { get; set; }
}

/// <summary>Marcação de um item do checklist de entrada de uma OS.</summary>
public class ChecklistItemResposta : INotifyPropertyChanged
{
    /// <summary>
    /// Nome is stored on the answer itself, so it still displays when ItemId is null.
    /// </summary>
    public Guid? ItemId { get; set; }
    public string Nome { get; set; } = string.Empty;

    private bool _marcado;
    public bool Marcado
    {
        get => _marcado;
        set
        {
            // Nothing is raised when the value does not change.
            if (_marcado == value) return;
            _marcado = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>
/// Detalhe da OS para o segmento Oficina — dados do veículo, km, checklist de entrada
/// e fotos de entrada/saída.
/// <para>Compartilha o mesmo <see cref="OrdemServicoId"/> da OS-mãe.</para>
/// </summary>
public class OrdemServicoDetalheOficina : IDetalheSegmentoOs, INotifyPropertyChanged
{
    public Guid Id { get; set; }
    /// <summary>
    /// This holds the same value as the parent OS id. Id is a separate key.
    /// </summary>
    public Guid OrdemServicoId { get; set; }

    public string? Placa { get; set; }
    public string? VeiculoMarca { get; set; }
    public string? VeiculoModelo { get; set; }
    public int? VeiculoAno { get; set; }
    public string? VeiculoCor { get; set; }

    /// <summary>KM atual na entrada do veículo na oficina.</summary>
    public int? KmAtual { get; set; }

    public string? TipoCombustivel { get; set; }
    public string? NivelCombustivel { get; set; }

    /// <summary>Nome do arquivo da foto de entrada. Notifica também a mudança de
    /// <see cref="TemFotoEntrada"/>.</summary>
    private string? _fotoEntradaArquivo;
    public string? FotoEntradaArquivo
    {
        get => _fotoEntradaArquivo;
        set
        {
            if (_fotoEntradaArquivo == value) return;
            _fotoEntradaArquivo = value;
            OnPropertyChanged();
            // TemFotoEntrada is computed, so it needs its own notification for bindings to
            // refresh.
            OnPropertyChanged(nameof(TemFotoEntrada));
        }
    }

    /// <summary>Mesmo padrão de <see cref="FotoEntradaArquivo"/>.</summary>
    private string? _fotoSaidaArquivo;
    public string? FotoSaidaArquivo
    {
        get => _fotoSaidaArquivo;
        set
        {
            if (_fotoSaidaArquivo == value) return;
            _fotoSaidaArquivo = value;
            OnPropertyChanged();
            // TemFotoSaida is computed and needs its own notification as well.
            OnPropertyChanged(nameof(TemFotoSaida));
        }
    }

    /// <summary>
    /// A name that is only whitespace counts as no photo.
    /// </summary>
    public bool TemFotoEntrada => !string.IsNullOrWhiteSpace(FotoEntradaArquivo);
    public bool TemFotoSaida => !string.IsNullOrWhiteSpace(FotoSaidaArquivo);

    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    /// <summary>Itens do checklist de entrada com suas marcações.</summary>
    public ObservableCollection<ChecklistItemResposta> ChecklistEntrada { get; set; } = new();

    /// <summary>Descrição do veículo para grade/impressão.</summary>
    public string VeiculoDescricao
    {
        get
        {
            var partes = new List<string>();
            if (!string.IsNullOrWhiteSpace(VeiculoMarca)) partes.Add(VeiculoMarca);
            if (!string.IsNullOrWhiteSpace(VeiculoModelo)) partes.Add(VeiculoModelo);
            // The parts are joined in the order brand, model, year, so a brand and year alone give
            // "<brand> 2015".
            if (VeiculoAno is not null) partes.Add(VeiculoAno.Value.ToString());
            // An em dash is shown when none of the three fields is filled.
            return partes.Count > 0 ? string.Join(" ", partes) : "—";
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
