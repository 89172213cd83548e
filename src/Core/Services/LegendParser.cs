using System.Text.RegularExpressions;

namespace JalroRex.Core.Services;

/// <summary>
/// Reads a drawing's text legend ("DEVICE LEGEND", "SYMBOL LEGEND") and counts how often each of its
/// symbols is placed in the rest of the text.
/// </summary>
public sealed class LegendParser
{
    private static readonly Regex HeadingPattern = new(@"\bLEGEND\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>A short symbol tag, then "=", "-", "–", ":" or a run of spaces, then its description.</summary>
    private static readonly Regex EntryPattern = new(
        @"^\s*(?<symbol>[A-Za-z0-9]{1,6})(?:\s*[=:\-–]\s*|\s{2,})(?<description>[A-Za-z].*?)\s*$",
        RegexOptions.Compiled);

    public sealed class LegendEntry
    {
        public string Symbol { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }

    public sealed class LegendItemCount
    {
        public LegendEntry Entry { get; set; } = new();
        public int Count { get; set; }
    }

    /// <summary>
    /// Each legend's entries run from the line under its heading to the first line that is not an
    /// entry. A symbol is counted as a whole word on every line outside the legends themselves; a
    /// symbol listed twice keeps its first description.
    /// </summary>
    public List<LegendItemCount> ExtractAndCountLegendItems(string text)
    {
        var lines = (text ?? string.Empty).Replace("\r\n", "\n").Split('\n');
        var legendLines = new HashSet<int>();
        var entries = new List<LegendEntry>();

        for (int i = 0; i < lines.Length; i++)
        {
            if (!HeadingPattern.IsMatch(lines[i])) continue;
            legendLines.Add(i);

            int j = i + 1;
            while (j < lines.Length && string.IsNullOrWhiteSpace(lines[j])) j++;
            for (; j < lines.Length; j++)
            {
                var match = EntryPattern.Match(lines[j]);
                if (!match.Success) break;
                legendLines.Add(j);
                var symbol = match.Groups["symbol"].Value;
                if (!entries.Any(e => e.Symbol == symbol))
                    entries.Add(new LegendEntry { Symbol = symbol, Description = match.Groups["description"].Value });
            }
            i = j - 1;
        }

        var body = lines.Where((_, index) => !legendLines.Contains(index)).ToList();
        return entries.Select(entry =>
        {
            var word = new Regex($@"(?<![A-Za-z0-9]){Regex.Escape(entry.Symbol)}(?![A-Za-z0-9])");
            return new LegendItemCount { Entry = entry, Count = body.Sum(line => word.Matches(line).Count) };
        }).ToList();
    }
}
