// Stand-in for QuestPDF (the package is not served here): images, horizontal lines and a plain SVG
// (its <line> elements) drawn with PDFsharp.
using System.Globalization;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>A BMP, PNG or JPEG image, as wide as the space given; FitArea shrinks it to fit the height too.</summary>
public sealed class ImageDescriptor : IElement
{
    readonly Func<XImage> load;
    XImage? image;
    bool fitArea;

    internal ImageDescriptor(Func<XImage> load) => this.load = load;

    public void FitArea() => fitArea = true;

    Placed? IElement.Place(Canvas canvas, double width, double height)
    {
        image ??= load();
        var ratio = (double)image.PixelWidth / Math.Max(1, image.PixelHeight);
        double w = width, h = width / ratio;
        if (fitArea && h > height)
        {
            h = height;
            w = height * ratio;
        }
        if (h > height + 0.001) return null;
        var img = image;
        return new Placed(w, h, (c, r) => c.Gfx!.DrawImage(img, r.X, r.Y, w, h), null);
    }
}

public sealed class LineDescriptor : IElement
{
    readonly double thickness;
    string color = "#000000";

    internal LineDescriptor(double thickness) => this.thickness = thickness;

    public LineDescriptor LineColor(string color)
    {
        this.color = color;
        return this;
    }

    Placed? IElement.Place(Canvas canvas, double width, double height) =>
        thickness > height + 0.001 ? null
        : new Placed(0, thickness, (c, r) => c.Gfx!.DrawRectangle(new XSolidBrush(Canvas.Color(color)), r.X, r.Y, r.Width, thickness), null);
}

/// <summary>Takes all the space given; the SVG is asked for at the size of the box and its lines are drawn.</summary>
internal sealed partial class SvgEl(Func<Size, string> svg) : IElement
{
    public Placed? Place(Canvas canvas, double width, double height) =>
        new(width, height >= Canvas.Unbounded ? 0 : height, (c, r) =>
        {
            foreach (Match line in LineTag().Matches(svg(new Size((float)r.Width, (float)r.Height))))
            {
                var a = Attribute().Matches(line.Value).ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
                double N(string key) => a.TryGetValue(key, out var v) ? double.Parse(v, CultureInfo.InvariantCulture) : 0;
                var pen = new XPen(Canvas.Color(a.GetValueOrDefault("stroke", "black")), a.ContainsKey("stroke-width") ? N("stroke-width") : 1);
                c.Gfx!.DrawLine(pen, r.X + N("x1"), r.Y + N("y1"), r.X + N("x2"), r.Y + N("y2"));
            }
        }, null);

    [GeneratedRegex(@"<line\b[^>]*>")]
    private static partial Regex LineTag();

    [GeneratedRegex(@"([\w-]+)\s*=\s*['""]([^'""]*)['""]")]
    private static partial Regex Attribute();
}
