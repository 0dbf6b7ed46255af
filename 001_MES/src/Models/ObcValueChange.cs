/*
 * Immutable notification of one tag change, carrying the untyped value, quality and timestamp.
 */
using Opc.UaFx;

namespace MES.Models;

public readonly struct ObcValueChange
{
    public required OpcNodeId Tag { get; init; }
    public required object Value { get; init; }
    public required bool Quality { get; init; }
    public required DateTime TimeStamp { get; init; }
}
