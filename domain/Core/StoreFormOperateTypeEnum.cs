namespace SparePart.Core;

/// <summary>The kind of a store form (<c>StoreFormEntity.FormType</c>): what it does to the stock.</summary>
public enum StoreFormOperateTypeEnum
{
    /// <summary>Goods put in.</summary>
    In = 1,
    /// <summary>Goods taken out (spare parts issued).</summary>
    Out = 2,
    /// <summary>Stock-taking: the counted quantities replace the stock.</summary>
    CheckStore = 3,
    /// <summary>Parts moved between rooms (a move's out form, and its in form).</summary>
    StoreMove = 4,
    /// <summary>Faulty parts put back in.</summary>
    Fault = 5,
    /// <summary>Unused parts flowing back in.</summary>
    Backflow = 6,
    /// <summary>Parts rejected and taken out.</summary>
    Reject = 7,
    /// <summary>Parts lost.</summary>
    Loss = 8,
    /// <summary>Parts scrapped.</summary>
    Scrap = 9,
    /// <summary>Parts issued to production.</summary>
    ProductSend = 10,
    /// <summary>Other goods taken out.</summary>
    OtherOut = 11,
    /// <summary>The opening stock put in.</summary>
    OpeningBalance = 12,
    /// <summary>Parts put in when bound to a product.</summary>
    ProductBinding = 13,

    入库 = In,
    出库 = Out,
}
