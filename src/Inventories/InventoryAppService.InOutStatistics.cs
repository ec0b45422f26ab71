/*
 * Builds a list of products with their stock in/out statistics. Products are filtered and sorted
 * first. Then the stock slots and inventory movement records for those products are loaded, along
 * with every room, shelf area and category, before each product is mapped to an output item. The
 * room, category, id-list and keyword filters narrow the products, while the day filter applies
 * only to movement records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Users;
using AutoMapper;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.Store;
using Jalrinix.SparePart.Store.InventoryInOut;
using Inventory = Jalrinix.SparePart.InvOutBounds.Inventory;
using InventoryEntity = Jalrinix.SparePart.InvOutBounds.Inventory;
using StoreRoomArea = Jalrinix.SparePart.StoreRoomAreas.StoreRoomArea;
using Jalrinix.SparePart.StoreRooms;
using Microsoft.AspNetCore.Authorization;
namespace Jalrinix.SparePart.Inventories
{
    public partial class InventoryAppService : ApplicationService, IInventoryAppService
    {
        public async Task<PagedResultDto<ProductInventoryInOutDto>> GetProdInOutStatisticList(QueryProductInventoryInOutDto param)
        {
            // An empty or whitespace sort falls back to product name ascending, and the string is
            // applied as a dynamic LINQ order expression.
            if (param.Sorting.IsNullOrWhiteSpace())
            {
                param.Sorting = "ProductName ASC"; ;
            }
            //范围更改为  料号，名称，规格型号，分类
            List<Guid> productIds = null;
            if (!param.ProductIds.IsNullOrWhiteSpace())
            {
                // ProductIds is a comma-separated list of Guids, and empty entries are dropped, so
                // "a,,b" yields two ids; any entry that is not a valid Guid makes Guid.Parse
                // throw.
                productIds = param.ProductIds.Split(",", StringSplitOptions.RemoveEmptyEntries).Select(str => Guid.Parse(str)).ToList();
            }
            //物品
            var queryable = (await _productRepository.WithDetailsAsync(p => p.StoreRoomWarnings))
                                .WhereIf(param.CategoryId != null, s => s.CategoryId == param.CategoryId)
                                .WhereIf(productIds?.Count > 0, s => productIds.Contains(s.Id))
                                .WhereIf(param.RoomId != null, s => s.StoreRoomWarnings.Any(w => w.RoomId == param.RoomId))
                                .WhereIf(!param.Keyword.IsNullOrWhiteSpace(), s => s.ProductName.Contains(param.Keyword) || s.ProductCode.Contains(param.Keyword) || s.SpecificationName.Contains(param.Keyword))
                                .OrderBy(param.Sorting ?? "CreationTime");
            // The count runs on the filtered query. A room filter keeps products with a warning
            // entry for that room, and a keyword matches the name, code or specification.
            var totalCount = await AsyncExecuter.CountAsync(queryable);
            var productList = await AsyncExecuter.ToListAsync(queryable.IncludeDetails());
            // These ids restrict the stock and movement queries that follow.
            var productIdList = productList.Select(p => p.Id).ToList();

            //物品货位(根据库存数)
            var skuQueryable = await _productSkuRepository.GetQueryableAsync();
            skuQueryable = skuQueryable.WhereIf(param.RoomId != null, k => k.RoomId == param.RoomId);
            // Only slots holding a positive quantity are kept, and the room filter applies here
            // but not to the movement records below.
            var allSkuList = skuQueryable.Where(k => productIdList.Contains(k.ProductId) && k.Num > 0).ToList();

            var invQueryable = await _inventoryEntityRepository.GetQueryableAsync();
            //这里不限货位，为了推选推荐出库货位
            invQueryable = invQueryable.Where(k => productIdList.Contains(k.ProductId));
            if (param.DayTime != null )
            {
                // The day becomes a range from 00:00:00 to 23:59:59 with both ends inclusive, so a
                // record at 23:59:59.5 on that day falls outside it.
                var dayStart = Convert.ToDateTime(param.DayTime.Value.ToString("yyyy-MM-dd 00:00:00"));
                var dayEnd = Convert.ToDateTime(param.DayTime.Value.ToString("yyyy-MM-dd 23:59:59"));
                invQueryable = invQueryable.Where(k => k.OperationTime >= dayStart && k.OperationTime <= dayEnd);
            }
            // Movements are materialized newest first.
            var inventoryList = invQueryable.OrderByDescending(k => k.OperationTime).ToList();
            // These lookups are stored in fields of the partial class before the mapping below
            // runs.
            allRoomList = await _storeRoomRepository.GetListAsync();
            allShelfList = await _storeRoomAreaRepository.GetListAsync();
            categories = await _categoryRepository.GetListAsync();

            // The total is the filtered product count, and every loaded product is mapped with
            // MapToGetOutputDto.
            return new PagedResultDto<ProductInventoryInOutDto>(totalCount, productList.Select(MapToGetOutputDto).ToList());
        }
    }
}
