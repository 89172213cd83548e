using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using OpenMcdf;

namespace JalroRex.Core.Services;

/// <summary>
/// Reads the plain text of a .pdf, .docx or .doc document for the device importer. A table row
/// reads as one line with its cells joined by spaces, as it does from a PDF.
/// </summary>
public sealed class DocumentTextExtractor
{
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>
    /// Throws for a file it cannot read; the importer reports that as "Failed to extract text".
    /// </summary>
    public Task<string> ExtractTextAsync(string filePath) => Task.Run(() => Path.GetExtension(filePath).ToLowerInvariant() switch
    {
        ".pdf" => ExtractPdf(filePath),
        ".docx" => ExtractDocx(filePath),
        ".doc" => ExtractDoc(filePath),
        var ext => throw new NotSupportedException($"File format not supported: {ext}")
    });

    /// <summary>
    /// The text with its page markers; a PDF whose pages hold no text at all (image-only) gives an
    /// empty string, so the importer reports it.
    /// </summary>
    private static string ExtractPdf(string filePath)
    {
        using var extractor = new PdfTextExtractor(filePath);
        var text = extractor.ExtractAllText();
        return text.Split('\n').All(line => string.IsNullOrWhiteSpace(line) || line.StartsWith("--- PAGE ")) ? string.Empty : text;
    }

    // ---------------- .docx ----------------

    /// <summary>
    /// The text of word/document.xml: one line per paragraph, and one line per table row.
    /// </summary>
    private static string ExtractDocx(string filePath)
    {
        using var zip = ZipFile.OpenRead(filePath);
        var entry = zip.GetEntry("word/document.xml")
            ?? throw new InvalidDataException("The file has no word/document.xml part.");
        using var stream = entry.Open();
        var body = XDocument.Load(stream).Root?.Element(W + "body")
            ?? throw new InvalidDataException("The document has no body.");

        var text = new StringBuilder();
        AppendBlocks(body, text);
        return text.ToString();
    }

    private static void AppendBlocks(XElement container, StringBuilder text)
    {
        foreach (var element in container.Elements())
        {
            if (element.Name == W + "p")
                text.AppendLine(ParagraphText(element));
            else if (element.Name == W + "tbl")
            {
                foreach (var row in element.Elements(W + "tr"))
                {
                    var cells = row.Elements(W + "tc")
                        .Select(tc => string.Join(" ", tc.Elements(W + "p").Select(ParagraphText)).Trim());
                    text.AppendLine(string.Join(" ", cells.Where(c => c.Length > 0)));
                }
            }
            else
                AppendBlocks(element, text);
        }
    }

    private static string ParagraphText(XElement paragraph)
    {
        var text = new StringBuilder();
        foreach (var node in paragraph.Descendants())
        {
            if (node.Name == W + "t") text.Append(node.Value);
            else if (node.Name == W + "tab") text.Append(' ');
            else if (node.Name == W + "br" || node.Name == W + "cr") text.Append('\n');
        }
        return text.ToString();
    }

    // ---------------- .doc (Word 97-2003, [MS-DOC]) ----------------

    /// <summary>
    /// Follows the piece table: the FIB in the WordDocument stream locates the Clx in the 0Table or
    /// 1Table stream, whose PlcPcd lists each piece of text as 8-bit compressed or UTF-16.
    /// </summary>
    private static string ExtractDoc(string filePath)
    {
        using var root = RootStorage.OpenRead(filePath);
        var wordDocument = ReadStream(root, "WordDocument");

        if (BitConverter.ToUInt16(wordDocument, 0) != 0xA5EC)
            throw new InvalidDataException("The WordDocument stream has no Word 97-2003 FIB.");

        // FibBase.fWhichTblStm picks the table stream.
        bool useTable1 = (BitConverter.ToUInt16(wordDocument, 0x0A) & 0x0200) != 0;
        var table = ReadStream(root, useTable1 ? "1Table" : "0Table");

        // FibBase is 32 bytes, followed by csw and FibRgW, cslw and FibRgLw, cbRgFcLcb and
        // FibRgFcLcb, in which fcClx/lcbClx is the 34th pair.
        int pos = 32;
        int csw = BitConverter.ToUInt16(wordDocument, pos);
        pos += 2 + csw * 2;
        int cslw = BitConverter.ToUInt16(wordDocument, pos);
        pos += 2 + cslw * 4 + 2;
        int fcClx = BitConverter.ToInt32(wordDocument, pos + 33 * 8);
        int lcbClx = BitConverter.ToInt32(wordDocument, pos + 33 * 8 + 4);

        // The Clx starts with any number of Prc (0x01) before the Pcdt (0x02).
        int i = fcClx;
        while (i < fcClx + lcbClx && table[i] == 0x01)
            i += 3 + BitConverter.ToInt16(table, i + 1);
        if (i >= fcClx + lcbClx || table[i] != 0x02)
            throw new InvalidDataException("The document has no piece table.");

        int lcb = BitConverter.ToInt32(table, i + 1);
        int plc = i + 5;
        int pieces = (lcb - 4) / 12;

        var encoding = CodePagesEncodingProvider.Instance.GetEncoding(1252) ?? Encoding.Latin1;
        var rowEnds = TableRowEnds(wordDocument, table, pos);
        var text = new StringBuilder();
        for (int p = 0; p < pieces; p++)
        {
            int cpStart = BitConverter.ToInt32(table, plc + p * 4);
            int cpEnd = BitConverter.ToInt32(table, plc + (p + 1) * 4);
            uint fcCompressed = BitConverter.ToUInt32(table, plc + (pieces + 1) * 4 + p * 8 + 2);
            bool compressed = (fcCompressed & 0x40000000) != 0;
            int fc = (int)(fcCompressed & 0x3FFFFFFF);

            int chars = cpEnd - cpStart;
            var piece = compressed
                ? encoding.GetString(wordDocument, fc / 2, chars)
                : Encoding.Unicode.GetString(wordDocument, fc, chars * 2);
            for (int k = 0; k < piece.Length; k++)
            {
                // A cell mark's own file offset tells whether its paragraph ends a table row.
                int offset = compressed ? fc / 2 + k : fc + 2 * k;
                AppendPlain(text, piece[k], piece[k] == '\a' && rowEnds.Any(r => r.Start <= offset && offset < r.End));
            }
        }

        return text.ToString();
    }

    /// <summary>
    /// Paragraph marks become line breaks; a cell mark becomes a space, or a line break where it
    /// ends a table row.
    /// </summary>
    private static void AppendPlain(StringBuilder text, char c, bool endsRow)
    {
        switch (c)
        {
            case '\r':
            case '\v':
            case '\f':
                text.Append('\n');
                break;
            case '\a' when endsRow:
                if (text.Length > 0 && text[^1] == ' ') text.Length--;
                text.Append('\n');
                break;
            case '\a':
                text.Append(' ');
                break;
            default:
                if (c >= ' ' || c == '\t') text.Append(c);
                break;
        }
    }

    /// <summary>
    /// The file ranges of the paragraphs that end table rows: those whose properties in the
    /// PlcBtePapx (the 14th FibRgFcLcb pair) set sprmPFTtp or sprmPFInnerTtp.
    /// </summary>
    private static List<(int Start, int End)> TableRowEnds(byte[] wordDocument, byte[] table, int fibRgFcLcb)
    {
        var ranges = new List<(int, int)>();
        int fcBte = BitConverter.ToInt32(wordDocument, fibRgFcLcb + 13 * 8);
        int lcbBte = BitConverter.ToInt32(wordDocument, fibRgFcLcb + 13 * 8 + 4);
        int fkps = (lcbBte - 4) / 8;

        for (int b = 0; b < fkps; b++)
        {
            // Each PapxFkp is a 512-byte page: FCs, then BxPap entries, with crun in its last byte.
            int page = (BitConverter.ToInt32(table, fcBte + (fkps + 1) * 4 + b * 4) & 0x3FFFFF) * 512;
            int crun = wordDocument[page + 511];
            for (int r = 0; r < crun; r++)
            {
                int bOffset = wordDocument[page + (crun + 1) * 4 + r * 13];
                if (bOffset == 0) continue;
                int papx = page + bOffset * 2;
                int cb = wordDocument[papx];
                int start = cb == 0 ? papx + 2 : papx + 1;
                int length = cb == 0 ? wordDocument[papx + 1] * 2 : cb * 2 - 1;
                // The grpprl follows the two-byte istd.
                if (EndsRow(wordDocument, start + 2, start + length))
                    ranges.Add((BitConverter.ToInt32(wordDocument, page + r * 4), BitConverter.ToInt32(wordDocument, page + (r + 1) * 4)));
            }
        }
        return ranges;
    }

    private static bool EndsRow(byte[] data, int i, int end)
    {
        while (i + 2 < end)
        {
            int sprm = BitConverter.ToUInt16(data, i);
            i += 2;
            if ((sprm == 0x2417 || sprm == 0x244C) && data[i] == 1) return true;

            // The operand size follows from the sprm's spra bits; variable operands carry their size.
            i += (sprm >> 13) switch
            {
                0 or 1 => 1,
                2 or 4 or 5 => 2,
                3 => 4,
                7 => 3,
                _ => sprm == 0xD608 ? BitConverter.ToUInt16(data, i) + 1 : data[i] + 1
            };
        }
        return false;
    }

    private static byte[] ReadStream(RootStorage root, string name)
    {
        using var stream = root.OpenStream(name);
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }
}
