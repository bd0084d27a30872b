// Stand-in for QuestPDF (the package is not served here): column, row and table, laid out and split across
// pages (a table repeats its header on every page it reaches).
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>Items stacked top to bottom; what does not fit goes on to the next page.</summary>
public sealed class ColumnDescriptor : IElement
{
    readonly List<Slot> items = [];

    /// <summary>
    /// Items are stacked with no gap; the library's column also offers Spacing between items.
    /// </summary>
    public IContainer Item()
    {
        var slot = new Slot();
        items.Add(slot);
        return slot;
    }

    Placed? IElement.Place(Canvas canvas, double width, double height)
    {
        var parts = new List<(Placed Part, double Y)>();
        double used = 0, widest = 0;
        ColumnDescriptor? rest = null;
        for (int i = 0; i < items.Count; i++)
        {
            var p = items[i].Place(canvas, width, height - used);
            if (p == null)
            {
                if (i == 0) return null;
                rest = new ColumnDescriptor();
                rest.items.AddRange(items.Skip(i));
                break;
            }
            parts.Add((p, used));
            used += p.Height;
            widest = Math.Max(widest, p.Width);
            if (p.Rest != null)
            {
                rest = new ColumnDescriptor();
                rest.items.Add(Slot.Of(p.Rest));
                rest.items.AddRange(items.Skip(i + 1));
                break;
            }
        }
        return new Placed(widest, used, (c, r) =>
        {
            foreach (var (part, y) in parts)
                part.Draw?.Invoke(c, new XRect(r.X, r.Y + y, r.Width, part.Height));
        }, rest);
    }
}

/// <summary>
/// Items side by side: constant ones take their width, auto ones the width of their content, relative ones
/// share what is left by weight. Every item is drawn as tall as the row.
/// </summary>
public sealed class RowDescriptor : IElement
{
    enum Kind { Constant, Relative, Auto }

    readonly List<(Kind Kind, double Size, Slot Slot)> items = [];

    IContainer Add(Kind kind, double size)
    {
        var slot = new Slot();
        items.Add((kind, size, slot));
        return slot;
    }

    public IContainer RelativeItem(float size = 1) => Add(Kind.Relative, size);
    /// <summary>
    /// The size is in points only; the library's ConstantItem also takes a Unit argument.
    /// </summary>
    public IContainer ConstantItem(float size) => Add(Kind.Constant, size);
    public IContainer AutoItem() => Add(Kind.Auto, 0);

    Placed? IElement.Place(Canvas canvas, double width, double height)
    {
        var widths = new double[items.Count];
        double taken = 0, weights = 0;
        for (int i = 0; i < items.Count; i++)
        {
            var (kind, size, slot) = items[i];
            if (kind == Kind.Relative) { weights += size; continue; }
            widths[i] = kind == Kind.Constant ? size : slot.Place(canvas, Math.Max(0, width - taken), height)?.Width ?? 0;
            taken += widths[i];
        }
        for (int i = 0; i < items.Count; i++)
            if (items[i].Kind == Kind.Relative)
                widths[i] = Math.Max(0, width - taken) * items[i].Size / weights;

        var parts = new Placed[items.Count];
        double tallest = 0;
        for (int i = 0; i < items.Count; i++)
        {
            var p = items[i].Slot.Place(canvas, widths[i], height);
            if (p == null) return null;
            parts[i] = p;
            tallest = Math.Max(tallest, p.Height);
        }

        RowDescriptor? rest = null;
        if (parts.Any(p => p.Rest != null))
        {
            // The rest keeps this page's widths so the columns stay under one another.
            rest = new RowDescriptor();
            for (int i = 0; i < items.Count; i++)
                rest.items.Add((Kind.Constant, widths[i], Slot.Of(parts[i].Rest)));
        }
        return new Placed(weights > 0 ? Math.Max(width, taken) : taken, tallest, (c, r) =>
        {
            var x = r.X;
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i].Draw?.Invoke(c, new XRect(x, r.Y, widths[i], r.Height));
                x += widths[i];
            }
        }, rest);
    }
}

/// <summary>
/// Cells fill the columns left to right, row after row. Rows are not split; the header is drawn again above
/// the rows that go on to a new page.
/// </summary>
public sealed class TableDescriptor : IElement
{
    internal readonly List<(bool Relative, double Size)> Columns = [];
    readonly List<Slot> header = [], cells = [];
    int firstRow;

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(this));

    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(header));

    /// <summary>
    /// Each cell takes the next free place in order; the library's table cell can also be given a
    /// row, a column and a row or column span.
    /// </summary>
    public IContainer Cell() => TableCellDescriptor.Add(cells);

    Placed? IElement.Place(Canvas canvas, double width, double height)
    {
        var count = Math.Max(1, Columns.Count);
        var fixedWidth = Columns.Where(c => !c.Relative).Sum(c => c.Size);
        var weights = Columns.Where(c => c.Relative).Sum(c => c.Size);
        var widths = Columns.Select(c => c.Relative ? Math.Max(0, width - fixedWidth) * c.Size / weights : c.Size).ToArray();
        if (widths.Length == 0) widths = [width];

        var rows = new List<(Placed[] Cells, double Y, double Height)>();
        double used = 0;
        var head = PlaceRow(canvas, header, 0, widths, height);
        if (head == null) return null;
        if (head.Value.Cells.Length > 0)
        {
            rows.Add((head.Value.Cells, 0, head.Value.Height));
            used = head.Value.Height;
        }

        var total = (cells.Count + count - 1) / count;
        var next = firstRow;
        while (next < total)
        {
            var row = PlaceRow(canvas, cells, next * count, widths, height - used);
            if (row == null) break;
            rows.Add((row.Value.Cells, used, row.Value.Height));
            used += row.Value.Height;
            next++;
        }
        if (next == firstRow && next < total) return null;

        TableDescriptor? rest = null;
        if (next < total)
        {
            rest = (TableDescriptor)MemberwiseClone();
            rest.firstRow = next;
        }
        return new Placed(width, used, (c, r) =>
        {
            foreach (var (row, y, h) in rows)
            {
                var x = r.X;
                for (int i = 0; i < row.Length; i++)
                {
                    row[i].Draw?.Invoke(c, new XRect(x, r.Y + y, widths[i], h));
                    x += widths[i];
                }
            }
        }, rest);
    }

    /// <summary>One row of cells from <paramref name="start"/>, or null when it does not fit whole.</summary>
    static (Placed[] Cells, double Height)? PlaceRow(Canvas canvas, List<Slot> source, int start, double[] widths, double height)
    {
        var row = new Placed[Math.Min(widths.Length, source.Count - start)];
        double tallest = 0;
        for (int i = 0; i < row.Length; i++)
        {
            var p = source[start + i].Place(canvas, widths[i], height);
            if (p == null || p.Rest != null) return null;
            row[i] = p;
            tallest = Math.Max(tallest, p.Height);
        }
        return (row, tallest);
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    readonly TableDescriptor table;

    internal TableColumnsDefinitionDescriptor(TableDescriptor table) => this.table = table;

    /// <summary>
    /// The width is in points only; the library's ConstantColumn also takes a Unit argument.
    /// </summary>
    public void ConstantColumn(float width) => table.Columns.Add((false, width));
    public void RelativeColumn(float size = 1) => table.Columns.Add((true, size));
}

public sealed class TableCellDescriptor
{
    readonly List<Slot> cells;

    internal TableCellDescriptor(List<Slot> cells) => this.cells = cells;

    public IContainer Cell() => Add(cells);

    internal static IContainer Add(List<Slot> cells)
    {
        var slot = new Slot();
        cells.Add(slot);
        return slot;
    }
}
