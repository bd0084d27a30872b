/*
 * Draws a ring chart into the templated Canvas: each slice with a positive Valor becomes a ring
 * segment whose sweep is its share of the positive total, laid clockwise from the top over a grey
 * full ring, and each fades in shortly after the one before. A redraw happens when the template is
 * applied, the size changes, Slices is replaced, the current collection raises a change event, or
 * Espessura changes. Only collection-level events are observed, and DonutSlice raises no change
 * events of its own. The two centre texts are copied into their TextBlocks on every redraw and
 * whenever either text property changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace ERP.Virtual.Controls;

/// <summary>Fatia de um donut chart.</summary>
public class DonutSlice
{
    /// <summary>
    /// Zero or negative values are skipped when drawing and count as zero in the total.
    /// </summary>
    public double Valor { get; set; }
    /// <summary>
    /// Parsed by ParseCor at draw time, so a string the converter rejects is drawn in grey.
    /// </summary>
    public string Cor { get; set; } = "#6D28D9";
    public string Rotulo { get; set; } = string.Empty;
}

/// <summary>
/// Gráfico de rosca (donut) animado, sem dependência de NuGet externo.
/// Usa Canvas com PathGeometry; re-desenha ao mudar as fatias.
/// </summary>
[TemplatePart(Name = "PART_Canvas", Type = typeof(Canvas))]
[TemplatePart(Name = "PART_TextoCentral", Type = typeof(TextBlock))]
[TemplatePart(Name = "PART_SubtextoCentral", Type = typeof(TextBlock))]
public class DonutChart : Control
{
    // ── DependencyProperties ─────────────────────────────────────────────

    public static readonly DependencyProperty SlicesProperty =
        DependencyProperty.Register(nameof(Slices), typeof(ObservableCollection<DonutSlice>),
            typeof(DonutChart), new PropertyMetadata(null, OnSlicesChanged));

    /// <summary>
    /// Text changes only refresh the TextBlocks; the ring is not redrawn.
    /// </summary>
    public static readonly DependencyProperty TextoCentralProperty =
        DependencyProperty.Register(nameof(TextoCentral), typeof(string),
            typeof(DonutChart), new PropertyMetadata(string.Empty, OnTextChanged));

    public static readonly DependencyProperty SubtextoCentralProperty =
        DependencyProperty.Register(nameof(SubtextoCentral), typeof(string),
            typeof(DonutChart), new PropertyMetadata(string.Empty, OnTextChanged));

    /// <summary>
    /// Ring thickness: the inner radius is the outer radius minus this value. If that leaves no
    /// inner radius, nothing is drawn, not even the grey ring.
    /// </summary>
    public static readonly DependencyProperty EspessuraProperty =
        DependencyProperty.Register(nameof(Espessura), typeof(double),
            typeof(DonutChart), new PropertyMetadata(28.0,
                (d, _) => ((DonutChart)d).Redesenhar()));

    // ── Propriedades ──────────────────────────────────────────────────────

    public ObservableCollection<DonutSlice>? Slices
    {
        get => (ObservableCollection<DonutSlice>?)GetValue(SlicesProperty);
        set => SetValue(SlicesProperty, value);
    }

    public string TextoCentral
    {
        get => (string)GetValue(TextoCentralProperty);
        set => SetValue(TextoCentralProperty, value);
    }

    public string SubtextoCentral
    {
        get => (string)GetValue(SubtextoCentralProperty);
        set => SetValue(SubtextoCentralProperty, value);
    }

    public double Espessura
    {
        get => (double)GetValue(EspessuraProperty);
        set => SetValue(EspessuraProperty, value);
    }

    // ── Template Parts ────────────────────────────────────────────────────

    private Canvas? _canvas;
    /// <summary>
    /// Null until OnApplyTemplate, or when the template has no such part; AtualizarTexto then skips
    /// it.
    /// </summary>
    private TextBlock? _textoCentral;
    private TextBlock? _subtextoCentral;

    /// <summary>
    /// Points the default style key at this type, so the style keyed by DonutChart supplies the
    /// template with the PART_ elements.
    /// </summary>
    static DonutChart()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(DonutChart),
            new FrameworkPropertyMetadata(typeof(DonutChart)));
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // The as-casts turn a missing or wrongly typed part into null instead of an exception;
        // Redesenhar then draws nothing.
        _canvas = GetTemplateChild("PART_Canvas") as Canvas;
        _textoCentral = GetTemplateChild("PART_TextoCentral") as TextBlock;
        _subtextoCentral = GetTemplateChild("PART_SubtextoCentral") as TextBlock;
        // Slices may already be set before the template exists, so the first drawing happens here.
        Redesenhar();
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        // Without an explicit canvas size the geometry comes from ActualWidth/ActualHeight, so
        // every resize rebuilds it.
        Redesenhar();
    }

    // ── Eventos de dependência ─────────────────────────────────────────────

    private static void OnSlicesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var ctrl = (DonutChart)d;
        // Detaches from the replaced collection so that its events no longer redraw this control.
        if (e.OldValue is ObservableCollection<DonutSlice> old)
            old.CollectionChanged -= ctrl.Slices_CollectionChanged;
        if (e.NewValue is ObservableCollection<DonutSlice> novo)
            novo.CollectionChanged += ctrl.Slices_CollectionChanged;
        ctrl.Redesenhar();
    }

    private void Slices_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => Redesenhar();

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((DonutChart)d).AtualizarTexto();

    // ── Desenho ───────────────────────────────────────────────────────────

    private void Redesenhar()
    {
        // This early return also skips AtualizarTexto.
        if (_canvas == null) return;
        // Every redraw rebuilds all paths from scratch, so the fade-in animation replays each
        // time, including on each resize.
        _canvas.Children.Clear();

        var w = _canvas.Width;
        var h = _canvas.Height;
        // An explicit positive canvas size wins; a NaN (auto) or zero size falls back to the
        // control's actual size.
        var cw = !double.IsNaN(w) && w > 0 ? w : ActualWidth;
        var ch = !double.IsNaN(h) && h > 0 ? h : ActualHeight;
        if (cw <= 0 || ch <= 0) { AtualizarTexto(); return; }

        double cx = cw / 2, cy = ch / 2;
        // Example: a 200×120 area gives centre (100, 60), an outer radius of 58 and, with the
        // default thickness of 28, an inner radius of 30.
        double raioExt = Math.Min(cx, cy) - 2;
        double raioInt = raioExt - Espessura;
        if (raioInt <= 0) { AtualizarTexto(); return; }

        // Fatia de fundo (cinza, 360°)
        var bg = CriarArco(cx, cy, raioExt, raioInt, -90, 359.99, "#E5E7EB");
        // CriarArco creates paths at opacity 0 for the fade-in. The background is not animated, so
        // it is made visible here. Its 359.99° sweep keeps the start and end points distinct,
        // because an arc whose endpoints coincide is not rendered.
        bg.Opacity = 1;
        _canvas.Children.Add(bg);

        var slices = Slices;
        // With no slices, only the grey ring is shown.
        if (slices == null || slices.Count == 0) { AtualizarTexto(); return; }

        double total = 0;
        foreach (var s in slices) total += Math.Max(0, s.Valor);
        // If every value is zero or negative, only the grey ring remains, and the division below
        // never sees a zero total.
        if (total <= 0) { AtualizarTexto(); return; }

        // Because screen y grows downward, −90° is the top, and increasing angles move clockwise.
        double anguloAtual = -90;
        int delay = 0;
        foreach (var slice in slices)
        {
            if (slice.Valor <= 0) continue;
            // Example: values 30 and 10 give a total of 40. The first slice sweeps 270° from −90°
            // to 180°, and the second sweeps 90° from 180° to 270°.
            double graus = (slice.Valor / total) * 360.0;
            // A single positive slice would sweep a full 360° and collapse into an empty arc, so
            // it is capped just short of that.
            if (graus > 359.99) graus = 359.99;

            var arco = CriarArco(cx, cy, raioExt, raioInt, anguloAtual, graus, slice.Cor);
            // Delays run 0, 60, 120 ms and so on; skipped slices do not advance the delay.
            AnimarOpacidade(arco, delay);
            _canvas.Children.Add(arco);

            anguloAtual += graus;
            delay += 60;
        }

        AtualizarTexto();
    }

    /// <summary>
    /// Builds one closed ring segment: an outer arc clockwise from p1 to p2, a line inward to p3,
    /// an inner arc counter-clockwise back to p4, and closure to p1. The large-arc flag above 180°
    /// tells ArcSegment which of the two possible arcs to take.
    /// </summary>
    private static System.Windows.Shapes.Path CriarArco(double cx, double cy,
        double raioExt, double raioInt, double anguloInicio, double graus, string cor)
    {
        double toRad(double d) => d * Math.PI / 180.0;

        var anguloRad1 = toRad(anguloInicio);
        var anguloRad2 = toRad(anguloInicio + graus);

        var p1 = new Point(cx + raioExt * Math.Cos(anguloRad1), cy + raioExt * Math.Sin(anguloRad1));
        var p2 = new Point(cx + raioExt * Math.Cos(anguloRad2), cy + raioExt * Math.Sin(anguloRad2));
        var p3 = new Point(cx + raioInt * Math.Cos(anguloRad2), cy + raioInt * Math.Sin(anguloRad2));
        var p4 = new Point(cx + raioInt * Math.Cos(anguloRad1), cy + raioInt * Math.Sin(anguloRad1));

        bool largeArc = graus > 180;
        var fig = new PathFigure { StartPoint = p1, IsClosed = true };
        fig.Segments.Add(new ArcSegment(p2, new Size(raioExt, raioExt), 0, largeArc, SweepDirection.Clockwise, true));
        fig.Segments.Add(new LineSegment(p3, true));
        fig.Segments.Add(new ArcSegment(p4, new Size(raioInt, raioInt), 0, largeArc, SweepDirection.Counterclockwise, true));

        var geo = new PathGeometry();
        geo.Figures.Add(fig);

        // Starts fully transparent; a caller must animate it or set Opacity itself.
        var path = new System.Windows.Shapes.Path
        {
            Data = geo,
            Fill = new SolidColorBrush(ParseCor(cor)),
            Opacity = 0
        };
        return path;
    }

    /// <summary>
    /// Fades from 0 to 1 over 400 ms with cubic ease-out, starting after delayMs. When it finishes,
    /// the animation keeps holding the final value of 1.
    /// </summary>
    private static void AnimarOpacidade(UIElement el, int delayMs)
    {
        var anim = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(400)))
        {
            BeginTime = TimeSpan.FromMilliseconds(delayMs),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        el.BeginAnimation(OpacityProperty, anim);
    }

    private void AtualizarTexto()
    {
        if (_textoCentral != null) _textoCentral.Text = TextoCentral;
        if (_subtextoCentral != null) _subtextoCentral.Text = SubtextoCentral;
    }

    /// <summary>
    /// Any exception from the converter yields Colors.Gray instead of failing the whole redraw.
    /// </summary>
    private static Color ParseCor(string hex)
    {
        try { return (Color)ColorConverter.ConvertFromString(hex); }
        catch { return Colors.Gray; }
    }
}
