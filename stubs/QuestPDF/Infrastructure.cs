// Stand-in for QuestPDF (the package is not served here): the settings, enums, size and text style types
// that ERP.Virtual's report code names.
namespace QuestPDF
{
    using QuestPDF.Infrastructure;

    public static class Settings
    {
        /// <summary>Must be set before a document is generated; GeneratePdf refuses to run without it.</summary>
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community }

    public enum Unit { Point, Millimetre, Centimetre }

    /// <summary>A handle on a place in the document; the fluent extensions in QuestPDF.Fluent fill it.</summary>
    public interface IContainer { }

    public interface IDocumentContainer
    {
        void Page(Action<QuestPDF.Fluent.PageDescriptor> handler);
    }

    public readonly record struct Size(float Width, float Height);

    /// <summary>
    /// Immutable text style. A property left null is taken from the style underneath (the text's, then the
    /// page's default, then Lato 12 black).
    /// </summary>
    public sealed record TextStyle
    {
        public static TextStyle Default { get; } = new();

        internal float? Size { get; init; }
        internal string? Color { get; init; }
        internal string? Family { get; init; }
        internal bool? IsBold { get; init; }
        internal bool? IsItalic { get; init; }

        public TextStyle FontSize(float size) => this with { Size = size };
        public TextStyle FontColor(string color) => this with { Color = color };
        public TextStyle FontFamily(string family) => this with { Family = family };
        public TextStyle Bold() => this with { IsBold = true };
        /// <summary>Drawn with the bold face: the fonts used carry no semibold weight of their own.</summary>
        public TextStyle SemiBold() => this with { IsBold = true };
        public TextStyle Italic() => this with { IsItalic = true };

        /// <summary>This style's values, with the ones it leaves null taken from <paramref name="under"/>.</summary>
        internal TextStyle Over(TextStyle under) => new()
        {
            Size = Size ?? under.Size,
            Color = Color ?? under.Color,
            Family = Family ?? under.Family,
            IsBold = IsBold ?? under.IsBold,
            IsItalic = IsItalic ?? under.IsItalic
        };
    }
}
