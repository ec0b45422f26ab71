/*
 * Serves stock-in forms: it reads one form with its items, lists and pages forms, and turns a WMS
 * import into a normal stock-in form. Read paths load forms from the store-form repository and
 * then fetch rooms, shelves (room areas), products and request forms in batches by the ids
 * collected from the form items, joining them in memory while building the DTOs. The list method
 * also writes each page to the distributed form cache for five minutes. The WMS path resolves
 * room, product and shelf codes to ids, then passes the built form to InStoreAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Threading.Tasks;
using DataPipeline.Application.Contracts.OrgaizationUnits;
using DataPipeline.Application.Contracts.Users;
using Jalrinix.AbpExtensions.Core;
using Jalrinix.SparePart.StoreForms;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using SparePart.Core;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Auditing;
using Volo.Abp.Caching;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Users;

namespace Jalrinix.SparePart.Store;

/// <summary>
/// 入库单
/// </summary>
[Authorize]
public class InStoreAppService : SparePartAppService, IInStoreAppService
{
    /// <summary>
    /// Held for data filtering; none of the methods here use it.
    /// </summary>
    private readonly IDataFilter _dataFilter;
    private readonly IRepository<StoreRoom, Guid> _storeRoomRepository;
    private readonly IRepository<StoreRoomArea, Guid> _storeRoomAreaRepository;
    private readonly IRepository<StoreFormEntity, Guid> _storeFormRepository;
    private readonly IRepository<StoreProductEntity, Guid> _productRepository;
    private readonly IRepository<ProductSku, Guid> _productSkuRepository;
    private readonly IRepository<StoreRoomWarning, Guid> _storeRoomWarningRepository;
    private readonly IRepository<InventoryEntity, Guid> _inventoryEntityRepository;
    private readonly IRepository<RequestProductFormEntity, Guid> _requestFormRepository;
    private readonly IRepository<SparePartOperateRecord, Guid> _operateRecordRepository;
    private readonly IHdUserAppService _hdUserAppService;
    private readonly IHdOrganizationUnitLookupAppService _hdOrganizationUnitAppService;

    /// <summary>
    /// 依赖注入构造方法
    /// </summary>
    public InStoreAppService(IDataFilter dataFilter,
        IDistributedCache<StoreFormDtoCache> distributedCache,
        IRepository<StoreRoom, Guid> storeRoomRepository,
        IRepository<StoreRoomArea, Guid> storeRoomAreaRepository,
        IRepository<StoreFormEntity, Guid> storeFormRepository,
        IRepository<StoreProductEntity, Guid> productRepository,
        IRepository<ProductSku, Guid> productSkuRepository,
        IRepository<StoreRoomWarning, Guid> storeRoomWarningRepository,
        IRepository<InventoryEntity, Guid> inventoryEntityRepository,
        IRepository<RequestProductFormEntity, Guid> requestFormRepository,
        IRepository<SparePartOperateRecord, Guid> operateRecordRepository,
        IHdUserAppService hdUserAppService,
        IHdOrganizationUnitLookupAppService hdOrganizationUnitAppService)
    {
        _dataFilter = dataFilter;
        // Shared cache that GetInStoreFormListAsync fills with each computed page under a key
        // built from the query.
        FormCaches = distributedCache;
        _storeRoomRepository = storeRoomRepository;
        _storeRoomAreaRepository = storeRoomAreaRepository;
        _storeFormRepository = storeFormRepository;
        _productRepository = productRepository;
        _productSkuRepository = productSkuRepository;
        _storeRoomWarningRepository = storeRoomWarningRepository;
        _inventoryEntityRepository = inventoryEntityRepository;
        _requestFormRepository = requestFormRepository;
        _operateRecordRepository = operateRecordRepository;
        _hdUserAppService = hdUserAppService;
        _hdOrganizationUnitAppService = hdOrganizationUnitAppService;
    }

    /// <summary>
    /// 表单缓存
    /// </summary>
    protected IDistributedCache<StoreFormDtoCache> FormCaches { get; }

    /// <summary>
    /// 获取入库单详情
    /// </summary>
    /// <param name="inStoreFormId"></param>
    /// <returns></returns>
    public async Task<StoreFormDto> GetInStoreFormAsync(Guid inStoreFormId)
    {
        // Loads the form with its details, then makes sure the item collection is loaded, because
        // every later lookup is driven by the items.
        var entity = await _storeFormRepository.GetAsync(inStoreFormId, true);
        await _storeFormRepository.EnsureCollectionLoadedAsync(entity, t => t.StoreFormItems);

        // The room is taken from the first item only, so a form is treated as belonging to a
        // single room; with no items roomId is null.
        var roomId = entity.StoreFormItems.FirstOrDefault()?.RoomId;
        var room = await _storeRoomRepository.FindAsync(r => r.Id == roomId, true);

        #region 查找库区及产品对象

        // Distinct ids keep the shelf and product queries to one IN lookup each, and the matching
        // is then done in memory per item.
        var shelfIds = entity.StoreFormItems?.Select(f => f.ShelfId).Distinct().ToList();
        var areaQueryable = await _storeRoomAreaRepository.GetQueryableAsync();
        var allShelfList = areaQueryable.Where(s => shelfIds.Contains(s.Id)).ToList();

        var allProductIds = entity.StoreFormItems?.Select(i => i.ProductId).Distinct().ToList();
        var productQueryable = await _productRepository.GetQueryableAsync();
        var allProductList = productQueryable.Where(p => allProductIds.Contains(p.Id)).ToList();

        #endregion

        var storeFormDto = ObjectMapper.Map<StoreFormEntity, StoreFormDto>(entity);
        storeFormDto.RoomId = roomId;
        storeFormDto.RoomName = room?.RoomName;
        // Each item DTO is enriched from the preloaded lists; a product or shelf that no longer
        // exists just leaves those fields null.
        storeFormDto.StoreFormItems = entity.StoreFormItems?.Select(item =>
        {
            var product = allProductList.FirstOrDefault(p => p.Id == item.ProductId);

            var itemDto = ObjectMapper.Map<StoreFormItemEntity, StoreFormItemDto>(item);
            // Every item gets the room name of the first item's room, not a lookup by its own
            // RoomId.
            itemDto.RoomName = room?.RoomName;
            itemDto.ShelfName = allShelfList.FirstOrDefault(s => s.Id == itemDto.ShelfId)?.AreaName;
            itemDto.ProductCode = product?.ProductCode;
            itemDto.CategoryId = product?.CategoryId;
            itemDto.CategoryName = product?.CategoryName;
            itemDto.SpecificationName = product?.SpecificationName;
            itemDto.ProductImages = product?.ProductImages;
            return itemDto;
        }).ToList();

        return storeFormDto;
    }

    /// <summary>
    /// 获取入库单列表
    /// </summary>
    /// <returns>PagedResultDto</returns>
    public async Task<PagedResultDto<StoreFormDto>> GetInStoreFormListAsync(QueryInStoreFormDto param)
    {
        if (param.Sorting.IsNullOrWhiteSpace())
        {
            // Default order is newest first, as the string "CreationTime DESC" read by
            // System.Linq.Dynamic.Core.
            param.Sorting = nameof(StoreFormEntity.CreationTime) + $" DESC";
        }

        var queryable = await _storeFormRepository.WithDetailsAsync(f => f.StoreFormItems);
        // Only the three stock-in form types are listed; other form types in the same table are
        // excluded.
        queryable = queryable.Where(f => f.FormType == InStoreFormTypeEnum.Normal
                                   || f.FormType == InStoreFormTypeEnum.InitializeStoreForm
                                   || f.FormType == InStoreFormTypeEnum.DeliveryOrderToStore);

        #region 关键字查询

        if (!param.Keyword.IsNullOrWhiteSpace())
        {
            var productQueryable = await _productRepository.GetQueryableAsync();
            // Kept as an unexecuted query so it becomes a subquery inside the form filter instead
            // of loading product ids.
            var productIdQuery = productQueryable
                .Where(p => ((p.ProductName.Contains(param.Keyword) || p.ProductCode.Contains(param.Keyword))))
                .Select(p => p.Id);

            // A keyword matches either the batch text or any item whose product name or code
            // contains it.
            queryable = queryable.Where(f => f.Batch.Contains(param.Keyword) ||
                                      f.StoreFormItems.Any(i => productIdQuery.Contains(i.ProductId)));
        }

        #endregion

        #region 查询单据创建的起始时间和结束时间

        // Both bounds work on whole days: a StartDate of 15:30 is cut to midnight, and the end
        // bound is midnight after EndDate, so all of the end day is included.
        queryable = queryable.WhereIf(param.StartDate.HasValue, f => f.CreationTime >= param.StartDate.Value.Date);

        queryable = queryable.WhereIf(param.EndDate.HasValue,
            f => f.CreationTime < param.EndDate.Value.Date.AddDays(1));

        #endregion

        if (param.RoomId.HasValue)
        {
            // A form matches a room if at least one of its items is stored in that room.
            queryable = queryable.Where(x => x.StoreFormItems.Any(i => i.RoomId == param.RoomId));
        }

        queryable = queryable.OrderBy(param.Sorting);

        // Counted before paging so TotalCount reflects every matching form, not just the current
        // page.
        var count = await AsyncExecuter.LongCountAsync(queryable);

        var cacheKey = param.GetKey();

        // PageBy applies the skip and take from param after ordering, which keeps pages stable for
        // a given sort.
        queryable = queryable.PageBy(param);

        var list = await AsyncExecuter.ToListAsync(queryable);

        #region 查找仓库对象、库区对象、产品对象

        // Related data is fetched once per page: collect distinct ids across all items, then query
        // each table once.
        var allRoomIds = list.SelectMany(f => f.StoreFormItems).Select(i => i.RoomId).Distinct().ToList();
        var roomQueryable = await _storeRoomRepository.GetQueryableAsync();
        var allRoomList = roomQueryable.Where(r => allRoomIds.Contains(r.Id)).ToList();

        var allShelfIds = list.SelectMany(f => f.StoreFormItems).Select(i => i.ShelfId).Distinct().ToList();
        var areaQueryable = await _storeRoomAreaRepository.GetQueryableAsync();
        var allShelfList = areaQueryable.Where(s => allShelfIds.Contains(s.Id)).ToList();

        var allProductIds = list.SelectMany(f => f.StoreFormItems).Select(i => i.ProductId).Distinct().ToList();
        var allProductQueryable = await _productRepository.GetQueryableAsync();
        var allProductList = allProductQueryable.Where(p => allProductIds.Contains(p.Id)).ToList();

        #endregion

        // Lazy sequence of linked request form ids, used inside the repository predicate to fetch
        // them in one query.
        var requestFormIds = list.Where(p => p.RequestFormId != null).Select(p => p.RequestFormId.Value);
        var requestForms = await _requestFormRepository.GetListAsync(x => requestFormIds.Contains(x.Id));

        var listDto = list.Select(form =>
        {
            var formDto = ObjectMapper.Map<StoreFormEntity, StoreFormDto>(form);

            // Only forms that point to a request form get RequestForm filled in; others keep it
            // unset.
            if (formDto.RequestFormId != null)
            {
                formDto.RequestForm = ObjectMapper.Map<RequestProductFormEntity, RequestFormDto>(
                    requestForms.FirstOrDefault(x => x.Id == formDto.RequestFormId.Value));
            }

            formDto.StoreFormItems = form.StoreFormItems?.Select(item =>
            {
                var product = allProductList.FirstOrDefault(p => p.Id == item.ProductId);

                var itemDto = ObjectMapper.Map<StoreFormItemEntity, StoreFormItemDto>(item);
                itemDto.RoomName = allRoomList.FirstOrDefault(r => r.Id == itemDto.RoomId)?.RoomName;
                // Items without a shelf get an empty string rather than null.
                itemDto.ShelfName = item.ShelfId.HasValue ? allShelfList.GetRoomAreaName(item.ShelfId.Value) : "";
                itemDto.ProductCode = product?.ProductCode;
                itemDto.CategoryId = product?.CategoryId;
                itemDto.CategoryName = product?.CategoryName;
                itemDto.SpecificationName = product?.SpecificationName;
                itemDto.ProductImages = product?.ProductImages;
                // A missing product or missing price yields 0.
                itemDto.Price = product?.Price ?? 0;
                return itemDto;
            }).ToList();

            // 用于前端显示存在不为空的入库仓库id，如果前端修改移除所有item，仓库id置为 empty
            formDto.RoomId = formDto.StoreFormItems?.FirstOrDefault()?.RoomId ?? Guid.Empty;
            // Like RoomId above, the name comes from the first item; an empty item list leaves it
            // null.
            formDto.RoomName = formDto.StoreFormItems?.FirstOrDefault()?.RoomName;

            return formDto;
        }).ToList();

        // 设置缓存
        await FormCaches.SetAsync(cacheKey,
            new StoreFormDtoCache { Items = listDto, TotalCount = count },
            new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(5) // Set your desired absolute expiration timeout
            });

        //转换为动态分页集合并返回
        return new PagedResultDto<StoreFormDto>(count, listDto);
    }

    /// <summary>
    /// WMS 入库
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    public async Task InStoreFromWmsAsync(ImportInStoreFormDto input)
    {
        // Validation order matters: empty input and blank codes are rejected before any database
        // access.
        if (input.Items == null || input.Items.Count == 0)
        {
            throw new UserFriendlyException("入库的产品明细不能为空！", null, null, null, LogLevel.Warning);
        }

        if (input.Items.Any(p => p.ProductCode.IsNullOrWhiteSpace()))
        {
            throw new UserFriendlyException("产品编码不能为空！", null, null, null, LogLevel.Warning);
        }

        // The room must exist by its code; unlike shelves, a missing room stops the import.
        var room = await _storeRoomRepository.FindAsync(r => r.RoomCode == input.RoomCode, true);
        if (room == null)
        {
            throw new UserFriendlyException($"编号[{input.RoomCode}]的仓库不存在！", null, null, null, LogLevel.Warning);
        }

        // Distinct codes cut down the size of the IN query; duplicate lines still each become
        // their own item below.
        var allProductCodes = input.Items.Select(p => p.ProductCode)
            .Where(c => !c.IsNullOrWhiteSpace()).Distinct().ToList();

        var productQueryable = await _productRepository.GetQueryableAsync();
        // The database match uses whatever comparison its collation gives, while the per-item
        // match below ignores case.
        var allProductList = productQueryable
            .Where(p => allProductCodes.Contains(p.ProductCode)).ToList();

        var allAreaCodes = input.Items.Select(p => p.ShelfCode)
            .Where(c => !c.IsNullOrWhiteSpace()).Distinct().ToList();

        var areaQueryable = await _storeRoomAreaRepository.GetQueryableAsync();
        var allAreaList = areaQueryable
            .Where(a => allAreaCodes.Contains(a.AreaCode)).ToList();

        // ToList forces this projection now, so an unknown product code throws before any form is
        // created.
        var items = input.Items.Select(item =>
        {
            var product = allProductList.FirstOrDefault(p => item.ProductCode.Equals(p.ProductCode, StringComparison.OrdinalIgnoreCase));
            if (product == null)
            {
                throw new UserFriendlyException($"编号[{item.ProductCode}]的产品不存在！", null, null, null, LogLevel.Warning);
            }
            // An unmatched or empty shelf code is not an error; the item is just stored without a
            // shelf.
            var area = allAreaList.FirstOrDefault(a => string.Equals(item.ShelfCode, a.AreaCode, StringComparison.OrdinalIgnoreCase));

            // Only product, production date, shelf and quantity are carried over; other import
            // fields are dropped here.
            return new InStoreFormItemDto()
            {
                ProductId = product.Id,
                ProductionDate = item.ProductionDate,
                ShelfId = area?.Id,
                Num = item.Num
            };
        }).ToList();

        // Imported forms are marked as normal stock-in with a fixed remark, so they show in
        // GetInStoreFormListAsync.
        var dto = new CreateInStoreFormDto()
        {
            RoomId = room.Id,
            StoreFormRemark = "WMS入库",
            FormType = (int)InStoreFormTypeEnum.Normal,
            Items = items
        };

        // All stock posting is left to InStoreAsync, which receives the same DTO that a manual
        // stock-in would use.
        await InStoreAsync(dto);
    }
}
