/*
 * Enums for the estimator: categories that group scope items, percent or flat fee modes, and a
 * two-way proposal mode.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace JalroRex.Core.Models;

public enum SystemCategory
{
    CCTV,
    Access,
    Intrusion,
    FireAlarm,
    Data,
    Audio,
    Custom,
    General
}

public enum FeeMode
{
    Percent,
    Flat
}

public enum ProposalMode
{
    Category,
    Itemized
}
