using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.Products.Products;

/// <summary>The products; a product is read with its tags and warning settings.</summary>
public interface IProductRepository : IRepository<StoreProductEntity, Guid>
{
    /// <summary>
    /// A page of the products that match, newest first, each with its stock: the sum over its SKUs, of the room
    /// <paramref name="roomId"/> if given, put in between the two days if given.
    /// </summary>
    /// <param name="filter">part of the name, code or specification</param>
    /// <param name="categoryId">the category, with its sub-categories</param>
    /// <param name="tags">comma-separated tag names that a product must all carry</param>
    Task<List<ProductWithStock>> GetListWithStockAsync(DateTime? startDate, DateTime? endDate, string filter, Guid? roomId,
        Guid? categoryId, string tags, int skipCount, int maxResultCount);

    /// <summary>How many products <see cref="GetListWithStockAsync"/> finds in all.</summary>
    Task<long> GetListWithStockCountAsync(DateTime? startDate, DateTime? endDate, string filter, Guid? roomId,
        Guid? categoryId, string tags);
}
