/*
 * Serves inventory queries and stock operations for spare-part products across stock rooms,
 * shelves, product batches (SKUs), inventory movement records, requisition items and per-room
 * warning settings. Most read methods load entities through repositories, map them to DTOs with
 * ObjectMapper, then fill in room names, shelf names and summed quantities in memory. Paged
 * methods count the filtered query before paging, so callers get a full total plus one page. The
 * combined in/out/check method writes no stock itself; it passes each non-empty item list to the
 * in-store, out-store and check-store services inside one unit of work. The warning methods upsert
 * per-room limits and derive lock, over/under, balance and purchase quantities from current stock
 * and pending requisitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Jalrinix.SparePart.Products.ProductSkus;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.RequestProductForms;
using Jalrinix.SparePart.SparePartOperateRecords;
using Jalrinix.SparePart.StoreFroms;
using Jalrinix.SparePart.Store;
using Jalrinix.SparePart.Store.InventoryInOut;
using Jalrinix.SparePart.StoreRooms;
using Jalrinix.SparePart.StoreRoomAreas;
using Jalrinix.SparePart.StoreRoomWarnings;
using Jalrinix.Utility;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using SparePart.Core;
using Extension.DataManager;
using Volo.Abp.Application.Services;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Volo.Abp.Linq;
using Volo.Abp.TenantManagement;
using Volo.Abp.Uow;
using DataPipeline.Application.Contracts.Users;
using DataPipeline.Application.Contracts.OrgaizationUnits;
using Volo.Abp.Application.Dtos;


namespace Jalrinix.SparePart.Inventories;


/// <summary>
/// 库存管理服务实现
/// </summary>
[Authorize]
public class InventoryAppService : ApplicationService, IInventoryAppService

{
    // 服务依赖
    private readonly IDataFilter _dataFilter;
    private readonly IHdUserAppService _hdUserAppService;
    private readonly IHdOrganizationUnitLookupAppService _hdOrganizationUnitAppService;

    private readonly IRepository<StoreRoom, Guid> _storeRoomRepository;
    private readonly IRepository<StoreRoomArea, Guid> _storeRoomAreaRepository;
    private readonly IRepository<StoreProductEntity, Guid> _productRepository;
    private readonly IRepository<StoreFormEntity, Guid> _storeFormRepository;
    private readonly IRepository<StoreFormItemEntity, long> _storeFormItemRepository;
    private readonly IRepository<ProductSku, Guid> _productSkuRepository;
    private readonly IRepository<InventoryEntity, Guid> _inventoryEntityRepository;
    private readonly IRepository<RequestProductFormEntity, Guid> _requestFormRepository;
    private readonly IRepository<RequestProductFormItemEntity, long> _requestFormItemRepository;
    private readonly IRepository<SparePartOperateRecord, Guid> _operateRecordRepository;
    private readonly IRepository<StoreRoomWarning, Guid> _storeRoomWarningRepository;
    /// <summary>
    /// Category lookups go through the data dictionary entity, and the product's category name is
    /// taken from its DataName.
    /// </summary>
    private readonly IRepository<Extension.DataManager.DataDictionary, Guid> _categoryRepository;
    /// <summary>
    /// These three services do the actual stock-in, stock-out and stock-count work that
    /// ProductInventoryOutStoreCheckAsync hands off to.
    /// </summary>
    private readonly IInStoreAppService _inStoreAppService;
    private readonly IOutStoreAppService _outStoreAppService;
    private readonly ICheckStoreAppService _checkStoreAppService;

    
    /// <summary>
    /// The constructor only stores the injected dependencies and loads nothing.
    /// </summary>
    public InventoryAppService(
        IDataFilter dataFilter, IHdUserAppService hdUserAppService, IHdOrganizationUnitLookupAppService hdOrganizationUnitAppService,
        IRepository<StoreRoom, Guid> storeRoomRepository, IRepository<StoreRoomArea, Guid> storeRoomAreaRepository, 
        IRepository<StoreProductEntity, Guid> productRepository, IRepository<StoreFormEntity, Guid> storeFormRepository, IRepository<StoreFormItemEntity, long> storeFormItemRepository, 
        IRepository<ProductSku, Guid> productSkuRepository, IRepository<InventoryEntity, Guid> inventoryEntityRepository,
        IRepository<RequestProductFormEntity, Guid> requestFormRepository, IRepository<RequestProductFormItemEntity, long> requestFormItemRepository,
        IRepository<SparePartOperateRecord, Guid> operateRecordRepository, IRepository<StoreRoomWarning, Guid> storeRoomWarningRepository,
        IRepository<Extension.DataManager.DataDictionary, Guid> categoryRepository,
        IInStoreAppService inStoreAppService, IOutStoreAppService outStoreAppService, ICheckStoreAppService checkStoreAppService)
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
        _inStoreAppService = inStoreAppService;
        _outStoreAppService = outStoreAppService;
        _checkStoreAppService = checkStoreAppService;
    }

    #region 产品库存明细（按批次）
    /// <summary>
    /// 获取产品库存明细(按批次)
    /// </summary>
    /// <param name="id">产品Id</param>
    /// <returns></returns>
    public async Task<ProductInventoryInOutDto> GetProductInventoryByIdAsync(string id)
    {
        // Guid.Parse throws FormatException when id is not a GUID string. Passing includeDetails
        // true asks the repository to load navigation collections as well.
        var entity = await _productRepository.GetAsync(Guid.Parse(id), true);

        var dto = new ProductInventoryInOutDto();
        if (entity == null)
            return dto;

        // Rooms and shelves are loaded whole, once, so each batch's room and shelf names can be
        // resolved in memory instead of with one query per batch.
        var allRoomList = await _storeRoomRepository.GetListAsync();
        // Batches are filtered by product in the database and then materialized. Every batch is
        // included, even one whose Num is zero.
        var allSkuList = (await _productSkuRepository.GetQueryableAsync()).Where(k => k.ProductId == entity.Id).ToList();
        var allShelfList = await _storeRoomAreaRepository.GetListAsync();

        // This mapping replaces the empty DTO created above.
        dto = ObjectMapper.Map<StoreProductEntity, ProductInventoryInOutDto>(entity);

        // When CategoryId is null, the mapped CategoryName is kept. Otherwise the dictionary
        // entry's DataName is used, and that is null when no entry has the id.
        var category = await _categoryRepository.FirstOrDefaultAsync(x => x.Id == dto.CategoryId);
        dto.CategoryName = dto.CategoryId == null ? dto.CategoryName : category?.DataName;

        // Each batch becomes one row. A batch with no shelf gets an empty shelf name rather than
        // null. Rows are ordered by room name and then by production date, so each room's batches
        // sit together with the earliest production first.
        dto.InventoryList = allSkuList.Select(k => new InventoryDto
        {
            Id = k.Id,
            ProductId = k.ProductId,
            Num = k.Num,
            RoomId = k.RoomId,
            RoomName = allRoomList.FirstOrDefault(r => r.Id == k.RoomId)?.RoomName,
            ShelfId = k.ShelfId,
            ShelfName = k.ShelfId == null ? "" : allShelfList.GetRoomAreaName(k.ShelfId.Value),
            ProductionDate = k.ProductionDate,
            ProductionInDate = k.ProductionInDate,
            Price = k.Price,
            CreationTime = k.CreationTime
        }).OrderBy(k => k.RoomName).ThenBy(k => k.ProductionDate).ToList();

        // CurrentNum is the sum over all batches. For example, batches of 3, 5 and 0 give 8.
        dto.CurrentNum = dto.InventoryList?.Sum(k => k.Num) ?? 0;

        return dto;
    }

    /// <summary>
    /// 获取产品库存明细(按日汇总)
    /// </summary>
    /// <param name="param"></param>
    /// <returns></returns>
    public async Task<PagedResultDto<ProductInventoryInOutDto>> GetProductInventoryInOutAsync(QueryProductInventoryInOutDto param)
    {
        // 构造查询条件
        var queryInStoreCount = (await _inventoryEntityRepository.GetQueryableAsync()).Where(s => s.ProductId == param.ProductId && s.RoomId == param.RoomId).Where(s => s.OperateType == InventoryOperateTypeEnum.InStore);
        // Every set is filtered by the parameter's product and room. The three count queries feed
        // the totals, and the three data queries below feed the merged result page.
        var queryOutStoreCount = (await _inventoryEntityRepository.GetQueryableAsync()).Where(s => s.ProductId == param.ProductId && s.RoomId == param.RoomId).Where(s => s.OperateType == InventoryOperateTypeEnum.出库);
        // A stock-count entry is any record whose type is CheckPlus or CheckMinus.
        var queryCheckStoreCount = (await _inventoryEntityRepository.GetQueryableAsync()).Where(s => s.ProductId == param.ProductId && s.RoomId == param.RoomId).Where(s => s.OperateType == InventoryOperateTypeEnum.CheckPlus || s.OperateType == InventoryOperateTypeEnum.CheckMinus);

        // A second, separate set of the same three filters is built here, used only for the
        // merged, time-ordered list.
        var inStoreData = (await _inventoryEntityRepository.GetQueryableAsync()).Where(s => s.ProductId == param.ProductId && s.RoomId == param.RoomId).Where(s => s.OperateType == InventoryOperateTypeEnum.InStore);
        var outStoreData = (await _inventoryEntityRepository.GetQueryableAsync()).Where(s => s.ProductId == param.ProductId && s.RoomId == param.RoomId).Where(s => s.OperateType == InventoryOperateTypeEnum.出库);
        var checkStoreData = (await _inventoryEntityRepository.GetQueryableAsync()).Where(s => s.ProductId == param.ProductId && s.RoomId == param.RoomId).Where(s => s.OperateType == InventoryOperateTypeEnum.CheckPlus || s.OperateType == InventoryOperateTypeEnum.CheckMinus);

        // 总数 (taken before paging, so each counts every record of its set)
        long totalInCount = await AsyncExecuter.CountAsync(queryInStoreCount);
        long totalOutCount = await AsyncExecuter.CountAsync(queryOutStoreCount);
        long totalCheckCount = await AsyncExecuter.CountAsync(queryCheckStoreCount);
        
        // 分页
        queryInStoreCount = queryInStoreCount.PageBy(Math.Max(param.SkipCountInStore ?? 0, 0), param.MaxResultCountInStore ?? 10);
        // Each set's own skip defaults to 0 and is clamped to be non-negative. Its page size
        // defaults to 10.
        queryOutStoreCount = queryOutStoreCount.PageBy(Math.Max(param.SkipCountOutStore ?? 0, 0), param.MaxResultCountOutStore ?? 10);
        queryCheckStoreCount = queryCheckStoreCount.PageBy(Math.Max(param.SkipCountCheckStore ?? 0, 0), param.MaxResultCountCheckStore ?? 10);
        
        var list = new List<ProductInventoryInOutDto>();
        // The product is loaded once. It is mapped again for every row, so each row carries the
        // same product fields plus that entry's date, quantity and direction.
        var entity = await _productRepository.GetAsync(param.ProductId);
        // The three sets (stock-in, stock-out and stock-count entries) do not overlap, so the total
        // is their sum. The result is ordered newest operation first.
        var query = inStoreData.Union(outStoreData).Union(checkStoreData).OrderByDescending(s => s.OperationTime);
        // Here the shared SkipCount acts as a 1-based page number. For example, SkipCount 3 with
        // MaxResultCount 20 skips (3-1)*20 = 40 rows and takes the next 20.
        var pageData = query.PageBy((param.SkipCount - 1) * param.MaxResultCount, param.MaxResultCount);
        // Enumerating pageData runs the query synchronously rather than through AsyncExecuter.
        foreach (var item in pageData)
        {
            var dto = ObjectMapper.Map<StoreProductEntity, ProductInventoryInOutDto>(entity);
            // Only the date part of the operation time is kept, so the time of day becomes
            // midnight of the same day.
            dto.OperationTime = item.OperationTime.Date;
            dto.SkuNum = item.Num;
            dto.InventoryInOut = item.InventoryInOut;
            list.Add(dto);
        }
        
        // The total adds the three unpaged counts. For example, 12 stock-in, 7 stock-out and 3
        // stock-count entries give 22.
        return new PagedResultDto<ProductInventoryInOutDto>(totalInCount + totalOutCount + totalCheckCount, list);
    }

    /// <summary>
    /// 产品出入库盘点
    /// </summary>
    /// <param name="input">入库服务接口参数</param>
    /// <returns></returns>
    [UnitOfWork]
    public async Task ProductInventoryOutStoreCheckAsync(ProductInventoryInOutInput input)
    {
        // All three forms use the input's room. The in and out forms also carry the operator,
        // while the check form carries only room and items. The out form is always typed
        // ProductSend.
        var inDto = new CreateInStoreFormDto()
        {
            RoomId = input.RoomId, OperatorId = input.OperatorId, FormType = (int)StoreFormOperateTypeEnum.In, Items = input.InItems
        };
        
        var outDto = new CreateOutStoreFormDto()
        {
            RoomId = input.RoomId, OperatorId = input.OperatorId, FormType = StoreFormOperateTypeEnum.ProductSend, Items = input.OutItems
        };
        
        var chkDto = new CreateCheckStoreFormDto()
        {
            RoomId = input.RoomId, Items = input.CheckItems
        };

        // Each service runs only when its item list is non-null and non-empty, always in the order
        // in, out, check. Because the method is marked [UnitOfWork], all three calls run in one
        // unit of work, and an exception from any of them propagates and skips the later ones.
        if (inDto.Items is { Count: > 0 })
            await _inStoreAppService.InStoreAsync(inDto);

        if (outDto.Items is { Count: > 0 })
            await _outStoreAppService.OutStoreAsync(outDto);

        if (chkDto.Items is { Count: > 0 })
            await _checkStoreAppService.CheckStoreAsync(chkDto);   
    }
    #endregion 产品库存明细（按批次）

    /// <summary>
    /// 获取当前产品库存数
    /// </summary>
    /// <param name="productId"></param>
    /// <param name="roomId"></param>
    /// <returns></returns>
    public async Task<int> GetInventoryNumByProductAsync(Guid productId, Guid? roomId)
    {
        // WhereIf adds the room filter only when roomId has a value. When roomId is null, the sum
        // covers every room holding the product.
        var query = (await _productSkuRepository.GetQueryableAsync())
            .WhereIf(roomId.HasValue, s => s.RoomId == roomId).Where(s => s.ProductId == productId);
        
        // The stock is the summed quantity of the product's batches (SKUs), in the room when one is given.
        var totalCount = await AsyncExecuter.SumAsync(query, s => s.Num);
        
        // For a decimal or double sum, Convert.ToInt32 rounds to the nearest integer with ties
        // going to even. It throws OverflowException outside the int range.
        return Convert.ToInt32(totalCount);
    }

    #region 药品库存查询

    /// <summary>
    /// 查看仓脑房中所有药品及数量
    /// </summary>
    /// <param name="param"></param>
    /// <returns></returns>
    public async Task<PagedResultDto<ProductInventoryDto>> GetProductListWithRoomAndSkuAsync(QueryProductWithInventoryDto param)
    {
        // The caller's sort values are always overwritten with the fixed constant. The Sorting
        // check further down therefore sees this constant, not the request.
        param.Sorting = StoreSortConst.PRODUCT_WITH_INVENTORY;
        param.Sort = StoreSortConst.PRODUCT_WITH_INVENTORY;

        // Each filter applies only when it is set: ProductType only when positive, and the name as
        // a substring match. The room filter uses the product's own RoomId.
        var query = (await _productRepository.GetQueryableAsync()).WhereIf(param.ProductType is > 0, s => s.ProductType == param.ProductType)
            .WhereIf(param.CategoryId.HasValue, s => s.CategoryId == param.CategoryId)
            .WhereIf(param.RoomId.HasValue, s => s.RoomId == param.RoomId)
            .WhereIf(!string.IsNullOrWhiteSpace(param.ProductName), s => s.ProductName.Contains(param.ProductName));

        // skuQuery is not run on its own here. Inside the projection, each product's SkuNum
        // becomes a correlated sum within the same database query.
        var skuQuery = await _productSkuRepository.GetQueryableAsync();
        // Warnings come from the product's StoreRoomWarnings collection. Each starts with LockNum
        // 0 and TotalAvaliableNum equal to CurrentNum, and the loop below recomputes both.
        var search = query.Select(s => new ProductInventoryDto
        {
            ProductId = s.Id,
            ProductName = s.ProductName,
            ProductCode = s.ProductCode,
            HasSku = s.HasSku,
            LowerLimit = s.LowerLimit,
            UpperLimit = s.UpperLimit,
            RoomId = s.RoomId,
            Unit = s.Unit,
            PackageSpec = s.PackageSpec,
            MinUnit = s.MinUnit,
            DefaultProductionDay = s.DefaultProductionDay,
            ProductType = s.ProductType,
            RoomWarnings = s.StoreRoomWarnings.Select(w => new StoreRoomWarningDto()
            {
                RoomId = w.RoomId,
                ProductId = w.ProductId,
                ProductName = w.ProductName,
                CurrentNum = w.CurrentNum,
                TotalAvaliableNum = w.CurrentNum,
                LockNum = 0,
                MaxLimit = w.MaxLimit,
                MinLimit = w.MinLimit,
                ProductCode = w.ProductCode,
                DefaultProductionDay = w.DefaultProductionDay,
                PackageSpec = w.PackageSpec,
                Unit = w.Unit,
                MinUnit = w.MinUnit,
            }).ToList(),
            SkuNum = skuQuery.Where(k => k.ProductId == s.Id).Sum(x => x.Num),
        });

        // Requisition items in the three listed states are grouped per product and room and loaded
        // into memory. They decide which of the two flag branches a product takes, and give its lock quantity.
        var requestLockRoomProducts = (await _requestFormItemRepository.GetQueryableAsync())
            .Where(s => (s.MaterialRequisitionsFormStatus == HighValueConsumableMaterialStateEnum.InitialState
                         || s.MaterialRequisitionsFormStatus == HighValueConsumableMaterialStateEnum.ProductPast
                         // Grouped in memory (AsEnumerable), as SQLite cannot run the nested grouping (no APPLY).
                         || s.MaterialRequisitionsFormStatus == HighValueConsumableMaterialStateEnum.SendStorage)).AsEnumerable().GroupBy(g => new { g.ProductId, g.RoomId })
            .Select(g => new
            {
                RoomId = g.Key.RoomId,
                ProductId = g.Key.ProductId,
                Count = g.Sum(x => x.QuantityRequisitionDirectorLead),
                CheckRoomStatus = g.GroupBy(w => new { w.RoomId, w.MaterialRequisitionsFormStatus })
                    .Select(w => new { RoomId = w.Key.RoomId, Status = w.Key.MaterialRequisitionsFormStatus }).ToList()
            }).ToList();

        // This fallback applies only if the constant assigned to Sorting above is empty.
        var sorting = "RoomId DESC";
        if (!string.IsNullOrEmpty(param.Sorting))
        {
            sorting = param.Sorting;
        }

        // The count runs on the filtered projection before ordering and paging, so it covers
        // matching products on all pages.
        var totalCount = await AsyncExecuter.CountAsync(search);
        // A string OrderBy is dynamic LINQ. The sort text must name properties of
        // ProductInventoryDto, or it fails at run time.
        search = search.OrderBy(sorting);
        // Here SkipCount is a row offset clamped to zero, not a page number as in the day-summary
        // method.
        search = search.PageBy(Math.Max(param.SkipCount, 0), param.MaxResultCount);
        
        var productList = await AsyncExecuter.ToListAsync(search);
        foreach (var product in productList)
        {
            // Exists and First search the in-memory group list by room and product. A product
            // matches only if some requisition group has the product's own RoomId.
            if (requestLockRoomProducts.Exists(s => s.RoomId == product.RoomId && s.ProductId == product.ProductId))
            {
                // The lock quantity is that group's summed QuantityRequisitionDirectorLead.
                decimal lockNum = requestLockRoomProducts.First(s => s.RoomId == product.RoomId && s.ProductId == product.ProductId).Count;

                foreach (var warning in product.RoomWarnings)
                {
                    // A warning is recomputed only when the caller gave a RoomId and the warning
                    // belongs to that room. Every other warning keeps the projected values:
                    // LockNum 0 and available equal to current stock.
                    if (warning.RoomId is { } warningRoomId && param.RoomId is { } inputRoomId &&
                        warningRoomId == inputRoomId)
                    {
                        warning.LockNum = lockNum;
                        // IsOverLock compares the lock against TotalAvaliableNum before that value
                        // is reduced in the last step, so it still equals CurrentNum at this
                        // point.
                        warning.IsOverLock = warning.LockNum > warning.TotalAvaliableNum;
                        // A limit of -1 means "no limit" for the over and under flags. For
                        // example, with MaxLimit 50, stock 60 is over but 50 is not.
                        warning.IsOverMax = warning.MaxLimit != -1 && warning.CurrentNum > warning.MaxLimit;
                        warning.IsOverMin =  warning.MinLimit != -1 && warning.CurrentNum < warning.MinLimit;
                        // && binds tighter than ||. Stock counts as normal when it lies between
                        // max(MinLimit, 0) and MaxLimit, or when it is at least max(MinLimit, 0)
                        // and MaxLimit is -1. For example, with MinLimit 10 and MaxLimit -1, stock
                        // 12 is normal.
                        warning.IsNormal =
                            warning.CurrentNum >= Math.Max(warning.MinLimit, 0) &&
                            warning.CurrentNum <= warning.MaxLimit ||
                            warning.CurrentNum >= Math.Max(warning.MinLimit, 0) && warning.MaxLimit == -1;
                        // Available stock is computed last. For example, CurrentNum 10 and LockNum
                        // 4 give 6, and the result is negative when the lock exceeds stock.
                        warning.TotalAvaliableNum = warning.CurrentNum - warning.LockNum;
                    }
                }
            }
            else
            {
                foreach (var warning in product.RoomWarnings)
                {
                    // Without a matching requisition group, every warning of the product gets no
                    // lock and the same flag rules, so available stock equals CurrentNum.
                    warning.LockNum = 0;
                    warning.IsOverLock = false;
                    // As in the branch above, stock equal to MaxLimit is not over the maximum.
                    warning.IsOverMax = warning.MaxLimit != -1 && warning.CurrentNum > warning.MaxLimit;
                    warning.IsOverMin = warning.MinLimit != -1 && warning.CurrentNum < warning.MinLimit;
                    warning.IsNormal = warning.CurrentNum >= Math.Max(warning.MinLimit, 0) &&
                                       warning.CurrentNum <= warning.MaxLimit ||
                                       warning.CurrentNum >= Math.Max(warning.MinLimit, 0) &&
                                       warning.MaxLimit == -1;
                    warning.TotalAvaliableNum = warning.CurrentNum - warning.LockNum;
                }
            }

            // 判断是否需要过滤低库存数据
            if (param.IsFilterLowStockData == true)
            {
                // This filter runs after paging and does not change TotalCount. A product stays in
                // the page even when all of its warnings are removed.
                product.RoomWarnings = product.RoomWarnings.Where(s => s.TotalAvaliableNum > 0).ToList();
            }
        }

        return new PagedResultDto<ProductInventoryDto>(totalCount, productList);
    }

    /// <summary>
    /// 条件查询产品库存包含SKU数据
    /// </summary>
    /// <param name="param"></param>
    /// <returns></returns>
    public async Task<PagedResultDto<ProductWithSkuDto>> GetProductListWithSkuAsync(QueryProductWithInventoryDto param)
    {
        // 获取产品列表
        param.Sort = "Id DESC";
        // The filters are the same as in the room list, minus the room filter. Ordering by Id
        // descending and paging both run in the database.
        var query = (await _productRepository.GetQueryableAsync()).WhereIf(param.ProductType is > 0, s => s.ProductType == param.ProductType)
            .WhereIf(param.CategoryId.HasValue, s => s.CategoryId == param.CategoryId)
            .WhereIf(!string.IsNullOrWhiteSpace(param.ProductName), s => s.ProductName.Contains(param.ProductName));

        var totalCount = await AsyncExecuter.CountAsync(query);
        // The sort is fixed to Id DESC whatever the caller sent.
        query = query.OrderBy(param.Sort);
        query = query.PageBy(Math.Max(param.SkipCount, 0), param.MaxResultCount);

        var search = await AsyncExecuter.ToListAsync(query);

        var result = new PagedResultDto<ProductWithSkuDto>(totalCount,
            search.Select(s => ObjectMapper.Map<StoreProductEntity, ProductWithSkuDto>(s)).ToList());

        // Positive-quantity batches of every product are loaded, not just those of this page. Each
        // page item then filters this list in memory.
        var skuList = (await _productSkuRepository.GetQueryableAsync()).Where(s => s.Num > 0).ToList();

        var allRoomList = await _storeRoomRepository.GetListAsync();
        var allShelfList = await _storeRoomAreaRepository.GetListAsync();

        foreach (var item in result.Items)
        {
            // Each positive batch becomes one row, ordered by room name and then production date,
            // as in the batch detail method.
            var inventoryList = skuList.Where(s => s.ProductId == item.Id).Select(k => new SkuDto()
            {
                Id = k.Id,
                ProductId = k.ProductId,
                Num = k.Num,
                RoomId = k.RoomId,
                RoomName = allRoomList.FirstOrDefault(r => r.Id == k.RoomId)?.RoomName,
                ShelfId = k.ShelfId,
                ShelfName = k.ShelfId == null ? "" : allShelfList.GetRoomAreaName(k.ShelfId.Value),
                ProductionDate = k.ProductionDate,
                ProductionInDate = k.ProductionInDate,
                CreationTime = k.CreationTime
            }).OrderBy(k => k.RoomName).ThenBy(k => k.ProductionDate).ToList();

            item.SkuList = inventoryList;
            // CurrentNum sums only the positive batches. For example, batches of 2 and 5 give 7.
            item.CurrentNum = item.SkuList?.Sum(s => s.Num) ?? 0;
        }

        return result;
    }

    /// <summary>
    /// 查看药品信息以及各个科室的库存数
    /// </summary>
    /// <param name="productId"></param>
    /// <returns></returns>
    public async Task<ProductWithSkuDto> GetProductWithSkuAsync(Guid productId)
    {
        // EnsureCollectionLoadedAsync makes sure StoreRoomWarnings is loaded before the entity is
        // mapped to the DTO.
        var entity = await _productRepository.GetAsync(productId, true);
        await _productRepository.EnsureCollectionLoadedAsync(entity, p => p.StoreRoomWarnings);

        var product = ObjectMapper.Map<StoreProductEntity, ProductWithSkuDto>(entity);

        // Unlike the list method, every batch of the product is loaded here, including
        // zero-quantity ones.
        var allSkuList = (await _productSkuRepository.GetQueryableAsync()).Where(k => k.ProductId == product.Id)
            .ToList();
        var allRoomList = await _storeRoomRepository.GetListAsync();
        var allShelfList = await _storeRoomAreaRepository.GetListAsync();

        product.SkuList = allSkuList.Select(k => new SkuDto()
        {
            Id = k.Id,
            ProductId = k.ProductId,
            Num = k.Num,
            RoomId = k.RoomId,
            RoomName = allRoomList.FirstOrDefault(r => r.Id == k.RoomId)?.RoomName,
            ShelfId = k.ShelfId,
            ShelfName = k.ShelfId == null ? "" : allShelfList.GetRoomAreaName(k.ShelfId.Value),
            ProductionDate = k.ProductionDate,
            ProductionInDate = k.ProductionInDate,
            CreationTime = k.CreationTime,
            
        }).OrderBy(k => k.RoomName).ThenBy(k => k.ProductionDate).ToList();
        // CurrentNum is the sum over all batches, across every room.
        product.CurrentNum = product.SkuList?.Sum(s => s.Num) ?? 0;

        return product;
    }

    /// <summary>
    /// 设置库房药品预警
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public async Task<string> SetStoreRoomWarningAsync(SetStoreRoomWarningDto input)
    {
        // 判断药品是否存在
        var product = await _productRepository.GetAsync(input.ProductId, true);
        // 判断科室为止是否存在
        var room = await _storeRoomRepository.GetAsync(input.RoomId, true);
        // The warning is keyed by room and product. If one exists, only its limits change;
        // otherwise a new one is inserted.
        var entity = await _storeRoomWarningRepository.FirstOrDefaultAsync(w => w.RoomId == input.RoomId && w.ProductId == input.ProductId);
        if (entity == null)
        {
            // A new warning starts with CurrentNum 0 and takes the product's name as it is now.
            var item = new StoreRoomWarning(GuidGenerator.Create())
            {
                RoomId = input.RoomId, ProductId = input.ProductId, ProductName = product.ProductName, CurrentNum = 0, MaxLimit = input.MaxLimit, MinLimit = input.MinLimit
            };

            await _storeRoomWarningRepository.InsertAsync(item);
        }
        else
        {
            // An update leaves CurrentNum and ProductName untouched. The list methods read -1 in
            // either limit as "no limit".
            entity.MaxLimit = input.MaxLimit;
            entity.MinLimit = input.MinLimit;
            await _storeRoomWarningRepository.UpdateAsync(entity);
        }

        // The same success text is returned whether a row was inserted or updated.
        return "设置成功！";
    }
    #endregion 药品库存查询

    #region 各科室库存明细
    /// <summary>
    /// 按条件筛选库存数据
    /// </summary>
    /// <param name="param"></param>
    /// <returns></returns>
    public async Task<PagedResultDto<InventoryDto>> GetInventoryListAsync(QueryInventoryDto param)
    {
        // 添加默认的排序方式，按创建时间倒序排列
        if (param.Sorting.IsNullOrWhiteSpace() || !IsValidSorting<InventoryEntity>(param.Sorting))
        {
            // An empty sort, or one that fails IsValidSorting, falls back to newest first. The
            // dynamic OrderBy below therefore only ever sees property paths of InventoryEntity.
            param.Sorting = "CreationTime DESC";
        }
        
        
        var query = (await _inventoryEntityRepository.GetQueryableAsync());
        // StartDate includes records from midnight of its day. EndDate covers its whole day by
        // comparing against the next midnight, so an EndDate at 15:00 admits records up to, but
        // not including, midnight that follows it.
        query = query.WhereIf(param.StartDate.HasValue,f=>f.CreationTime >= param.StartDate.Value.Date);
        query = query.WhereIf(param.EndDate.HasValue, f => f.CreationTime < param.EndDate.Value.Date.AddDays(1));
        query = query.WhereIf(param.ProeuctId.HasValue, f => f.ProductId == param.ProeuctId);

        query = query.OrderBy(param.Sorting);
        
        // The count runs on the ordered but unpaged query, so the total spans all pages.
        var totalCount = await AsyncExecuter.LongCountAsync(query);

        // PageBy(param) takes the skip and page size from the input's paging properties.
        query = query.PageBy(param);

        var list = await AsyncExecuter.ToListAsync(query);

        var mapList = ObjectMapper.Map<List<InventoryEntity>, List<InventoryDto>>(list);
        return new PagedResultDto<InventoryDto>(totalCount, mapList);
    }

    /// <summary>
    /// 排序表达式只允许由实体属性及 ASC/DESC 组成
    /// </summary>
    private static bool IsValidSorting<T>(string sorting)
    {
        // Each comma-separated part must be a property path, optionally followed by one direction
        // word. An empty part, such as one from a trailing comma, fails.
        foreach (var part in sorting.Split(','))
        {
            // Split with null separators splits on whitespace. For example, "CreationTime  desc"
            // gives two tokens, and "Name DESC x" gives three and fails.
            var tokens = part.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0 || tokens.Length > 2)
                return false;
            // Direction words are compared ignoring case, so "desc" and "Ascending" both pass.
            if (tokens.Length == 2 && !new[] { "ASC", "DESC", "ASCENDING", "DESCENDING" }
                    .Contains(tokens[1], StringComparer.OrdinalIgnoreCase))
                return false;

            var type = typeof(T);
            // A dotted path is walked one property at a time, each looked up case-insensitively on
            // the previous property's type. For example, "Product.Name" needs a Product property
            // whose type has Name.
            foreach (var name in tokens[0].Split('.'))
            {
                // GetProperties returns only public properties, so a non-public member name fails
                // the check.
                var property = type.GetProperties()
                    .FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                if (property == null)
                    return false;
                type = property.PropertyType;
            }
        }

        // Reaching this point means every part passed. An empty string never does, because
        // splitting it yields one empty part.
        return true;
    }

    /// <summary>
    /// 库存预警列表
    /// </summary>
    public async Task<PagedResultDto<ProductRoomWarningDto>> GetProductWarningListAsync(
        QueryProductWarningDto param)
    {
        // The default sorts by BuyNum descending, so products needing the largest purchase come
        // first.
        if (param.Sorting.IsNullOrWhiteSpace())
        {
            param.Sorting = "BuyNum DESC"; // 默认按采购量倒序
        }
                    
        // 1. 查询商品列表
        var productList = ObjectMapper.Map<List<StoreProductEntity>, List<ProductDto>>(
            await _productRepository.ToListAsync());
    
        // 2. 提前计算所有商品的待出库量（减少循环内查询）
        var needListDict = (await _requestFormItemRepository.GetQueryableAsync())
            .Where(i => i.RequestProductFormEntity.FormType == RequestFormTypeEnum.领用 &&
                        i.RequestProductFormEntity.State == RequestProductFormStateEnum.WaitOutConfirm)
            .GroupBy(i => i.ProductId)
            .Select(g => new { ProductId = g.Key, Count = g.Sum(i => i.Num) })
            .ToDictionary(k => k.ProductId, v => v.Count);

        // 3. 提前查询所有库存预警记录
        var roomId = param.RoomId;
        // The warnings of every room are loaded. TotalNum below sums a product's CurrentNum across
        // all rooms.
        var roomWarningList = await _storeRoomWarningRepository.ToListAsync();
    
        // 4. 构建库存预警DTO列表
        var result = productList.Select(p =>
        {
            // 查找当前库房-商品的预警记录
            StoreRoomWarning? roomWarning =null;
            
            // Without a room filter, no single warning is picked. The limits then come from the
            // product, and current stock is the cross-room total.
            if (roomId.HasValue)
              roomWarning=  roomWarningList.FirstOrDefault(w => 
                 w.ProductId == p.Id && w.RoomId == roomId.Value);

            // With a room given but no warning for it, both limits and the current stock become 0.
            var dto = new ProductRoomWarningDto
            {
                ProductId = p.Id,
                ProductName = p.ProductName,
                MaxLimit = roomId.HasValue ? roomWarning?.MaxLimit ?? 0 : p.MaxLimit,
                MinLimit =roomId.HasValue ? roomWarning?.MinLimit ?? 0 : p.MinLimit,
                TotalNum =  roomWarningList.Where(w => w.ProductId == p.Id).Sum(w => (int)w.CurrentNum),
            };
            dto.CurrentNum = roomId.HasValue ? roomWarning?.CurrentNum ?? 0 : dto.TotalNum;
            // GetOrDefault gives the default value of 0 for a product with no pending requisition
            // items.
            dto.NeedNum = needListDict.GetOrDefault(p.Id); // 待领取数量
            // BalanceNum is current stock minus the quantity still waiting to go out.
            dto.BalanceNum = dto.CurrentNum - dto.NeedNum; // 实际余量
            // 计算采购量： 保证在最低预警上面即可
            var buyNum = dto.CurrentNum - (dto.MaxLimit > dto.MinLimit ? dto.MaxLimit : dto.MinLimit) - dto.NeedNum;
            // The purchase quantity refills stock to the larger limit plus pending demand, and it
            // is never negative. For example, CurrentNum 10, MaxLimit 50, MinLimit 20 and NeedNum
            // 5 give 10-50-5 = -45, so BuyNum is 45; with CurrentNum 80 the result is 25, so
            // BuyNum is 0.
            dto.BuyNum = buyNum > 0 ? 0 : -buyNum;
                           
            return dto;
        }).ToList();
        
        // Sorting runs in memory with dynamic LINQ over ProductRoomWarningDto, so the sort text
        // must name its properties.
        result = result
            .AsQueryable()
            .OrderBy(param.Sorting)
            .ToList();

        // 分页处理（基于内存数据）
        var totalCount = result.Count();
        // Paging happens in memory after every product has been built. SkipCount is a row offset
        // here.
        var pagedResult = result
            .Skip(param.SkipCount)
            .Take(param.MaxResultCount)
            .ToList();

        // The total counts every product, because this method applies no filter to the product
        // list.
        return new PagedResultDto<ProductRoomWarningDto>(totalCount, pagedResult);
    }
    #endregion 各科室库存明细
}
