namespace SparePart.Core;

/// <summary>The kind of a stock amendment (<c>AmendForm</c>).</summary>
public enum StoreAmendTypeEnum
{
    /// <summary>Red reversal of an outbound form.</summary>
    冲红 = 1,
    /// <summary>Scrap of part of an inbound form.</summary>
    报废 = 2,
}
