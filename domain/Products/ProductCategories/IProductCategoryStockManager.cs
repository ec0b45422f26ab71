using System;
using System.Threading.Tasks;

namespace Jalrinix.SparePart.Products.ProductCategories;

/// <summary>
/// Keeps the stock of each product category per store room: the sum of the stock of the products of the category
/// and of its sub-categories. A category without stock in a room has no row there.
/// </summary>
public interface IProductCategoryStockManager
{
    /// <summary>Recalculates every room's category stock.</summary>
    Task CalculateStockAsync();

    /// <summary>Recalculates the category stock of the rooms that the store form's items name.</summary>
    Task CalculateStockByFormIdAsync(Guid formId);
}
