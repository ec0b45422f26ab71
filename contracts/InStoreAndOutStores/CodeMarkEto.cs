/*
 * Serializable event payload describing one product for label printing. It carries display fields,
 * the category, supplier and factory names, the unit and an int label count, with an optional
 * tenant id alongside.
 */
using System;

namespace Jalrinix.SparePart.InStoreAndOutStores;

/// <summary>Asks the label printer for <see cref="Num"/> barcode labels of a product.</summary>
[Serializable]
public class CodeMarkEto
{
    public Guid? TenantId { get; set; }
    public Guid ProductId { get; set; }
    public string ProductName { get; set; }
    public string ProductCode { get; set; }
    public string ProductImages { get; set; }
    public Guid CategoryId { get; set; }
    public string CategoryName { get; set; }
    public string Remark { get; set; }
    public string SpecificationName { get; set; }
    public string SupplierName { get; set; }
    public string FactoryName { get; set; }
    public string Unit { get; set; }
    public int Num { get; set; }
}
