/*
 * Shows spare-part product stock by storeroom, either for one product or as a filtered, sorted
 * page of products. Both methods map the product entity to a DTO, then build a room list from each
 * StoreRoomWarning. Each room entry gets usable quantities and supplier from the matching SKU, and
 * room and area names from lists loaded in full. Current and locked quantities are then summed
 * across those rooms. The paged query turns the client's sort text into a Dynamic LINQ ordering
 * through BuildProductSorting, which keeps only real property names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Jalrinix.SparePart.Core;
using Jalrinix.SparePart.Domain.Shared.Enums;
using Jalrinix.SparePart.Products.ProductSkus;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.Products.Products.Dtos;
using Jalrinix.SparePart.Statistics.Models;
using Jalrinix.SparePart.Store;
using Jalrinix.SparePart.Store.InventoryInOut;
using Jalrinix.SparePart.Store.StoreHalftIns;
using Jalrinix.SparePart.Store.StoreHalftOuts;
using Jalrinix.SparePart.Store.StoreIns;
using Jalrinix.SparePart.Store.StoreIns.Dtos;
using Jalrinix.SparePart.Store.StoreOuts;
using Jalrinix.SparePart.Store.StoreOuts.Dtos;
using Jalrinix.SparePart.StoreAlerts;
using Jalrinix.SparePart.StoreCheckingDetails;
using Jalrinix.SparePart.StoreRoomAreas;
using Jalrinix.SparePart.StoreRooms;
using Jalrinix.SparePart.StoreRoomWarnings;
using Jalrinix.SparePart.StoreTransfers;
using Jalrinix.SparePart.StoreTransfers.Dtos;
using Jalrinix.SparePart.Utility;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.Inventories
{
    /// <summary>
    /// 库存
    /// </summary>
    public partial class InventoryAppService : ApplicationService, IInventoryAppService
    {
        /// <summary>
        /// 查询仓产品库存 明细
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<ProductInventoryInOutDto> ShowInventoryInOut(string id)
        {
            // Stays null when neither lookup finds a product, which leads to the
            // UserFriendlyException below.
            StoreProductEntity entity = null;

            // An id that parses as a Guid is used as the primary key; any other text, such as a
            // product code, goes to the code lookup.
            if (Guid.TryParse(id, out Guid sid))
            {
                entity = await _productRepository.FindAsync(sid);
            }
            else
            {
                // Takes the first product whose ProductCode equals the id exactly.
                entity = (await _productRepository.WithDetailsAsync()).FirstOrDefault(s => s.ProductCode == id);
            }

            if (entity == null)
                throw new UserFriendlyException($"物料不存在，{id}!");

            // Only this product's SKUs with Num above zero are kept, so a warning whose SKU has
            // Num 0 gets no usable quantities, price, supplier or remark.
            var allSkuList = (await _productSkuRepository.GetQueryableAsync()).Where(k =>
                k.ProductId == entity.Id && k.Num > 0).ToList();//领用转移库存

            // Rooms and areas are loaded whole so each warning's names can be looked up in memory
            // rather than per row.
            var allRoomList = await _storeRoomRepository.GetListAsync();
            var allShelfList = await _storeRoomAreaRepository.GetListAsync();

            var categories = await _categoryRepository.GetListAsync();
            var dto = ObjectMapper.Map<StoreProductEntity, ProductInventoryInOutDto>(entity);
            dto.CategoryCode = categories.FirstOrDefault(w => w.Id == entity.CategoryId)?.Code;

            // When the product has no warnings collection, RoomList stays null and both totals
            // below fall back to 0.
            dto.RoomList = entity.StoreRoomWarnings?.Select(s =>
            {
                var w = ObjectMapper.Map<StoreRoomWarning, StoreRoomWarningDto>(s);
                var sku = allSkuList.FirstOrDefault(k => k.Id == s.ProductSkuId);
                // Without a matching SKU the CanUse fields and price keep whatever the mapper set.
                if (sku != null)
                { //带入可领用总量
                    w.CanUseNum = sku.CurrentNum;
                    w.CanUseMaxNum = sku.MaxNum;
                    w.CurrentUnitPrice = sku.UnitPrice; 
                }
                w.SupplierName = allSkuList.FirstOrDefault(k => k.Id == s.ProductSkuId)?.SupplierName;
                w.RoomName = allRoomList.FirstOrDefault(s => s.Id == w.RoomId)?.Name;
                w.AreaName = allShelfList.FirstOrDefault(s => s.Id == w.AreaId)?.Name;
                w.Remark = sku?.Remark;
                return w;
            }).ToList();
            // Each total is the sum of the per-warning values, e.g. rooms holding 5 and 3 give a
            // CurrentNum of 8.
            dto.CurrentNum = dto.RoomList?.Sum(w => w.CurrentNum) ?? 0;
            dto.LockNum = dto.RoomList?.Sum(w => w.LockNum) ?? 0;
            return dto;
        }

        /// <summary>
        /// 查询仓产品库存
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<ProductInventoryInOutDto>> GetInventoryInOutPagedListAsync(QueryProductInventoryInOutDto param)
        {
            var queryable = await _productRepository.WithDetailsAsync();

            // Products with no warning rows never appear in the page, whatever the other filters.
            queryable = queryable.Where(k => k.StoreRoomWarnings != null && k.StoreRoomWarnings.Count > 0);//只查看已经建立预警的产品，后期其他业务产品也用库存时SKU 过滤处理
            //1 基础库查询
            if (!string.IsNullOrWhiteSpace(param.ManufacturerCode))
            {
                queryable = queryable.Where(p => p.FirstFlag == param.ManufacturerCode);
            }
            // A Guid.Empty category is treated the same as no category filter.
            if (param.CategoryId != null && param.CategoryId != Guid.Empty)
            {
                queryable = queryable.Where(p => p.CategoryId == param.CategoryId);
            }
            if (!string.IsNullOrWhiteSpace(param.ProductCodeName))
            {
                // One text matches either a substring of the product code or of the product name.
                queryable = queryable.Where(k => k.ProductCode.Contains(param.ProductCodeName) || k.ProductName.Contains(param.ProductCodeName));
            }
            //2 SKU  查询
            if (param.AlertState != null)
            {
                // Compares Inventory with ProductAlertNum. With an alert number of 10, an
                // Inventory of 10 is Normal, 4 is Warning and 0 or below is Out. Any other enum
                // value adds no filter.
                switch ((InventoryAlertStateEnum)param.AlertState)
                {
                    case InventoryAlertStateEnum.Normal:
                        queryable = queryable.Where(p => p.Inventory >= p.ProductAlertNum);
                        break;
                    case InventoryAlertStateEnum.Warning:
                        queryable = queryable.Where(p => p.Inventory > 0 && p.Inventory < p.ProductAlertNum);
                        break;
                    case InventoryAlertStateEnum.Out:
                        queryable = queryable.Where(p => p.Inventory <= 0);
                        break;
                }
            }
            // If no valid sort term survives, the ordering falls back to FirstFlag, then
            // SecondFlag, then ProductCode, all ascending.
            var sorting = string.IsNullOrWhiteSpace(param.Sorting) ? null : BuildProductSorting(param.Sorting);
            queryable = queryable.OrderBy(sorting ?? "FirstFlag asc ,SecondFlag asc,ProductCode asc");
            //统计数量
            var totalCount = await AsyncExecuter.CountAsync(queryable);
            var queryProduct = await AsyncExecuter.ToListAsync(queryable.PageBy(param.SkipCount, param.MaxResultCount));


            var res = ObjectMapper.Map<List<StoreProductEntity>, List<ProductInventoryInOutDto>>(queryProduct);
            // An empty page returns a total of 0 even when totalCount is larger, for example when
            // SkipCount is past the end.
            if (res == null || !res.Any())
                return new PagedResultDto<ProductInventoryInOutDto>(0, res);

            // These two are queryables rather than lists, so each FirstOrDefault on them below
            // runs its own query.
            var allSkuList = await _productSkuRepository.GetQueryableAsync();//领用转移库存用方法
            var allInventory = await _inventoryRepository.GetQueryableAsync();
            var allRoomList = await _storeRoomRepository.GetListAsync();
            var allShelfList = await _storeRoomAreaRepository.GetListAsync();

            var categories = await _categoryRepository.GetListAsync();

            foreach (var dto in res)
            {
                // Finds the mapped DTO's source entity by Id to reach its warnings and category.
                var entity = queryProduct.FirstOrDefault(w => w.Id == dto.Id);
                dto.CategoryCode = categories.FirstOrDefault(w => w.Id == entity.CategoryId)?.Code;
                //仓库固定预警总量
                if (entity?.StoreRoomWarnings?.Count > 0)
                {
                    dto.RoomList = entity.StoreRoomWarnings.Select(s =>
                    {
                        var w = ObjectMapper.Map<StoreRoomWarning, StoreRoomWarningDto>(s);
                        var sku = allSkuList.FirstOrDefault(k => k.Id == s.ProductSkuId);
                        //带入可领用总量
                        if (sku != null)
                        {
                            w.CanUseNum = sku.CurrentNum;
                            w.CanUseMaxNum = sku.MaxNum;
                        }
                        w.SupplierName = allSkuList.FirstOrDefault(k => k.Id == s.ProductSkuId)?.SupplierName;
                        w.RoomName = allRoomList.FirstOrDefault(s => s.Id == w.RoomId)?.Name;
                        w.AreaName = allShelfList.FirstOrDefault(s => s.Id == w.AreaId)?.Name;
                        return w;}).ToList();
                    // Sums current and locked quantities over the product's rooms, as in the
                    // single-product view.
                    dto.CurrentNum = dto.RoomList.Sum(w => w.CurrentNum);
                    dto.LockNum = dto.RoomList.Sum(w => w.LockNum);
                }
                var inv = allInventory.FirstOrDefault(w => w.ProductSkuCode == dto.Id);
                // A product with no matching inventory row shows 0 for both Inventory and
                // LockedInventory.
                dto.Inventory = inv?.Qty ?? 0; dto.LockedInventory = inv?.LockedQty ?? 0;
            }
            return new PagedResultDto<ProductInventoryInOutDto>(totalCount, res);
        }

        /// <summary>
        /// Splits the sort text on commas; each term must name a StoreProductEntity property,
        /// ignoring case, optionally followed by asc or desc. A term with more than two words, an
        /// unknown property or any other direction word is dropped. For example "productcode DESC,
        /// foo asc, ProductName" becomes "ProductCode desc,ProductName asc".
        /// </summary>
        private static string BuildProductSorting(string sorting)
        {
            var parts = new List<string>();
            var properties = typeof(StoreProductEntity).GetProperties();
            foreach (var item in sorting.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var tokens = item.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length == 0 || tokens.Length > 2)
                    continue;
                var pre = properties.FirstOrDefault(w => w.Name.Equals(tokens[0], StringComparison.OrdinalIgnoreCase));
                if (pre == null)
                    continue;
                var direction = "asc";
                if (tokens.Length == 2)
                {
                    if (tokens[1].Equals("desc", StringComparison.OrdinalIgnoreCase))
                        direction = "desc";
                    else if (!tokens[1].Equals("asc", StringComparison.OrdinalIgnoreCase))
                        continue;
                }
                // Uses the property's declared casing and defaults to ascending when no direction
                // was given.
                parts.Add(pre.Name + " " + direction);
            }
            // Returns null rather than an empty string, so the caller applies its default
            // ordering.
            return parts.Count > 0 ? string.Join(",", parts) : null;
        }
    }
}
