/*
 * Imports fire-alarm and low-voltage devices from PDF, DOCX or DOC files by pulling out the
 * document text and running detectors in a fixed order. A product table, a recognized fire-alarm
 * schedule or a vector legend drawing each end the import as soon as they yield a result.
 * Otherwise text-legend counts are combined with catalog pattern hits, then merged and sorted.
 * Problems are reported through the result's Errors and Warnings lists rather than thrown, except
 * for a missing file or an unsupported extension. FindCatalogMatch is internal and static, so
 * other code can resolve legend descriptions against a catalog without an importer.
 */
using JalroRex.Core.Models;

namespace JalroRex.Core.Services;

/// <summary>
/// Orchestrates device extraction from PDF documents using multiple detection strategies:
/// (1) Legend-based counting, (2) Catalog pattern matching, (3) OCR fallback for scanned documents.
/// </summary>
public sealed class PdfDeviceImporter
{
    private readonly DeviceCatalog _catalog;
    private readonly DevicePatternMatcher _patternMatcher;
    private readonly LegendParser _legendParser;
    private readonly ProductTableParser _productTableParser;
    private readonly VectorLegendDrawingDetector _vectorDrawingDetector;
    private readonly FireAlarmPlanParser _fireAlarmPlanParser;
    private readonly DocumentTextExtractor _textExtractor;
    /// <summary>
    /// Created on first use in ImportWithOcrAsync and then kept for later imports by the same
    /// importer.
    /// </summary>
    private OcrDeviceDetector? _ocrDetector;
    private readonly bool _enableOcr;

    /// <summary>
    /// Without a catalog, a new default DeviceCatalog is built; the pattern matcher and
    /// FindCatalogMatch both use this one instance, so their device names agree.
    /// </summary>
    public PdfDeviceImporter(DeviceCatalog? catalog = null, bool enableOcr = true)
    {
        _catalog = catalog ?? new DeviceCatalog();
        _patternMatcher = new DevicePatternMatcher(_catalog);
        _legendParser = new LegendParser();
        _productTableParser = new ProductTableParser();
        _vectorDrawingDetector = new VectorLegendDrawingDetector();
        _fireAlarmPlanParser = new FireAlarmPlanParser();
        _textExtractor = new DocumentTextExtractor();
        _enableOcr = enableOcr;
    }

    /// <summary>
    /// Imports devices from a PDF file using hybrid detection approach.
    /// </summary>
    /// <param name="filePath">Path to the PDF file to process.</param>
    /// <returns>DeviceImportResult containing detected devices and diagnostic information.</returns>
    public async Task<DeviceImportResult> ImportFromDocumentAsync(string filePath)
    {
        // Only this check and the extension check throw; every failure after them is recorded in
        // the returned result.
        if (!File.Exists(filePath))
            throw new FileNotFoundException($"File not found: {filePath}");

        // The extension is lowercased, so "Plan.PDF" is accepted the same as "plan.pdf".
        string ext = Path.GetExtension(filePath).ToLower();
        if (ext != ".pdf" && ext != ".docx" && ext != ".doc")
            throw new NotSupportedException($"File format not supported: {ext}");

        var result = new DeviceImportResult { FilePath = filePath };

        try
        {
            // Step 1: Extract text from PDF
            string fullText;
            try
            {
                // If extraction fails, the result is returned holding only this error, and no
                // detector runs.
                fullText = await _textExtractor.ExtractTextAsync(filePath);
            }
            catch (Exception ex)
            {
                result.Errors.Add($"Failed to extract text: {ex.Message}");
                return result;
            }

            if (string.IsNullOrWhiteSpace(fullText))
            {
                result.Errors.Add("Document contains no extractable text. Ensure it's not image-only.");
                return result;
            }

            // A product table takes precedence over every other detector and returns at once. Its
            // items are ordered by name, while the general path below orders by confidence.
            if (_productTableParser.IsProductTable(fullText))
            {
                var productDevices = _productTableParser.ExtractProducts(fullText);
                result.DetectedDevices.AddRange(productDevices);
                result.MergeDuplicates();
                result.DetectedDevices = result.DetectedDevices.OrderBy(d => d.MatchedDeviceName).ToList();
                if (productDevices.Count == 0)
                    result.Errors.Add("A product table was found, but its rows could not be read.");
                else
                {
                    // This counts the rows read before MergeDuplicates; the next line reports the
                    // total after merging.
                    result.Warnings.Add($"Product table detected. Imported {productDevices.Count} line item(s).");
                    result.Warnings.Add($"Total: {result.TotalDevicesDetected} unique product(s) detected.");
                }

                return result;
            }

            // The fire-alarm parser reopens the file by path and only runs for PDFs whose text
            // mentions "FIRE ALARM". If it does not recognize a plan, the import continues with
            // the later steps.
            if (ext == ".pdf" && fullText.Contains("FIRE ALARM", StringComparison.OrdinalIgnoreCase))
            {
                FireAlarmPlanParser.ParseResult fireAlarmPlan = _fireAlarmPlanParser.Parse(filePath);
                if (fireAlarmPlan.IsRecognizedPlan)
                {
                    // Schedule devices are added without MergeDuplicates or sorting, in the order
                    // the parser returned them.
                    result.DetectedDevices.AddRange(fireAlarmPlan.Devices);
                    if (fireAlarmPlan.Devices.Count == 0)
                        result.Errors.Add("A fire-alarm device schedule was found, but its quantity rows could not be read.");
                    else
                    {
                        // The sum adds up the devices' Count values, so two types with quantities
                        // 3 and 5 report 8 scheduled items.
                        result.Warnings.Add($"Fire-alarm device schedule detected on page {fireAlarmPlan.SchedulePage}. Imported {fireAlarmPlan.Devices.Sum(d => d.Count)} scheduled item(s).");
                        if (fireAlarmPlan.FloorPlanPages.Count > 0)
                            result.Warnings.Add("Floor-plan page(s) " + string.Join(", ", fireAlarmPlan.FloorPlanPages.Distinct()) + " were treated as placement references and not added again.");
                        if (fireAlarmPlan.SupportingPages.Count > 0)
                            result.Warnings.Add("Riser, calculation, and detail page(s) " + string.Join(", ", fireAlarmPlan.SupportingPages.Distinct()) + " were excluded from device quantities.");
                        if (fireAlarmPlan.ExistingRowsSkipped > 0)
                            result.Warnings.Add($"Skipped {fireAlarmPlan.ExistingRowsSkipped} schedule row(s) marked as existing.");
                    }

                    return result;
                }
            }

            // Step 2: Try vector drawing detection for legend symbols
            if (ext == ".pdf" && fullText.Contains("DEVICE LEGEND", StringComparison.OrdinalIgnoreCase))
            {
                // An empty result here is not an error; detection continues with the text legend.
                var vectorDevices = _vectorDrawingDetector.ExtractDevices(filePath);
                if (vectorDevices.Count > 0)
                {
                    result.DetectedDevices.AddRange(vectorDevices);
                    result.Warnings.Add($"Vector drawing detected. Counted {vectorDevices.Sum(d => d.Count)} device placement(s) from the legend.");
                    result.Warnings.Add($"Total: {result.TotalDevicesDetected} device type(s) detected.");
                    return result;
                }
            }

            // Step 3: Try text-based legend detection
            var legendDevices = DetectViaLegend(fullText);
            // Legend devices are added before any pattern hits, so they come first in the list
            // until the final sort.
            result.DetectedDevices.AddRange(legendDevices);

            if (legendDevices.Count > 0)
                result.Warnings.Add($"✓ Legend-based detection found {legendDevices.Count} device(s) - HIGH CONFIDENCE");
            else
                result.Warnings.Add("No legend found. Falling back to pattern matching...");

            // Step 4: Fallback to pattern matching
            var patternDevices = _patternMatcher.ExtractDevices(fullText);
            // A pattern hit is added only when the legend found no device of the same name,
            // ignoring case, so legend counts keep precedence; two ranges of one device both count.
            foreach (var patternDevice in patternDevices)
            {
                if (!legendDevices.Any(d => d.MatchedDeviceName.Equals(patternDevice.MatchedDeviceName, StringComparison.OrdinalIgnoreCase)))
                    result.DetectedDevices.Add(patternDevice);
            }

            // This count includes pattern hits that were skipped above because the legend already
            // had that name.
            if (patternDevices.Count > 0)
                result.Warnings.Add($"✓ Pattern matching found {patternDevices.Count} additional device(s)");

            // Step 5: Optional OCR fallback
            if (_enableOcr && ext == ".pdf" && OcrDeviceDetector.IsOcrAvailable())
            {
                result.Warnings.Add("Attempting OCR for scanned document content...");
                await ImportWithOcrAsync(filePath, result);
            }

            // Sorting by descending confidence puts catalog-matched legend items (0.95) ahead of
            // unmatched ones (0.75).
            result.MergeDuplicates();
            result.DetectedDevices = result.DetectedDevices.OrderByDescending(d => d.Confidence).ToList();

            if (result.TotalDevicesDetected == 0)
                result.Warnings.Add("⚠ No devices were detected. Check that the document contains device specifications.");
            else
                result.Warnings.Add($"✓ Total: {result.TotalDevicesDetected} device(s) detected");
        }
        catch (Exception ex)
        {
            // Any exception not handled in an earlier step ends the import here, and the result
            // keeps the devices and warnings added before the failure.
            result.Errors.Add($"Import failed: {ex.Message}");
        }

        return result;
    }

    /// <summary>
    /// Turns counted legend entries into devices. Entries with a zero count are dropped. A catalog
    /// match gives the catalog name and category, confirmed, at 0.95. Without a match the raw
    /// description is used as the name, with the General category, unconfirmed, at 0.75. Any
    /// exception from the legend parser is swallowed, returning the devices built before it.
    /// </summary>
    private List<DetectedDevice> DetectViaLegend(string fullText)
    {
        var detected = new List<DetectedDevice>();

        try
        {
            var legendCounted = _legendParser.ExtractAndCountLegendItems(fullText);

            foreach (var item in legendCounted)
            {
                if (item.Count > 0)
                {
                    var matchResult = FindCatalogMatch(_catalog, item.Entry.Description);

                    if (matchResult != null)
                    {
                        detected.Add(new DetectedDevice
                        {
                            MatchedDeviceName = matchResult.Value.deviceName,
                            Category = matchResult.Value.category,
                            Count = item.Count,
                            Confidence = 0.95m,
                            DetectionMethod = DetectionMethod.TextLegend,
                            SourceText = $"{item.Entry.Symbol} = {item.Entry.Description}",
                            IsConfirmed = true,
                        });
                    }
                    else
                    {
                        detected.Add(new DetectedDevice
                        {
                            MatchedDeviceName = item.Entry.Description,
                            Category = SystemCategory.General,
                            Count = item.Count,
                            Confidence = 0.75m,
                            DetectionMethod = DetectionMethod.TextLegend,
                            SourceText = $"{item.Entry.Symbol} = {item.Entry.Description}",
                            IsConfirmed = false,
                            Notes = "Legend found but requires manual category assignment",
                        });
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        return detected;
    }

    /// <summary>
    /// Resolves a free-text description to a catalog device in three tiers, returning null for
    /// blank input or no match. The mapping's default entry has a null DeviceName, and each tier
    /// uses that to tell "no match" apart from a real hit.
    /// </summary>
    internal static (string deviceName, SystemCategory category)? FindCatalogMatch(DeviceCatalog catalog, string description)
    {
        if (string.IsNullOrWhiteSpace(description))
            return null;

        // The description is uppercased once, and each key is uppercased before the Contains
        // checks in the tiers below.
        var mapping = catalog.GetDeviceMapping();
        var desc = description.ToUpperInvariant();

        // Tier one takes a key equal to the whole description, ignoring case.
        var exactMatch = mapping.FirstOrDefault(e =>
            e.Key.Equals(desc, StringComparison.OrdinalIgnoreCase));
        if (exactMatch.Value.DeviceName != null)
            return exactMatch.Value;

        // The longest key that the description contains wins, so "SMOKE DETECTOR ADDRESSABLE"
        // takes "SMOKE DETECTOR" and not "DETECTOR"; only with none do the keys that contain the
        // description's first word match, and only when they all name one device.
        var partialMatch = mapping.Where(e => desc.Contains(e.Key.ToUpperInvariant()))
            .OrderByDescending(e => e.Key.Length).FirstOrDefault();
        if (partialMatch.Value.DeviceName != null)
            return partialMatch.Value;

        // Tier three: for "STROBE WALL" every key containing "STROBE" is collected. Distinct on
        // the mapped values means several keys that name one device still count as one, while two
        // different devices make the result ambiguous, so null is returned.
        var byFirstWord = mapping.Where(e => e.Key.ToUpperInvariant().Contains(desc.Split(' ')[0])).Select(e => e.Value).Distinct().ToList();
        if (byFirstWord.Count == 1)
            return byFirstWord[0];

        return null;
    }

    /// <summary>
    /// The detector only sets its initialized flag here, so this step adds a warning but no
    /// devices. Any failure is reported as a warning, not an error.
    /// </summary>
    private async Task ImportWithOcrAsync(string pdfFilePath, DeviceImportResult result)
    {
        try
        {
            if (_ocrDetector == null)
                _ocrDetector = new OcrDeviceDetector(_catalog, _patternMatcher);

            // Initialize is called on every run, which is what OcrImageAsync checks for before it
            // will process an image.
            await _ocrDetector.Initialize();

            result.Warnings.Add("OCR support requires additional PDF image extraction. Install 'PdfSharp' for full OCR.");
        }
        catch (Exception ex)
        {
            result.Warnings.Add($"OCR skipped: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds one scope line for each approved device, with the device count as the quantity and
    /// "ea" as the unit. Cost, markup, labor hours and rate are set to zero and the labor task is
    /// left empty.
    /// </summary>
    public List<ScopeItem> ConvertToScopeItems(DeviceImportResult importResult)
    {
        var scopeItems = new List<ScopeItem>();

        foreach (var device in importResult.GetApprovedDevices())
        {
            scopeItems.Add(new ScopeItem
            {
                Description = device.MatchedDeviceName,
                Category = device.Category,
                Quantity = device.Count,
                Unit = "ea",
                BaseMaterialCost = 0,
                MaterialMarkupPercent = 0,
                LaborTask = string.Empty,
                LaborHours = 0,
                LaborRate = 0,
                IsMiscMaterial = false,
            });
        }

        return scopeItems;
    }

    /// <summary>
    /// Delegates to ImportFromDocumentAsync, so despite its name it also accepts DOCX and DOC
    /// files.
    /// </summary>
    public async Task<DeviceImportResult> ImportFromPdfAsync(string pdfFilePath)
    {
        return await ImportFromDocumentAsync(pdfFilePath);
    }
}
