using System;

namespace Jalrinix.SparePart.Products.Products;

/// <summary>A product with its stock, as the product queries give it (not stored).</summary>
public class ProductWithStock
{
}
