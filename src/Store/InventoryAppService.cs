/*
 * Serves spare-part stock queries and stock-limit settings to authenticated callers. Stock is read
 * from two sources: StoreRoomWarning rows hold a running count and min/max limits per product and
 * room, and ProductSku rows hold batch quantities by room, shelf and production date. The list
 * methods filter, sort, count and page products in the database. They then load the SKU, room and
 * shelf rows for that page into memory and join them there to build nested DTOs. Product totals
 * come from the warning counts in the room-based methods and from SKU quantities in the SKU views;
 * the service keeps no state of its own beyond its injected repositories and services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DataPipeline.Application.Contracts.OrgaizationUnits;
using DataPipeline.Application.Contracts.Users;
using Jalrinix.SparePart.Permissions;
using Jalrinix.SparePart.Products;
using Jalrinix.SparePart.StoreForms;
using Jalrinix.SparePart.StoreRooms;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using SparePart.Core;
using SparePart.NetCore.Model.Utils.Common;
using SparePart.NetCore.Model.Utils.Security;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Auditing;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.ObjectMapping;
using Extension.DataManager;
using Jalrinix.SparePart.AbpFlowable.JWorkflow;
using Jalrinix.SparePart.BackgroundJobs;

namespace Jalrinix.SparePart.Store
{
    /// <summary>
    /// Every method of the class requires an authenticated caller, and no method here adds a
    /// narrower policy of its own.
    /// </summary>
    [Authorize]
    public class InventoryAppService : ApplicationService, IInventoryAppService
    {
        private readonly IDataFilter _dataFilter;
        private readonly IHdUserAppService _hdUserAppService;
        private readonly IHdOrganizationUnitLookupAppService _hdOrganizationUnitAppService;
        private readonly IRepository<StoreRoom, Guid> _storeRoomRepository;
        private readonly IRepository<StoreRoomArea, Guid> _storeRoomAreaRepository;
        private readonly IRepository<StoreProductEntity, Guid> _productRepository;
        private readonly IRepository<StoreFormEntity, Guid> _storeFormRepository;
        private readonly IRepository<StoreFormItemEntity, long> _storeFormItemRepository;
        /// <summary>
        /// SKU rows are stock batches: each carries ProductId, RoomId, an optional ShelfId, Num and
        /// production dates, and the detail views sum their Num.
        /// </summary>
        private readonly IRepository<ProductSku, Guid> _productSkuRepository;
        /// <summary>
        /// Read only by GetInventoryListAsync, which pages these stock-in and stock-out records.
        /// </summary>
        private readonly IRepository<InventoryEntity, Guid> _inventoryEntityRepository;
        private readonly IRepository<RequestProductFormEntity, Guid> _requestFormRepository;
        private readonly IRepository<RequestProductFormItemEntity, long> _requestFormItemRepository;
        private readonly IRepository<SparePartOperateRecord, Guid> _operateRecordRepository;
        /// <summary>
        /// One row per product and room pair, holding CurrentNum and the min/max limits; it is the
        /// per-room stock figure for the room-based methods.
        /// </summary>
        private readonly IRepository<StoreRoomWarning, Guid> _storeRoomWarningRepository;
        /// <summary>
        /// Serves as the category tree: a category's descendants are the rows whose Code begins
        /// with its Code.
        /// </summary>
        private readonly IRepository<DataDictionary, Guid> _categoryRepository;

        public InventoryAppService(IDataFilter dataFilter,
            IHdUserAppService hdUserAppService,
            IHdOrganizationUnitLookupAppService hdOrganizationUnitAppService,
            IRepository<StoreRoom, Guid> storeRoomRepository,
            IRepository<StoreRoomArea, Guid> storeRoomAreaRepository,
            IRepository<StoreProductEntity, Guid> productRepository,
            IRepository<StoreFormEntity, Guid> storeFormRepository,
            IRepository<StoreFormItemEntity, long> storeFormItemRepository,
            IRepository<ProductSku, Guid> productSkuRepository,
            IRepository<InventoryEntity, Guid> inventoryEntityRepository,
            IRepository<RequestProductFormEntity, Guid> requestFormRepository,
            IRepository<RequestProductFormItemEntity, long> requestFormItemRepository,
            IRepository<SparePartOperateRecord, Guid> operateRecordRepository,
            IRepository<StoreRoomWarning, Guid> storeRoomWarningRepository,
            IRepository<DataDictionary, Guid> categoryRepository)
        {
            _dataFilter = dataFilter;
            _hdUserAppService = hdUserAppService;
            _hdOrganizationUnitAppService = hdOrganizationUnitAppService;
            _storeRoomRepository = storeRoomRepository;
            _storeRoomAreaRepository = storeRoomAreaRepository;
            _productRepository = productRepository;
            _storeFormRepository = storeFormRepository;
            _storeFormItemRepository = storeFormItemRepository;
            _productSkuRepository = productSkuRepository;
            _inventoryEntityRepository = inventoryEntityRepository;
            _requestFormRepository = requestFormRepository;
            _requestFormItemRepository = requestFormItemRepository;
            _operateRecordRepository = operateRecordRepository;
            _storeRoomWarningRepository = storeRoomWarningRepository;
            _categoryRepository = categoryRepository;
        }

        /// <summary>
        /// 获取某个商品当前库存量
        /// </summary>
        /// <param name="productId"></param>
        /// <param name="roomId"></param>
        /// <returns></returns>
        public async Task<int> GetInventoryNumByProductAsync(Guid productId, Guid? roomId)
        {
            // The product filter is always applied; the room filter is added only when roomId is
            // given, so a null roomId sums the product across every room.
            var query = (await _storeRoomWarningRepository.GetQueryableAsync())
                .Where(w => w.ProductId == productId)
                .WhereIf(roomId.HasValue, w => w.RoomId == roomId);

            // CurrentNum is cast to int and then to int? so that an empty match can come back as
            // null instead of failing; the next line turns that null into 0.
            var result = await AsyncExecuter.SumAsync(query, w => (int?)(int)w.CurrentNum);
            return result ?? 0;
        }

        /// <summary>
        /// 商品列表查询（根据库房）
        /// </summary>
        public async Task<PagedResultDto<ProductInventoryDto>> GetProductListWithRoomAndSkuAsync(
            QueryProductWithInventoryDto param)
        {
            // Sorting is filled in first, so the `?? "CreationTime"` fallback further down is only
            // a second guard.
            if (param.Sorting.IsNullOrWhiteSpace())
            {
                param.Sorting = "ProductName ASC";
            }

            // 1. 解析分类ID
            List<Guid> cateIds = null;
            if (!param.CategoryIds.IsNullOrWhiteSpace())
            {
                // Empty entries are dropped, so "a,,b" yields two ids. Guid.Parse throws a
                // FormatException on any malformed id, and that fails the whole request.
                cateIds = param.CategoryIds.Split(",", StringSplitOptions.RemoveEmptyEntries)
                    .Select(str => Guid.Parse(str))
                    .ToList();
            }

            // This is skipped when CategoryIds is absent or gives no ids, for example ",". With no
            // ids, the later category filter is also not applied.
            if (!cateIds.IsNullOrEmpty())
            {
                //获取所有子集
                var categoryIdsWithChildren = cateIds.AsReadOnly().ToList();
                // Each requested id costs one lookup plus one prefix query. An id with no matching
                // category stays in the list but adds no children.
                foreach (var id in cateIds)
                {
                    var category = await _categoryRepository.FindAsync(id);
                    if (category != null)
                    {
                        //获取所有子集
                        var allChildrenIds = (await _categoryRepository.GetListAsync(x =>
                            x.Code.StartsWith(category.Code))).Select(x => x.Id);
                        foreach (var childId in allChildrenIds)
                        {
                            // AddIfNotContains removes duplicates, so a parent and its child both
                            // being requested, or the prefix match returning the parent itself,
                            // adds each id only once.
                            categoryIdsWithChildren.AddIfNotContains(childId);
                        }
                    }
                }

                cateIds = categoryIdsWithChildren;
            }

            // 2. 解析商品ID
            List<Guid> productIds = null;
            if (!param.ProductIds.IsNullOrWhiteSpace())
            {
                productIds = param.ProductIds.Split(",", StringSplitOptions.RemoveEmptyEntries)
                    .Select(str => Guid.Parse(str))
                    .ToList();
            }

            // 3. 构建查询条件
            var query = await _productRepository.WithDetailsAsync(p => p.StoreRoomWarnings);
            // All filters combine with AND. The keyword may match name, code or specification.
            // CategoryId and the expanded cateIds are separate conditions that must both hold when
            // both are given. The room filter keeps only products that have a warning row for that
            // room, whatever its count.
            query = query.WhereIf(!param.Keyword.IsNullOrWhiteSpace(),
                    f => f.ProductName.Contains(param.Keyword) ||
                         f.ProductCode.Contains(param.Keyword) ||
                         f.SpecificationName.Contains(param.Keyword))
                .WhereIf(param.CategoryId.HasValue, f => f.CategoryId == param.CategoryId)
                .WhereIf(cateIds?.Count > 0, f => cateIds.Contains(f.CategoryId))
                .WhereIf(productIds?.Count > 0, f => productIds.Contains(f.Id))
                .WhereIf(param.RoomId.HasValue,
                    f => f.StoreRoomWarnings.Any(w => w.RoomId == param.RoomId));

            //未盘点/已盘点
            switch (param.CheckState)
            {
                case CheckStateEnum.UnCheck:
                    // The check window starts at midnight five days before today and excludes that
                    // exact instant. If today is the 10th, only inventory-check form items created
                    // after the 5th at 00:00 count. The list stays an IQueryable, so it becomes a
                    // subquery inside the product query.
                    var checkProductIds = ((await _storeFormItemRepository.GetQueryableAsync())
                        .Where(i => i.CreationTime > DateTime.Now.Date.AddDays(-5))
                        .Where(c => c.StoreForm.FormType == StoreFormTypeEnum.InventoryCheck)).Select(i => i.ProductId);
                    // UnCheck keeps products that have no inventory-check item in the window; any
                    // other CheckState value leaves the query unchanged.
                    query = query.Where(p => !checkProductIds.Contains(p.Id));
                    break;
                case CheckStateEnum.Check:
                    var checkProductIdsCheck = ((await _storeFormItemRepository.GetQueryableAsync())
                        .Where(i => i.CreationTime > DateTime.Now.Date.AddDays(-5))
                        .Where(c => c.StoreForm.FormType == StoreFormTypeEnum.InventoryCheck)).Select(i => i.ProductId);
                    // Check is the inverse of UnCheck: it keeps only products that were checked
                    // within the same five-day window.
                    query = query.Where(p => checkProductIdsCheck.Contains(p.Id));
                    break;
            }

            query = query.OrderBy(param.Sorting ?? "CreationTime");
            // The total is counted after filtering and sorting but before paging, so it reports
            // every match rather than the size of the page.
            var totalCount = await AsyncExecuter.CountAsync(query);

            // PageBy applies the skip and take taken from param.
            query = query.PageBy(param);
            // IncludeDetails loads the related details, including the StoreRoomWarnings used to
            // build RoomList below.
            var productList = await AsyncExecuter.ToListAsync(query.IncludeDetails());
            var allProductIds = productList.Select(p => p.Id).ToList();

            // 5. 查询所有相关SKU
            var allSkuList = (await _productSkuRepository.GetQueryableAsync())
                .WhereIf(param.RoomId.HasValue, k => k.RoomId == param.RoomId)
                .Where(k => allProductIds.Contains(k.ProductId))
                .ToList();

            // 提前查询所有库房和货架（避免N+1）
            var allRoomList = await _storeRoomRepository.GetListAsync();

            // All rooms, shelves and categories are loaded in full, unfiltered, so the joins below
            // run in memory without extra queries per product.
            var allShelfList = await _storeRoomAreaRepository.GetListAsync();

            var categories = await _categoryRepository.GetListAsync();

            // Each DTO gets its category code, then one RoomList entry per warning row, limited to
            // param.RoomId when it is given.
            var result = productList.Select(p =>
            {
                var dto = ObjectMapper.Map<StoreProductEntity, ProductInventoryDto>(p);
                dto.CategoryCode = categories.FirstOrDefault(x => x.Id == dto.CategoryId)?.Code;
                // 库房明细
                dto.RoomList = p.StoreRoomWarnings?
                    .WhereIf(param.RoomId.HasValue, w => w.RoomId == param.RoomId)
                    .Select(w =>
                    {
                        // Each room entry copies the warning's count and limits and takes its name
                        // from the preloaded room list. A room missing from that list gives a null
                        // RoomName.
                        var roomDto = new StoreRoomWarningDto
                        {
                            RoomId = w.RoomId,
                            RoomName = allRoomList.FirstOrDefault(r => r.Id == w.RoomId)?.RoomName,
                            CurrentNum = w.CurrentNum,
                            MaxLimit = w.MaxLimit,
                            MinLimit = w.MinLimit
                        };
                        // 查询该库房下的SKU明细
                        roomDto.SkuList = allSkuList
                            .Where(k => k.RoomId == w.RoomId && k.ProductId == w.ProductId)
                            .Select(k => new SkuDto
                            {
                                Id = k.Id,
                                ProductId = k.ProductId,
                                Num = k.Num,
                                RoomId = roomDto.RoomId,
                                RoomName = roomDto.RoomName,
                                ShelfId = k.ShelfId,
                                ShelfName = k.ShelfId == null
                                    ? ""
                                    : allShelfList.GetRoomAreaName(k.ShelfId ?? Guid.Empty),
                                ProductionDate = k.ProductionDate,
                                ProductionInDate = k.ProductionInDate,
                                CreationTime = k.CreationTime
                            })
                            .OrderBy(k => k.ProductionDate) // 近效期靠前
                            .ToList();
                        // Within a room, SKUs are matched on both room and product and sorted by
                        // ascending ProductionDate. A SKU with no shelf gets an empty ShelfName;
                        // otherwise the name comes from GetRoomAreaName over the full shelf list.
                        return roomDto;
                    }).ToList();
                //商品总库存
                dto.CurrentNum = dto.RoomList?.Sum(w => w.CurrentNum) ?? 0;
                // The total is the sum of the listed rooms' warning counts. Rooms counting 3 and 5
                // give 8; with a RoomId filter only that room's count remains.
                return dto;
            }).ToList();

            return new PagedResultDto<ProductInventoryDto>(totalCount, result);
        }

        /// <summary>
        /// 商品列表查询SKU（按商品查看详情使用）
        /// </summary>
        public async Task<PagedResultDto<ProductWithSkuDto>> GetProductListWithSkuAsync(
            QueryProductWithInventoryDto param)
        {
            // Unlike the room-based list, this method matches only the listed category ids and
            // does not expand them to child categories.
            if (param.Sorting.IsNullOrWhiteSpace())
            {
                param.Sorting = "ProductName ASC";
            }

            // 1. 解析分类ID
            List<Guid> cateIds = null;
            if (!param.CategoryIds.IsNullOrWhiteSpace())
            {
                cateIds = param.CategoryIds.Split(",", StringSplitOptions.RemoveEmptyEntries)
                    .Select(str => Guid.Parse(str))
                    .ToList();
            }

            // 2. 解析商品ID
            List<Guid> productIds = null;
            if (!param.ProductIds.IsNullOrWhiteSpace())
            {
                productIds = param.ProductIds.Split(",", StringSplitOptions.RemoveEmptyEntries)
                    .Select(str => Guid.Parse(str))
                    .ToList();
            }

            // 3. 构建查询条件
            var query = await _productRepository.GetQueryableAsync();
            // When RoomId is set, a product qualifies only if its warning row for that room has
            // CurrentNum above 0, so products with no stock there are excluded.
            query = query.WhereIf(!param.Keyword.IsNullOrWhiteSpace(),
                    f => f.ProductName.Contains(param.Keyword) ||
                         f.ProductCode.Contains(param.Keyword) ||
                         f.SpecificationName.Contains(param.Keyword))
                .WhereIf(param.CategoryId.HasValue, f => f.CategoryId == param.CategoryId)
                .WhereIf(cateIds?.Count > 0, f => cateIds.Contains(f.CategoryId))
                .WhereIf(productIds?.Count > 0, f => productIds.Contains(f.Id))
                .WhereIf(param.RoomId.HasValue,
                    f => f.StoreRoomWarnings.Any(w => w.CurrentNum > 0 &&
                                                      w.RoomId == param.RoomId));
        
            //未盘点/已盘点
            switch (param.CheckState)
            {
                // This uses the same five-day inventory-check window as the room-based list:
                // UnCheck excludes the products found there, and Check keeps only those.
                case CheckStateEnum.UnCheck:
                    var checkProductIds = ((await _storeFormItemRepository.GetQueryableAsync())
                        .Where(i => i.CreationTime > DateTime.Now.Date.AddDays(-5))
                        .Where(c => c.StoreForm.FormType == StoreFormTypeEnum.InventoryCheck)).Select(i => i.ProductId);
                    query = query.Where(p => !checkProductIds.Contains(p.Id));
                    break;
                case CheckStateEnum.Check:
                    var checkProductIdsCheck = ((await _storeFormItemRepository.GetQueryableAsync())
                        .Where(i => i.CreationTime > DateTime.Now.Date.AddDays(-5))
                        .Where(c => c.StoreForm.FormType == StoreFormTypeEnum.InventoryCheck)).Select(i => i.ProductId);
                    query = query.Where(p => checkProductIdsCheck.Contains(p.Id));
                    break;
            }

            // Sorting was defaulted above, so it is never empty here.
            query = query.OrderBy(param.Sorting);
            // The count is taken before paging so that totalCount reflects every matching product.
            var totalCount = await AsyncExecuter.CountAsync(query);

            query = query.PageBy(param);
            var productList = await AsyncExecuter.ToListAsync(query);
            var allProductIds = productList.Select(p => p.Id).ToList();
            // 5. 查询所有相关SKU
            var allSkuList = (await _productSkuRepository.GetQueryableAsync())
                .WhereIf(param.RoomId.HasValue, k => k.RoomId == param.RoomId)
                .Where(k => allProductIds.Contains(k.ProductId))
                .ToList();

            // 提前查询所有相关库房和货架（避免N+1）
            var allRoomIds = allSkuList.Select(k => k.RoomId).Distinct().ToList();
            // Only the rooms and shelves that the page's SKUs refer to are fetched, unlike the
            // full loads in the room-based list.
            var allRoomList = (await _storeRoomRepository.GetQueryableAsync())
                .Where(r => allRoomIds.Contains(r.Id))
                .ToList();

            // ShelfId is nullable, so a null can be in this list; it matches no shelf row.
            var allShelfIds = allSkuList.Select(k => k.ShelfId).Distinct().ToList();
            var allShelfList = (await _storeRoomAreaRepository.GetQueryableAsync())
                .Where(a => allShelfIds.Contains(a.Id))
                .ToList();

            // SKUs are grouped under their product. RoomName and ShelfName come from the preloaded
            // lists and are null when there is no match, including a SKU with no shelf. Rows are
            // sorted by room name, then by earliest production date.
            var result = productList.Select(p =>
            {
                // 商品基本信息+当前库存
                var dto = ObjectMapper.Map<StoreProductEntity, ProductWithSkuDto>(p);
                // 商品下的所有SKU明细
                dto.SkuList = allSkuList
                    .Where(k => k.ProductId == p.Id)
                    .Select(k => new SkuDto
                    {
                        Id = k.Id,
                        ProductId = k.ProductId,
                        Num = k.Num,
                        RoomId = k.RoomId,
                        RoomName = allRoomList.FirstOrDefault(r => r.Id == k.RoomId)?.RoomName,
                        ShelfId = k.ShelfId,
                        ShelfName =
                            allShelfList.FirstOrDefault(a => a.Id == k.ShelfId)?.AreaName,
                        ProductionDate = k.ProductionDate,
                        ProductionInDate = k.ProductionInDate,
                        CreationTime = k.CreationTime
                    })
                    .OrderBy(k => k.RoomName)
                    .ThenBy(k => k.ProductionDate) // 近效期靠前
                    .ToList();
                //商品总库存
                dto.CurrentNum = dto.SkuList?.Sum(k => k.Num) ?? 0;
                // Here the total is the sum of SKU Num, not the warning counts. When RoomId is
                // set, only that room's SKUs are included.
                return dto;
            }).ToList();

            return new PagedResultDto<ProductWithSkuDto>(totalCount, result);
        }

        /// <summary>
        /// （单个）根据商品查询库存
        /// </summary>
        /// <param name="productId">商品ID</param>
        /// <returns></returns>
        public async Task<ProductWithSkuDto> GetProductWithSkuAsync(Guid productId)
        {
            // 1. 查询商品基本信息
            var product = await _productRepository.GetAsync(productId);
            // GetAsync throws when the product does not exist. The warning collection is loaded
            // onto the entity before the entity is mapped to the DTO.
            await _productRepository.EnsureCollectionLoadedAsync(product, p => p.StoreRoomWarnings);

            // 2. 查询该商品下的所有SKU（按库房关联）
            var allSkuList = (await _productSkuRepository.GetQueryableAsync())
                .Where(k => k.ProductId == product.Id)
                .ToList();

            // 提前查询所有相关库房和货架
            var allRoomIds = allSkuList.Select(k => k.RoomId).Distinct().ToList();
            // The room and shelf lookups are limited to the ids that this product's SKUs use, and
            // each takes one query.
            var allRoomList = (await _storeRoomRepository.GetQueryableAsync())
                .Where(r => allRoomIds.Contains(r.Id))
                .ToList();

            // A null ShelfId stays in the id list, and a SKU without a shelf ends up with a null
            // ShelfName.
            var allShelfIds = allSkuList.Select(k => k.ShelfId).Distinct().ToList();
            var allShelfList = (await _storeRoomAreaRepository.GetQueryableAsync())
                .Where(a => allShelfIds.Contains(a.Id))
                .ToList();

            // 3. 封装SKU列表
            var result = ObjectMapper.Map<StoreProductEntity, ProductWithSkuDto>(product);
            // Every SKU of the product is listed across all rooms. They are sorted by room name,
            // then by production date ascending, so within each room the earliest-produced batch
            // comes first.
            result.SkuList = allSkuList.Select(k => new SkuDto
                {
                    Id = k.Id,
                    ProductId = k.ProductId,
                    Num = k.Num,
                    RoomId = k.RoomId,
                    RoomName = allRoomList.FirstOrDefault(r => r.Id == k.RoomId)?.RoomName,
                    ShelfId = k.ShelfId,
                    ShelfName = allShelfList.FirstOrDefault(a => a.Id == k.ShelfId)
                        ?.AreaName,
                    ProductionDate = k.ProductionDate,
                    ProductionInDate = k.ProductionInDate,
                    CreationTime = k.CreationTime
                })
                .OrderBy(k => k.RoomName)
                .ThenBy(k => k.ProductionDate) // 近效期靠前
                .ToList();
            //商品总库存
            result.CurrentNum = result.SkuList?.Sum(k => k.Num) ?? 0;
            // CurrentNum is the sum of all SKU Num values, for example batches of 2, 4 and 6 give
            // 12. With no SKUs the sum is 0.
            return result;
        }

        /// <summary>
        /// 设置商品库房预警
        /// </summary>
        public async Task<string> SetStoreRoomWarningAsync(SetStoreRoomWarningDto input)
        {
            //商品归口、名称
            var product = await _productRepository.GetAsync(input.ProductId);

            // The result is discarded; GetAsync throws when the room does not exist, so an unknown
            // RoomId stops the call before any write.
            await _storeRoomRepository.GetAsync(input.RoomId);

            // A product and room pair has at most one warning row, and this lookup decides whether
            // to insert or update it.
            var warning = await _storeRoomWarningRepository.FirstOrDefaultAsync(w =>
                w.RoomId == input.RoomId && w.ProductId == input.ProductId);
            if (warning == null)
            {
                // A new row takes ProductName from the product loaded above and starts with
                // CurrentNum 0.
                warning = new StoreRoomWarning(GuidGenerator.Create())
                {
                    RoomId = input.RoomId,
                    ProductId = input.ProductId,
                    ProductName = product.ProductName,
                    CurrentNum = 0,
                    MaxLimit = input.MaxLimit,
                    MinLimit = input.MinLimit
                };
                await _storeRoomWarningRepository.InsertAsync(warning);
            }
            else
            {
                // Only the limits change on an existing row; CurrentNum and ProductName keep their
                // stored values.
                warning.MaxLimit = input.MaxLimit;
                warning.MinLimit = input.MinLimit;
                await _storeRoomWarningRepository.UpdateAsync(warning);
            }

            // The same fixed message is returned for both the insert and the update path.
            return "设置成功！";
        }

        /// <summary>
        /// 查询出入库明细
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<InventoryDto>> GetInventoryListAsync(QueryInventoryDto param)
        {
            // The default order is newest first.
            if (param.Sorting.IsNullOrWhiteSpace())
            {
                param.Sorting = "CreationTime DESC";
            }

            var query = await _inventoryEntityRepository.GetQueryableAsync();
            // Both dates are cut to whole days. StartDate includes its entire day from midnight.
            // EndDate becomes midnight of the following day with a strict less-than, so a record
            // at 23:59 on the end day is included whatever time EndDate carries.
            query = query.WhereIf(param.StartDate.HasValue, f => f.CreationTime >= param.StartDate.Value.Date)
                .WhereIf(param.EndDate.HasValue, f => f.CreationTime < param.EndDate.Value.Date.AddDays(1))
                .WhereIf(param.ProeuctId.HasValue, f => f.ProductId == param.ProeuctId);

            query = query.OrderBy(param.Sorting);
            // LongCountAsync counts before paging and returns a long total, unlike the int counts
            // used in the product lists.
            var totalCount = await AsyncExecuter.LongCountAsync(query);

            query = query.PageBy(param);
            var inventoryList = await AsyncExecuter.ToListAsync(query);
            // The page is mapped as a whole list, and the records are returned as stored, with no
            // joins.
            var result = ObjectMapper.Map<List<InventoryEntity>, List<InventoryDto>>(inventoryList);
            return new PagedResultDto<InventoryDto>(totalCount, result);
        }
    }
}
