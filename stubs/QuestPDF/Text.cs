// Stand-in for QuestPDF (the package is not served here): text made of styled spans, wrapped into lines at
// word boundaries with PDFsharp's measuring; the lines that do not fit go on to the next page.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>A piece of text, or the current page number, or the page count, and its style.</summary>
public sealed class TextSpanDescriptor
{
    internal readonly string Text;
    internal readonly Func<Canvas, string>? Counter;
    internal TextStyle Look = TextStyle.Default;

    internal TextSpanDescriptor(string text, Func<Canvas, string>? counter = null)
    {
        Text = text;
        Counter = counter;
    }

    TextSpanDescriptor Set(TextStyle look)
    {
        Look = look;
        return this;
    }

    public TextSpanDescriptor FontSize(float size) => Set(Look.FontSize(size));
    public TextSpanDescriptor FontColor(string color) => Set(Look.FontColor(color));
    public TextSpanDescriptor FontFamily(string family) => Set(Look.FontFamily(family));
    public TextSpanDescriptor Bold() => Set(Look.Bold());
    public TextSpanDescriptor SemiBold() => Set(Look.SemiBold());
    public TextSpanDescriptor Italic() => Set(Look.Italic());
    public TextSpanDescriptor Style(TextStyle style) => Set(style.Over(Look));
}

public sealed class TextDescriptor : IElement
{
    sealed record Piece(string Text, XFont Font, XColor Color, double Width);

    sealed class Line
    {
        public readonly List<Piece> Pieces = [];
        public double Advance, Width, Height, Ascent;

        public void Fit(XFont font)
        {
            Height = Math.Max(Height, font.GetHeight());
            Ascent = Math.Max(Ascent, font.Metrics.Ascent * font.Size / font.Metrics.UnitsPerEm);
        }
    }

    readonly List<TextSpanDescriptor> spans = [];
    TextStyle look = TextStyle.Default;
    int skip;

    TextSpanDescriptor Add(TextSpanDescriptor span)
    {
        spans.Add(span);
        return span;
    }

    public TextSpanDescriptor Span(string? text) => Add(new TextSpanDescriptor(text ?? ""));
    public TextSpanDescriptor CurrentPageNumber() => Add(new TextSpanDescriptor("", c => c.Page.ToString()));
    public TextSpanDescriptor TotalPages() => Add(new TextSpanDescriptor("", c => c.Total.ToString()));
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => look = handler(look);

    Placed? IElement.Place(Canvas canvas, double width, double height)
    {
        var lines = Wrap(canvas, width);
        var taken = new List<Line>();
        double used = 0;
        foreach (var line in lines.Skip(skip))
        {
            if (used + line.Height > height + 0.001) break;
            taken.Add(line);
            used += line.Height;
        }
        if (taken.Count == 0 && lines.Count > skip) return null;

        TextDescriptor? rest = null;
        if (skip + taken.Count < lines.Count)
        {
            rest = (TextDescriptor)MemberwiseClone();
            rest.skip = skip + taken.Count;
        }
        return new Placed(taken.Count == 0 ? 0 : taken.Max(l => l.Width), used, (c, r) =>
        {
            var y = r.Y;
            foreach (var line in taken)
            {
                var x = r.X;
                foreach (var piece in line.Pieces)
                {
                    c.Gfx!.DrawString(piece.Text, piece.Font, new XSolidBrush(piece.Color), x, y + line.Ascent, XStringFormats.BaseLineLeft);
                    x += piece.Width;
                }
                y += line.Height;
            }
        }, rest);
    }

    List<Line> Wrap(Canvas canvas, double width)
    {
        var lines = new List<Line>();
        var line = new Line();
        XFont? font = null;
        foreach (var span in spans)
        {
            var style = span.Look.Over(look).Over(canvas.PageStyle);
            font = canvas.Font(style);
            var color = Canvas.Color(style.Color ?? "#000000");
            var text = span.Counter?.Invoke(canvas) ?? span.Text;
            for (int i = 0; i < text.Length;)
            {
                if (text[i] == '\n' || text[i] == '\r')
                {
                    if (text[i] == '\n') Break(font);
                    i++;
                    continue;
                }
                // A token is a word with the spaces after it.
                int j = i;
                while (j < text.Length && !char.IsWhiteSpace(text[j])) j++;
                while (j < text.Length && (text[j] == ' ' || text[j] == '\t')) j++;
                if (j == i) j++;
                Put(text[i..j], font, color);
                i = j;
            }
        }
        if (line.Pieces.Count > 0 || lines.Count == 0) Break(font ?? canvas.Font(look.Over(canvas.PageStyle)));
        return lines;

        void Break(XFont last)
        {
            if (line.Height == 0) line.Fit(last);
            lines.Add(line);
            line = new Line();
        }

        void Put(string token, XFont font, XColor color)
        {
            var word = token.TrimEnd();
            var wordWidth = canvas.Measure(word, font);
            if (line.Pieces.Count > 0 && line.Advance + wordWidth > width + 0.001) Break(font);
            // A word longer than the whole line is cut where it reaches the edge.
            while (line.Pieces.Count == 0 && wordWidth > width && word.Length > 1)
            {
                int n = word.Length - 1;
                while (n > 1 && canvas.Measure(word[..n], font) > width) n--;
                Append(word[..n], font, color, canvas.Measure(word[..n], font), null);
                Break(font);
                token = token[n..];
                word = word[n..];
                wordWidth = canvas.Measure(word, font);
            }
            Append(token, font, color, canvas.Measure(token, font), wordWidth);
        }

        void Append(string text, XFont font, XColor color, double advance, double? visible)
        {
            var last = line.Pieces.Count > 0 ? line.Pieces[^1] : null;
            if (last != null && last.Font == font && last.Color == color)
                line.Pieces[^1] = last with { Text = last.Text + text, Width = last.Width + advance };
            else
                line.Pieces.Add(new Piece(text, font, color, advance));
            line.Width = line.Advance + (visible ?? advance);
            line.Advance += advance;
            line.Fit(font);
        }
    }
}
