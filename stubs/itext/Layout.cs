// This project's stand-in for iText 7 (not served by any registry here): only the layout members
// that PdfExporter calls, written from its callers. A plain top-to-bottom layout on US Letter pages,
// drawn with PdfPig's Standard 14 fonts, lines, rectangles and images.
using iText.IO.Image;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Pdf;
using iText.Layout.Borders;
using iText.Layout.Element;
using iText.Layout.Properties;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace iText.Layout
{
    /// <summary>
    /// Lays blocks out from the top of the page down inside the margins; a block that does not fit
    /// below the last one starts a new page. Closing it saves the PDF.
    /// </summary>
    public sealed class Document : IDisposable
    {
        /// <summary>
        /// iText 7 defaults to A4 pages, but this stub always lays out on US Letter (612 by 792
        /// points).
        /// </summary>
        internal const float PageWidth = 612f;
        internal const float PageHeight = 792f;

        private readonly PdfDocument _pdf;
        private readonly PdfDocumentBuilder _builder;
        private readonly Dictionary<Standard14Font, PdfDocumentBuilder.AddedFont> _fonts = new();
        private PdfPageBuilder? _page;
        private float _top = 36, _right = 36, _bottom = 36, _left = 36;

        /// <summary>Distance from the top of the current page to the next free line.</summary>
        internal float Cursor;

        public Document(PdfDocument pdfDoc)
        {
            _pdf = pdfDoc;
            _builder = pdfDoc.Builder ?? throw new ArgumentException("The document was not opened for writing.", nameof(pdfDoc));
        }

        public void SetMargins(float topMargin, float rightMargin, float bottomMargin, float leftMargin)
        {
            _top = topMargin; _right = rightMargin; _bottom = bottomMargin; _left = leftMargin;
            if (_page == null) Cursor = _top;
        }

        public Document Add(IBlockElement element)
        {
            if (_page == null) NewPage();
            ((ILayoutBlock)element).Place(this, _left, PageWidth - _left - _right, Style.Default);
            return this;
        }

        public void Dispose() => _pdf.Close();

        internal float Space => PageHeight - _bottom - Cursor;

        internal bool AtPageTop => Cursor <= _top + 0.01f;

        internal void NewPage()
        {
            _page = _builder.AddPage(PageWidth, PageHeight);
            Cursor = _top;
        }

        private PdfPageBuilder Page => _page ?? throw new InvalidOperationException("No page.");

        private PdfDocumentBuilder.AddedFont FontOf(PdfFont font)
        {
            if (!_fonts.TryGetValue(font.Font, out var added))
                _fonts[font.Font] = added = _builder.AddStandard14Font(font.Font);
            return added;
        }

        /// <summary>The width of a text in points, from the font's own glyph widths.</summary>
        internal float Measure(string text, PdfFont font, float size)
        {
            if (_page == null) NewPage();
            var letters = Page.MeasureText(text, size, new PdfPoint(0, 0), FontOf(font));
            return letters.Count == 0 ? 0f : (float)letters[^1].EndBaseLine.X;
        }

        internal void DrawText(string text, PdfFont font, float size, Color color, float x, float baselineFromTop)
        {
            Page.SetTextAndFillColor(color.R, color.G, color.B);
            Page.AddText(text, size, new PdfPoint(x, PageHeight - baselineFromTop), FontOf(font));
            Page.ResetColor();
        }

        internal void StrokeBox(SolidBorder border, float x, float top, float width, float height)
        {
            Page.SetStrokeColor(border.Color.R, border.Color.G, border.Color.B);
            Page.DrawRectangle(new PdfPoint(x, PageHeight - top - height), width, height, border.Width);
            Page.ResetColor();
        }

        internal void FillBox(Color color, float x, float top, float width, float height)
        {
            Page.SetStrokeColor(color.R, color.G, color.B);
            Page.SetTextAndFillColor(color.R, color.G, color.B);
            Page.DrawRectangle(new PdfPoint(x, PageHeight - top - height), width, height, 0.1, true);
            Page.ResetColor();
        }

        internal void DrawImage(ImageData data, float x, float top, float width, float height)
        {
            var box = new PdfRectangle(x, PageHeight - top - height, x + width, PageHeight - top);
            if (data.IsPng) Page.AddPng(data.Bytes, box);
            else Page.AddJpeg(data.Bytes, box);
        }
    }
}

namespace iText.Layout.Properties
{
    public enum TextAlignment { LEFT, CENTER, RIGHT }

    public enum VerticalAlignment { TOP, MIDDLE, BOTTOM }

    public enum HorizontalAlignment { LEFT, CENTER, RIGHT }

    /// <summary>A length in points.</summary>
    public sealed class UnitValue
    {
        internal float Points { get; }

        private UnitValue(float points) => Points = points;

        public static UnitValue[] CreatePointArray(float[] values) => values.Select(v => new UnitValue(v)).ToArray();
    }
}

namespace iText.Layout.Borders
{
    /// <summary>A border; NO_BORDER (null) draws none.</summary>
    public abstract class Border
    {
        public static readonly Border? NO_BORDER = null;
    }

    public sealed class SolidBorder : Border
    {
        internal Color Color { get; }
        internal float Width { get; }

        public SolidBorder(Color color, float width) { Color = color; Width = width; }
    }
}

namespace iText.Layout.Element
{
    public interface IBlockElement { }

    /// <summary>The text style a block hands down to what it holds.</summary>
    internal sealed record Style(PdfFont Font, float FontSize, Color FontColor, TextAlignment Alignment)
    {
        internal static readonly Style Default = new(PdfFontFactory.CreateFont("Helvetica"), 12f, new Color(0, 0, 0), TextAlignment.LEFT);
    }

    /// <summary>A block added to the document.</summary>
    internal interface ILayoutBlock
    {
        /// <summary>Places the block at the document's cursor, starting new pages as needed.</summary>
        void Place(Document doc, float x, float width, Style inherited);
    }

    /// <summary>What a cell holds: measured at the cell's width, then drawn inside it.</summary>
    internal interface ICellContent
    {
        float MeasureHeight(Document doc, float width, Style inherited);

        void Draw(Document doc, float x, float top, float width, Style inherited);
    }

    /// <summary>Style, margins, padding, height and border shared by paragraphs, tables and cells.</summary>
    public abstract class BlockElement<T> : IBlockElement where T : BlockElement<T>
    {
        private PdfFont? _font;
        private float? _fontSize;
        private Color? _fontColor;
        private TextAlignment? _alignment;
        internal float MarginTop, MarginBottom, MarginLeft;
        internal float? Height;
        internal float? Padding;
        internal bool BorderSet;
        internal Border? Border;

        public T SetFont(PdfFont font) { _font = font; return (T)this; }
        public T SetFontSize(float fontSize) { _fontSize = fontSize; return (T)this; }
        public T SetFontColor(Color fontColor) { _fontColor = fontColor; return (T)this; }
        public T SetTextAlignment(TextAlignment alignment) { _alignment = alignment; return (T)this; }
        public T SetMarginTop(float value) { MarginTop = value; return (T)this; }
        public T SetMarginBottom(float value) { MarginBottom = value; return (T)this; }
        public T SetMarginLeft(float value) { MarginLeft = value; return (T)this; }
        public T SetHeight(float height) { Height = height; return (T)this; }
        public T SetPadding(float padding) { Padding = padding; return (T)this; }
        public T SetBorder(Border? border) { Border = border; BorderSet = true; return (T)this; }

        internal Style Resolve(Style inherited) => new(
            _font ?? inherited.Font, _fontSize ?? inherited.FontSize, _fontColor ?? inherited.FontColor, _alignment ?? inherited.Alignment);
    }

    public sealed class Paragraph : BlockElement<Paragraph>, ILayoutBlock, ICellContent
    {
        private readonly string _text;

        public Paragraph() : this("") { }

        /// <summary>
        /// Non-breaking spaces become plain spaces, so the stub may wrap a line at them. iText
        /// keeps them unbroken.
        /// </summary>
        public Paragraph(string text) => _text = text.Replace('\u00A0', ' ');

        private static float LineHeight(Style s) => s.FontSize * 1.2f;

        /// <summary>Wraps the text at the width, word by word, measured with the font's widths.</summary>
        private List<string> Wrap(Document doc, float width, Style s)
        {
            var lines = new List<string>();
            if (_text.Length == 0) return lines;
            foreach (var part in _text.Replace("\r\n", "\n").Split('\n'))
            {
                var line = "";
                foreach (var word in part.Split(' '))
                {
                    var candidate = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && doc.Measure(candidate, s.Font, s.FontSize) > width)
                    {
                        lines.Add(line);
                        line = word;
                    }
                    else line = candidate;
                }
                lines.Add(line);
            }
            return lines;
        }

        private void DrawLine(Document doc, string line, float x, float top, float width, Style s)
        {
            float lineWidth = doc.Measure(line, s.Font, s.FontSize);
            float offset = s.Alignment switch
            {
                TextAlignment.RIGHT => width - lineWidth,
                TextAlignment.CENTER => (width - lineWidth) / 2,
                _ => 0
            };
            doc.DrawText(line, s.Font, s.FontSize, s.FontColor, x + offset, top + s.FontSize * 0.95f);
        }

        float ICellContent.MeasureHeight(Document doc, float width, Style inherited)
        {
            var s = Resolve(inherited);
            float content = Wrap(doc, width - MarginLeft, s).Count * LineHeight(s);
            return MarginTop + Math.Max(content, Height ?? 0) + MarginBottom;
        }

        void ICellContent.Draw(Document doc, float x, float top, float width, Style inherited)
        {
            var s = Resolve(inherited);
            float y = top + MarginTop;
            foreach (var line in Wrap(doc, width - MarginLeft, s))
            {
                DrawLine(doc, line, x + MarginLeft, y, width - MarginLeft, s);
                y += LineHeight(s);
            }
        }

        void ILayoutBlock.Place(Document doc, float x, float width, Style inherited)
        {
            var s = Resolve(inherited);
            doc.Cursor += MarginTop;
            float used = 0;
            foreach (var line in Wrap(doc, width - MarginLeft, s))
            {
                if (doc.Space < LineHeight(s) && !doc.AtPageTop) doc.NewPage();
                DrawLine(doc, line, x + MarginLeft, doc.Cursor, width - MarginLeft, s);
                doc.Cursor += LineHeight(s);
                used += LineHeight(s);
            }
            float rest = (Height ?? 0) - used;
            if (rest > 0)
            {
                if (doc.Space < rest) doc.NewPage();
                else doc.Cursor += rest;
            }
            doc.Cursor += MarginBottom;
        }
    }

    /// <summary>A PNG or JPEG picture, sized in points from its pixels until it is scaled.</summary>
    public sealed class Image : ICellContent
    {
        private readonly ImageData _data;
        private float _width, _height;
        private HorizontalAlignment _alignment = HorizontalAlignment.LEFT;

        public Image(ImageData data)
        {
            _data = data;
            _width = data.Width;
            _height = data.Height;
        }

        /// <summary>Scales the picture to the largest size inside the box that keeps its aspect ratio.</summary>
        public Image ScaleToFit(float fitWidth, float fitHeight)
        {
            float scale = Math.Min(fitWidth / _data.Width, fitHeight / _data.Height);
            _width = _data.Width * scale;
            _height = _data.Height * scale;
            return this;
        }

        public Image SetHorizontalAlignment(HorizontalAlignment alignment) { _alignment = alignment; return this; }

        float ICellContent.MeasureHeight(Document doc, float width, Style inherited) => _height;

        void ICellContent.Draw(Document doc, float x, float top, float width, Style inherited)
        {
            float offset = _alignment switch
            {
                HorizontalAlignment.RIGHT => width - _width,
                HorizontalAlignment.CENTER => (width - _width) / 2,
                _ => 0
            };
            doc.DrawImage(_data, x + offset, top, _width, _height);
        }
    }

    /// <summary>
    /// A table cell holding paragraphs and images. Without SetBorder it gets a thin solid border;
    /// its text style is handed down to its paragraphs.
    /// </summary>
    public sealed class Cell : BlockElement<Cell>
    {
        private static readonly SolidBorder DefaultBorder = new(new Color(0, 0, 0), 0.5f);
        private readonly List<ICellContent> _content = new();
        private Color? _background;
        private VerticalAlignment _verticalAlignment = VerticalAlignment.TOP;

        public Cell Add(IBlockElement element) { _content.Add((ICellContent)element); return this; }
        public Cell Add(Image image) { _content.Add(image); return this; }
        public Cell SetBackgroundColor(Color color) { _background = color; return this; }
        public Cell SetVerticalAlignment(VerticalAlignment alignment) { _verticalAlignment = alignment; return this; }

        /// <summary>Columns have fixed widths here, so a cell already spans its whole column.</summary>
        public Cell SetMinWidth(float minWidth) => this;

        private float Pad => Padding ?? 2f;

        private float ContentHeight(Document doc, float width, Style s) =>
            _content.Sum(c => c.MeasureHeight(doc, width - 2 * Pad, s));

        internal float MeasureHeight(Document doc, float width, Style inherited)
        {
            var s = Resolve(inherited);
            return Math.Max(ContentHeight(doc, width, s) + 2 * Pad, Height ?? 0);
        }

        internal void Draw(Document doc, float x, float top, float width, float rowHeight, Style inherited)
        {
            var s = Resolve(inherited);
            if (_background != null) doc.FillBox(_background, x, top, width, rowHeight);

            float content = ContentHeight(doc, width, s);
            float y = top + Pad + _verticalAlignment switch
            {
                VerticalAlignment.MIDDLE => (rowHeight - 2 * Pad - content) / 2,
                VerticalAlignment.BOTTOM => rowHeight - 2 * Pad - content,
                _ => 0
            };
            foreach (var block in _content)
            {
                block.Draw(doc, x + Pad, y, width - 2 * Pad, s);
                y += block.MeasureHeight(doc, width - 2 * Pad, s);
            }

            var border = BorderSet ? Border as SolidBorder : DefaultBorder;
            if (border != null) doc.StrokeBox(border, x, top, width, rowHeight);
        }
    }

    /// <summary>
    /// Cells fill rows left to right. Header rows repeat at the top of each page the table runs
    /// onto; a row is as tall as its tallest cell, and a row that does not fit goes to the next page.
    /// </summary>
    public sealed class Table : BlockElement<Table>, ILayoutBlock
    {
        private readonly float[] _columns;
        private readonly List<Cell> _headerCells = new();
        private readonly List<Cell> _cells = new();
        private float? _width;

        public Table(float[] pointColumnWidths) => _columns = pointColumnWidths;

        public Table(UnitValue[] columnWidths) => _columns = columnWidths.Select(u => u.Points).ToArray();

        public Table SetWidth(float width) { _width = width; return this; }
        public Table AddHeaderCell(Cell headerCell) { _headerCells.Add(headerCell); return this; }
        public Table AddCell(Cell cell) { _cells.Add(cell); return this; }

        private List<List<Cell>> Rows(List<Cell> cells) => cells.Chunk(_columns.Length).Select(r => r.ToList()).ToList();

        /// <summary>Column widths scaled to the table's width, when it has one.</summary>
        private float[] Widths(float available)
        {
            float sum = _columns.Sum();
            float target = _width ?? Math.Min(sum, available);
            return _columns.Select(c => c * target / sum).ToArray();
        }

        private static float RowHeight(Document doc, List<Cell> row, float[] widths, Style s) =>
            row.Select((c, i) => c.MeasureHeight(doc, widths[i], s)).DefaultIfEmpty(0).Max();

        private static void DrawRow(Document doc, List<Cell> row, float[] widths, float x, float top, float height, Style s)
        {
            for (int i = 0; i < row.Count; i++)
            {
                row[i].Draw(doc, x, top, widths[i], height, s);
                x += widths[i];
            }
        }

        void ILayoutBlock.Place(Document doc, float x, float width, Style inherited)
        {
            var s = Resolve(inherited);
            float pad = Padding ?? 0;
            float left = x + MarginLeft;
            var widths = Widths(width - MarginLeft - 2 * pad);
            float tableWidth = widths.Sum() + 2 * pad;
            var header = Rows(_headerCells).Select(r => (Cells: r, Height: RowHeight(doc, r, widths, s))).ToList();
            var body = Rows(_cells).Select(r => (Cells: r, Height: RowHeight(doc, r, widths, s))).ToList();
            float headerHeight = header.Sum(r => r.Height);

            doc.Cursor += MarginTop;
            float firstRow = body.Count > 0 ? body[0].Height : 0;
            if (doc.Space < headerHeight + firstRow + 2 * pad && !doc.AtPageTop) doc.NewPage();

            float segmentTop = doc.Cursor;
            void StartSegment()
            {
                segmentTop = doc.Cursor;
                doc.Cursor += pad;
                foreach (var (cells, height) in header)
                {
                    DrawRow(doc, cells, widths, left + pad, doc.Cursor, height, s);
                    doc.Cursor += height;
                }
            }
            void EndSegment()
            {
                doc.Cursor += pad;
                if (BorderSet && Border is SolidBorder border)
                    doc.StrokeBox(border, left, segmentTop, tableWidth, doc.Cursor - segmentTop);
            }

            StartSegment();
            foreach (var (cells, height) in body)
            {
                // A row that does not fit is moved whole to the next page. iText can split a tall
                // row across pages.
                if (doc.Space < height + pad && doc.Cursor - segmentTop > headerHeight + pad + 0.01f)
                {
                    EndSegment();
                    doc.NewPage();
                    StartSegment();
                }
                DrawRow(doc, cells, widths, left + pad, doc.Cursor, height, s);
                doc.Cursor += height;
            }
            EndSegment();
            doc.Cursor += MarginBottom;
        }
    }
}
