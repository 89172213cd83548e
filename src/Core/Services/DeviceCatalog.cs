/*
 * Resolves free-text device names from documents into a fixed table of standard security and
 * systems devices. Each table entry carries a primary name, a category, a description and a
 * confidence. The constructor builds the table once, keyed by short codes compared without case,
 * and nothing in the class changes it afterwards. TryMatch runs up to three passes in order: an
 * exact key lookup, a key lookup with one delimiter kind stripped, and a substring search over
 * every alias. It returns at the first pass that succeeds. GetAllMappings and GetDeviceMapping
 * expose the same table for listing and for quick name-to-category lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalroRex.Core.Models;

namespace JalroRex.Core.Services
{
    /// <summary>
    /// Comprehensive device matcher for security and systems integration extraction.
    /// Matches extracted device names against a knowledge base of standard devices.
    /// </summary>
    public sealed class DeviceCatalog
    {
        /// <summary>
        /// Keyed by short code such as CAM or PIR and compared without case. Every key also appears
        /// in its own entry's Aliases, so GetDeviceMapping still covers every key even though it
        /// reads only descriptions, primary names and aliases.
        /// </summary>
        private readonly Dictionary<string, DeviceMapping> _mappings;

        /// <summary>
        /// Each instance builds its own copy of the table, so separate catalogs share no
        /// DeviceMapping objects.
        /// </summary>
        public DeviceCatalog()
        {
            _mappings = InitializeMappings();
        }

        /// <summary>
        /// Represents a device mapping entry.
        /// </summary>
        public class DeviceMapping
        {
            /// <summary>
            /// The standard name handed back as DeviceMatch.DeviceName; GetAllMappings also uses it
            /// to drop duplicates.
            /// </summary>
            public string PrimaryName { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
            public SystemCategory Category { get; set; }
            /// <summary>
            /// Searched as substrings in the third pass of TryMatch. That pass keeps delimiters, so
            /// an alias containing an underscore, such as MOTION_SENSOR, only matches text that has
            /// the underscore too.
            /// </summary>
            public List<string> Aliases { get; set; } = new();
            /// <summary>
            /// Copied unchanged into every DeviceMatch, whichever pass found the entry. The 0.95
            /// default applies only when an entry sets no value of its own. The table's lowest
            /// value, 0.85, is not below the 0.85 at which DetectedDevice.RequiresReview turns
            /// true.
            /// </summary>
            public decimal Confidence { get; set; } = 0.95m;
        }

        /// <summary>
        /// Attempts to match an extracted device name to a standard device.
        /// Returns a match with IsFound = false if no match found.
        /// </summary>
        /// <param name="deviceName">Device name to match (case-insensitive)</param>
        /// <returns>DeviceMatch describing the result</returns>
        public DeviceMatch TryMatch(string deviceName)
        {
            // Null, empty and whitespace-only names stop here as not found, before Trim could be
            // called on null.
            if (string.IsNullOrWhiteSpace(deviceName))
                return new DeviceMatch { IsFound = false };

            // Upper-casing only shapes the text reported as MatchedAlias by the first pass. The
            // lookups already ignore case, through the dictionary comparer and OrdinalIgnoreCase.
            var normalized = deviceName.Trim().ToUpperInvariant();

            // Direct match against primary names
            if (_mappings.TryGetValue(normalized, out var mapping))
            {
                // This matches a key, not a PrimaryName. For example, " cam " becomes "CAM" and
                // hits the Camera entry with MatchedAlias "CAM", while "Camera" misses here and is
                // left to the alias pass.
                return CreateMatch(mapping, normalized, isFound: true);
            }

            // Try variations with one kind of delimiter removed
            foreach (var delimiter in new[] { "-", "_", ".", " " })
            {
                // Only one delimiter kind is removed per try. So "P.I.R" becomes "PIR" and
                // matches, but "P-I.R" only ever yields "PI.R" or "P-IR" and never reaches a key
                // here.
                var variation = normalized.Replace(delimiter, string.Empty);
                if (_mappings.TryGetValue(variation, out var varMapping))
                {
                    // Unlike the first pass, MatchedAlias here is the caller's original text,
                    // untrimmed and in its original case.
                    return CreateMatch(varMapping, deviceName, isFound: true);
                }
            }

            // Try alias matching: the alias found earliest in the name wins, and at the same place
            // the longer one, so "SMOKE DETECTOR" is not taken for the PIR entry's "DETECTOR".
            DeviceMapping? best = null;
            string bestAlias = string.Empty;
            // Lower positions win, and bestAt starts at int.MaxValue, so the first alias found
            // anywhere is always taken.
            int bestAt = int.MaxValue;
            // Every alias of every entry is checked, and the scan does not stop at the first hit,
            // so the cost grows with the total number of aliases.
            foreach (var (key, candidate) in _mappings)
            {
                foreach (var alias in candidate.Aliases)
                {
                    // This is a plain substring test, so short aliases such as AP, SD, HD or GB
                    // also match inside longer words, for example AP inside "MAP".
                    int at = normalized.IndexOf(alias, StringComparison.OrdinalIgnoreCase);
                    // Example: in "2X PTZ CAMERA", PTZ is found at 3 and CAM and CAMERA at 7, so
                    // the PTZ Camera entry wins. In "CAMERA 3", CAM and CAMERA both sit at 0 and
                    // the longer CAMERA is kept. An alias of equal length at the same position
                    // keeps the one found first, because the comparison is strict.
                    if (at >= 0 && (at < bestAt || (at == bestAt && alias.Length > bestAlias.Length)))
                        (best, bestAlias, bestAt) = (candidate, alias, at);
                }
            }
            // A null best here means no alias occurs anywhere in the name.
            if (best != null)
            {
                // MatchedAlias reports the winning alias, not the input text.
                return CreateMatch(best, bestAlias, isFound: true);
            }

            return new DeviceMatch { IsFound = false };
        }

        /// <summary>
        /// Gets all known device mappings.
        /// </summary>
        public IReadOnlyList<DeviceMapping> GetAllMappings() => _mappings.Values.DistinctBy(m => m.PrimaryName).ToList();

        /// <summary>
        /// Gets device names and their categories for quick reference.
        /// </summary>
        public Dictionary<string, (string DeviceName, SystemCategory Category)> GetDeviceMapping()
        {
            // Keys ignore case, and a later write replaces an earlier one. So text shared by two
            // entries, such as SWITCH in both the contact-sensor and network-switch aliases, maps
            // to whichever entry the loop reaches last.
            var map = new Dictionary<string, (string, SystemCategory)>(StringComparer.OrdinalIgnoreCase);
            foreach (var (key, mapping) in _mappings)
            {
                // Descriptions become keys as well, so a full phrase like "NETWORK VIDEO RECORDER"
                // resolves. Where a description equals the primary name, as for Smoke Detector,
                // the second write just repeats the same value.
                var desc = mapping.Description.ToUpperInvariant();
                map[desc] = (mapping.PrimaryName, mapping.Category);
                map[mapping.PrimaryName.ToUpperInvariant()] = (mapping.PrimaryName, mapping.Category);
                foreach (var alias in mapping.Aliases)
                {
                    map[alias.ToUpperInvariant()] = (mapping.PrimaryName, mapping.Category);
                }
            }
            // A new dictionary is built on every call and handed over, so changes the caller makes
            // to it never reach the catalog.
            return map;
        }

        /// <summary>
        /// The isFound argument is written into the result unchanged. TryMatch passes true on every
        /// call and builds its not-found results directly instead.
        /// </summary>
        private static DeviceMatch CreateMatch(DeviceMapping mapping, string matchedAlias, bool isFound)
        {
            return new DeviceMatch
            {
                IsFound = isFound,
                DeviceName = mapping.PrimaryName,
                Category = mapping.Category,
                Description = mapping.Description,
                Confidence = mapping.Confidence,
                MatchedAlias = matchedAlias
            };
        }

        /// <summary>
        /// Result of device matching operation.
        /// </summary>
        public class DeviceMatch
        {
            /// <summary>
            /// Whether a match was found.
            /// </summary>
            public bool IsFound { get; set; }

            /// <summary>
            /// The matched device name (primary name).
            /// </summary>
            public string DeviceName { get; set; } = string.Empty;

            /// <summary>
            /// Category of the matched device.
            /// </summary>
            public SystemCategory Category { get; set; }

            /// <summary>
            /// Description of the matched device.
            /// </summary>
            public string Description { get; set; } = string.Empty;

            /// <summary>
            /// Confidence level of the match (0.0 to 1.0).
            /// </summary>
            public decimal Confidence { get; set; }

            /// <summary>
            /// The alias/variation that was actually matched.
            /// </summary>
            public string MatchedAlias { get; set; } = string.Empty;
        }

        /// <summary>
        /// Initializes the device mappings dictionary with comprehensive security/systems devices.
        /// </summary>
        private static Dictionary<string, DeviceMapping> InitializeMappings()
        {
            // Entry order matters for the substring search in TryMatch only between aliases of the
            // same length found at the same place: the earlier entry's takes priority.
            return new Dictionary<string, DeviceMapping>(StringComparer.OrdinalIgnoreCase)
            {
                // CCTV Devices
                ["CAM"] = new DeviceMapping
                {
                    PrimaryName = "Camera",
                    Category = SystemCategory.CCTV,
                    Description = "Surveillance Camera",
                    Aliases = new() { "CAMERA", "CAM", "CAM.", "CCTV_CAM" },
                    Confidence = 0.98m
                },
                ["PTZ"] = new DeviceMapping
                {
                    PrimaryName = "PTZ Camera",
                    Category = SystemCategory.CCTV,
                    Description = "Pan-Tilt-Zoom Camera",
                    Aliases = new() { "PTZ", "PTZC", "PAN_TILT_ZOOM" },
                    Confidence = 0.95m
                },
                ["NVR"] = new DeviceMapping
                {
                    PrimaryName = "NVR",
                    Category = SystemCategory.CCTV,
                    Description = "Network Video Recorder",
                    Aliases = new() { "NVR", "DVR", "RECORDER" },
                    Confidence = 0.90m
                },

                // Access Control Devices
                ["DSD"] = new DeviceMapping
                {
                    PrimaryName = "Door Strike Device",
                    Category = SystemCategory.Access,
                    Description = "Electronic Door Lock / Strike",
                    Aliases = new() { "DSD", "DOOR_STRIKE", "LOCK", "ELECTRONIC_LOCK" },
                    Confidence = 0.92m
                },
                ["REX"] = new DeviceMapping
                {
                    PrimaryName = "Exit Button",
                    Category = SystemCategory.Access,
                    Description = "Request to Exit / Exit Button",
                    Aliases = new() { "REX", "REQUEST_EXIT", "EXIT_BTN" },
                    Confidence = 0.90m
                },
                ["READER"] = new DeviceMapping
                {
                    PrimaryName = "Card Reader",
                    Category = SystemCategory.Access,
                    Description = "Access Control Card Reader",
                    Aliases = new() { "READER", "CARD_READER", "ACCESS_READER" },
                    Confidence = 0.88m
                },
                ["BADGE"] = new DeviceMapping
                {
                    PrimaryName = "Badge",
                    Category = SystemCategory.Access,
                    Description = "Access Badge / Credential",
                    Aliases = new() { "BADGE", "CREDENTIAL", "CARD" },
                    Confidence = 0.85m
                },

                // Intrusion Detection Devices
                ["PIR"] = new DeviceMapping
                {
                    PrimaryName = "PIR Motion Sensor",
                    Category = SystemCategory.Intrusion,
                    Description = "Passive Infrared Motion Detector",
                    Aliases = new() { "PIR", "MOTION", "MOTION_SENSOR", "DETECTOR" },
                    Confidence = 0.96m
                },
                ["CONTACT"] = new DeviceMapping
                {
                    PrimaryName = "Contact Sensor",
                    Category = SystemCategory.Intrusion,
                    Description = "Door/Window Contact Sensor",
                    Aliases = new() { "CONTACT", "DOOR_CONTACT", "WINDOW_CONTACT", "SWITCH" },
                    Confidence = 0.90m
                },
                ["GLASS"] = new DeviceMapping
                {
                    PrimaryName = "Glass Break Sensor",
                    Category = SystemCategory.Intrusion,
                    Description = "Glass Break Detector",
                    Aliases = new() { "GLASS", "GLASS_BREAK", "GB" },
                    Confidence = 0.92m
                },
                ["PANIC"] = new DeviceMapping
                {
                    PrimaryName = "Panic Button",
                    Category = SystemCategory.Intrusion,
                    Description = "Emergency Panic Button",
                    Aliases = new() { "PANIC", "PANIC_BTN", "DURESS" },
                    Confidence = 0.93m
                },

                // Fire Alarm / Life Safety Devices
                ["SMOKE"] = new DeviceMapping
                {
                    PrimaryName = "Smoke Detector",
                    Category = SystemCategory.FireAlarm,
                    Description = "Smoke Detector",
                    Aliases = new() { "SMOKE", "SMOKE_DETECTOR", "SD" },
                    Confidence = 0.97m
                },
                ["HEAT"] = new DeviceMapping
                {
                    PrimaryName = "Heat Detector",
                    Category = SystemCategory.FireAlarm,
                    Description = "Heat Detector",
                    Aliases = new() { "HEAT", "HEAT_DETECTOR", "HD" },
                    Confidence = 0.95m
                },
                ["HORN"] = new DeviceMapping
                {
                    PrimaryName = "Horn/Sounder",
                    Category = SystemCategory.FireAlarm,
                    Description = "Fire Alarm Horn / Sounder",
                    Aliases = new() { "HORN", "SOUNDER", "ALARM_HORN" },
                    Confidence = 0.90m
                },
                ["STROBE"] = new DeviceMapping
                {
                    PrimaryName = "Strobe",
                    Category = SystemCategory.FireAlarm,
                    Description = "Visual Alarm Strobe",
                    Aliases = new() { "STROBE", "LIGHT", "VISUAL_ALARM" },
                    Confidence = 0.88m
                },

                // Data/Network Devices
                ["SWITCH"] = new DeviceMapping
                {
                    PrimaryName = "Network Switch",
                    Category = SystemCategory.Data,
                    Description = "Network Switch / POE Switch",
                    Aliases = new() { "SWITCH", "POE_SWITCH", "ETHERNET_SWITCH" },
                    Confidence = 0.85m
                },
                ["AP"] = new DeviceMapping
                {
                    PrimaryName = "Access Point",
                    Category = SystemCategory.Data,
                    Description = "Wireless Access Point",
                    Aliases = new() { "AP", "ACCESS_POINT", "WAP", "WIFI" },
                    Confidence = 0.92m
                },

                // Audio
                ["SPEAKER"] = new DeviceMapping
                {
                    PrimaryName = "Speaker",
                    Category = SystemCategory.Audio,
                    Description = "Audio Speaker",
                    Aliases = new() { "SPEAKER", "SPK", "AUDIO_SPEAKER" },
                    Confidence = 0.90m
                },
                ["MIC"] = new DeviceMapping
                {
                    PrimaryName = "Microphone",
                    Category = SystemCategory.Audio,
                    Description = "Microphone / Audio Input",
                    Aliases = new() { "MIC", "MICROPHONE", "AUDIO_INPUT" },
                    Confidence = 0.91m
                }
            };
        }
    }
}
