// Stand-in for QuestPDF (the package is not served here): the element tree the fluent calls build, the
// wrappers (padding, border, background, size limits, alignment) and the IContainer extensions.
//
// Layout: an element is asked to place itself in a width and the height left on the page. It answers with the
// size it takes, how to draw itself in the box its parent grants, and what is left for the next page (Rest),
// or null when not even its first piece fits.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

internal sealed record Placed(double Width, double Height, Action<Canvas, XRect>? Draw, IElement? Rest);

internal interface IElement
{
    Placed? Place(Canvas canvas, double width, double height);
}

/// <summary>The place an IContainer stands for: holds the one element put into it.</summary>
internal sealed class Slot : IContainer, IElement
{
    public IElement? Child;
    public Wrapper? Owner;

    public static Slot Of(IElement? child) => new() { Child = child };

    public Placed? Place(Canvas canvas, double width, double height) =>
        Child != null ? Child.Place(canvas, width, height)
        : height >= 0 ? new Placed(0, 0, null, null) : null;
}

/// <summary>An element around one child; a part left for the next page is the same wrapper around the child's rest.</summary>
internal abstract class Wrapper : IElement
{
    public Slot Inner;

    protected Wrapper() => Inner = new Slot { Owner = this };

    public abstract Placed? Place(Canvas canvas, double width, double height);

    protected IElement? RestOf(Placed placed)
    {
        if (placed.Rest == null) return null;
        var copy = (Wrapper)MemberwiseClone();
        copy.Inner = new Slot { Child = placed.Rest, Owner = copy };
        return copy;
    }
}

internal sealed class PaddingEl : Wrapper
{
    public double Left, Top, Right, Bottom;

    public override Placed? Place(Canvas canvas, double width, double height)
    {
        var p = Inner.Place(canvas, Math.Max(0, width - Left - Right), height - Top - Bottom);
        if (p == null) return null;
        return new Placed(p.Width + Left + Right, p.Height + Top + Bottom, (c, r) => p.Draw?.Invoke(c,
            new XRect(r.X + Left, r.Y + Top, Math.Max(0, r.Width - Left - Right), Math.Max(0, r.Height - Top - Bottom))),
            RestOf(p));
    }
}

internal sealed class BackgroundEl(string color) : Wrapper
{
    public override Placed? Place(Canvas canvas, double width, double height)
    {
        var p = Inner.Place(canvas, width, height);
        if (p == null) return null;
        return new Placed(p.Width, p.Height, (c, r) =>
        {
            c.Gfx!.DrawRectangle(new XSolidBrush(Canvas.Color(color)), r);
            p.Draw?.Invoke(c, r);
        }, RestOf(p));
    }
}

/// <summary>Lines on the edges of the box, drawn over the content; they take no room.</summary>
internal sealed class BorderEl : Wrapper
{
    public double Left, Top, Right, Bottom;
    public string Color = "#000000";

    public override Placed? Place(Canvas canvas, double width, double height)
    {
        var p = Inner.Place(canvas, width, height);
        if (p == null) return null;
        return new Placed(p.Width, p.Height, (c, r) =>
        {
            p.Draw?.Invoke(c, r);
            Line(c, Top, r.Left, r.Top, r.Right, r.Top);
            Line(c, Bottom, r.Left, r.Bottom, r.Right, r.Bottom);
            Line(c, Left, r.Left, r.Top, r.Left, r.Bottom);
            Line(c, Right, r.Right, r.Top, r.Right, r.Bottom);
        }, RestOf(p));
    }

    void Line(Canvas c, double thickness, double x1, double y1, double x2, double y2)
    {
        if (thickness > 0)
            c.Gfx!.DrawLine(new XPen(Canvas.Color(Color), thickness) { LineCap = XLineCap.Square }, x1, y1, x2, y2);
    }
}

/// <summary>Width and height limits; the child is drawn in a box held within them.</summary>
internal sealed class SizeEl : Wrapper
{
    public double MinWidth, MaxWidth = double.PositiveInfinity, MinHeight, MaxHeight = double.PositiveInfinity;

    public override Placed? Place(Canvas canvas, double width, double height)
    {
        if (MinHeight > height + 0.001) return null;
        var p = Inner.Place(canvas, Math.Clamp(width, MinWidth, MaxWidth), Math.Min(height, MaxHeight));
        if (p == null) return null;
        return new Placed(Math.Clamp(p.Width, MinWidth, MaxWidth), Math.Clamp(p.Height, MinHeight, MaxHeight),
            (c, r) => p.Draw?.Invoke(c, new XRect(r.X, r.Y,
                Math.Clamp(r.Width, MinWidth, MaxWidth), Math.Clamp(r.Height, MinHeight, MaxHeight))),
            RestOf(p));
    }
}

/// <summary>
/// Along an aligned axis the child keeps its own size and is put at the start, middle or end of the box
/// (0, 0.5, 1); along an axis left null it fills the box.
/// </summary>
internal sealed class AlignEl(double? horizontal, double? vertical) : Wrapper
{
    public override Placed? Place(Canvas canvas, double width, double height)
    {
        var p = Inner.Place(canvas, width, height);
        if (p == null) return null;
        return new Placed(p.Width, p.Height, (c, r) =>
        {
            var w = horizontal == null ? r.Width : Math.Min(p.Width, r.Width);
            var h = vertical == null ? r.Height : Math.Min(p.Height, r.Height);
            p.Draw?.Invoke(c, new XRect(r.X + (r.Width - w) * (horizontal ?? 0), r.Y + (r.Height - h) * (vertical ?? 0), w, h));
        }, RestOf(p));
    }
}

public static class ContainerExtensions
{
    static Slot S(IContainer container) => (Slot)container;

    static IContainer Wrap(IContainer container, Wrapper element)
    {
        S(container).Child = element;
        return element.Inner;
    }

    static IContainer Pad(IContainer c, float left, float top, float right, float bottom) =>
        Wrap(c, new PaddingEl { Left = left, Top = top, Right = right, Bottom = bottom });

    public static IContainer Padding(this IContainer c, float value) => Pad(c, value, value, value, value);
    public static IContainer PaddingTop(this IContainer c, float value) => Pad(c, 0, value, 0, 0);
    public static IContainer PaddingBottom(this IContainer c, float value) => Pad(c, 0, 0, 0, value);
    public static IContainer PaddingLeft(this IContainer c, float value) => Pad(c, value, 0, 0, 0);
    public static IContainer PaddingVertical(this IContainer c, float value) => Pad(c, 0, value, 0, value);
    public static IContainer PaddingHorizontal(this IContainer c, float value) => Pad(c, value, 0, value, 0);

    /// <summary>Border calls that follow one another (Border, BorderColor, BorderTop...) set up one border.</summary>
    static IContainer Edge(IContainer c, Action<BorderEl> set)
    {
        if (S(c).Owner is not BorderEl border)
        {
            border = new BorderEl();
            S(c).Child = border;
        }
        set(border);
        return border.Inner;
    }

    public static IContainer Border(this IContainer c, float value) =>
        Edge(c, b => b.Left = b.Top = b.Right = b.Bottom = value);
    public static IContainer BorderTop(this IContainer c, float value) => Edge(c, b => b.Top = value);
    public static IContainer BorderBottom(this IContainer c, float value) => Edge(c, b => b.Bottom = value);
    public static IContainer BorderColor(this IContainer c, string color) => Edge(c, b => b.Color = color);

    public static IContainer Background(this IContainer c, string color) => Wrap(c, new BackgroundEl(color));

    public static IContainer Width(this IContainer c, float value) => Wrap(c, new SizeEl { MinWidth = value, MaxWidth = value });
    public static IContainer Height(this IContainer c, float value) => Wrap(c, new SizeEl { MinHeight = value, MaxHeight = value });
    public static IContainer MinWidth(this IContainer c, float value) => Wrap(c, new SizeEl { MinWidth = value });
    public static IContainer MinHeight(this IContainer c, float value) => Wrap(c, new SizeEl { MinHeight = value });

    public static IContainer AlignLeft(this IContainer c) => Wrap(c, new AlignEl(0, null));
    public static IContainer AlignCenter(this IContainer c) => Wrap(c, new AlignEl(0.5, null));
    public static IContainer AlignRight(this IContainer c) => Wrap(c, new AlignEl(1, null));
    public static IContainer AlignMiddle(this IContainer c) => Wrap(c, new AlignEl(null, 0.5));

    public static void Element(this IContainer c, Action<IContainer> handler) => handler(c);

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
    {
        var column = new ColumnDescriptor();
        S(c).Child = column;
        handler(column);
    }

    public static void Row(this IContainer c, Action<RowDescriptor> handler)
    {
        var row = new RowDescriptor();
        S(c).Child = row;
        handler(row);
    }

    public static void Table(this IContainer c, Action<TableDescriptor> handler)
    {
        var table = new TableDescriptor();
        S(c).Child = table;
        handler(table);
    }

    public static TextSpanDescriptor Text(this IContainer c, string? text)
    {
        var block = new TextDescriptor();
        S(c).Child = block;
        return block.Span(text);
    }

    public static void Text(this IContainer c, Action<TextDescriptor> handler)
    {
        var block = new TextDescriptor();
        S(c).Child = block;
        handler(block);
    }

    public static ImageDescriptor Image(this IContainer c, byte[] data) =>
        Put(c, new ImageDescriptor(() => XImage.FromStream(new MemoryStream(data))));

    public static ImageDescriptor Image(this IContainer c, string filePath) =>
        Put(c, new ImageDescriptor(() => XImage.FromFile(filePath)));

    public static LineDescriptor LineHorizontal(this IContainer c, float thickness) => Put(c, new LineDescriptor(thickness));

    /// <summary>An SVG made for the size of the box it fills (the rest of the space given to it).</summary>
    public static void Svg(this IContainer c, Func<Size, string> svg) => Put(c, new SvgEl(svg));

    static T Put<T>(IContainer c, T element) where T : IElement
    {
        S(c).Child = element;
        return element;
    }
}
