// This project's stand-in for iText 7 (not served by any registry here): only the kernel, font,
// colour, image and text-reading members that PdfExporter and PdfTextExtractor call, written from
// those callers. The real work is handed on to PdfPig.
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace iText.Kernel.Pdf
{
    /// <summary>Names the file that the document is written to when it is closed.</summary>
    public sealed class PdfWriter : IDisposable
    {
        internal string Path { get; }

        public PdfWriter(string path) => Path = path;

        public void Dispose() { }
    }

    /// <summary>Opens a PDF file for reading.</summary>
    public sealed class PdfReader : IDisposable
    {
        internal UglyToad.PdfPig.PdfDocument Source { get; }

        public PdfReader(string path) => Source = UglyToad.PdfPig.PdfDocument.Open(path);

        public void Close() => Source.Dispose();

        public void Dispose() => Close();
    }

    /// <summary>One page of a document opened for reading.</summary>
    public sealed class PdfPage
    {
        internal UglyToad.PdfPig.Content.Page Page { get; }

        internal PdfPage(UglyToad.PdfPig.Content.Page page) => Page = page;
    }

    /// <summary>
    /// A document being written (through a PdfWriter) or read (through a PdfReader). A written
    /// document is saved to its file when it is closed.
    /// </summary>
    public sealed class PdfDocument : IDisposable
    {
        private readonly PdfWriter? _writer;
        private readonly PdfReader? _reader;
        private bool _closed;

        internal PdfDocumentBuilder? Builder { get; }

        public PdfDocument(PdfWriter writer)
        {
            _writer = writer;
            Builder = new PdfDocumentBuilder();
        }

        public PdfDocument(PdfReader reader) => _reader = reader;

        public int GetNumberOfPages() => _reader?.Source.NumberOfPages ?? Builder!.Pages.Count;

        public PdfPage GetPage(int pageNumber) => new PdfPage(_reader!.Source.GetPage(pageNumber));

        public void Close()
        {
            if (_closed) return;
            _closed = true;
            if (Builder != null && _writer != null)
            {
                if (Builder.Pages.Count == 0) Builder.AddPage(612, 792);
                File.WriteAllBytes(_writer.Path, Builder.Build());
            }
        }

        public void Dispose() => Close();
    }
}

namespace iText.Kernel.Pdf.Canvas.Parser
{
    using iText.Kernel.Pdf.Canvas.Parser.Listener;

    /// <summary>Feeds the words of a page to a text extraction strategy.</summary>
    public sealed class PdfCanvasProcessor
    {
        private readonly LocationTextExtractionStrategy _strategy;

        public PdfCanvasProcessor(LocationTextExtractionStrategy strategy) => _strategy = strategy;

        public void ProcessPageContent(iText.Kernel.Pdf.PdfPage page) => _strategy.Words.AddRange(page.Page.GetWords());
    }
}

namespace iText.Kernel.Pdf.Canvas.Parser.Listener
{
    using UglyToad.PdfPig.Content;

    /// <summary>
    /// Puts a page's words back in reading order: one text line per line, words on the same
    /// baseline joined by single spaces left to right, lines from the top of the page down.
    /// </summary>
    public sealed class LocationTextExtractionStrategy
    {
        internal List<Word> Words { get; } = new();

        public string GetResultantText()
        {
            var lines = new List<(double Baseline, double Tolerance, List<Word> Words)>();
            foreach (var word in Words.OrderByDescending(w => w.Letters[0].StartBaseLine.Y))
            {
                var baseline = word.Letters[0].StartBaseLine.Y;
                var tolerance = Math.Max(2.0, word.BoundingBox.Height * 0.5);
                if (lines.Count > 0 && Math.Abs(lines[^1].Baseline - baseline) <= Math.Max(lines[^1].Tolerance, tolerance))
                    lines[^1].Words.Add(word);
                else
                    lines.Add((baseline, tolerance, new List<Word> { word }));
            }

            return string.Join("\n", lines.Select(l =>
                string.Join(" ", l.Words.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text))));
        }
    }
}

namespace iText.Kernel.Font
{
    /// <summary>One of the Standard 14 fonts.</summary>
    public sealed class PdfFont
    {
        internal Standard14Font Font { get; }

        internal PdfFont(Standard14Font font) => Font = font;
    }

    public static class PdfFontFactory
    {
        /// <summary>Takes a Standard 14 font name such as "Helvetica-Bold"; any other name throws.</summary>
        public static PdfFont CreateFont(string fontName) => new PdfFont(fontName switch
        {
            "Helvetica" => Standard14Font.Helvetica,
            "Helvetica-Bold" => Standard14Font.HelveticaBold,
            "Times-Roman" => Standard14Font.TimesRoman,
            "Times-Bold" => Standard14Font.TimesBold,
            _ => throw new ArgumentException($"Font not available: {fontName}", nameof(fontName))
        });
    }
}

namespace iText.Kernel.Colors
{
    /// <summary>An RGB colour.</summary>
    public class Color
    {
        internal byte R { get; }
        internal byte G { get; }
        internal byte B { get; }

        internal Color(byte r, byte g, byte b) { R = r; G = g; B = b; }
    }

    public static class ColorConstants
    {
        public static readonly Color DARK_GRAY = new(64, 64, 64);
        public static readonly Color LIGHT_GRAY = new(192, 192, 192);
    }
}

namespace iText.IO.Image
{
    /// <summary>The bytes of a PNG or JPEG file with its size in pixels.</summary>
    public sealed class ImageData
    {
        internal byte[] Bytes { get; }
        internal bool IsPng { get; }
        internal int Width { get; }
        internal int Height { get; }

        internal ImageData(byte[] bytes, bool isPng, int width, int height)
        {
            Bytes = bytes; IsPng = isPng; Width = width; Height = height;
        }
    }

    public static class ImageDataFactory
    {
        /// <summary>Reads a PNG, JPEG, BMP or GIF file; any other file throws.</summary>
        public static ImageData Create(string filename)
        {
            var b = File.ReadAllBytes(filename);
            // PNG: signature, then the IHDR chunk with width and height as big-endian integers.
            if (b.Length > 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
                return new ImageData(b, true, BigEndian(b, 16, 4), BigEndian(b, 20, 4));

            // JPEG: walk the marker segments to the start-of-frame, which holds height then width.
            if (b.Length > 4 && b[0] == 0xFF && b[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < b.Length && b[i] == 0xFF)
                {
                    int marker = b[i + 1];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                        return new ImageData(b, false, BigEndian(b, i + 7, 2), BigEndian(b, i + 5, 2));
                    i += 2 + BigEndian(b, i + 2, 2);
                }
            }

            // BMP and GIF: SkiaSharp decodes the file, and it goes on as PNG.
            if ((b.Length > 2 && b[0] == 'B' && b[1] == 'M') || (b.Length > 4 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F' && b[3] == '8'))
            {
                using var bitmap = SkiaSharp.SKBitmap.Decode(b);
                if (bitmap != null)
                {
                    using var png = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                    return new ImageData(png.ToArray(), true, bitmap.Width, bitmap.Height);
                }
            }

            throw new NotSupportedException($"Not a PNG, JPEG, BMP or GIF image: {filename}");
        }

        private static int BigEndian(byte[] b, int offset, int count)
        {
            int v = 0;
            for (int i = 0; i < count; i++) v = (v << 8) | b[offset + i];
            return v;
        }
    }
}
