/*
 * Repository of per-room category stock rows; it adds nothing to the generic repository.
 */
using System;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.Products.ProductCategories;

public interface IProductCategoryStockRepository : IRepository<ProductCategoryStock, Guid>
{
}
