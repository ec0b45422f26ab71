namespace SparePart.Core;

/// <summary>The kind of an operation on the stock, as the stock ledger and the operation records name it.</summary>
public enum InventoryOperateTypeEnum
{
    /// <summary>Parts put into a room.</summary>
    InStore = 0,
    /// <summary>Parts taken out of a room.</summary>
    出库 = 1,
    /// <summary>Stock-taking found more than recorded.</summary>
    CheckPlus = 2,
    /// <summary>Stock-taking found less than recorded.</summary>
    CheckMinus = 3,
    /// <summary>A stock-taking reversed (red entry).</summary>
    盘点冲红 = 4,
    /// <summary>Parts scrapped at stock-taking.</summary>
    盘点报废 = 5,
    /// <summary>Parts requested (requisition): the stock is locked for it.</summary>
    Reduce = 6,
    /// <summary>Parts requested for borrowing.</summary>
    DischargeLendOut = 7,
    /// <summary>Parts moved between rooms.</summary>
    StoreMove = 8,
    /// <summary>Parts asked for in a demand plan.</summary>
    Apply = 9,
}
