using JalroRex.Core.Models;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics;

namespace JalroRex.Core.Services;

/// <summary>
/// Counts vector-drawn devices on a drawing from its DEVICE LEGEND. Each legend row is a line of
/// text with its symbol drawn to the left of it on the same line; the symbol's shape (its size,
/// rounded, and the kinds of segment it is made of) is its signature, and every other path on the
/// drawing's pages with that signature, outside the legend, is one placement.
/// </summary>
public sealed class VectorLegendDrawingDetector
{
    private readonly DeviceCatalog _catalog = new();

    private sealed record TextLine(double Baseline, double Top, double Bottom, double Left, double Right, string Text);

    private sealed record LegendRow(string Description, string Signature, PdfRectangle Symbol);

    public List<DetectedDevice> ExtractDevices(string filePath)
    {
        using var document = UglyToad.PdfPig.PdfDocument.Open(filePath);
        var pages = document.GetPages().ToList();

        var rows = new List<LegendRow>();
        var legendAreas = new Dictionary<int, List<PdfRectangle>>();
        foreach (var page in pages)
        {
            var lines = Lines(page);
            int heading = lines.FindIndex(l => l.Text.Contains("DEVICE LEGEND", StringComparison.OrdinalIgnoreCase));
            if (heading < 0) continue;

            var paths = page.Paths.Where(p => !p.IsClipping).ToList();
            var pageRows = new List<LegendRow>();
            // Rows run down from the heading to the first line without a symbol to its left.
            foreach (var line in lines.Skip(heading + 1))
            {
                var symbol = paths
                    .Select(p => p.GetBoundingRectangle())
                    .Where(r => r.HasValue && r.Value.Right <= line.Left && line.Left - r.Value.Right < 60
                        && r.Value.Centroid.Y >= line.Bottom - 4 && r.Value.Centroid.Y <= line.Top + 4)
                    .Select(r => r!.Value)
                    .OrderBy(r => line.Left - r.Right)
                    .Cast<PdfRectangle?>()
                    .FirstOrDefault();
                if (symbol == null) break;

                var path = paths.First(p => p.GetBoundingRectangle() == symbol);
                pageRows.Add(new LegendRow(line.Text, Signature(path), symbol.Value));
            }
            if (pageRows.Count == 0) continue;

            var head = lines[heading];
            var last = lines[heading + pageRows.Count];
            legendAreas[page.Number] = new List<PdfRectangle>
            {
                new(Math.Min(head.Left, pageRows.Min(r => r.Symbol.Left)), last.Bottom - 4,
                    Math.Max(head.Right, lines.Skip(heading).Take(pageRows.Count + 1).Max(l => l.Right)), head.Top + 4)
            };
            rows.AddRange(pageRows);
        }

        var devices = new List<DetectedDevice>();
        foreach (var row in rows)
        {
            int count = pages.Sum(page => page.Paths.Count(p =>
                !p.IsClipping && Signature(p) == row.Signature && !InLegend(p, page.Number, legendAreas)));
            if (count == 0) continue;

            // Named and categorized the way the importer's text legend step does it.
            var match = PdfDeviceImporter.FindCatalogMatch(_catalog, row.Description);
            devices.Add(new DetectedDevice
            {
                ExtractedName = row.Description,
                MatchedDeviceName = match?.deviceName ?? row.Description,
                Category = match?.category ?? SystemCategory.General,
                Count = count,
                Confidence = match != null ? 0.95m : 0.75m,
                DetectionMethod = DetectionMethod.VectorLegend,
                SourceText = $"DEVICE LEGEND: {row.Description}",
                IsConfirmed = match != null,
                Notes = match != null ? string.Empty : "Legend found but requires manual category assignment",
            });
        }

        return devices;
    }

    private static bool InLegend(PdfPath path, int pageNumber, Dictionary<int, List<PdfRectangle>> legendAreas)
    {
        var box = path.GetBoundingRectangle();
        return box.HasValue && legendAreas.TryGetValue(pageNumber, out var areas)
            && areas.Any(a => a.Left <= box.Value.Centroid.X && box.Value.Centroid.X <= a.Right
                && a.Bottom <= box.Value.Centroid.Y && box.Value.Centroid.Y <= a.Top);
    }

    /// <summary>The path's size, rounded to whole points, and the count of each kind of segment.</summary>
    private static string Signature(PdfPath path)
    {
        var box = path.GetBoundingRectangle();
        if (!box.HasValue) return string.Empty;
        var commands = path.SelectMany(s => s.Commands).ToList();
        int lines = commands.Count(c => c is PdfSubpath.Line);
        int curves = commands.Count(c => c is PdfSubpath.CubicBezierCurve or PdfSubpath.QuadraticBezierCurve);
        return $"{Math.Round(box.Value.Width)}x{Math.Round(box.Value.Height)}:L{lines}:C{curves}";
    }

    /// <summary>The page's words grouped into lines by baseline, from the top of the page down.</summary>
    private static List<TextLine> Lines(Page page)
    {
        var lines = new List<List<Word>>();
        foreach (var word in page.GetWords().OrderByDescending(w => w.BoundingBox.Bottom))
        {
            if (lines.Count > 0 && Math.Abs(lines[^1][0].BoundingBox.Bottom - word.BoundingBox.Bottom) <= 2)
                lines[^1].Add(word);
            else
                lines.Add(new List<Word> { word });
        }

        return lines.Select(l =>
        {
            var ordered = l.OrderBy(w => w.BoundingBox.Left).ToList();
            return new TextLine(l[0].BoundingBox.Bottom, l.Max(w => w.BoundingBox.Top), l.Min(w => w.BoundingBox.Bottom),
                ordered[0].BoundingBox.Left, ordered[^1].BoundingBox.Right, string.Join(" ", ordered.Select(w => w.Text)));
        }).ToList();
    }
}
