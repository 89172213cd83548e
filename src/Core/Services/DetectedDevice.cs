using JalroRex.Core.Models;

namespace JalroRex.Core.Services
{
    /// <summary>
    /// Represents a single device extracted from a document.
    /// </summary>
    public class DetectedDevice
    {
        /// <summary>
        /// Device name as extracted from the document (exact text).
        /// Examples: "CAM", "Camera", "Motion_Sensor"
        /// </summary>
        public string ExtractedName { get; set; } = string.Empty;

        /// <summary>
        /// Mapped to standard device name from catalog.
        /// Examples: "Camera", "Card Reader", "PIR Motion Sensor"
        /// </summary>
        public string MatchedDeviceName { get; set; } = string.Empty;

        /// <summary>
        /// Determined category for this device.
        /// Examples: SystemCategory.CCTV, SystemCategory.Access, SystemCategory.Intrusion
        /// </summary>
        public SystemCategory Category { get; set; }

        /// <summary>
        /// Count mentioned in document.
        /// Example: 5 for "5 cameras"
        /// </summary>
        public int Count { get; set; } = 1;

        /// <summary>
        /// Location/building/area mentioned.
        /// Example: "Building A", "Lobby", "Parking Garage"
        /// </summary>
        public string Location { get; set; } = string.Empty;

        /// <summary>
        /// Original text from document providing context.
        /// </summary>
        public string SourceText { get; set; } = string.Empty;

        /// <summary>
        /// Confidence level (0.0 - 1.0) of this detection.
        /// Detections below 0.85 require review.
        /// </summary>
        public decimal Confidence { get; set; }

        /// <summary>
        /// How this device was detected.
        /// </summary>
        public DetectionMethod DetectionMethod { get; set; }

        /// <summary>
        /// Notes/additional context or extraction hints.
        /// </summary>
        public string Notes { get; set; } = string.Empty;

        /// <summary>
        /// Whether user has manually approved this detection in review UI.
        /// </summary>
        public bool IsConfirmed { get; set; }

        /// <summary>
        /// Whether this detection should be flagged for user review before auto-adding.
        /// </summary>
        public bool RequiresReview => Confidence < 0.85m;

        /// <summary>
        /// Count starts at 1 and Confidence at 0, so a device built this way needs review until
        /// Confidence is set.
        /// </summary>
        public DetectedDevice() { }

        /// <summary>
        /// Nothing is checked here: count and confidence are stored as given, and Location and
        /// Notes stay empty.
        /// </summary>
        public DetectedDevice(string extractedName, string matchedDeviceName, SystemCategory category, int count, decimal confidence, DetectionMethod method, string sourceText)
        {
            ExtractedName = extractedName;
            MatchedDeviceName = matchedDeviceName;
            Category = category;
            Count = count;
            Confidence = confidence;
            DetectionMethod = method;
            SourceText = sourceText;
        }

        /// <summary>
        /// P0 shows the 0-1 confidence as a whole percent: 0.875 prints as "88% confidence" or
        /// similar, depending on culture.
        /// </summary>
        public override string ToString()
            => $"{MatchedDeviceName} x{Count} ({Category}) - {Confidence:P0} confidence";
    }
}
