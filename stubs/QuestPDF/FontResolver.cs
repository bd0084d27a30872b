// Stand-in for QuestPDF (the package is not served here): PDFsharp's font resolver over the TrueType fonts
// installed on the machine (the system fonts folder, /usr/share/fonts, /usr/local/share/fonts). A family that
// is not installed falls back to a monospaced, serif or sans-serif one that is; a missing bold or italic face
// is simulated.
using System.Buffers.Binary;
using System.Text;
using PdfSharp.Fonts;

namespace QuestPDF.Fluent;

internal sealed class FontResolver : IFontResolver
{
    static readonly FontResolver Instance = new();

    /// <summary>Faces by family name in lower case without spaces.</summary>
    readonly Dictionary<string, List<(string Path, bool Bold, bool Italic)>> families = [];

    public static void Install() => GlobalFontSettings.FontResolver ??= Instance;

    FontResolver()
    {
        string[] roots = [Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts", "/usr/local/share/fonts"];
        var options = new EnumerationOptions { RecurseSubdirectories = true, MatchCasing = MatchCasing.CaseInsensitive };
        foreach (var root in roots.Where(r => r.Length > 0 && Directory.Exists(r)))
            foreach (var file in Directory.EnumerateFiles(root, "*.ttf", options).Order())
            {
                if (ReadNames(file) is not var (family, style)) continue;
                var key = Key(family);
                if (!families.TryGetValue(key, out var faces)) families[key] = faces = [];
                style = style.ToLowerInvariant();
                faces.Add((file, style.Contains("bold"), style.Contains("italic") || style.Contains("oblique")));
            }
    }

    static string Key(string family) => family.Replace(" ", "").ToLowerInvariant();

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        var faces = Find(familyName);
        if (faces == null) return null;
        // The face with the most of the asked styles and none that were not asked; what it lacks is simulated.
        var face = faces.Where(f => (bold || !f.Bold) && (italic || !f.Italic))
            .OrderByDescending(f => (f.Bold ? 1 : 0) + (f.Italic ? 1 : 0)).FirstOrDefault();
        if (face.Path == null) face = faces[0];
        return new FontResolverInfo(face.Path, bold && !face.Bold, italic && !face.Italic);
    }

    public byte[]? GetFont(string faceName) => File.ReadAllBytes(faceName);

    List<(string Path, bool Bold, bool Italic)>? Find(string family)
    {
        if (families.TryGetValue(Key(family), out var faces)) return faces;
        var name = family.ToLowerInvariant();
        string[] fallbacks = name.Contains("mono") || name.Contains("courier") ? ["DejaVu Sans Mono", "Liberation Mono", "Courier New", "Consolas"]
            : name.Contains("times") || (name.Contains("serif") && !name.Contains("sans")) ? ["DejaVu Serif", "Liberation Serif", "Times New Roman", "Georgia"]
            : ["DejaVu Sans", "Liberation Sans", "Arial", "Segoe UI"];
        foreach (var fallback in fallbacks)
            if (families.TryGetValue(Key(fallback), out faces)) return faces;
        return families.Values.FirstOrDefault();
    }

    /// <summary>The family and style names (name table ids 1 and 2) of a TrueType file.</summary>
    static (string Family, string Style)? ReadNames(string path)
    {
        try
        {
            // Only the table directory and the name table are read, not the whole file.
            using var file = File.OpenHandle(path);
            byte[] Read(long offset, int count)
            {
                var buffer = new byte[count];
                return RandomAccess.Read(file, buffer, offset) == count ? buffer : throw new IOException("truncated font");
            }
            var head = Read(0, 12);
            var directory = Read(12, 16 * BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(4)));
            for (int record = 0; record < directory.Length; record += 16)
            {
                if (Encoding.ASCII.GetString(directory, record, 4) != "name") continue;
                var data = Read(BinaryPrimitives.ReadUInt32BigEndian(directory.AsSpan(record + 8)),
                    (int)BinaryPrimitives.ReadUInt32BigEndian(directory.AsSpan(record + 12)));
                int U16(int at) => BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(at));
                int strings = U16(4);
                string? family = null, style = null;
                for (int i = 0; i < U16(2); i++)
                {
                    int at = 6 + 12 * i, platform = U16(at), language = U16(at + 4), id = U16(at + 6);
                    if (id is not (1 or 2) || !(platform == 3 && language == 0x409 || platform == 1 && language == 0)) continue;
                    var text = platform == 3
                        ? Encoding.BigEndianUnicode.GetString(data, strings + U16(at + 10), U16(at + 8))
                        : Encoding.Latin1.GetString(data, strings + U16(at + 10), U16(at + 8));
                    if (id == 1) family ??= text; else style ??= text;
                }
                return family == null ? null : (family, style ?? "Regular");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
        return null;
    }
}
