/*
 * Drives PdfDeviceImporter end to end on PDF and Word files built inside each test, then checks
 * the detected devices, warnings and errors. The Pdf and Docx helpers write into a temporary
 * folder that Dispose deletes, so every generated document lives for one test only. The cases
 * cover product tables, fire-alarm schedules, text legends, pattern matching on free text and
 * vector legends on drawings, plus unsupported, empty and broken files. Summary reduces each
 * result to name, category and count in the importer's own order, so assertions on it also fix
 * that order.
 */
using System.IO.Compression;
using System.Security;
using JalroRex.Core.Models;
using JalroRex.Core.Services;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace JalroRex.Tests;

/// <summary>
/// Document import through PdfDeviceImporter.ImportFromDocumentAsync and ConvertToScopeItems, as
/// the import dialog calls them, on documents made here.
/// </summary>
public sealed class DeviceImportTests : IDisposable
{
    /// <summary>
    /// A fresh folder is made per test instance; the prefix only marks it, and Dispose deletes it
    /// recursively along with every file written into it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("jalrorex-import-").FullName;
    private readonly PdfDeviceImporter _importer = new();

    /// <summary>
    /// A title line, a header line, then three rows of product ID, description words and a trailing
    /// quantity; the Word test splits these same rows into cells.
    /// </summary>
    private static readonly string[] ProductTable =
    {
        "Supplier Quote 2291",
        "Product ID Description Quantity",
        "CR-100 Proximity Card Reader 6",
        "PS-24 Managed PoE Switch 2",
        "CAM-4K Dome Security Camera 12",
    };

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>Writes each page's lines top-down in 10 pt Helvetica, with optional drawing.</summary>
    private string Pdf(string name, string[][] pages, Action<PdfPageBuilder>? draw = null)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var lines in pages)
        {
            var page = builder.AddPage(PageSize.Letter);
            for (int i = 0; i < lines.Length; i++)
                page.AddText(lines[i], 10, new PdfPoint(50, 740 - 16 * i), font);
            // The drawing callback runs on every page, after that page's text.
            draw?.Invoke(page);
        }
        var path = Path.Combine(_folder, name);
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    /// <summary>A .docx holding paragraphs, then a Word table of the given rows.</summary>
    private string Docx(string name, IEnumerable<string> paragraphs, IEnumerable<string[]> rows)
    {
        // Escape keeps characters such as < and & from breaking the XML, and xml:space preserve
        // keeps runs of spaces inside the text.
        static string Para(string text) => $"<w:p><w:r><w:t xml:space=\"preserve\">{SecurityElement.Escape(text)}</w:t></w:r></w:p>";
        var table = string.Concat(rows.Select(r => "<w:tr>" + string.Concat(r.Select(c => $"<w:tc>{Para(c)}</w:tc>")) + "</w:tr>"));
        var xml = "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
            + string.Concat(paragraphs.Select(Para)) + $"<w:tbl>{table}</w:tbl></w:body></w:document>";

        var path = Path.Combine(_folder, name);
        // The archive gets a single entry, word/document.xml, holding the body built above.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            writer.Write(xml);
        return path;
    }

    private static (string, SystemCategory, int)[] Summary(DeviceImportResult result) =>
        result.DetectedDevices.Select(d => (d.MatchedDeviceName, d.Category, d.Count)).ToArray();

    /// <summary>
    /// The expected order is camera, switch, reader, which differs from the table's reader, switch,
    /// camera row order.
    /// </summary>
    private static readonly (string, SystemCategory, int)[] ProductDevices =
    {
        ("Dome Security Camera", SystemCategory.CCTV, 12),
        ("Managed PoE Switch", SystemCategory.Data, 2),
        ("Proximity Card Reader", SystemCategory.Access, 6),
    };

    [Fact]
    public async Task ProductTablePdfBecomesDevicesAndScopeLines()
    {
        var result = await _importer.ImportFromDocumentAsync(Pdf("quote.pdf", new[] { ProductTable }));

        Assert.Empty(result.Errors);
        Assert.Equal(ProductDevices, Summary(result));
        // The first scope line carries the camera's description, category, count 12 as a decimal
        // quantity and unit "ea", and there is one line for each of the three devices.
        var items = _importer.ConvertToScopeItems(result);
        Assert.Equal(
            new[] { ("Dome Security Camera", SystemCategory.CCTV, 12m, "ea") },
            items.Take(1).Select(i => (i.Description, i.Category, i.Quantity, i.Unit)));
        Assert.Equal(3, items.Count);
        Assert.True(result.IsComplete);
    }

    [Fact]
    public async Task WordDocumentsGiveTheSameDevicesAsThePdf()
    {
        // Each product row is split on spaces into the ID (first word), the quantity (last word)
        // and the description (the words between), so "CR-100 Proximity Card Reader 6" becomes
        // three cells.
        var rows = ProductTable.Skip(2).Select(line => line.Split(' ')).Select(p => new[] { p[0], string.Join(" ", p[1..^1]), p[^1] });
        var docx = await _importer.ImportFromDocumentAsync(Docx("quote.docx", ProductTable.Take(1),
            rows.Prepend(new[] { "Product ID", "Description", "Quantity" })));
        // A .doc file holding the same quote, read from the Data folder next to the test binaries.
        var doc = await _importer.ImportFromDocumentAsync(Path.Combine(AppContext.BaseDirectory, "Data", "products.doc"));

        Assert.Equal(ProductDevices, Summary(docx));
        Assert.Equal(ProductDevices, Summary(doc));
    }

    [Fact]
    public async Task FireAlarmScheduleCountsRowsAndReportsThePages()
    {
        // Page 1 holds the schedule, page 2 a floor plan repeating the symbols and page 3 a riser,
        // and the PS row is marked (E) as existing.
        var path = Pdf("fire.pdf", new[]
        {
            new[] { "FIRE ALARM DEVICE SCHEDULE", "SYMBOL DESCRIPTION QTY", "SD SMOKE DETECTOR 14", "HS HORN STROBE 9", "PS PULL STATION (E) 2", "HD HEAT DETECTOR 3" },
            new[] { "FIRE ALARM FLOOR PLAN - LEVEL 1", "SD SD SD HS HD" },
            new[] { "FIRE ALARM RISER DIAGRAM" },
        });

        var result = await _importer.ImportFromDocumentAsync(path);

        Assert.Equal(new[]
        {
            ("SMOKE DETECTOR", SystemCategory.FireAlarm, 14),
            ("HORN STROBE", SystemCategory.FireAlarm, 9),
            ("HEAT DETECTOR", SystemCategory.FireAlarm, 3),
        }, Summary(result));
        Assert.All(result.DetectedDevices, d => Assert.Equal(DetectionMethod.FireSchedule, d.DetectionMethod));
        // 26 = 14 smoke + 9 horn strobe + 3 heat. The 2 pull stations are the skipped existing
        // row, and the page 2 symbols are not added on top.
        Assert.Equal(new[]
        {
            "Fire-alarm device schedule detected on page 1. Imported 26 scheduled item(s).",
            "Floor-plan page(s) 2 were treated as placement references and not added again.",
            "Riser, calculation, and detail page(s) 3 were excluded from device quantities.",
            "Skipped 1 schedule row(s) marked as existing.",
        }, result.Warnings);
    }

    [Fact]
    public async Task TextLegendCountsEachSymbolOutsideTheLegendWithTheCatalogName()
    {
        // There are two legend lines, using = and : as separators. The NOTES line ends the legend,
        // and the three lines after it hold the placements.
        var path = Pdf("legend.pdf", new[]
        {
            new[] { "SECURITY PLAN", "SYMBOL LEGEND", "CR = CARD READER", "CAM: CAMERA", "NOTES", "DOOR 101 CR", "DOOR 102 CR", "LOBBY CAM CR" },
        });

        var result = await _importer.ImportFromDocumentAsync(path);

        var legend = result.DetectedDevices.Where(d => d.DetectionMethod == DetectionMethod.TextLegend)
            .Select(d => (d.MatchedDeviceName, d.Category, d.Count));
        // CR occurs three times after the legend and CAM once, and the legend lines themselves are
        // not counted. Names come back in catalog casing rather than the drawing's upper case.
        Assert.Equal(new[] { ("Card Reader", SystemCategory.Access, 3), ("Camera", SystemCategory.CCTV, 1) }, legend);
        Assert.Contains("✓ Legend-based detection found 2 device(s) - HIGH CONFIDENCE", result.Warnings);
    }

    [Fact]
    public async Task LegendEntriesTakeEachSeparatorEndAtTheFirstOtherLineAndCountWholeWords()
    {
        // The separators covered are =, hyphen, en dash, colon and a run of spaces. GENERAL NOTES
        // ends the legend, so the AP line after it never becomes an entry.
        var path = Docx("legend.docx", new[]
        {
            "SYMBOL LEGEND", "CR = CARD READER", "SD - SMOKE DETECTOR ADDRESSABLE", "PB – PANIC BUTTON", "GB: GLASS BREAK", "DC   DOOR CONTACT", "DH = DOOR HOLDER",
            "GENERAL NOTES", "AP = ACCESS POINT",
            "CR CR-2 SCR CRT SD SD PB GB DC DC DC DH AP",
        }, Array.Empty<string[]>());

        var result = await _importer.ImportFromDocumentAsync(path);

        var legend = result.DetectedDevices.Where(d => d.DetectionMethod == DetectionMethod.TextLegend)
            .Select(d => (d.SourceText, d.MatchedDeviceName, d.Count)).OrderBy(d => d.SourceText);
        // On the last line, CR counts in CR and CR-2 but not inside SCR or CRT, and DC counts
        // three times. SourceText is rewritten to "X = Y", and DH keeps its legend text as its
        // name while the others take catalog names.
        Assert.Equal(new[]
        {
            ("CR = CARD READER", "Card Reader", 2), ("DC = DOOR CONTACT", "Contact Sensor", 3), ("DH = DOOR HOLDER", "DOOR HOLDER", 1), ("GB = GLASS BREAK", "Glass Break Sensor", 1),
            ("PB = PANIC BUTTON", "Panic Button", 1), ("SD = SMOKE DETECTOR ADDRESSABLE", "Smoke Detector", 2),
        }, legend);
    }

    [Fact]
    public async Task PatternMatchingCountsExplicitCountsAndRanges()
    {
        // Covers an Nx count, ranges written with a dash and with "to", and an "N pieces of"
        // count.
        var path = Pdf("notes.pdf", new[]
        {
            new[] { "Install 15x CAM at the loading dock.", "Motion sensors PIR1-PIR8 on level two and PIR21 to PIR24 on level three.",
                "Mount 5 pieces of PTZ at the gate.", "Speakers SPK0-SPK3 in the hall." },
        });

        var result = await _importer.ImportFromDocumentAsync(path);

        Assert.Contains("No legend found. Falling back to pattern matching...", result.Warnings);
        Assert.Contains("✓ Pattern matching found 5 additional device(s)", result.Warnings);
        // PIR1-PIR8 gives 8 and PIR21 to PIR24 gives 4, 12 in all, and SPK0-SPK3 counts both ends
        // for 4. The devices are sorted by name because only the counts are checked here.
        Assert.Equal(new[]
        {
            ("Camera", SystemCategory.CCTV, 15), ("PIR Motion Sensor", SystemCategory.Intrusion, 12),
            ("PTZ Camera", SystemCategory.CCTV, 5), ("Speaker", SystemCategory.Audio, 4),
        }, Summary(result).OrderBy(d => d.Item1));
    }

    [Fact]
    public void CatalogTakesTheNameThatStartsEarliestAndTheLongerAliasThere()
    {
        var catalog = new DeviceCatalog();

        // The underscore forms HEAT_DETECTOR and CARD_READER resolve to the same names as their
        // spaced spellings.
        Assert.Equal(new[] { "Smoke Detector", "Heat Detector", "PTZ Camera", "Card Reader" },
            new[] { "Smoke Detector", "HEAT_DETECTOR", "PTZ Camera", "CARD_READER" }.Select(n => catalog.TryMatch(n).DeviceName));
    }

    [Fact]
    public async Task MistakesTheImporterChecksFor()
    {
        var text = Path.Combine(_folder, "plan.txt");
        File.WriteAllText(text, "CAM");
        // An unsupported extension throws, while the two content failures below come back in
        // Errors instead.
        await Assert.ThrowsAsync<NotSupportedException>(() => _importer.ImportFromDocumentAsync(text));

        // A page with no text at all gives the image-only error.
        var empty = await _importer.ImportFromDocumentAsync(Pdf("scan.pdf", new[] { Array.Empty<string>() }));
        Assert.Equal(new[] { "Document contains no extractable text. Ensure it's not image-only." }, empty.Errors);

        var broken = Path.Combine(_folder, "broken.docx");
        File.WriteAllText(broken, "not a zip");
        var failed = await _importer.ImportFromDocumentAsync(broken);
        // A .docx that is not a zip fails during extraction and comes back as one error with this
        // prefix.
        Assert.StartsWith("Failed to extract text: ", Assert.Single(failed.Errors));
    }

    /// <summary>A DEVICE LEGEND with a circle for a camera and a square for a card reader.</summary>
    private string VectorDrawing(bool placed) => Pdf("drawing.pdf",
        new[] { new[] { "DEVICE LEGEND", "CAMERA", "CARD READER", "", "", "", "", "FLOOR PLAN - LEVEL 1" } },
        page =>
        {
            // Each legend shape sits left of its label: the circle beside "CAMERA" at y 724 and
            // the square beside "CARD READER" at y 708. The four empty lines push the floor-plan
            // title down to y 628.
            page.DrawCircle(new PdfPoint(40, 727), 10);
            page.DrawRectangle(new PdfPoint(35, 706), 10, 10);
            if (!placed) return;
            // Three circles and two 10 by 10 squares repeat the legend shapes, and the 40 by 20
            // rectangle matches neither, so 5 placements are counted.
            foreach (var (x, y) in new[] { (200, 500), (300, 420), (420, 300) })
                page.DrawCircle(new PdfPoint(x, y), 10);
            foreach (var (x, y) in new[] { (250, 250), (350, 150) })
                page.DrawRectangle(new PdfPoint(x, y), 10, 10);
            page.DrawRectangle(new PdfPoint(100, 100), 40, 20);
        });

    [Fact]
    public async Task VectorLegendCountsEachSymbolsPlacements()
    {
        var result = await _importer.ImportFromDocumentAsync(VectorDrawing(placed: true));

        Assert.Equal(new[] { ("Camera", SystemCategory.CCTV, 3), ("Card Reader", SystemCategory.Access, 2) }, Summary(result));
        Assert.All(result.DetectedDevices, d => Assert.Equal(DetectionMethod.VectorLegend, d.DetectionMethod));
        Assert.Contains("Vector drawing detected. Counted 5 device placement(s) from the legend.", result.Warnings);
    }

    [Fact]
    public async Task VectorLegendWithoutPlacementsFallsThroughToTheTextSteps()
    {
        // With only the legend shapes and no placements, no vector devices come out and the
        // text-based steps run.
        var result = await _importer.ImportFromDocumentAsync(VectorDrawing(placed: false));

        Assert.DoesNotContain(result.DetectedDevices, d => d.DetectionMethod == DetectionMethod.VectorLegend);
        Assert.Contains("No legend found. Falling back to pattern matching...", result.Warnings);
    }
}
