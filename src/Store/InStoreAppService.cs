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
    /// 创建入库单
    /// </summary>
    [HttpPost]
    public async Task<Guid> InStoreAsync(CreateInStoreFormDto input)
    {
        #region 入参校验

        // 产品数量不能等于 0
        var numZeroItem = input.Items.FirstOrDefault(i => i.Num == 0);
        if (numZeroItem != null)
        {
            throw new UserFriendlyException("入库的产品数量不能为 0！", null, null, null, LogLevel.Warning);
        }

        // 产品 id 不能为空
        var proIdNullItem = input.Items.FirstOrDefault(i => i.ProductId == Guid.Empty);
        if (proIdNullItem != null)
        {
            throw new UserFriendlyException("入库的产品 id 不能为空！", null, null, null, LogLevel.Warning);
        }

        // 仓库不存在
        var storeRoom = await _storeRoomRepository.FindAsync(s => s.Id == input.RoomId);
        if (storeRoom == null)
        {
            throw new UserFriendlyException($"id为：{input.RoomId}的仓库不存在！", null, null, null, LogLevel.Warning);
        }

        // 库区不能为空
        var shelfids = input.Items.Select(i => i.ShelfId).ToList();

        // 检查是否存在空id
        if (shelfids.Any(id => id == Guid.Empty))
        {
            throw new UserFriendlyException("不能存在空ID。", null, null, null, LogLevel.Warning);
        }
        if (shelfids.Any(id => id == null))
        {
            throw new UserFriendlyException("不能存在空ID。", null, null, null, LogLevel.Warning);
        }
        if (shelfids.All(id => id == null))
        {
            throw new UserFriendlyException("入库的货架不能为空！", null, null, null, LogLevel.Warning);
        }

        if (shelfids.Any(id => id != null))
        {
            var areaQueryable = await _storeRoomAreaRepository.GetQueryableAsync();
            var allExistAreaList = areaQueryable
                .Where(a => shelfids.Contains(a.Id)).ToList();

            var exists = shelfids.Contains(Guid.Empty);
            if (exists)
            {
                throw new UserFriendlyException("不能存在空ID。", null, null, null, LogLevel.Warning);
            }

            foreach (var shelf in input.Items)
            {
                // 传入的仓库或货架与数据库实际存在的不一致
                if (allExistAreaList.Count == 0)
                {
                    throw new UserFriendlyException("入库的货架不存在！", null, null, null, LogLevel.Warning);
                }

                var dbStoreRoomArea = allExistAreaList.FirstOrDefault(a => a.Id == shelf.ShelfId);

                if (dbStoreRoomArea == null)
                {
                    throw new UserFriendlyException("仓库货架不存在！", null, null, null, LogLevel.Warning);
                }

                if (dbStoreRoomArea.RoomId != input.RoomId)
                {
                    throw new UserFriendlyException($"仓库货架和仓库不一致：【RoomId：{input.RoomId}】【ShelfId：{shelf.ShelfId}】！", null, null, null, LogLevel.Warning);
                }
            }
            input.Items.ForEach(item => shelfids.Add(item.ShelfId));
        }

        #endregion

        #region 核算方式

        var currentUser = await _hdUserAppService.GetUserDetailAsyncByUserId(CurrentUser.Id.GetValueOrDefault());
        var newStoreForm = new StoreFormEntity()
        {
            TenantId = CurrentTenant.Id,
            FormType = (InStoreFormTypeEnum)(input.FormType ?? (int)InStoreFormTypeEnum.Normal),
            StoreName = input.StoreName,
            StartDate = input.StartDate,
            Review = input.Review,
            StoreFormRemark = input.StoreFormRemark,
            FormDate = input.FormDate ?? Clock.Now,
            FormNo = input.FormNo,
            Batch = input.Batch,
            OperatorId = input.OperatorId ?? currentUser?.Id,
            OperatorName = input.OperatorName ?? currentUser?.Name,
            OperationTime = input.OperationTime ?? Clock.Now,
            UserId = CurrentUser.GetId(),
            FormBusinessType = input.FormBusinessType,
            StockCheckFormId = input.StockCheckFormId,
            IsFinished = input.IsFinished,
            IsOperatingSystemOfWms = input.IsOperatingSystemOfWms,
            RequestFormId = input.RequestFormId,
        };

        #endregion

        #region 入库合单

        var allStoreFormQueryable = await _storeFormRepository.GetQueryableAsync();
        var allExistForms = allStoreFormQueryable
            .Where(f => f.FormType == InStoreFormTypeEnum.Normal && f.FormDate.Date == newStoreForm.FormDate.Date
            && f.OperatorId == newStoreForm.OperatorId)
            .Select(f => f.Id)
            .ToList();

        if (allExistForms.IsNotNullOrEmpty())
        {
            List<StoreFormItemEntity> allExistFormItems;
            using (_dataFilter.Disable<ISoftDelete>())
            {
                allExistFormItems = allStoreFormQueryable
                    .Where(f => allExistForms.Contains(f.Id))
                    .SelectMany(f => f.StoreFormItems)
                    .ToList();
            }

            var sameItems = (from a in input.Items
                             from b in allExistFormItems
                             where a.ProductId == b.ProductId && a.ShelfId == b.ShelfId && a.ProductionDate == b.ProductionDate && a.Num > 0
                             select a).ToList();

            // 入库产品数量加上入库记录中的产品数量
            foreach (var item in sameItems)
            {
                item.Num += allExistFormItems.Where(
                        i => i.ProductId == item.ProductId && i.ShelfId == item.ShelfId && i.ProductionDate == item.ProductionDate)
                    .Sum(i => i.Num);
            }

            // 扣库存
            var needDelPros = sameItems.Where(i => i.Num < 0).ToList();
            if (needDelPros.IsNotNullOrEmpty())
            {
                foreach (var delItem in needDelPros)
                {
                    if (delItem.ShelfId == null)
                    {
                        throw new UserFriendlyException("出库的货架不能为空！", null, null, null, LogLevel.Warning);
                    }

                    var skuQueryable = await _productSkuRepository.GetQueryableAsync();
                    var productSku = skuQueryable.FirstOrDefault(p =>
                        p.ProductId == delItem.ProductId && p.ProductionDate == delItem.ProductionDate
                                                         && p.RoomId == input.RoomId && p.ShelfId == delItem.ShelfId);

                    if (productSku == null)
                    {
                        var itemProName = (await _productRepository.FindAsync(delItem.ProductId))?.ProductName;
                        sameItems.Remove(delItem);
                        throw new UserFriendlyException($"该产品：{itemProName}库存不足，更新入库失败！", null, null, null, LogLevel.Warning);
                    }

                    if (productSku.Num >= Math.Abs(delItem.Num))
                    {
                        productSku.AddNum(delItem.Num);
                    }
                    else
                    {
                        var itemProName = (await _productRepository.FindAsync(delItem.ProductId))?.ProductName;
                        throw new UserFriendlyException($"该产品：{itemProName}库存不足，更新入库失败！", null, null, null, LogLevel.Warning);
                    }
                }
            }

            // 移除数量为 0 的产品
            var zeroProIds = sameItems.Where(i => i.Num == 0).Select(i => i.ProductId).ToList();

            if (zeroProIds.Count > 0)
            {
                using (_dataFilter.Disable<ISoftDelete>())
                {
                    var deleteFormItem = allExistFormItems.Where(i => zeroProIds.Contains(i.ProductId)).ToList();
                    foreach (var item in deleteFormItem)
                    {
                        item.FormId = newStoreForm.Id;
                    }
                }
                sameItems.RemoveAll(i => zeroProIds.Contains(i.ProductId));
            }

            if (input.Items.Count != sameItems.Count)
            {
                var allExistStoreFormItems = allExistFormItems
                    .Where(i => !input.Items.Any(p => p.ProductId == i.ProductId && p.ShelfId == i.ShelfId && p.ProductionDate == i.ProductionDate))
                    .ToList();

                // 更新：没有退库的入库记录
                if (allExistStoreFormItems.IsNotNullOrEmpty())
                {
                    using (_dataFilter.Disable<ISoftDelete>())
                    {
                        foreach (var item in allExistStoreFormItems)
                        {
                            item.FormId = newStoreForm.Id;
                        }
                    }
                }
            }
        }

        #endregion

        #region 生成库存单

        var allProductQueryable = await _productRepository.GetQueryableAsync();
        var allProducts = allProductQueryable
            .Where(p => input.Items.Select(x => x.ProductId).ToArray().Contains(p.Id)).ToList();

        var storeFormItems = input.Items.Select(item =>
        {
            var product = allProducts.FirstOrDefault(p => p.Id == item.ProductId);
            if (product == null)
            {
                throw new Exception($"备品备件库中不存在该产品[ProductId:{item.ProductId}]。");
            }

            return new StoreFormItemEntity()
            {
                TenantId = CurrentTenant.Id,
                FormId = newStoreForm.Id,
                RoomId = storeRoom.Id, // 仓库
                ShelfId = item.ShelfId, // 货架
                ProductId = product.Id, // 产品
                ProductName = product.ProductName,
                ProductionDate = item.ProductionDate?.Date,
                Unit = product.Unit,
                FactoryId = product.FactoryId,
                FactoryName = product.FactoryName,
                SupplierId = product.SupplierId,
                SupplierName = product.SupplierName,
                Warranty = product.Warranty,
                WarrantyType = product.WarrantyType,
                Num = item.Num
            };
        }).ToList();

        #endregion

        #region 生成sku

        // 已存在的ProductSku
        var productSkuQueryable = await _productSkuRepository.GetQueryableAsync();
        var allExistSkus = productSkuQueryable
            .Where(s => allProductQueryable.Select(p => p.Id).Contains(s.ProductId)).ToList();

        // 在入库的物品找已存在的ProductSku
        var allExistSkuIds = allExistSkus
            .Where(k => storeFormItems.Any(item
                => k.ProductId == item.ProductId
                   && k.ProductionDate == item.ProductionDate
                   && k.RoomId == item.RoomId
                   && k.ShelfId == item.ShelfId))
            .Select(s => s.Id).ToList();

        // 根据保质期计算到期日期
        foreach (var item in storeFormItems)
        {
            if (item.ProductionInDate == null && item.ProductionDate != null)
            {
                if (item.Warranty != null && item.WarrantyType != null)
                {
                    if (item.WarrantyType == WarrantyTypeEnum.Year)
                    {
                        item.ProductionInDate = item.ProductionDate.Value.AddYears((int)item.Warranty.Value);
                    }
                    else if (item.WarrantyType == WarrantyTypeEnum.Month)
                    {
                        item.ProductionInDate = item.ProductionDate.Value.AddMonths((int)item.Warranty.Value);
                    }
                    else
                    {
                        item.ProductionInDate = item.ProductionDate.Value.AddDays((int)item.Warranty.Value);
                    }
                }
            }
        }

        #endregion

        #region 添加入库操作

        var allExistWarningList = (await _storeRoomWarningRepository.GetQueryableAsync())
            .Where(w => storeFormItems.Select(item => item.ProductId).ToArray().Contains(w.ProductId));

        var addInventoryList = new List<InventoryEntity>();
        var addWarningList = new List<StoreRoomWarning>();
        var addOperateRecordList = new List<SparePartOperateRecord>();
        foreach (var item in storeFormItems)
        {
            // 备品备件库
            var changeLog = new InventoryEntity(GuidGenerator.Create())
            {
                TenantId = CurrentTenant.Id,
                Batch = newStoreForm.Batch,
                IsAccounOf = false,
                OperateType = InventoryOperateTypeEnum.InStore,
                Num = item.Num,
                ProductId = item.ProductId,
                ProductName = item.ProductName,
                OperatorId = newStoreForm.OperatorId,
                OperatorName = newStoreForm.OperatorName,
                OperationTime = newStoreForm.OperationTime,
            };
            addInventoryList.Add(changeLog);

            var addWarning = allExistWarningList.FirstOrDefault(w => w.ProductId == item.ProductId);
            if (addWarning == null)
            {
                addWarning = addWarningList.FirstOrDefault(w => w.ProductId == item.ProductId);
            }

            var operateRecord = new SparePartOperateRecord(GuidGenerator.Create())
            {
                TenantId = CurrentTenant.Id,
                ProductId = item.ProductId,
                ProductName = item.ProductName,
                Count = item.Num,
                InventoryOperateType = InventoryOperateTypeEnum.InStore,
                Remark = $"{item.ProductName}备件新入库{storeRoom.RoomName}仓库{item.Num}{item.Unit}," +
                         $"本仓库余量{addWarning.CurrentNum}",
                Operator = newStoreForm.OperatorId,
                OperateName = newStoreForm.OperatorName
            };
            addOperateRecordList.Add(operateRecord);
        }

        #endregion

        #region 添加产品之间与

        foreach (var item in storeFormItems)
        {
            if (allExistSkus.Any(k => allExistSkuIds.Contains(k.Id)
                                      && k.ProductId == item.ProductId
                                      && k.ProductionDate == item.ProductionDate
                                      && k.RoomId == item.RoomId
                                      && k.ShelfId == item.ShelfId) == false)
            {
                var addSku = new ProductSku()
                {
                    TenantId = CurrentTenant.Id,
                    ProductId = item.ProductId,
                    ProductCode = item.ProductName,
                    FactoryId = item.FactoryId,
                    SuplierId = item.SupplierId,
                    TatolMoeny = item.TotalPrice,
                    StoreRoomWarning = allExistWarningList.FirstOrDefault(w => w.ProductId == item.ProductId),
                    ProductionInDate = item.ProductionInDate,
                    LatestPurchasingDate = DateTime.Now,
                    LatestPurchasingPrice = item.Price,
                    ProductionDate = item.ProductionDate,
                    RoomId = item.RoomId,
                    ShelfId = item.ShelfId,
                };

                await _productSkuRepository.InsertAsync(addSku);
            }
            else
            {
                // 实际入库的产品
                var updatePs = await _productSkuRepository.FirstOrDefaultAsync(p => p.ProductId == item.ProductId
                                                                                    && p.ProductionDate == item.ProductionDate
                                                                                    && p.RoomId == item.RoomId
                                                                                    && p.ShelfId == item.ShelfId);
                if (updatePs == null)
                {
                    var itemProName = (await _productRepository.FindAsync(item.ProductId))?.ProductName;
                    throw new UserFriendlyException($"该产品：{itemProName}库存不足，更新入库失败！", null, null, null, LogLevel.Warning);
                }

                updatePs.AddNum(item.Num);
            }
        }

        #endregion

        await _storeFormRepository.InsertAsync(newStoreForm);
        if (addWarningList.IsNotNullOrEmpty())
        {
            await _storeRoomWarningRepository.InsertManyAsync(addWarningList);
        }
        await _operateRecordRepository.InsertManyAsync(addOperateRecordList);

        return newStoreForm.Id;
    }

    /// <summary>
    /// 获取入库单详情
    /// </summary>
    /// <param name="inStoreFormId"></param>
    /// <returns></returns>
    public async Task<StoreFormDto> GetInStoreFormAsync(Guid inStoreFormId)
    {
        var entity = await _storeFormRepository.GetAsync(inStoreFormId, true);
        await _storeFormRepository.EnsureCollectionLoadedAsync(entity, t => t.StoreFormItems);

        var roomId = entity.StoreFormItems.FirstOrDefault()?.RoomId;
        var room = await _storeRoomRepository.FindAsync(r => r.Id == roomId, true);

        #region 查找库区及产品对象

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
        storeFormDto.StoreFormItems = entity.StoreFormItems?.Select(item =>
        {
            var product = allProductList.FirstOrDefault(p => p.Id == item.ProductId);

            var itemDto = ObjectMapper.Map<StoreFormItemEntity, StoreFormItemDto>(item);
            itemDto.RoomName = room.RoomName;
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
            param.Sorting = nameof(StoreFormEntity.CreationTime) + $" DESC";
        }

        var queryable = await _storeFormRepository.WithDetailsAsync(f => f.StoreFormItems);
        queryable = queryable.Where(f => f.FormType == InStoreFormTypeEnum.Normal
                                   || f.FormType == InStoreFormTypeEnum.InitializeStoreForm
                                   || f.FormType == InStoreFormTypeEnum.DeliveryOrderToStore);

        #region 关键字查询

        if (!param.Keyword.IsNullOrWhiteSpace())
        {
            var productQueryable = await _productRepository.GetQueryableAsync();
            var productIdQuery = productQueryable
                .Where(p => ((p.ProductName.Contains(param.Keyword) || p.ProductCode.Contains(param.Keyword))))
                .Select(p => p.Id);

            queryable = queryable.Where(f => f.Batch.Contains(param.Keyword) ||
                                      f.StoreFormItems.Any(i => productIdQuery.Contains(i.ProductId)));
        }

        #endregion

        #region 查询单据创建的起始时间和结束时间

        queryable = queryable.WhereIf(param.StartDate.HasValue, f => f.CreationTime >= param.StartDate.Value.Date);

        queryable = queryable.WhereIf(param.EndDate.HasValue,
            f => f.CreationTime < param.EndDate.Value.Date.AddDays(1));

        #endregion

        if (param.RoomId.HasValue)
        {
            queryable = queryable.Where(x => x.StoreFormItems.Any(i => i.RoomId == param.RoomId));
        }

        queryable = queryable.OrderBy(param.Sorting);

        var count = await AsyncExecuter.LongCountAsync(queryable);

        var cacheKey = param.GetKey();

        queryable = queryable.PageBy(param);

        var list = await AsyncExecuter.ToListAsync(queryable);

        #region 查找仓库对象、库区对象、产品对象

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

        var requestFormIds = list.Where(p => p.RequestFormId != null).Select(p => p.RequestFormId.Value);
        var requestForms = await _requestFormRepository.GetListAsync(x => requestFormIds.Contains(x.Id));

        var listDto = list.Select(form =>
        {
            var formDto = ObjectMapper.Map<StoreFormEntity, StoreFormDto>(form);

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
                itemDto.ShelfName = item.ShelfId.HasValue ? allShelfList.GetRoomAreaName(item.ShelfId.Value) : "";
                itemDto.ProductCode = product?.ProductCode;
                itemDto.CategoryId = product?.CategoryId;
                itemDto.CategoryName = product?.CategoryName;
                itemDto.SpecificationName = product?.SpecificationName;
                itemDto.ProductImages = product?.ProductImages;
                itemDto.Price = product?.Price ?? 0;
                return itemDto;
            }).ToList();

            // 用于前端显示存在不为空的入库仓库id，如果前端修改移除所有item，仓库id置为 empty
            formDto.RoomId = formDto.StoreFormItems?.FirstOrDefault()?.RoomId ?? Guid.Empty;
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
    [AllowAnonymous]
    public async Task InStoreFromWmsAsync(ImportInStoreFormDto input)
    {
        if (input.Items == null || input.Items.Count == 0)
        {
            throw new UserFriendlyException("入库的产品明细不能为空！", null, null, null, LogLevel.Warning);
        }

        if (input.Items.Any(p => p.ProductCode.IsNullOrWhiteSpace()))
        {
            throw new UserFriendlyException("产品编码不能为空！", null, null, null, LogLevel.Warning);
        }

        var room = await _storeRoomRepository.FindAsync(r => r.RoomCode == input.RoomCode, true);
        if (room == null)
        {
            throw new UserFriendlyException($"编号[{input.RoomCode}]的仓库不存在！", null, null, null, LogLevel.Warning);
        }

        var allProductCodes = input.Items.Select(p => p.ProductCode)
            .Where(c => !c.IsNullOrWhiteSpace()).Distinct().ToList();

        var productQueryable = await _productRepository.GetQueryableAsync();
        var allProductList = productQueryable
            .Where(p => allProductCodes.Contains(p.ProductCode)).ToList();

        var allAreaCodes = input.Items.Select(p => p.ShelfCode)
            .Where(c => !c.IsNullOrWhiteSpace()).Distinct().ToList();

        var areaQueryable = await _storeRoomAreaRepository.GetQueryableAsync();
        var allAreaList = areaQueryable
            .Where(a => allAreaCodes.Contains(a.AreaCode)).ToList();

        var items = input.Items.Select(item =>
        {
            var product = allProductList.FirstOrDefault(p => item.ProductCode.Equals(p.ProductCode, StringComparison.OrdinalIgnoreCase));
            if (product == null)
            {
                throw new UserFriendlyException($"编号[{item.ProductCode}]的产品不存在！", null, null, null, LogLevel.Warning);
            }
            var area = allAreaList.FirstOrDefault(a => string.Equals(item.ShelfCode, a.AreaCode, StringComparison.OrdinalIgnoreCase));

            return new InStoreFormItemDto()
            {
                ProductId = product.Id,
                ProductionDate = item.ProductionDate,
                ShelfId = area?.Id,
                Num = item.Num
            };
        }).ToList();

        var dto = new CreateInStoreFormDto()
        {
            RoomId = room.Id,
            StoreFormRemark = "WMS入库",
            FormType = (int)InStoreFormTypeEnum.Normal,
            Items = items
        };

        await InStoreAsync(dto);
    }
}
