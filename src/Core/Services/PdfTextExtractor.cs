using System.Text;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Listener;

namespace JalroRex.Core.Services;

/// <summary>
/// Low-level service for extracting text content from PDF files using iText.
/// Provides per-page and complete document text extraction capabilities.
/// </summary>
public sealed class PdfTextExtractor : IDisposable
{
    private readonly string _filePath;
    private PdfDocument? _pdfDocument;
    private PdfReader? _pdfReader;

    public PdfTextExtractor(string filePath)
    {
        if (!File.Exists(filePath))
            throw new FileNotFoundException($"PDF file not found: {filePath}");

        _filePath = filePath;
    }

    /// <summary>
    /// Extracts all text from the PDF file, concatenating page content with separators.
    /// </summary>
    public string ExtractAllText()
    {
        // Any failure, including one on a single page, aborts the whole extraction and is rethrown
        // wrapped with the file path.
        try
        {
            var allText = new StringBuilder();
            var pageCount = GetPageCount();

            for (int pageNum = 1; pageNum <= pageCount; pageNum++)
            {
                var pageText = ExtractPageText(pageNum);
                // Each page is preceded by a "--- PAGE n ---" marker and followed by a blank line,
                // so callers can split the text back by page.
                allText.AppendLine($"--- PAGE {pageNum} ---");
                allText.AppendLine(pageText);
                allText.AppendLine();
            }

            return allText.ToString();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to extract text from PDF: {_filePath}", ex);
        }
    }

    /// <summary>
    /// Extracts text from a specific page (1-based indexing).
    /// </summary>
    public string ExtractPageText(int pageNumber)
    {
        try
        {
            // The document is opened lazily on first use and kept open until Dispose.
            EnsureDocumentOpen();

            // Pages are 1-based: valid numbers run from 1 to the page count.
            if (pageNumber < 1 || pageNumber > _pdfDocument!.GetNumberOfPages())
                throw new ArgumentOutOfRangeException(nameof(pageNumber), $"Page {pageNumber} is out of range");

            var page = _pdfDocument.GetPage(pageNumber);
            // A new strategy per page keeps text from earlier pages out of this page's result.
            var strategy = new LocationTextExtractionStrategy();
            var processor = new PdfCanvasProcessor(strategy);
            processor.ProcessPageContent(page);

            return strategy.GetResultantText();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to extract text from page {pageNumber}", ex);
        }
    }

    /// <summary>
    /// Extracts text from multiple pages with page tracking.
    /// </summary>
    public List<PageTextContent> ExtractTextByPage()
    {
        try
        {
            var results = new List<PageTextContent>();
            var pageCount = GetPageCount();

            for (int pageNum = 1; pageNum <= pageCount; pageNum++)
            {
                var text = ExtractPageText(pageNum);
                results.Add(new PageTextContent
                {
                    PageNumber = pageNum,
                    Text = text,
                });
            }

            return results;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Failed to extract text by page", ex);
        }
    }

    /// <summary>
    /// Gets the total page count of the PDF.
    /// </summary>
    public int GetPageCount()
    {
        try
        {
            EnsureDocumentOpen();
            return _pdfDocument!.GetNumberOfPages();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Failed to get page count from PDF", ex);
        }
    }

    /// <summary>
    /// Ensures the PDF document is open for reading.
    /// </summary>
    private void EnsureDocumentOpen()
    {
        // Already open: the reader and document are reused rather than reopened.
        if (_pdfDocument != null)
            return;

        try
        {
            _pdfReader = new PdfReader(_filePath);
            _pdfDocument = new PdfDocument(_pdfReader);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to open PDF file: {_filePath}", ex);
        }
    }

    /// <summary>
    /// Disposes of the PDF document and releases resources.
    /// </summary>
    public void Dispose()
    {
        // The document is closed before its reader.
        _pdfDocument?.Close();
        _pdfReader?.Close();
    }

    /// <summary>
    /// Represents text content extracted from a specific PDF page.
    /// </summary>
    public class PageTextContent
    {
        public int PageNumber { get; set; }
        public string Text { get; set; } = string.Empty;

        public override string ToString()
        {
            // Texts over 50 characters are cut to 50 plus "...", so a 120-character page shows 53
            // characters.
            var preview = Text.Length > 50 ? Text.Substring(0, 50) + "..." : Text;
            return $"Page {PageNumber}: {preview}";
        }
    }
}
