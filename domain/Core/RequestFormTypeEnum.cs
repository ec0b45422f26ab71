namespace SparePart.Core;

/// <summary>What a request form asks for.</summary>
public enum RequestFormTypeEnum
{
    /// <summary>A requisition: parts taken for use.</summary>
    领用 = 0,
    /// <summary>A borrowing: parts lent out.</summary>
    Borrow = 1,
    /// <summary>A move of parts from one store room to another.</summary>
    StoreMove = 2,
}
