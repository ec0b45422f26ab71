namespace SparePart.Core;

/// <summary>The unit of a product's warranty (how long it keeps).</summary>
public enum WarrantyTypeEnum
{
    Day = 0,
    Month = 1,
    Year = 2,
}
