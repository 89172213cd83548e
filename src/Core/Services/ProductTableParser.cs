using System.Globalization;
using System.Text.RegularExpressions;
using JalroRex.Core.Models;

namespace JalroRex.Core.Services;

/// <summary>
/// Deterministically imports line items from supplier proposals whose device
/// list is a product ID / description / quantity table.
/// </summary>
public sealed class ProductTableParser
{
    private static readonly Regex HeaderPattern = new(
        @"\bproduct\s*id\b.*\bdescription\b.*\bquantit(?:y|ies)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex RowPattern = new(
        @"^\s*(?<productId>\S+)\s+(?<description>\S(?:.*?\S)?)\s+(?<quantity>\d+(?:\.\d+)?)\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Determines whether text contains a recognizable Product ID / Description
    /// / Quantity table.
    /// </summary>
    public bool IsProductTable(string text)
    {
        return !string.IsNullOrWhiteSpace(text) && HeaderPattern.IsMatch(text);
    }

    /// <summary>
    /// Converts product table rows into detected devices. The product ID is
    /// retained for traceability but NEVER used for classification: OCR can
    /// swap characters within it (e.g. "Eco IOMax" misread as "Eco IOWAX"),
    /// so the description is always the match target.
    /// </summary>
    public List<DetectedDevice> ExtractProducts(string text)
    {
        var devices = new List<DetectedDevice>();
        // The header must appear somewhere; rows are read only after the first header line, and
        // each repeated header is skipped.
        if (!IsProductTable(text)) return devices;

        bool inTable = false;
        // CRLF and lone CR are turned into LF first so every line break style splits the same way.
        foreach (var rawLine in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            if (HeaderPattern.IsMatch(rawLine)) { inTable = true; continue; }
            if (!inTable || string.IsNullOrWhiteSpace(rawLine)) continue;

            var match = RowPattern.Match(rawLine);
            if (!match.Success) continue;

            var productId = match.Groups["productId"].Value.Trim();
            var description = match.Groups["description"].Value.Trim();

            // Suppliers routinely copy ONLY the trailing part of the product ID
            // into the description column — "4682" for 1201/15-4682, "210"
            // for 1518-210 — leaving the cell without the vendor prefix. Move
            // the part-number token out of the description and onto the
            // product ID, so the exact product is preserved for catalog
            // matching.
            PromoteProductIdSuffix(ref productId, ref description);

            // Zero, negative, fractional or over int.MaxValue quantities drop the row, so "2.5" is
            // skipped and "3.0" counts as 3.
            if (!decimal.TryParse(
                    match.Groups["quantity"].Value,
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out var quantity) ||
                quantity <= 0 ||
                quantity != decimal.Truncate(quantity) ||
                quantity > int.MaxValue)
            {
                continue;
            }

            devices.Add(new DetectedDevice
            {
                ExtractedName = productId,
                MatchedDeviceName = description,
                Category = Classify(description),
                Count = decimal.ToInt32(quantity),
                Confidence = 0.99m,
                DetectionMethod = DetectionMethod.ProductTable,
                SourceText = productId,
                Notes = "Imported from Product ID / Description / Quantity table",
                IsConfirmed = true,
            });
        }

        return devices;
    }

    /// <summary>
    /// Moves a leading part-number token out of the description and onto the
    /// product ID when the two have been split apart.
    ///
    /// Only a first token that carries a slash and a digit (e.g. "1201/15-4682")
    /// or a short, purely-numeric code (e.g. "210") counts as a product suffix.
    /// Hyphenated names such as "Micro-Computer" or "Time-Lapse" and
    /// letter-bearing model codes without a slash (e.g. "S60-911") are NEVER promoted, so
    /// descriptive text cannot be mistaken for a part number.
    /// </summary>
    private static void PromoteProductIdSuffix(ref string productId, ref string description)
    {
        var space = description.IndexOf(' ');
        // A description with no space, or starting with one, is left alone so a lone token is
        // never emptied.
        if (space <= 0) return;

        var head = description[..space];

        // Up to four digits only: "210" is promoted, "12345" stays in the description.
        var purelyNumeric = head.Length <= 4 && head.All(char.IsDigit);
        var partNumberLike = head.Contains('/') && head.Any(char.IsDigit);
        if (!purelyNumeric && !partNumberLike) return;

        // With product ID "1201/15" and description "4682 Smoke Detector", the ID becomes "1201/15
        // 4682" and the description "Smoke Detector".
        productId = productId + " " + head;
        description = description[(space + 1)..].TrimStart();
    }

    private static SystemCategory Classify(string description)
    {
        var normalized = description.ToUpperInvariant();
        // Checks run in order and the first hit wins, so a description naming both a card reader
        // and a switch is classed as Access.
        if (ContainsAny(normalized, "CARD READER", "ACCESS CONTROL", "DOOR CONTROLLER", "ELECTRIC DOOR STRIKE", "DOOR DEADLATCH", "PROX CARD"))
            return SystemCategory.Access;
        if (ContainsAny(normalized, "ETHERNET", "POE SWITCH", "NETWORK SWITCH"))
            return SystemCategory.Data;
        if (ContainsAny(normalized, "SURVEILLANCE CAMERA", "SECURITY CAMERA", "CCTV CAMERA"))
            return SystemCategory.CCTV;
        if (ContainsAny(normalized, "MOTION DETECTOR", "BURGLAR ALARM", "INTRUSION"))
            return SystemCategory.Intrusion;
        if (ContainsAny(normalized, "SMOKE DETECTOR", "HEAT DETECTOR", "FIRE ALARM"))
            return SystemCategory.FireAlarm;
        if (ContainsAny(normalized, "SPEAKER", "AMPLIFIER", "MICROPHONE"))
            return SystemCategory.Audio;
        return SystemCategory.General;
    }

    private static bool ContainsAny(string value, params string[] phrases) =>
        phrases.Any(phrase => value.Contains(phrase, StringComparison.Ordinal));
}
