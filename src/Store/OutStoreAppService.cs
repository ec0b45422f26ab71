/*
 * Takes spare parts out of a store room and reads the resulting outbound forms back. OutStoreAsync
 * is the write path. It checks the room and the operator, numbers the form from today's form
 * count, and takes its lines either from the input or from a request form expanded into lots. It
 * then subtracts each line from its lot and writes the form, the updated lots, the room warning
 * counters, inventory rows and operate records. The read methods load each referenced set of
 * rooms, shelves and products in one query and match names in memory. The list method also caches
 * its page for five minutes.
 */
using Jalrinix.SparePart.Store.OutStoreManage;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Uow;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.SparePart.SparePart.Manager;
using Microsoft.AspNetCore.Http;
using Volo.Abp.BackgroundJobs;
using Jalrinix.SparePart.Store.StoreFormService;
using Microsoft.Extensions.Localization;
using SparePart.Core.Manager;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Security.Claims;
using DataPipeline.Application.Contracts.OrgaizationUnits;
using DataPipeline.Application.Contracts.Users;
using Jalrinix.SparePart.StoreForms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Volo.Abp.Application.Services;
using Microsoft.Extensions.Logging;
using Volo.Abp.Caching;
using Volo.Abp.Data;
using Volo.Abp.Users;
using System.Linq.Dynamic.Core;
using Jalrinix.SparePart.Options;
using Microsoft.Extensions.Caching.Distributed;
using Newtonsoft.Json;
using SparePart.Core;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.Store;

[Authorize]
public class OutStoreAppService : SparePartAppService,IOutStoreAppService
{
    /// <summary>
    /// Used only to switch off the soft-delete filter while counting today's forms, so deleted
    /// forms still use up a sequence number.
    /// </summary>
    private readonly IDataFilter _dataFilter;
    private readonly IHdUserAppService _hdUserAppService;
    private readonly IHdOrganizationUnitLookupAppService _hdOrganizationUnitAppService;
    private readonly IRepository<StoreRoom, Guid> _storeRoomRepository;
    private readonly IRepository<StoreRoomArea, Guid> _storeRoomAreaRepository;
    private readonly IRepository<StoreProductEntity, Guid> _productRepository;
    private readonly IRepository<StoreFormEntity, Guid> _storeFormRepository;
    private readonly IRepository<ProductSku, Guid> _productSkuRepository;
    private readonly IRepository<InventoryEntity, Guid> _inventoryEntityRepository;
    private readonly IRepository<RequestProductFormEntity, Guid> _requestFormRepository;
    private readonly IRepository<SparePartOperateRecord, Guid> _operateRecordRepository;
    private readonly IRepository<StoreRoomWarning, Guid> _storeRoomWarningRepository;
    /// <summary>
    /// Written by GetOutStoreFormListAsync under a key built from the query parameters; entries
    /// expire five minutes after being set.
    /// </summary>
    protected IDistributedCache<StoreFormDtoCache> FormCaches { get; }
    /// <summary>
    /// Picks which lots cover a requested product quantity when an outbound form is built from a
    /// request form.
    /// </summary>
    private readonly IStoreProductManager _storeProductManager;


    /// <summary>
    /// Only stores the injected services; no work or validation happens here.
    /// </summary>
    public OutStoreAppService(IDataFilter dataFilter, IDistributedCache<StoreFormDtoCache> distributedCache, IHdUserAppService hdUserAppService,
        IHdOrganizationUnitLookupAppService hdOrganizationUnitAppService, IStoreProductManager storeProductManager,
        IRepository<StoreRoom, Guid> storeRoomRepository, IRepository<StoreRoomArea, Guid> storeRoomAreaRepository, IRepository<StoreProductEntity, Guid> productRepository, IRepository<StoreFormEntity, Guid> storeFormRepository, IRepository<ProductSku, Guid> productSkuRepository, IRepository<InventoryEntity, Guid> inventoryEntityRepository, IRepository<RequestProductFormEntity, Guid> requestFormRepository, IRepository<SparePartOperateRecord, Guid> operateRecordRepository, IRepository<StoreRoomWarning, Guid> storeRoomWarningRepository)
    {
        _dataFilter = dataFilter;
        FormCaches = distributedCache;
        _hdUserAppService = hdUserAppService;
        _hdOrganizationUnitAppService = hdOrganizationUnitAppService;
        _storeRoomRepository = storeRoomRepository;
        _storeRoomAreaRepository = storeRoomAreaRepository;
        _productRepository = productRepository;
        _storeFormRepository = storeFormRepository;
        _productSkuRepository = productSkuRepository;
        _inventoryEntityRepository = inventoryEntityRepository;
        _requestFormRepository = requestFormRepository;
        _operateRecordRepository = operateRecordRepository;
        _storeRoomWarningRepository = storeRoomWarningRepository;
        _storeProductManager = storeProductManager;
    }

    /// <summary>
    /// 根据产品查询备件
    /// </summary>
    /// <param name="productId"></param>
    /// <param name="roomId"></param>
    /// <returns></returns>
    public async Task<List<ProductSkuDto>> GetProductSkuListByProductId(Guid productId, Guid roomId)
    {
        // A missing room is not an error here; each DTO then simply gets a null RoomName.
        var room = await _storeRoomRepository.FindAsync(roomId);
        var q = await _productSkuRepository.GetQueryableAsync();
        q = q.Where(x => x.ProductId == productId && x.RoomId == roomId);
        // Only lots with stock left are returned, earliest production date first.
        q = q.Where(k => k.Num > 0).OrderBy(k => k.ProductionDate);
        var dbItems = await AsyncExecuter.ToListAsync(q);

        // Lots without a shelf are left out of the id set, and Distinct keeps the shelf lookup to
        // one entry per shelf.
        var allShelfIds = dbItems.Select(l => l.ShelfId).Where(i => i.HasValue).Distinct();
        // One query for all shelves of the returned lots instead of one per lot.
        var allShelfList = (await _storeRoomAreaRepository.GetQueryableAsync())
            .Where(s => allShelfIds.Contains(s.Id)).ToList();
        var listDto = dbItems.Select(item =>
        {
            var dto = ObjectMapper.Map<ProductSku, ProductSkuDto>(item);
            dto.RoomName = room?.RoomName;
            // A lot whose shelf is null or not found gets a null ShelfName.
            dto.ShelfName = allShelfList.FirstOrDefault(s => s.Id == dto.ShelfId)?.AreaName;
            return dto;
        }).ToList();
        return listDto;
    }


    public async Task<Guid> OutStoreAsync(CreateOutStoreFormDto input)
    {
        try
        {
            // Lines with zero or negative quantity are dropped and a null list becomes empty, so
            // later steps need no null checks; lines of 3, 0 and -1 leave a single line.
            input.Items = input.Items?.Where(i => i.Num > 0).ToList() ?? new List<OutStoreFormItemDto>();
            // A call must bring either lines or a request form id; with only a request id, the
            // lines are filled from that request form further down.
            if (input.Items.IsNullOrEmpty() && input.RequestFormId is null)
            {
                throw new UserFriendlyException("无出库的备品备件明细数据！");
            }

            // Guid.Empty is rejected up front because every line is looked up by ProductSkuId and
            // must match a real lot.
            if (input.Items.Any(i => i.ProductSkuId == Guid.Empty))
            {
                throw new UserFriendlyException("产品Id不能为Guid.Empty！");
            }

            //仓库检查
            var storeRoom = await _storeRoomRepository.FindAsync(input.RoomId);
            // The room is needed for the administrator check, for checking that each lot belongs
            // to it, and for its name in the operate records.
            if (storeRoom is null)
            {
                throw new Exception($"仓库不存在[RoomId:{input.RoomId}]！");
            }

            // When a room lists administrators, only they may issue from it; a room with no
            // administrators skips this check.
            if (!storeRoom!.StoreRoomAdministrators.IsNullOrEmpty())
            {
                if (!storeRoom.StoreRoomAdministrators.Select(x => x.UserId).Contains(CurrentUser.GetId()))
                {
                    throw new UserFriendlyException("当前用户不是仓库管理员，不能操作!");
                }
            }

            // The operator defaults to the caller, and the operator's name is stored as Surname
            // followed directly by Name.
            input.OperatorId ??= CurrentUser.Id;
            var user = await _hdUserAppService.FindByIdAsync(input.OperatorId!.Value)
                       ?? throw new UserFriendlyException($"操作人不存在[OperatorId:{input.OperatorId}]！");

            // Sequence number for the new form's Title and Batch, one more than the number of
            // matching forms already dated today.
            int count = 0;
            using (_dataFilter.Disable<ISoftDelete>())
            {
                // Counts today's forms of the three outbound types by local date, including
                // soft-deleted ones; with four such forms today the count is 5, so Title ends in
                // -0005 and Batch is CK, the date and 0005.
                count = _storeFormRepository.GetQueryableAsync().Result.Where(m => m.OperationTime.Date == DateTime.Now.Date)
                    .Where(m => m.FormType == StoreFormType.领料出库 || m.FormType == StoreFormType.归还入库 ||
                                m.FormType == StoreFormType.重复利用)
                    .Count() + 1;
            }
            //新增出库单主单
            var newStoreForm = new StoreFormEntity(GuidGenerator.Create())
            {
                TenantId = CurrentTenant.Id,
                Title = @"出库单" + DateTime.Now.ToString("yyyyMMdd") + "-" + count.ToString().PadLeft(4, '0'),
                Batch = "CK" + DateTime.Now.ToString("yyyyMMdd") + count.ToString().PadLeft(4, '0'),
                FormType = input.FormType,
                OperatorId = user.Id,
                OperatorName = user.Surname + user.Name,
                RequestFormId = input.RequestFormId,

                OperationTime = DateTime.Now,
                StoreFormRemark = input.StoreFormRemark,
                StoreFormImages = input.StoreFormImages,

                RequestOrganizationUnitId = input.RequestOrganizationUnitId,
                RequestOrganizationUnitName = input.RequestOrganizationUnitName,
                SignatureImages = ""
            };

            //更新产品序列的库存
            var allProductSkuList = new List<ProductSku>();
            // Expansion happens only when no usable lines were given; if both lines and a request
            // id are sent, the given lines are used as they are.
            if (input.Items.IsNullOrEmpty() && input.RequestFormId is not null)
            {
                // A missing request form fails here, before anything is written.
                var reqFormEntity = await _requestFormRepository.FindAsync((Guid)input.RequestFormId);
                if (reqFormEntity is null)
                {
                    throw new UserFriendlyException("申请单id:" + input.RequestFormId + "找不到对应的申请单");
                }

                // Lot selection uses the request form's RoomId, not input.RoomId; lots from
                // another room are rejected by the room check below.
                foreach (var requestProductFormItemEntity in reqFormEntity.RequestProductFormItems)
                {
                    // Each returned entry becomes one line, with its Count as quantity and its
                    // SkuId as lot.
                    var skus = await _storeProductManager.GetSkusAsync((Guid)reqFormEntity.RoomId!,
                        requestProductFormItemEntity.ProductId, requestProductFormItemEntity.Num);
                    input.Items.AddRange(skus.Select(s =>
                        new OutStoreFormItemDto { Num = s.Count, ProductSkuId = s.SkuId }));
                }
            }

            // Every line is checked on its own: the lot must exist, must belong to this room and
            // must hold at least the issued quantity.
            foreach (var item in input.Items)
            {
                var productSkuEntity =
                    await _productSkuRepository.FirstOrDefaultAsync(p => p.Id == item.ProductSkuId);
                if (productSkuEntity is null)
                {
                    throw new UserFriendlyException($"不存在该库存记录[ProductSkuId:{item.ProductSkuId}]。");
                }

                if (productSkuEntity.RoomId != storeRoom.Id)
                {
                    throw new UserFriendlyException($"库存记录不属于当前仓库[ProductSkuId:{item.ProductSkuId}]。");
                }

                // Issuing exactly the lot's stock is allowed and leaves it at 0, after which
                // GetProductSkuListByProductId no longer returns that lot.
                if (item.Num > productSkuEntity.Num)
                {
                    throw new UserFriendlyException(
                        $"领用数量{item.Num}超过库存单元的数量{productSkuEntity.Num},[ProductSkuId:{item.ProductSkuId}]。");
                }

                // Copies the lot's descriptive fields onto the form line, so the form keeps them
                // as they were when the stock was issued.
                var formItem = new StoreFormItemEntity()
                {
                    TenantId = CurrentTenant.Id,
                    FormId = newStoreForm.Id,
                    RoomId = productSkuEntity.RoomId,
                    ShelfId = productSkuEntity.ShelfId,
                    ProductId = productSkuEntity.ProductId,
                    ProductSkuId = productSkuEntity.Id,
                    ProductName = productSkuEntity.ProductName,
                    Unit = productSkuEntity.Unit,
                    FactoryId = productSkuEntity.FactoryId,
                    FactoryName = productSkuEntity.FactoryName,
                    SupplierId = productSkuEntity.SupplierId,
                    SupplierName = productSkuEntity.SupplierName,
                    Warranty = productSkuEntity.Warranty,
                    WarrantyType = productSkuEntity.WarrantyType,
                    Num = item.Num,
                    ProductionDate = productSkuEntity.ProductionDate,
                    ProductionInDate = productSkuEntity.ProductionInDate
                };
                // Lines go onto the in-memory form; nothing is stored until InsertAsync further
                // down.
                newStoreForm.StoreFormItems.Add(formItem);


                // Lowers the lot in memory only, for example from 10 to 6 for a line of 4;
                // UpdateManyAsync writes the change later.
                productSkuEntity.Num = productSkuEntity.Num - item.Num;
                allProductSkuList.Add(productSkuEntity);
            }

            // A linked request form is marked 已领用, and its organization unit values replace the
            // input's wherever the request form's values are not null.
            if (input.RequestFormId is not null)
            {
                var requestFormEntity = await _requestFormRepository.FindAsync((Guid)input.RequestFormId);
                if (requestFormEntity is not null)
                {
                    newStoreForm.RequestOrganizationUnitId = requestFormEntity.RequestOrganizationUnitId ?? input.RequestOrganizationUnitId;
                    newStoreForm.RequestOrganizationUnitName = requestFormEntity.RequestOrganizationUnitName ?? input.RequestOrganizationUnitName;
                    requestFormEntity.State = RequestProductFormStateEnum.已领用;
                    await _requestFormRepository.UpdateAsync(requestFormEntity);
                }
            }

            // The form is inserted together with its lines, and then all changed lots are written
            // in one batch.
            await _storeFormRepository.InsertAsync(newStoreForm);
            await _productSkuRepository.UpdateManyAsync(allProductSkuList);
            // One query loads the warning rows for this room and for all products issued.
            var allProductIds = allProductSkuList.Select(k => k.ProductId).ToList();
            var allExistWarningList =
                await _storeRoomWarningRepository.GetListAsync(w =>
                    w.RoomId == storeRoom.Id && allProductIds.Contains(w.ProductId));
            // Every line subtracts from its product's CurrentNum, so two lines of 2 and 3 for one
            // product lower it by 5; each issued product must already have a warning row for this
            // room.
            foreach (var item in newStoreForm.StoreFormItems)
            {
                allExistWarningList.FirstOrDefault(k => k.ProductId == item.ProductId)!.CurrentNum -= item.Num;
            }

            // The warning counters are saved only after all lines have been subtracted.
            await _storeRoomWarningRepository.UpdateManyAsync(allExistWarningList);
            // One inventory row is written per form line; all of them share the form's batch,
            // operator and time.
            var allInventory = newStoreForm.StoreFormItems.Select(item => new InventoryEntity(GuidGenerator.Create())
            {
                TenantId = CurrentTenant.Id,
                Batch = newStoreForm.Batch,
                IsAccounOf = false,
                OperateType = InventoryOperateTypeEnum.OutStore,
                Num = item.Num,
                ProductId = item.ProductId,
                ProductName = item.ProductName,
                OperatorId = newStoreForm.OperatorId,
                OperatorName = newStoreForm.OperatorName,
                OperationTime = newStoreForm.OperationTime
            }).ToList();

            await _inventoryEntityRepository.InsertManyAsync(allInventory);

            // The remark quotes CurrentNum after every subtraction: a warning at 20 with 5 issued
            // reports 15, and several lines for one product all report the same final figure.
            var allOperateRecord = newStoreForm.StoreFormItems.Select(item =>
            {
                var warning = allExistWarningList.FirstOrDefault(w => w.ProductId == item.ProductId);
                return new SparePartOperateRecord(GuidGenerator.Create())
                {
                    TenantId = CurrentTenant.Id,
                    ProductId = item.ProductId,
                    ProductName = item.ProductName,
                    Count = item.Num,
                    InventoryOperateType = InventoryOperateTypeEnum.OutStore,
                    Remark = "" +
                             $"{item.ProductName}备件出库{storeRoom.RoomName}仓库{item.Num}{item.Unit}," +
                             $"本仓库余量{warning!.CurrentNum}",
                    Operator = newStoreForm.OperatorId,
                    OperateName = newStoreForm.OperatorName
                };
            }).ToList();
            await _operateRecordRepository.InsertManyAsync(allOperateRecord);
            return newStoreForm.Id;
        }
        catch (Exception e)
        {
            // Logs the input as it stands at the moment of failure, including any lines added from
            // a request form, and then rethrows the original exception.
            Logger.LogInformation("OutStore.OutStoreAsync,参数：" + JsonConvert.SerializeObject(input));
            throw;
        }
    }

    /// <summary>
    ///领用出库单
    /// </summary>
    /// <param name="outStoreFormId"></param>
    /// <returns></returns>
    public async Task<StoreFormDto> GetOutStoreFormAsync(Guid outStoreFormId)
    {
        // GetAsync throws if the form does not exist, so no null form reaches the mapping below.
        var entity = await _storeFormRepository.GetAsync(outStoreFormId);
        // Makes sure the line collection is loaded before the room, shelves and products are taken
        // from it.
        await _storeFormRepository.EnsureCollectionLoadedAsync(entity, t => t.StoreFormItems);
        // The form's room comes from its first line; a form without lines gets a null room id and
        // a null room name.
        var roomId = entity.StoreFormItems.FirstOrDefault()?.RoomId;
        var room = await _storeRoomRepository.FindAsync(r => r.Id == roomId);
        // Null shelf ids can be in this list but match no area, so those lines keep a null
        // ShelfName.
        var shelfIds = entity.StoreFormItems?.Select(f => f.ShelfId).Distinct().ToList();
        var allShelfList = (await _storeRoomAreaRepository.GetQueryableAsync())
            .Where(s => shelfIds.Contains(s.Id)).ToList();
        var allProductIds = entity.StoreFormItems?.Select(i => i.ProductId).Distinct().ToList();
        // All products of the form come from one query and are matched per line in memory.
        var allProductList =
            (await _productRepository.GetQueryableAsync()).Where(p => allProductIds!.Contains(p.Id)).ToList();

        var formDto = ObjectMapper.Map<StoreFormEntity, StoreFormDto>(entity);
        // Overwrites whatever the mapper set for RoomId with the room taken from the first line.
        formDto.RoomId = roomId;
        formDto.RoomName = room?.RoomName;
        formDto.StoreFormItems = entity.StoreFormItems?.Select(item =>
        {
            var product = allProductList.FirstOrDefault(p => p.Id == item.ProductId);
            var itemDto = ObjectMapper.Map<StoreFormItemEntity, StoreFormItemDto>(item);
            itemDto.RoomName = room?.RoomName;
            itemDto.ShelfName = allShelfList.FirstOrDefault(s => s.Id == itemDto.ShelfId)?.AreaName;
            itemDto.ProductCode = product?.ProductCode;
            itemDto.CategoryId = product?.CategoryId;
            itemDto.CategoryName = product?.CategoryName;
            itemDto.SpecificationName = product?.SpecificationName;
            itemDto.ProductImages = product?.ProductImages;
            return itemDto;
        }).ToList();
        return formDto;
    }

    /// <summary>
    /// 领用出库单列表
    /// </summary>
    /// <param name="param"></param>
    /// <returns></returns>
    public async Task<PagedResultDto<StoreFormDto>> GetOutStoreFormListAsync(QueryInStoreFormDto param)
    {
        // Sorting is a dynamic LINQ string; when it is empty, the newest forms by creation time
        // come first.
        if (param.Sorting.IsNullOrWhiteSpace())
        {
            param.Sorting = nameof(StoreFormEntity.CreationTime) + " DESC";
        }

        // The lines are included with each form because the filters and the name lookups below
        // read them.
        var query = await _storeFormRepository.WithDetailsAsync(f => f.StoreFormItems);
        // The same three form types that the numbering in OutStoreAsync counts.
        query = query.Where(f => f.FormType == StoreFormType.领料出库 || f.FormType == StoreFormType.归还入库 ||
                                 f.FormType == StoreFormType.重复利用);
        // A keyword matches a form whose batch contains it, or one with any line whose product
        // name or code contains it.
        if (!param.Keyword.IsNullOrWhiteSpace())
        {
            // Stays a query, so the product match is built into the same database query rather
            // than loaded first.
            var productIdQuery = (await _productRepository.GetQueryableAsync())
                .Where(p => p.ProductName.Contains(param.Keyword) || p.ProductCode.Contains(param.Keyword))
                .Select(p => p.Id);
            query = query.Where(f =>
                f.Batch.Contains(param.Keyword) || f.StoreFormItems.Any(i => productIdQuery.Contains(i.ProductId)));
        }

        // The end date counts as a whole day: an EndDate on day D keeps forms created before
        // midnight at the start of D+1.
        query = query.WhereIf(param.StartDate.HasValue, f => f.CreationTime >= param.StartDate!.Value.Date)
            .WhereIf(param.EndDate.HasValue, f => f.CreationTime < param.EndDate!.Value.Date.AddDays(1));
        // A form matches the room filter when at least one of its lines is in that room.
        if (param.RoomId.HasValue)
        {
            query = query.Where(x => x.StoreFormItems.Any(i => i.RoomId == param.RoomId));
        }

        // The total is counted after sorting but before paging, so it covers every matching form.
        query = query.OrderBy(param.Sorting!);
        var totalCount = await AsyncExecuter.LongCountAsync(query);

        // Cache key for this page's result, taken from the query parameters.
        var key = param.GetKey();

        // Paging uses the skip and page-size values carried by param.
        query = query.PageBy(param);
        // 获取确切数据列表
        var list = await AsyncExecuter.ToListAsync(query);

        // Rooms, shelves, products and request forms are each loaded once for the whole page and
        // matched in memory.
        var allRoomIds = list.SelectMany(f => f.StoreFormItems).Select(i => i.RoomId).Distinct().ToList();
        var allRoomList = (await _storeRoomRepository.GetQueryableAsync()).Where(r => allRoomIds.Contains(r.Id)).ToList();
        var allShelfIds = list.SelectMany(f => f.StoreFormItems).Select(i => i.ShelfId).Distinct().ToList();
        var allShelfList = (await _storeRoomAreaRepository.GetQueryableAsync()).Where(s => allShelfIds.Contains(s.Id)).ToList();
        var allProductIds = list.SelectMany(f => f.StoreFormItems).Select(i => i.ProductId).Distinct().ToList();
        var allProductList =
            (await _productRepository.GetQueryableAsync()).Where(p => allProductIds.Contains(p.Id)).ToList();
        // The ids of linked request forms, used to load them all in one call.
        var requestFormIds = list.Where(p => p.RequestFormId != null).Select(p => p.RequestFormId.Value);
        var requestForms = await _requestFormRepository.GetListAsync(x => requestFormIds.Contains(x.Id));
        var listDto = list.Select(form =>
        {
            var formDto = ObjectMapper.Map<StoreFormEntity, StoreFormDto>(form);
            if (formDto.RequestFormId != null)
            {
                // Attaches the loaded request form whose id matches the form's RequestFormId.
                formDto.RequestForm = ObjectMapper.Map<RequestProductFormEntity, RequestFormDto>(requestForms.FirstOrDefault(x => x.Id == formDto.RequestFormId!.Value));
            }
            formDto.StoreFormItems = form.StoreFormItems?.Select(item =>
            {
                var product = allProductList.FirstOrDefault(p => p.Id == item.ProductId);
                var itemDto = ObjectMapper.Map<StoreFormItemEntity, StoreFormItemDto>(item);
                itemDto.RoomName = allRoomList.FirstOrDefault(r => r.Id == itemDto.RoomId)?.RoomName;
                // Lines without a shelf get an empty ShelfName here, unlike GetOutStoreFormAsync,
                // which leaves it null.
                itemDto.ShelfName = item.ShelfId.HasValue ? allShelfList.GetRoomAreaName(item.ShelfId!.Value) : "";
                itemDto.ProductCode = product?.ProductCode;
                itemDto.CategoryId = product?.CategoryId;
                itemDto.CategoryName = product?.CategoryName;
                itemDto.SpecificationName = product?.SpecificationName;
                itemDto.ProductImages = product?.ProductImages;
                // Price falls back to 0 when the line's product is not found.
                itemDto.Price = product?.Price ?? 0;
                return itemDto;
            }).ToList();
            // The form's room is its first line's room, or Guid.Empty when the form has no lines.
            formDto.RoomId = formDto.StoreFormItems?.FirstOrDefault()?.RoomId ?? Guid.Empty;
            formDto.RoomName = formDto.StoreFormItems?.FirstOrDefault()?.RoomName;
            return formDto;
        }).ToList();
        // Stores the finished page and its total under the key for five minutes after being set.
        await FormCaches.SetAsync(key, new StoreFormDtoCache()
        {
            Items = listDto,
            TotalCount = totalCount
        }, new DistributedCacheEntryOptions()
        {
            AbsoluteExpirationRelativeToNow = new TimeSpan(0, 5, 0),
        });
        // The returned total is the count taken before paging, not the number of items on this
        // page.
        return new PagedResultDto<StoreFormDto>(totalCount, listDto);
    }

    public Task OutStoreFromWmsAsync(ImportOutStoreFormDto input)
    {
        return Task.CompletedTask;
    }
}
