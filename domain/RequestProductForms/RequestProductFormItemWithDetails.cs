using Jalrinix.SparePart.Products.Products;

namespace Jalrinix.SparePart.RequestProductForms;

/// <summary>An item of a request form, with its form and its product.</summary>
public class RequestProductFormItemWithDetails
{
    public RequestProductFormItemEntity RequestProductFormItem { get; set; }
    public RequestProductFormEntity RequestProductForm { get; set; }
    public StoreProductEntity Product { get; set; }
}
