/*
 * Builds paged inventory listings of spare-part products from product records, their SKUs and
 * store form item rows. GetListAsync left-joins every filtered product to its SKUs, to a count of
 * detail-level item rows per SKU and to the price on each SKU's newest item row. It then loads all
 * rows, fills in store room name and area text, and pages in memory. GetProductList pages one
 * organisation's products in the database first. It then loads, for each product on the page, its
 * filtered SKUs, room name, area text, detail count and latest price. Both methods take the room
 * from the last id of a product's OrgpathDownLevelIds and pass StoreRoomAreaIds through initAreas.
 */
using AutoMapper;
using Jalrinix.SparePart.Products.ProductSkus;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.StoreFroms;
using Jalrinix.SparePart.StoreRooms;
using Jalrinix.SparePart.StoreRoomAreas;
using Jalrinix.SparePart.Store;
using Jalrinix.Utility;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;


namespace Jalrinix.SparePart.Inventories
{
    public partial class InventoryAppService : ApplicationService, IInventoryAppService
    {
        /// <summary>
        /// Returns one row per product and SKU pair, with products lacking a matching SKU as one
        /// row with no SKU. The total and the page are both taken from the full in-memory result.
        /// </summary>
        public async Task<PagedResultDto<ProductInventoryDto>> GetListAsync(QueryProductInventoryDto param)
        {
            param.ThrowIfNull("QueryProductInventoryDto为空");
            var products =await OrgProductRepository.GetQueryableAsync();
            var skus =await _productSkuRepository.GetQueryableAsync();
            var items =await _storeFormItemRepository.GetQueryableAsync();

            // Each filter applies only when its parameter is set, so an empty query returns every
            // product. SearchTxt becomes a dynamic expression over the product entity, and a null
            // Status means no status filter.
            products = products.WhereIf(!string.IsNullOrEmpty(param.SearchTxt),LinqDynamicSearchExt.SearchExpression<StoreProductEntity>(param.SearchTxt).IsDynamic<StoreProductEntity>())
                .WhereIf(!string.IsNullOrEmpty(param.StandardAndSpec), r => r.StandardAndSpec.Contains(param.StandardAndSpec))
                .WhereIf(!string.IsNullOrEmpty(param.MaterialQuality), r => r.MaterialQuality.Contains(param.MaterialQuality))
                .WhereIf(param.Status != null, r => r.Status == param.Status);
            // Stock is the number of Detail-level item rows, narrowed only by batch number and
            // asset subject code when they are given.
            var count = items.Where(r => r.Level == (int)FormItemLevels.Detail)
                .WhereIf(!string.IsNullOrEmpty(param.StoreRoomProductBatchNo), r => r.StoreRoomProductBatchNo == param.StoreRoomProductBatchNo)
                .WhereIf(!string.IsNullOrEmpty(param.AssetSubjectCode), r => r.AssetSubjectCode == param.AssetSubjectCode);
            // The price per SKU is CenterizePrice from its item row with the latest CreationTime,
            // taken from rows of any level and without the batch or subject filters. For example,
            // rows at 10:00 priced 5 and at 11:00 priced 7 give 7.
            var prices = items.Where(r => r.ProductSkuId != null).GroupBy(r => r.ProductSkuId).Select(r=>new {
                Id=r.Key,
                Price=r.OrderByDescending(r=>r.CreationTime)
                .FirstOrDefault().CenterizePrice,
            });
            var counts = count.GroupBy(r => r.ProductSkuId).Select(r => new
            {
                Count = r.Count(),
                ProductSkuId = r.Key
            });
            // Left join of products to SKUs, with the SKUs also narrowed by SearchTxt. A product
            // with three matching SKUs yields three rows, and one with none yields a single row
            // whose Sku is null.
            var productSkuRows = products.GroupJoin(skus, product => product.Id, sku => sku.ProductId, (product, sku) => new
            {
                product = product,
                sku = sku.WhereIf(!string.IsNullOrEmpty(param.SearchTxt), LinqDynamicSearchExt.SearchExpression<ProductSku>(param.SearchTxt).IsDynamic<ProductSku>())
            }).SelectMany(r => r.sku.DefaultIfEmpty(), (x, y) => new
            {
                Sku = y,
                x.product
            });
            // This is a left join of each product/sku row to its detail-row count, then to its
            // latest price. Skus with no item rows still appear, with a null Count and a null
            // price. The rows are read once, untracked, so the loop below can query by room and
            // its room name and area reach the list without being saved to the products.
            var rows = productSkuRows.GroupJoin(counts, product => product.Sku.Id, sku => sku.ProductSkuId, (product, sku) => new
            {
                product = product,
                sku = sku
            }).SelectMany(r => r.sku.DefaultIfEmpty(), (x, y) => new
            {
                x.product,
                Count = y
            }).GroupJoin(prices, product => product.product.Sku.Id, sku => sku.Id, (product, sku) => new
            {
                product = product,
                sku = sku
            }).SelectMany(r => r.sku.DefaultIfEmpty(), (x, y) => new
            {
                x.product,
                product1 = y
            }).AsNoTracking().ToList();

            // These stay queryables, so the room lookup below makes one database query per row.
            var rooms = await _storeRoomRepository.GetQueryableAsync();
            var areas =await _storeRoomAreaRepository.GetQueryableAsync();
            foreach (var item in rows)
            {
                // Rows without an org path are still listed but get no room name or area from this
                // loop.
                if (item.product.product.OrgpathDownLevelIds is null || !item.product.product.OrgpathDownLevelIds.Trim().IsNotEmpty())
                {
                    continue;
                }
                // The path is a comma-separated id list and its last entry is taken as the store
                // room id, e.g. "1,5,12" gives room 12.
                var orgIds = item.product.product.OrgpathDownLevelIds.Trim().Split(',').ToList();
                if (orgIds.LastOrDefault() is null)
                {
                    continue;
                }
                long lastid = long.Parse(orgIds.LastOrDefault());
                // If no room has that id, the name becomes an empty string.
                var name =await rooms.Where(r=>r.Id== lastid).FirstOrDefaultAsync() is StoreRoom storeRoom ? storeRoom.Name : "";
                //库区;
                var area = initAreas(areas, item.product.product.StoreRoomAreaIds);
                // Stored on the loaded entity because the projection below reads StoreRoomName and
                // Remark1 from Remark1 and Remark2.
                item.product.product.Remark1 = name;
                item.product.product.Remark2 = area;
            }

            // A missing count or price becomes 0, and a missing SKU gives a null name and default
            // id and MinCount.
            var list = rows.Select(r => new ProductInventoryDto
            {
                StandardAndSpec = r.product.product.StandardAndSpec,
                CenterizePrice = r.product1 == null ? 0 : (decimal)r.product1.Price,
                MaterialQuality = r.product.product.MaterialQuality,
                Name = r.product.Sku?.SkuName,
                StockCount = r.product.Count?.Count ?? 0,
                ProductSkuId = r.product.Sku?.Id ?? default,
                ProductId = r.product.product.Id,
                StoreId=r.product.product.OrgId,
                StoreName = r.product.product.OrgName,
                MinCount = r.product.Sku?.MinCount ?? default,
                ProductInstallationLocationNo= r.product.Sku?.ProductInstallationLocationNo,
                Unit=r.product.product.Unit,
                StoreRoomAreaIds= r.product.product.StoreRoomAreaIds,
                Status= r.product.product.Status,
                ProductCode = r.product.product.ProductCode,
                Remark = r.product.product.Remark,
                StoreRoomName = r.product.product.Remark1,
                Remark1 = r.product.product.Remark2,//库区
            });
            // Paging runs over the whole list in memory. The total therefore counts product and
            // SKU rows, not distinct products.
            var page = list.AsQueryable().Page(param.Page, param.Limit).ToList();
            return new PagedResultDto<ProductInventoryDto>(list.Count(), page);
        }
        
        /// <summary>
        /// Returns one entry per product of param.OrgId that has at least one SKU matching SkuName,
        /// each carrying all its matching SKUs. Stock and price come from its first SKU.
        /// </summary>
        public async Task<PagedResultDto<ProductWithSkuDto>> GetProductList(QueryProductWithInventoryDto param)
        {
            param.ThrowIfNull("QueryProductInventoryDto为空");
            // Only the listed columns are copied into a new entity, so other product fields stay
            // at their defaults here.
            var products = (from product in (await OrgProductRepository.GetQueryableAsync())
                            where  product.OrgId==param.OrgId
                          select new StoreProductEntity
                            {
                                CreationTime = product.CreationTime,
                                Id = product.Id,
                                OrgId = product.OrgId,
                                ProductAssetSubjectId = product.ProductAssetSubjectId,
                                ProductAssetSubjectName = product.ProductAssetSubjectName,
                                ProductCode = product.ProductCode,
                                MaterialQuality = product.MaterialQuality,
                                Name = product.Name,
                                Unit = product.Unit,
                                StandardAndSpec = product.StandardAndSpec,
                                OrgpathDownLevelIds = product.OrgpathDownLevelIds,
                                StoreRoomAreaIds = product.StoreRoomAreaIds,
                            }).Where(r => r.OrgId == param.OrgId )
                .WhereIf(!string.IsNullOrEmpty(param.SearchTxt), LinqDynamicSearchExt.SearchExpression<StoreProductEntity>(param.SearchTxt).IsDynamic<StoreProductEntity>())
                        .WhereIf(!string.IsNullOrEmpty(param.StandardAndSpec), r => r.StandardAndSpec.Contains(param.StandardAndSpec))
                        .WhereIf(!string.IsNullOrEmpty(param.MaterialQuality), r => r.MaterialQuality.Contains(param.MaterialQuality))
                        .WhereIf(!string.IsNullOrEmpty(param.SkuName), r => r.Sku.Any(x => x.SkuName.Contains(param.SkuName)))
                        .WhereIf(param.StoreRoomAreaIds is not null, r => param.StoreRoomAreaIds.Contains(r.StoreRoomAreaIds));
            // The total counts filtered products before the per-product checks below. It can
            // therefore be larger than the number of entries returned.
            var totalCount = await products.CountAsync();
            // Page is 1-based: Page 2 with Limit 20 skips 20 and takes 20, ordered by Id so pages
            // do not overlap.
            var productPage = await products.OrderBy(r => r.Id).Skip((param.Page-1)*param.Limit).Take(param.Limit).ToListAsync();


            var skus = await _productSkuRepository.GetQueryableAsync();
            var items = await _storeFormItemRepository.GetQueryableAsync();
            // Unlike GetListAsync, the detail count here is also narrowed to param.OrgId when it
            // is given.
            var count = items.Where(r => r.Level == (int)FormItemLevels.Detail)
            .WhereIf(!string.IsNullOrEmpty(param.StoreRoomProductBatchNo), r => r.StoreRoomProductBatchNo == param.StoreRoomProductBatchNo)
            .WhereIf(!string.IsNullOrEmpty(param.AssetSubjectCode), r => r.AssetSubjectCode == param.AssetSubjectCode)
            .WhereIf(param.OrgId is not null, r => r.OrgId ==param.OrgId);

            var prices = items.Where(r => r.ProductSkuId != null).GroupBy(r => r.ProductSkuId).Select(r => new {
                Id = r.Key,
                Price = r.OrderByDescending(r => r.CreationTime)
                .FirstOrDefault().CenterizePrice,
            });
            // Rooms and areas are loaded once into memory, so the per-product lookups below do not
            // hit the database.
            var rooms =await _storeRoomRepository.GetListAsync();
            var areas =await _storeRoomAreaRepository.GetListAsync();
            List<ProductWithSkuDto> result = new();
            foreach (var item in productPage)
            {
                // Products without an org path produce no entry at all.
                if (item.OrgpathDownLevelIds is null || !item.OrgpathDownLevelIds.Trim().IsNotEmpty())
                {
                    continue;
                }
                var list = item.OrgpathDownLevelIds.Trim().Split(',').ToList();
                if (list.LastOrDefault() is null)
                {
                    continue;
                }
                long lastid = long.Parse(list.LastOrDefault());
                // The SKU list is queried per product with the same SkuName filter as the product
                // query.
                StoreProductEntity storeProduct = new()
                {
                    CreationTime = item.CreationTime,
                    Id = item.Id,
                    OrgId = item.OrgId,
                    ProductAssetSubjectId = item.ProductAssetSubjectId,
                    ProductAssetSubjectName = item.ProductAssetSubjectName,
                    MaterialQuality = item.MaterialQuality,
                    ProductCode = item.ProductCode,
                    Name = item.Name,
                    Unit = item.Unit,
                    StandardAndSpec = item.StandardAndSpec,
                    Sku = skus.Where(r => r.ProductId == item.Id)
                    .WhereIf(!string.IsNullOrEmpty(param.SkuName), r => r.SkuName.Contains(param.SkuName))
                    .ToList(),
                     Remark1 = rooms.Where(r => r.Id == lastid).FirstOrDefault() is StoreRoom storeRoom ? storeRoom.Name : "",
                    //库区;
                    Remark2 = initAreas(areas, item.StoreRoomAreaIds),
                };
                // Products left with no SKU are dropped, and this also keeps the Sku[0] reads
                // below in range.
                if (storeProduct.Sku.Count == 0) continue;
                // ProductSkuId is the first SKU in query order, and only that SKU's stock and
                // price are reported.
                ProductWithSkuDto productWithSkuDto = new()
                {
                    Product = ObjectMapper.Map<StoreProductEntity, StoreProductDto>(storeProduct),
                    Skus = ObjectMapper.Map<List<SkuDto>>(storeProduct.Sku),
                    ProductSkuId = storeProduct.Sku[0].Id,
                    StoreRoomName = storeProduct.Remark1,
                    Remark1 = storeProduct.Remark2,//库区
                };
                // One count query per product over the filtered detail rows of that SKU.
                productWithSkuDto.Product.Inventory = count.Where(r => r.ProductSkuId == productWithSkuDto.ProductSkuId).Count();
                // The newest price of the first SKU, or 0 when it has no item rows.
                productWithSkuDto.Product.CenterizePrice = (decimal)(prices.Where(r => r.Id == productWithSkuDto.Product.Sku[0].Id).FirstOrDefault()?.Price ?? 0);
                result.Add(productWithSkuDto); 
            }
            return new PagedResultDto<ProductWithSkuDto>(totalCount, result);
        }
    }
}
