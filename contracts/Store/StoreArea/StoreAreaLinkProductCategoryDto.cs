using System;
using System.Collections.Generic;

namespace Jalrinix.SparePart.Store.StoreArea;

/// <summary>The product categories (by code) to keep on a shelf; the shelf's other links are dropped.</summary>
public class StoreAreaLinkProductCategoryDto
{
    public Guid StoreAreaId { get; set; }
    public List<string> CategoryCodes { get; set; } = new();
}
