// Stand-in for QuestPDF (the package is not served here): page sizes and the named colours ERP.Virtual uses.
namespace QuestPDF.Helpers;

/// <summary>A page size in points.</summary>
public sealed record PageSize(float Width, float Height);

public static class PageSizes
{
    public static PageSize A4 => new(595.28f, 841.89f);
}

public static class PageSizeExtensions
{
    public static PageSize Landscape(this PageSize size) =>
        new(Math.Max(size.Width, size.Height), Math.Min(size.Width, size.Height));
}

public static class Colors
{
    public const string White = "#FFFFFF";
}
