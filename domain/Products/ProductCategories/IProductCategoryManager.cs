using System.Collections.Generic;
using System.Threading.Tasks;
using Extension.DataManager;

namespace Jalrinix.SparePart.Products.ProductCategories;

/// <summary>The product categories: the <see cref="DataDictionary"/> rows of the category dictionary.</summary>
public interface IProductCategoryManager
{
    /// <summary>The category with that code, or null.</summary>
    Task<DataDictionary> FindByCodeAsync(string code);

    Task<List<DataDictionary>> GetAllAsync();
}
