/*
 * Recomputes the stock held in StoreRoomWarning rows for a set of products from their ProductSku
 * rows. UpdateAsync loads the SKUs, the existing warnings and the product names for the given ids.
 * It sets each loaded warning's CurrentNum to the sum of Num over the SKUs with the same product
 * and room. It then inserts a warning for each product-room pair that has SKUs but no warning yet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.Products.ProductSkus;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace Jalrinix.SparePart.StoreRoomWarnings;

public class StoreRoomWarningManager : DomainService, IStoreRoomWarningManager
{
    private readonly IRepository<StoreRoomWarning, Guid> _warningRepository;
    private readonly IRepository<ProductSku, Guid> _productSkuRepository;
    private readonly IRepository<StoreProductEntity, Guid> _productRepository;

    public StoreRoomWarningManager(IRepository<StoreRoomWarning, Guid> warningRepository, IRepository<ProductSku, Guid> productSkuRepository,
        IRepository<StoreProductEntity, Guid> productRepository)
    {
        _warningRepository = warningRepository;
        _productSkuRepository = productSkuRepository;
        _productRepository = productRepository;
    }

    public async Task UpdateAsync(List<Guid> productIds)
    {
        // Repeated ids are removed so the id list sent in the three queries is shorter; the rows
        // found would be the same with repeats.
        productIds = productIds.Distinct().ToList();
        var skus = await _productSkuRepository.GetListAsync(x => productIds.Contains(x.ProductId));
        var warnings = await _warningRepository.GetListAsync(x => productIds.Contains(x.ProductId));
        var names = (await _productRepository.GetListAsync(x => productIds.Contains(x.Id))).ToDictionary(x => x.Id, x => x.ProductName);

        foreach (var warning in warnings)
        {
            // A warning whose room has no SKU of its product gets 0, the sum of an empty set; SKUs
            // with Num 3 and 5 in the warning's room give 8.
            warning.CurrentNum = skus.Where(x => x.ProductId == warning.ProductId && x.RoomId == warning.RoomId).Sum(x => x.Num);
        }
        await _warningRepository.UpdateManyAsync(warnings);

        // Pairs are checked against the warnings loaded above, so an existing pair is updated, not
        // inserted twice; ProductName is null when the product row was not found.
        var missing = skus.GroupBy(x => new { x.ProductId, x.RoomId })
            .Where(g => !warnings.Any(w => w.ProductId == g.Key.ProductId && w.RoomId == g.Key.RoomId))
            .Select(g => new StoreRoomWarning(GuidGenerator.Create())
            {
                TenantId = CurrentTenant.Id,
                ProductId = g.Key.ProductId,
                ProductName = names.GetValueOrDefault(g.Key.ProductId),
                RoomId = g.Key.RoomId,
                CurrentNum = g.Sum(x => x.Num),
            }).ToList();
        await _warningRepository.InsertManyAsync(missing);
    }
}
