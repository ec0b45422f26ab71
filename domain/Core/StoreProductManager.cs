/*
 * Spreads a quantity to take over a product's SKUs in one room. It loads the SKUs that hold stock,
 * orders them, checks their total, then fills the quantity from each in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.SparePart.Products.ProductSkus;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace SparePart.Core;

public class StoreProductManager : DomainService, IStoreProductManager
{
    private readonly IRepository<ProductSku, Guid> _productSkuRepository;

    public StoreProductManager(IRepository<ProductSku, Guid> productSkuRepository)
    {
        _productSkuRepository = productSkuRepository;
    }

    public async Task<List<ProductSkuTake>> GetSkusAsync(Guid roomId, Guid productId, decimal num)
    {
        // SKUs with no production date sort last, and ties go by creation time.
        var skus = (await _productSkuRepository.GetListAsync(x => x.RoomId == roomId && x.ProductId == productId && x.Num > 0))
            .OrderBy(x => x.ProductionDate ?? DateTime.MaxValue).ThenBy(x => x.CreationTime).ToList();
        // The total is checked before allocating, so a shortfall never returns a partial list.
        if (skus.Sum(x => x.Num) < num)
        {
            throw new UserFriendlyException($"仓库中该产品库存不足{num}，[ProductId:{productId}]。");
        }

        var result = new List<ProductSkuTake>();
        var left = num;
        // Greedy fill: for example, 7 over SKUs holding 5 and 4 takes 5, then 2. A num of zero or
        // less returns an empty list.
        foreach (var sku in skus.TakeWhile(_ => left > 0))
        {
            var count = Math.Min(sku.Num, left);
            result.Add(new ProductSkuTake { SkuId = sku.Id, Count = count });
            left -= count;
        }
        return result;
    }
}
