/*
 * Shapes a bid for export: one project header plus a list of revisions, each bundling its header,
 * scope items and pricing. RemoteBidSummary is a lighter listing entry for a bid, with a
 * ready-made display string.
 */
using System;
using System.Collections.Generic;

namespace JalroRex.Core.Models
{
    public sealed class BidPackage
    {
        public int FormatVersion { get; set; } = 1;
        public string BidId { get; set; } = "";
        /// <summary>
        /// Defaults to the moment the object is constructed, unless it is set afterwards.
        /// </summary>
        public DateTimeOffset ExportedUtc { get; set; } = DateTimeOffset.UtcNow;
        public ProjectHeader Project { get; set; } = new ProjectHeader();
        public List<BidRevisionPackage> Revisions { get; set; } = new List<BidRevisionPackage>();
    }

    public sealed class BidRevisionPackage
    {
        public RevisionHeader Revision { get; set; } = new RevisionHeader();
        public List<ScopeItem> ScopeItems { get; set; } = new List<ScopeItem>();
        public RevisionPricing Pricing { get; set; } = new RevisionPricing();
    }

    public sealed class RemoteBidSummary
    {
        public string BidId { get; set; } = "";
        public string JobName { get; set; } = "";
        public string JobNumber { get; set; } = "";
        public string CustomerCompany { get; set; } = "";
        public DateTimeOffset UpdatedUtc { get; set; }
        public int RevisionCount { get; set; }

        /// <summary>
        /// JobName "Lobby", JobNumber "104" and CustomerCompany "Northside" give "Lobby (104) -
        /// Northside - ", followed by UpdatedUtc converted to local time in the short "g" date-time
        /// format.
        /// </summary>
        public string DisplayName => $"{JobName} ({JobNumber}) - {CustomerCompany} - {UpdatedUtc.ToLocalTime():g}";
    }
}
