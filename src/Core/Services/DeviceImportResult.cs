using System;
using System.Collections.Generic;
using System.Linq;

namespace JalroRex.Core.Services
{
    /// <summary>
    /// Contains the results of a device import from a document.
    /// </summary>
    public class DeviceImportResult
    {
        /// <summary>
        /// Full file path of the imported document.
        /// </summary>
        public string FilePath { get; set; } = string.Empty;

        /// <summary>
        /// List of successfully detected devices.
        /// </summary>
        public List<DetectedDevice> DetectedDevices { get; set; } = new();

        /// <summary>
        /// Total number of devices detected.
        /// </summary>
        public int TotalDevicesDetected => DetectedDevices.Count;

        /// <summary>
        /// Number of devices user has confirmed (IsConfirmed = true).
        /// </summary>
        public int ConfirmedDevices => DetectedDevices.FindAll(d => d.IsConfirmed).Count;

        /// <summary>
        /// Number of devices that need user review (RequiresReview = true).
        /// </summary>
        public int ReviewRequired => DetectedDevices.FindAll(d => d.RequiresReview && !d.IsConfirmed).Count;

        /// <summary>
        /// Any error messages encountered during import.
        /// </summary>
        public List<string> Errors { get; set; } = new();

        /// <summary>
        /// Warnings about potential issues (e.g., low confidence, unknown devices).
        /// </summary>
        public List<string> Warnings { get; set; } = new();

        /// <summary>
        /// Whether import completed successfully.
        /// Returns true only if no errors and all devices are either confirmed or don't require review.
        /// </summary>
        public bool IsComplete => Errors.Count == 0 && ReviewRequired == 0;

        /// <summary>
        /// Timestamp of import.
        /// </summary>
        public DateTime ImportedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// Gets only the devices that are confirmed or don't require review.
        /// </summary>
        public List<DetectedDevice> GetApprovedDevices()
        {
            // Not read-only: every device returned is marked IsConfirmed, so afterwards
            // ConfirmedDevices counts all approved devices.
            var approved = new List<DetectedDevice>();
            foreach (var device in DetectedDevices)
            {
                // Devices at or above 0.85 are approved without user action; devices below it only
                // once confirmed.
                if (device.IsConfirmed || !device.RequiresReview)
                {
                    device.IsConfirmed = true;
                    approved.Add(device);
                }
            }
            return approved;
        }

        /// <summary>
        /// Merges duplicate detections (same device, summing counts).
        /// </summary>
        public void MergeDuplicates()
        {
            // Entries are keyed by matched name plus category, so the same name under two
            // categories stays as two entries.
            var merged = new Dictionary<string, DetectedDevice>();

            foreach (var device in DetectedDevices)
            {
                var key = $"{device.MatchedDeviceName}_{device.Category}";
                if (merged.TryGetValue(key, out var existing))
                {
                    // The first detection is kept and changed in place: counts add up, the highest
                    // confidence wins, and source texts join with newlines. Later duplicates are
                    // dropped, so their Location and Notes are lost.
                    existing.Count += device.Count;
                    existing.Confidence = Math.Max(existing.Confidence, device.Confidence);
                    existing.SourceText += "\n" + device.SourceText;
                }
                else
                {
                    merged[key] = device;
                }
            }

            // The list is refilled in place with the first-seen order kept, so outside references
            // to it see the merged contents.
            DetectedDevices.Clear();
            DetectedDevices.AddRange(merged.Values);
        }

        /// <summary>
        /// Gets summary statistics for display.
        /// </summary>
        public string GetSummary()
        {
            // Counters are computed on each read, so the summary reflects state at call time;
            // error and warning lines appear only when non-zero.
            var summary = $"Detected {TotalDevicesDetected} devices\n";
            summary += $"Confirmed: {ConfirmedDevices}\n";
            summary += $"Review needed: {ReviewRequired}\n";
            if (Errors.Count > 0)
                summary += $"Errors: {Errors.Count}\n";
            if (Warnings.Count > 0)
                summary += $"Warnings: {Warnings.Count}";
            return summary;
        }
    }
}
