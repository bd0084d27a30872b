/*
 * Draws Valores as a small line chart in the templated canvas. Points are spaced evenly across the
 * width and scaled between the series minimum and maximum, with a translucent fill under the line,
 * a dot on the last point and that point's value as a label above it. It redraws on Loaded,
 * SizeChanged, template application and replacement of Valores. Valores is read only during a
 * redraw, so changes made inside the same sequence show up only on the next of these triggers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ERP.Virtual.Controls;

/// <summary>
/// Controle de mini-gráfico de linha (sparkline).
/// Exibe os <see cref="Valores"/> como linha sem eixos.
/// </summary>
[TemplatePart(Name = "PART_Canvas", Type = typeof(Canvas))]
public class Sparkline : Control
{
    /// <summary>
    /// Enumerated into a list on every redraw.
    /// </summary>
    public static readonly DependencyProperty ValoresProperty =
        DependencyProperty.Register(
            nameof(Valores),
            typeof(IEnumerable<int>),
            typeof(Sparkline),
            new PropertyMetadata(null, OnValoresChanged));

    /// <summary>
    /// A plain property, so setting it does not redraw. Redesenhar casts it to SolidColorBrush, so
    /// it must be one.
    /// </summary>
    public Brush CorLinha { get; set; } = new SolidColorBrush(Color.FromRgb(0x6D, 0x28, 0xD9));

    private Canvas? _canvas;

    static Sparkline()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(Sparkline),
            new FrameworkPropertyMetadata(typeof(Sparkline)));
    }

    /// <summary>
    /// These defaults also serve as the drawing size before layout, while the actual sizes are
    /// still 0.
    /// </summary>
    public Sparkline()
    {
        Height = 48;
        MinWidth = 120;
        Loaded += (_, _) => Redesenhar();
        SizeChanged += (_, _) => Redesenhar();
    }

    // ── Propriedades ──────────────────────────────────────────────────────

    public IEnumerable<int>? Valores
    {
        get => (IEnumerable<int>?)GetValue(ValoresProperty);
        set => SetValue(ValoresProperty, value);
    }

    // ── Eventos de propriedade ─────────────────────────────────────────────

    private static void OnValoresChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is Sparkline s) s.Redesenhar();
    }

    // ── Template ──────────────────────────────────────────────────────────

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _canvas = GetTemplateChild("PART_Canvas") as Canvas;
        Redesenhar();
    }

    // ── Desenho ───────────────────────────────────────────────────────────

    private void Redesenhar()
    {
        if (_canvas == null) return;
        _canvas.Children.Clear();

        var lista = Valores?.ToList() ?? new List<int>();
        // Two points are the minimum for a line, and the check also keeps Count − 1 in the divisor
        // below from being zero.
        if (lista.Count < 2) return;

        double larg = ActualWidth > 0 ? ActualWidth : MinWidth;
        double alt = ActualHeight > 0 ? ActualHeight : Height;
        if (larg <= 0 || alt <= 0) return;

        const double padding = 4;
        double max = lista.Max();
        double min = lista.Min();
        double range = max - min;
        // For a flat series the range is forced to 1, so every point maps to normY 0 and the line
        // lies along the bottom.
        if (range <= 0) range = 1;

        // Example: a width of 120 with 5 values gives (120 − 8) / 4 = 28, so x is 4, 32, 60, 88
        // and 116.
        double passoX = (larg - 2 * padding) / (lista.Count - 1);

        var pontos = new PointCollection();
        for (int i = 0; i < lista.Count; i++)
        {
            double x = padding + i * passoX;
            double normY = (lista[i] - min) / range;
            // Y is inverted: with a height of 48, the minimum sits at 44 and the maximum at 4.
            double y = alt - padding - normY * (alt - 2 * padding);
            pontos.Add(new Point(x, y));
        }

        // Fill (tom 10%)
        var corBase = ((SolidColorBrush)CorLinha).Color;
        // An alpha of 28 out of 255 is roughly 11% opacity of the line colour.
        var fillBrush = new SolidColorBrush(Color.FromArgb(28, corBase.R, corBase.G, corBase.B));

        // The points are copied, so the two baseline corners added next do not reach the polyline.
        var fill = new Polygon
        {
            Fill = fillBrush,
            Points = new PointCollection(pontos)
        };
        // Closes the area down to the bottom edge, right corner first and then left, so the fill
        // covers everything under the line.
        fill.Points.Add(new Point(padding + (lista.Count - 1) * passoX, alt));
        fill.Points.Add(new Point(padding, alt));
        _canvas.Children.Add(fill);

        // Linha
        var linha = new Polyline
        {
            Points = pontos,
            Stroke = CorLinha,
            StrokeThickness = 2,
            StrokeLineJoin = PenLineJoin.Round
        };
        _canvas.Children.Add(linha);

        // Ponto do último valor
        var punto = pontos.Last();
        // A 7×7 dot, centred on the point by offsetting it 3.5 in each direction.
        var ponto = new Ellipse
        {
            Width = 7,
            Height = 7,
            Fill = CorLinha
        };
        Canvas.SetLeft(ponto, punto.X - 3.5);
        Canvas.SetTop(ponto, punto.Y - 3.5);
        _canvas.Children.Add(ponto);

        // Label do último valor
        var label = new TextBlock
        {
            Text = lista.Last().ToString(),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = CorLinha
        };
        // Measuring with unlimited space gives the label's natural size before it is in the tree,
        // which the centring and clamping below need.
        label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double lw = label.DesiredSize.Width;
        double lh = label.DesiredSize.Height;
        double lx = punto.X - lw / 2;
        // The label sits 6 units above the point, is clamped inside the horizontal padding, and is
        // kept from going above the top.
        double ly = punto.Y - lh - 6;
        if (lx < padding) lx = padding;
        if (lx + lw > larg - padding) lx = larg - padding - lw;
        if (ly < 0) ly = 0;
        Canvas.SetLeft(label, lx);
        Canvas.SetTop(label, ly);
        _canvas.Children.Add(label);
    }
}
