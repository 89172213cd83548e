using System.Text.RegularExpressions;

namespace JalroRex.Core.Services;

/// <summary>
/// Finds catalogued devices in free text and assigns counts through range, sequence, explicit-count
/// and single-mention patterns.
/// </summary>
public sealed class DevicePatternMatcher
{
    private readonly DeviceCatalog _catalog;

    public DevicePatternMatcher(DeviceCatalog catalog)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
    }

    /// <summary>
    /// Extracts device mentions with counts from text using various patterns:
    /// - "e0and e30" → e0 (1), e30 (1)
    /// - "e21-e40" → e21 to e40 = 20 items
    /// - "tadf1-tadf200" → range expansion
    /// - "15x e0, 5x e30" → explicit counts
    /// </summary>
    public List<DetectedDevice> ExtractDevices(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new List<DetectedDevice>();

        var results = new List<DetectedDevice>();
        // A detector's finds are kept only for devices that no earlier detector found, so a device
        // counted by a range or an explicit count is not counted again as a plain mention.
        void AddNew(List<DetectedDevice> found) =>
            results.AddRange(found.Where(d => !results.Any(r => r.MatchedDeviceName == d.MatchedDeviceName && r.Category == d.Category)).ToList());

        // Pattern 1: Explicit ranges with dash/hyphen (e21-e40)
        AddNew(DetectRangePatterns(text));

        // Pattern 2: Sequential numbering (e0, e1, e2, ... e30)
        AddNew(DetectSequentialPatterns(text));

        // Pattern 3: Count patterns (15x e0, 5 pieces of e30)
        AddNew(DetectCountPatterns(text));

        // Pattern 4: Simple mentions without count (e0, e30, e132)
        AddNew(DetectSimpleDevices(text));

        return results;
    }

    private List<DetectedDevice> DetectRangePatterns(string text)
    {
        var results = new List<DetectedDevice>();

        // Matches: e21-e40, tadf1-tadf200, e1–e100, e21-40, e21 to e40
        var rangePatternHyphen = @"([a-z]+)\s*(\d+)\s*(?:-|–|to)\s*([a-z]+)?\s*(\d+)";
        // Captures the same shape as the hyphen pattern without spaces; the match on ExtractedName
        // and Category keeps a range found by both from being added twice.
        var rangePatternNoSpaces = @"([a-z]+)(\d+)[-–]([a-z]+)?(\d+)";

        foreach (var pattern in new[] { rangePatternHyphen, rangePatternNoSpaces })
        {
            var matches = Regex.Matches(text, pattern, RegexOptions.IgnoreCase);
            foreach (Match match in matches)
            {
                if (match.Groups.Count >= 3)
                {
                    var prefix = match.Groups[1].Value.Trim();
                    var startNum = int.TryParse(match.Groups[2].Value, out var n) ? n : 0;
                    // An unmatched group yields an empty string rather than null, so prefix2 is
                    // empty when the second prefix is absent and the name reads like "e21-40".
                    var prefix2 = match.Groups[3].Value?.Trim() ?? prefix;
                    var endNum = int.TryParse(match.Groups[4].Value, out var m) ? m : 0;

                    // A range may start at zero, so "e0-e20" gives 21; one ending at zero and a
                    // reversed range such as "e40-e21" are dropped.
                    if (startNum >= 0 && endNum > 0 && endNum >= startNum)
                    {
                        // Inclusive count: "e21-e40" gives 40 - 21 + 1 = 20.
                        var count = endNum - startNum + 1;
                        // Only the first prefix is looked up; a different second prefix does not
                        // change which device is matched.
                        var deviceMatch = _catalog.TryMatch(prefix);

                        if (deviceMatch.IsFound)
                        {
                            var device = new DetectedDevice
                            {
                                ExtractedName = $"{prefix}{startNum}-{prefix2}{endNum}",
                                MatchedDeviceName = deviceMatch.DeviceName,
                                Category = deviceMatch.Category,
                                Count = count,
                                Confidence = deviceMatch.Confidence * 0.98m,
                                DetectionMethod = DetectionMethod.TextPattern,
                                SourceText = match.Value,
                                Notes = $"Range detected: {startNum} to {endNum}"
                            };

                            if (!results.Any(d => d.ExtractedName == device.ExtractedName && d.Category == device.Category))
                            {
                                results.Add(device);
                            }
                        }
                    }
                }
            }
        }

        return results;
    }

    private List<DetectedDevice> DetectSequentialPatterns(string text)
    {
        var results = new List<DetectedDevice>();

        // Find patterns like: e0, e1, e2, ... or ef1, ef2, ef3
        var pattern = @"([a-z]+)(\d+)";
        var matches = Regex.Matches(text, pattern, RegexOptions.IgnoreCase);

        var deviceGroups = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);

        foreach (Match match in matches)
        {
            var prefix = match.Groups[1].Value.Trim();
            if (int.TryParse(match.Groups[2].Value, out var num))
            {
                if (!deviceGroups.ContainsKey(prefix))
                    deviceGroups[prefix] = new List<int>();
                deviceGroups[prefix].Add(num);
            }
        }

        foreach (var (prefix, numbers) in deviceGroups)
        {
            // The threshold counts distinct numbers, so three mentions of "e5" are not a run.
            if (numbers.Distinct().Count() >= 3) // At least 3 numbers to be confident
            {
                // Sorting comes before Distinct, so repeats are removed and the count covers
                // distinct numbers only: "e1, e2, e2, e3" counts 3.
                var sortedNums = numbers.OrderBy(n => n).Distinct().ToList();

                // Check for a fully consecutive run
                bool isSequential = true;
                for (int i = 1; i < sortedNums.Count; i++)
                {
                    if (sortedNums[i] != sortedNums[i - 1] + 1)
                    {
                        isSequential = false;
                        break;
                    }
                }

                // Or accept if there are at least 5 distinct numbers
                if (!isSequential && sortedNums.Count >= 5)
                {
                    isSequential = true;
                }

                if (isSequential)
                {
                    var deviceMatch = _catalog.TryMatch(prefix);
                    if (deviceMatch.IsFound)
                    {
                        var device = new DetectedDevice
                        {
                            ExtractedName = prefix,
                            MatchedDeviceName = deviceMatch.DeviceName,
                            Category = deviceMatch.Category,
                            Count = sortedNums.Count,
                            Confidence = deviceMatch.Confidence * 0.92m,
                            DetectionMethod = DetectionMethod.TextPattern,
                            SourceText = $"{prefix}: {sortedNums[0]} to {sortedNums[sortedNums.Count - 1]}",
                            Notes = $"Sequential pattern: {sortedNums.Count} items found"
                        };

                        // Only the first detection per matched device and category is kept, so two
                        // prefixes mapping to the same catalog entry produce one result.
                        if (!results.Any(d => d.MatchedDeviceName == device.MatchedDeviceName && d.Category == device.Category))
                        {
                            results.Add(device);
                        }
                    }
                }
            }
        }

        return results;
    }

    private List<DetectedDevice> DetectCountPatterns(string text)
    {
        var results = new List<DetectedDevice>();

        // Patterns: 15x e0, 5 pieces of tadf1, 10 units e30
        var patterns = new[]
        {
            @"(\d+)\s*(?:x|of|(?:pieces?|units?)(?:\s+of)?)?\s+(\w+)",  // "15x e0", "5 pieces of tadf1"
            @"(\w+)\s*x\s*(\d+)",  // "e0 x 15"
        };

        foreach (var pattern in patterns)
        {
            var matches = Regex.Matches(text, pattern, RegexOptions.IgnoreCase);
            foreach (Match match in matches)
            {
                string deviceName;
                int count;

                // The branch is chosen by the pattern text itself, so reordering or rewriting the
                // first pattern changes which group is read as the count.
                if (pattern.StartsWith(@"(\d+)"))
                {
                    // Count first: "15x e0"
                    if (!int.TryParse(match.Groups[1].Value, out count) || count <= 0)
                        continue;
                    deviceName = match.Groups[2].Value.Trim();
                }
                else
                {
                    // Device first: "e0 x 15"
                    deviceName = match.Groups[1].Value.Trim();
                    if (!int.TryParse(match.Groups[2].Value, out count) || count <= 0)
                        continue;
                }

                var deviceMatch = _catalog.TryMatch(deviceName);
                if (deviceMatch.IsFound)
                {
                    var device = new DetectedDevice
                    {
                        ExtractedName = deviceName,
                        MatchedDeviceName = deviceMatch.DeviceName,
                        Category = deviceMatch.Category,
                        Count = count,
                        Confidence = deviceMatch.Confidence * 0.85m,
                        DetectionMethod = DetectionMethod.TextPattern,
                        SourceText = match.Value
                    };

                    // A later pattern cannot override an earlier find for the same device, so the
                    // count-first reading wins over "e0 x 15".
                    if (!results.Any(d => d.MatchedDeviceName == device.MatchedDeviceName && d.Category == device.Category))
                    {
                        results.Add(device);
                    }
                }
            }
        }

        return results;
    }

    private List<DetectedDevice> DetectSimpleDevices(string text)
    {
        var results = new List<DetectedDevice>();

        // Find individual device mentions
        var words = text.Split(new[] { ' ', '\n', '\r', ',', '.', ';', ':', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var word in words)
        {
            // One-character words are never looked up.
            if (word.Length < 2) continue;

            // Skip if it's all numbers
            if (word.All(char.IsDigit)) continue;

            var match = _catalog.TryMatch(word);
            // Only strong catalog matches count as single mentions, and the result is scaled
            // further to 0.7 of the match confidence.
            if (match.IsFound && match.Confidence >= 0.85m)
            {
                var key = $"{match.DeviceName}_{match.Category}";
                // Case is ignored in this key because the set uses OrdinalIgnoreCase.
                if (!seen.Contains(key))
                {
                    seen.Add(key);

                    var device = new DetectedDevice
                    {
                        ExtractedName = word,
                        MatchedDeviceName = match.DeviceName,
                        Category = match.Category,
                        Count = 1,
                        Confidence = match.Confidence * 0.7m,  // Lower confidence for single mention
                        DetectionMethod = DetectionMethod.TextPattern,
                        SourceText = word,
                        Notes = "Single mention - count not specified"
                    };

                    results.Add(device);
                }
            }
        }

        return results;
    }
}
