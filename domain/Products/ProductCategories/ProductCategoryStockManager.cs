/*
 * Rebuilds the per-room category stock rows from SKU quantities, and both public methods run
 * CalculateAsync. The full run passes null to cover every room. The form-based run first collects
 * the distinct rooms of the store form's items. CalculateAsync sums SKU quantities by room and by
 * the code of each product's own category. It credits each total to every category whose code is a
 * prefix of that code, upserts the non-zero totals and deletes the leftover rows in scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.Products.ProductSkus;
using Jalrinix.SparePart.StoreFroms;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace Jalrinix.SparePart.Products.ProductCategories;

public class ProductCategoryStockManager : DomainService, IProductCategoryStockManager
{
    private readonly IProductCategoryStockRepository _stockRepository;
    private readonly IProductCategoryManager _categoryManager;
    private readonly IRepository<ProductSku, Guid> _productSkuRepository;
    private readonly IRepository<StoreProductEntity, Guid> _productRepository;
    private readonly IRepository<StoreFormEntity, Guid> _storeFormRepository;

    public ProductCategoryStockManager(IProductCategoryStockRepository stockRepository, IProductCategoryManager categoryManager,
        IRepository<ProductSku, Guid> productSkuRepository, IRepository<StoreProductEntity, Guid> productRepository,
        IRepository<StoreFormEntity, Guid> storeFormRepository)
    {
        _stockRepository = stockRepository;
        _categoryManager = categoryManager;
        _productSkuRepository = productSkuRepository;
        _productRepository = productRepository;
        _storeFormRepository = storeFormRepository;
    }

    public Task CalculateStockAsync() => CalculateAsync(null);

    public async Task CalculateStockByFormIdAsync(Guid formId)
    {
        var roomIds = await (await _storeFormRepository.GetQueryableAsync())
            .Where(x => x.Id == formId)
            .SelectMany(x => x.StoreFormItems.Select(i => i.RoomId))
            .Distinct()
            .ToListAsync();
        // An unknown form, or one without items, gives no rooms, and nothing is recalculated.
        if (roomIds.Count > 0)
        {
            await CalculateAsync(roomIds);
        }
    }

    /// <summary>Recalculates the rows of the given rooms (null: of all rooms).</summary>
    private async Task CalculateAsync(List<Guid> roomIds)
    {
        var skus = await (await _productSkuRepository.GetQueryableAsync())
            .WhereIf(roomIds != null, x => roomIds.Contains(x.RoomId))
            .Select(x => new { x.RoomId, x.ProductId, x.Num })
            .ToListAsync();
        var productIds = skus.Select(x => x.ProductId).Distinct().ToList();
        var productCategoryIds = await (await _productRepository.GetQueryableAsync())
            .Where(x => productIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.CategoryId);
        var categories = await _categoryManager.GetAllAsync();
        // The filter below uses this map to drop SKUs whose product is gone or whose category is
        // not a dictionary row.
        var categoryCodes = categories.ToDictionary(x => x.Id, x => x.Code);

        // The stock of each room by the code of the product's own category.
        var stockByRoomAndCode = skus
            .Where(x => productCategoryIds.ContainsKey(x.ProductId) && categoryCodes.ContainsKey(productCategoryIds[x.ProductId]))
            .GroupBy(x => new { x.RoomId, Code = categoryCodes[productCategoryIds[x.ProductId]] })
            .Select(g => new { g.Key.RoomId, g.Key.Code, Stock = g.Sum(x => x.Num) })
            .ToList();

        // Rows are loaded for the same room scope, so rows of rooms outside roomIds are neither
        // updated nor deleted.
        var rows = await (await _stockRepository.GetQueryableAsync()).WhereIf(roomIds != null, x => roomIds.Contains(x.RoomId)).ToListAsync();
        var kept = new List<ProductCategoryStock>();
        foreach (var room in stockByRoomAndCode.GroupBy(x => x.RoomId))
        {
            foreach (var category in categories)
            {
                // A category's stock takes in its sub-categories: their codes start with its code.
                var stock = room.Where(x => x.Code != null && category.Code != null && x.Code.StartsWith(category.Code)).Sum(x => x.Stock);
                // A total of zero gets no row. For example, a room holding 5 under code 0101 and 3
                // under 0102 gives category 01 a total of 8, 0101 a total of 5 and 0102 a total of
                // 3; every other category is skipped.
                if (stock == 0) continue;
                var row = rows.FirstOrDefault(x => x.RoomId == room.Key && x.CategoryId == category.Id);
                if (row == null)
                {
                    row = await _stockRepository.InsertAsync(new ProductCategoryStock(GuidGenerator.Create(), category.Id, room.Key, stock, CurrentTenant.Id));
                }
                else
                {
                    row.Stock = stock;
                    await _stockRepository.UpdateAsync(row);
                }
                // Only rows added here escape the delete below.
                kept.Add(row);
            }
        }

        // This removes every row in scope that got no non-zero total in this run, including all
        // rows of a room that no longer has SKUs.
        await _stockRepository.DeleteManyAsync(rows.Except(kept));
    }
}
