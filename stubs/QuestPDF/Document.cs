// Stand-in for QuestPDF (the package is not served here): the document, its pages and the PDF they make.
// GeneratePdf lays the pages out once to count them, then again drawing with PDFsharp, so a footer can
// print "page X of Y".
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document : IDocumentContainer
{
    readonly List<PageDescriptor> sections = [];

    Document() { }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(document);
        return document;
    }

    void IDocumentContainer.Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        sections.Add(page);
    }

    /// <summary>
    /// Only a file path is taken here; the library's GeneratePdf can also write to a stream or
    /// return the bytes.
    /// </summary>
    public void GeneratePdf(string filePath)
    {
        if (Settings.License == null)
            throw new InvalidOperationException("QuestPDF.Settings.License must be set before a document is generated.");
        var total = Render(null, 0);
        using var pdf = new PdfDocument();
        Render(pdf, total);
        pdf.Save(filePath);
    }

    /// <summary>Lays out every page, drawing them into <paramref name="pdf"/> when given; returns the page count.</summary>
    int Render(PdfDocument? pdf, int total)
    {
        var canvas = new Canvas { Total = total };
        foreach (var section in sections)
        {
            canvas.PageStyle = section.Style.Over(Canvas.BaseStyle);
            var size = section.PageSize;
            double width = size.Width - section.Left - section.Right, height = size.Height - section.Top - section.Bottom;
            IElement? content = section.ContentSlot;
            while (content != null)
            {
                canvas.Page++;
                var header = Fit(section.HeaderSlot, width, Canvas.Unbounded);
                var footer = Fit(section.FooterSlot, width, Canvas.Unbounded);
                // Body content too tall for an empty page is drawn past the page edge here, where
                // the library stops with a layout exception.
                var body = Fit(content, width, height - header.Height - footer.Height);
                content = body.Rest;
                if (pdf == null) continue;

                var page = pdf.AddPage();
                page.Width = XUnit.FromPoint(size.Width);
                page.Height = XUnit.FromPoint(size.Height);
                using (canvas.Gfx = XGraphics.FromPdfPage(page))
                {
                    header.Draw?.Invoke(canvas, new XRect(section.Left, section.Top, width, header.Height));
                    body.Draw?.Invoke(canvas, new XRect(section.Left, section.Top + header.Height, width, body.Height));
                    footer.Draw?.Invoke(canvas, new XRect(section.Left, section.Top + height - footer.Height, width, footer.Height));
                }
            }
        }
        return canvas.Page;

        // Content too tall for even an empty page is placed anyway and runs off it.
        Placed Fit(IElement element, double width, double room) =>
            element.Place(canvas, width, room) ?? element.Place(canvas, width, Canvas.Unbounded)
            ?? throw new InvalidOperationException("An element is larger than the size limits set around it.");
    }
}

public sealed class PageDescriptor
{
    internal PageSize PageSize = PageSizes.A4;
    internal double Left, Top, Right, Bottom;
    internal TextStyle Style = TextStyle.Default;
    internal readonly Slot HeaderSlot = new(), ContentSlot = new(), FooterSlot = new();

    internal PageDescriptor() { }

    /// <summary>
    /// Any unit other than millimetres and centimetres is taken as points here, while the library
    /// converts each of its units.
    /// </summary>
    static double Points(float value, Unit unit) => unit switch
    {
        Unit.Millimetre => value * 72 / 25.4,
        Unit.Centimetre => value * 72 / 2.54,
        _ => value
    };

    public void Size(PageSize size) => PageSize = size;

    public void Margin(float value, Unit unit = Unit.Point) => Left = Top = Right = Bottom = Points(value, unit);
    public void MarginHorizontal(float value, Unit unit = Unit.Point) => Left = Right = Points(value, unit);
    public void MarginTop(float value, Unit unit = Unit.Point) => Top = Points(value, unit);
    public void MarginBottom(float value, Unit unit = Unit.Point) => Bottom = Points(value, unit);
    public void MarginLeft(float value, Unit unit = Unit.Point) => Left = Points(value, unit);
    public void MarginRight(float value, Unit unit = Unit.Point) => Right = Points(value, unit);

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(Style);

    public IContainer Header() => HeaderSlot;
    public IContainer Content() => ContentSlot;
    public IContainer Footer() => FooterSlot;
}

/// <summary>What layout and drawing share: the page being made, the page count, fonts and measuring.</summary>
internal sealed class Canvas
{
    /// <summary>The height given to content that fits nowhere, so that it is placed anyway.</summary>
    public const double Unbounded = 1e6;

    public static readonly TextStyle BaseStyle = TextStyle.Default.FontFamily("Lato").FontSize(12).FontColor("#000000");

    static readonly XGraphics measure;
    readonly Dictionary<(string, double, bool, bool), XFont> fonts = [];

    public XGraphics? Gfx;
    public int Page, Total;
    public TextStyle PageStyle = BaseStyle;

    static Canvas()
    {
        FontResolver.Install();
        measure = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
    }

    public XFont Font(TextStyle style)
    {
        style = style.Over(BaseStyle);
        var key = (style.Family!, (double)style.Size!, style.IsBold == true, style.IsItalic == true);
        if (!fonts.TryGetValue(key, out var font))
        {
            var face = (key.Item3 ? XFontStyleEx.Bold : 0) | (key.Item4 ? XFontStyleEx.Italic : 0);
            fonts[key] = font = new XFont(key.Item1, key.Item2, face);
        }
        return font;
    }

    public double Measure(string text, XFont font)
    {
        lock (measure) return text.Length == 0 ? 0 : measure.MeasureString(text, font).Width;
    }

    /// <summary>"#RRGGBB", "#AARRGGBB" or a colour name such as "black".</summary>
    public static XColor Color(string color)
    {
        if (!color.StartsWith('#'))
            return (XColor?)typeof(XColors).GetProperty(color, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static
                | System.Reflection.BindingFlags.IgnoreCase)?.GetValue(null) ?? XColors.Black;
        var argb = Convert.ToUInt32(color[1..], 16);
        return color.Length == 7 ? XColor.FromArgb((int)(argb | 0xFF000000)) : XColor.FromArgb((int)argb);
    }
}
