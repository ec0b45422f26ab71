using System;

namespace Jalrinix.SparePart.Products.Products;

/// <summary>A product with its stock, as the product queries give it (not stored).</summary>
public class ProductWithStock
{
    public Guid Id { get; set; }
    public string ProductCode { get; set; }
    public string ProductName { get; set; }
    public string SpecificationName { get; set; }
    public Guid CategoryId { get; set; }
    public string CategoryName { get; set; }
    public string FactoryName { get; set; }
    public string SupplierName { get; set; }
    public string Unit { get; set; }
    public decimal Price { get; set; }
    public DateTime CreationTime { get; set; }
    /// <summary>The sum of the product's SKUs that the query counts.</summary>
    public decimal Stock { get; set; }
}
