namespace JalroRex.Core.Services;

/// <summary>
/// Optical Character Recognition (OCR) service for detecting device information from floor plans,
/// sketches, and scanned documents. No OCR engine is available yet, so no devices are detected.
/// </summary>
public sealed class OcrDeviceDetector
{
    /// <summary>
    /// The catalog and matcher are held but never read by the shown methods; the constructor only
    /// rejects nulls.
    /// </summary>
    private readonly DeviceCatalog _catalog;
    private readonly DevicePatternMatcher _patternMatcher;
    private bool _ocrInitialized;

    public OcrDeviceDetector(DeviceCatalog catalog, DevicePatternMatcher patternMatcher)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _patternMatcher = patternMatcher ?? throw new ArgumentNullException(nameof(patternMatcher));
    }

    /// <summary>
    /// Initializes the OCR engine. Must be called before using other OCR methods.
    /// </summary>
    public async Task Initialize()
    {
        try
        {
            // Initialization only sets a flag, so it never fails and the catch never runs; calling
            // it again is harmless.
            _ocrInitialized = true;
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Failed to initialize OCR engine. Ensure OCR language packs are installed.", ex);
        }
    }

    /// <summary>
    /// Checks if OCR is available on this system.
    /// </summary>
    public static bool IsOcrAvailable()
    {
        try
        {
            // Always false, so the importer's OCR step never runs while this stays as is.
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Performs OCR on an image and returns the detected devices.
    /// </summary>
    public async Task<List<DetectedDevice>> OcrImageAsync(string imagePath)
    {
        if (!File.Exists(imagePath))
            throw new FileNotFoundException($"Image file not found: {imagePath}");

        // The file check runs first, so a missing file reports FileNotFoundException even before
        // initialization.
        if (!_ocrInitialized)
            throw new InvalidOperationException("OCR engine is not initialized. Call Initialize() first.");

        try
        {
            var devices = new List<DetectedDevice>();

            // Always an empty list, whether or not the image holds any text.
            return await Task.FromResult(devices);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"OCR processing failed for {imagePath}", ex);
        }
    }

    /// <summary>
    /// Performs OCR on an image and extracts device legend information.
    /// </summary>
    public async Task<Dictionary<string, string>> ExtractLegendAsync(string imagePath)
    {
        if (!File.Exists(imagePath))
            throw new FileNotFoundException($"Image file not found: {imagePath}");

        var legend = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // Unlike OcrImageAsync, an uninitialized engine is not an error here and just yields
            // an empty, case-insensitive legend.
            if (!_ocrInitialized)
                return legend;

            return await Task.FromResult(legend);
        }
        catch (Exception)
        {
            // Ignore OCR errors silently - legend extraction is optional
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Performs OCR on multiple images and aggregates detected devices.
    /// </summary>
    public async Task<List<DetectedDevice>> OcrMultipleImagesAsync(IEnumerable<string> imagePaths)
    {
        var allDevices = new List<DetectedDevice>();

        // A failing image is skipped, so one missing or unreadable file never aborts the batch;
        // with no usable images the result is empty.
        foreach (var imagePath in imagePaths)
        {
            try
            {
                var devices = await OcrImageAsync(imagePath);
                allDevices.AddRange(devices);
            }
            catch (Exception)
            {
                // Continue processing other images
            }
        }

        return allDevices;
    }
}
