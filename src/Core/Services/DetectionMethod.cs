/*
 * Lists the detection methods an item can carry, with Unknown as the zero default.
 */
using System.Runtime.CompilerServices;
using JalroRex.Core.Models;

namespace JalroRex.Core.Services;

public enum DetectionMethod
{
    Unknown,
    TextPattern,
    TextLegend,
    OcrPattern,
    OcrLegend,
    ManualReview,
    ProductTable,
    VectorLegend,
    FireSchedule
}
