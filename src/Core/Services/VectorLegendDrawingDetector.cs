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
        var legendAreas = new Dictionary<int, PdfRectangle>();
        foreach (var page in pages)
        {
            var lines = Lines(page);
            int heading = lines.FindIndex(l => l.Text.Contains("DEVICE LEGEND", StringComparison.OrdinalIgnoreCase));
            if (heading < 0) continue;

            var shapes = page.Paths.Where(p => !p.IsClipping)
                .Select(p => (Path: p, Box: p.GetBoundingRectangle()))
                .Where(s => s.Box.HasValue)
                .Select(s => (s.Path, Box: s.Box!.Value))
                .ToList();
            var pageRows = new List<LegendRow>();
            // Rows run down from the heading to the first line without a symbol just to its left.
            foreach (var line in lines.Skip(heading + 1))
            {
                var symbol = shapes
                    .Where(s => s.Box.Right <= line.Left && line.Left - s.Box.Right < 60
                        && s.Box.Centroid.Y >= line.Bottom - 4 && s.Box.Centroid.Y <= line.Top + 4)
                    .OrderBy(s => line.Left - s.Box.Right)
                    .FirstOrDefault();
                if (symbol.Path == null) break;
                pageRows.Add(new LegendRow(line.Text, Signature(symbol.Path), symbol.Box));
            }
            if (pageRows.Count == 0) continue;

            // The legend's area: its heading and rows with their symbols.
            var legendLines = lines.Skip(heading).Take(pageRows.Count + 1).ToList();
            legendAreas[page.Number] = new PdfRectangle(
                Math.Min(legendLines.Min(l => l.Left), pageRows.Min(r => r.Symbol.Left)), legendLines[^1].Bottom - 4,
                legendLines.Max(l => l.Right), legendLines[0].Top + 4);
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

    private static bool InLegend(PdfPath path, int pageNumber, Dictionary<int, PdfRectangle> legendAreas)
    {
        var box = path.GetBoundingRectangle();
        return box.HasValue && legendAreas.TryGetValue(pageNumber, out var area)
            && area.Left <= box.Value.Centroid.X && box.Value.Centroid.X <= area.Right
            && area.Bottom <= box.Value.Centroid.Y && box.Value.Centroid.Y <= area.Top;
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
