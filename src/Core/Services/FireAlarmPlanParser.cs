using System.Text.RegularExpressions;
using JalroRex.Core.Models;

namespace JalroRex.Core.Services;

/// <summary>
/// Recognizes a fire-alarm plan set by its device schedule page and reads the scheduled quantities;
/// floor-plan and supporting pages (riser, calculations, details) are only reported.
/// </summary>
public sealed class FireAlarmPlanParser
{
    private static readonly Regex SchedulePattern = new(@"DEVICE\s+SCHEDULE", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex FloorPlanPattern = new(@"FLOOR\s+PLAN", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex SupportingPattern = new(@"\bRISER\b|\bCALCULATIONS?\b|\bDETAILS?\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ExistingPattern = new(@"\bEXISTING\b|\(E\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>A schedule row: symbol, description, then the quantity.</summary>
    private static readonly Regex RowPattern = new(
        @"^\s*(?<symbol>\S+)\s+(?<description>\S(?:.*?\S)?)\s+(?<quantity>\d+)\s*$", RegexOptions.Compiled);

    public sealed class ParseResult
    {
        public bool IsRecognizedPlan { get; set; }
        public List<DetectedDevice> Devices { get; set; } = new();
        public int SchedulePage { get; set; }
        public List<int> FloorPlanPages { get; set; } = new();
        public List<int> SupportingPages { get; set; } = new();
        public int ExistingRowsSkipped { get; set; }
    }

    public ParseResult Parse(string filePath)
    {
        var result = new ParseResult();
        using var extractor = new PdfTextExtractor(filePath);
        var pages = extractor.ExtractTextByPage();

        // Rows are read only from the first page with a schedule heading.
        var schedule = pages.FirstOrDefault(p => SchedulePattern.IsMatch(p.Text));
        if (schedule == null) return result;

        result.IsRecognizedPlan = true;
        result.SchedulePage = schedule.PageNumber;

        // Rows are read from the lines under the schedule heading.
        var lines = schedule.Text.Replace("\r\n", "\n").Split('\n');
        // The heading can be split across lines, since \s also matches a line break. Then no
        // single line matches, FindIndex gives -1, and rows are read from the page's first line.
        var start = Array.FindIndex(lines, l => SchedulePattern.IsMatch(l)) + 1;
        foreach (var line in lines.Skip(start))
        {
            // The description is lazy, so the last number on the line is the quantity. "SD SMOKE
            // DETECTOR 12" gives SD, SMOKE DETECTOR and 12.
            var match = RowPattern.Match(line);
            // A quantity too large for int fails TryParse, and that row is skipped like one
            // reading 0.
            if (!match.Success || !int.TryParse(match.Groups["quantity"].Value, out var quantity) || quantity <= 0)
                continue;

            // This is checked after the quantity, so only rows that would have counted are tallied
            // as skipped.
            if (ExistingPattern.IsMatch(line))
            {
                result.ExistingRowsSkipped++;
                continue;
            }

            result.Devices.Add(new DetectedDevice
            {
                ExtractedName = match.Groups["symbol"].Value,
                MatchedDeviceName = match.Groups["description"].Value,
                Category = SystemCategory.FireAlarm,
                Count = quantity,
                Confidence = 0.95m,
                DetectionMethod = DetectionMethod.FireSchedule,
                SourceText = line.Trim(),
                Notes = $"Fire-alarm device schedule, page {schedule.PageNumber}",
                IsConfirmed = true,
            });
        }

        foreach (var page in pages.Where(p => p.PageNumber != schedule.PageNumber))
        {
            // A page that matches both kinds is listed only as a floor plan.
            if (FloorPlanPattern.IsMatch(page.Text))
                result.FloorPlanPages.Add(page.PageNumber);
            else if (SupportingPattern.IsMatch(page.Text))
                result.SupportingPages.Add(page.PageNumber);
        }

        return result;
    }
}
