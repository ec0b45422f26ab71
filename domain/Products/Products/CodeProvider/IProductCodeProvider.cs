using System.Threading.Tasks;

namespace Jalrinix.SparePart.Products.Products.CodeProvider;

/// <summary>Gives a new product its code.</summary>
public interface IProductCodeProvider
{
    /// <summary>The next free code for the product, whose category, factory and supplier are set.</summary>
    Task<string> NextAsync(StoreProductEntity product);
}
