/*
 * Records stock moves between two store rooms as move request forms, and returns them one at a
 * time or as filtered pages. MoveRequestFormAddAsync checks the applicant, the source room, the
 * items and the caller's administrator rights. It then saves a completed form with its items and
 * one operate record per item, and passes the optional out-store and in-store lists to
 * OutStoreAppService and InStoreAppService, saving after each stage. The read methods load forms
 * first, then fetch rooms and products in batches to fill in names and product DTOs.
 * WorkflowCallback moves a form that is waiting for approval to Completed or Cancelled, based on
 * words in the callback's state text.
 */
using DataPipeline.Application.Contracts.OrgaizationUnits;
using DataPipeline.Application.Contracts.Users;
using Jalrinix.AbpExtensions.Extenstions;
using Jalrinix.AbpExtensions.JWorkflow;
using Jalrinix.AbpExtensions.JWorkflow.dtos;
using Jalrinix.AbpExtensions.Users.Extensions;
using Jalrinix.Coder.Application.Contracts.Api.SparePart;
using Jalrinix.SparePart.Domain;
using Jalrinix.SparePart.Products;
using Jalrinix.SparePart.WorkFlows;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SparePart.Core;
using SparePart.Core.Manager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Timing;
using Volo.Abp.Users;

namespace Jalrinix.SparePart.Store;

[Authorize]
public class MoveStoreAppService : ApplicationService, IMoveStoreAppService
{
    private const string WFBusinessName = "SparePart.MoveStoreFormAdd";
    /// <summary>
    /// Resolved from LazyServiceProvider the first time it is read, not injected through the
    /// constructor; it is used only to give a new form its code before insert.
    /// </summary>
    protected IRequestProductFormManager RequestProductFormManager => LazyServiceProvider.LazyGetRequiredService<IRequestProductFormManager>();

    private readonly IDataFilter _dataFilter;
    private readonly IHdUserAppService _hdUserAppService;
    private readonly IHdOrganizationUnitLookupAppService _hdOrganizationUnitAppService;
    private readonly IJWorkflowSettingAppService _jWorkflowSettingAppService;
    private readonly IRepository<StoreRoom, Guid> _storeRoomRepository;
    private readonly IRepository<StoreProductEntity, Guid> _productRepository;
    private readonly IRepository<StoreFormEntity, Guid> _storeFormRepository;
    private readonly IRepository<ProductSku, Guid> _productSkuRepository;
    private readonly IRepository<InventoryEntity, Guid> _inventoryEntityRepository;
    private readonly IRepository<RequestProductFormEntity, Guid> _requestFormRepository;
    private readonly IRepository<SparePartOperateRecord, Guid> _operateRecordRepository;
    private readonly IRepository<StoreRoomWarning, Guid> _storeRoomWarningRepository;

    public MoveStoreAppService(IDataFilter dataFilter,
        IHdUserAppService hdUserAppService,
        IHdOrganizationUnitLookupAppService hdOrganizationUnitAppService,
        IJWorkflowSettingAppService jWorkflowSettingAppService,
        IRepository<StoreRoom, Guid> storeRoomRepository,
        IRepository<StoreProductEntity, Guid> productRepository,
        IRepository<StoreFormEntity, Guid> storeFormRepository,
        IRepository<ProductSku, Guid> productSkuRepository,
        IRepository<InventoryEntity, Guid> inventoryEntityRepository,
        IRepository<RequestProductFormEntity, Guid> requestFormRepository,
        IRepository<SparePartOperateRecord, Guid> operateRecordRepository,
        IRepository<StoreRoomWarning, Guid> storeRoomWarningRepository)
    {
        _dataFilter = dataFilter;
        _hdUserAppService = hdUserAppService;
        _hdOrganizationUnitAppService = hdOrganizationUnitAppService;
        _jWorkflowSettingAppService = jWorkflowSettingAppService;
        _storeRoomRepository = storeRoomRepository;
        _productRepository = productRepository;
        _storeFormRepository = storeFormRepository;
        _productSkuRepository = productSkuRepository;
        _inventoryEntityRepository = inventoryEntityRepository;
        _requestFormRepository = requestFormRepository;
        _operateRecordRepository = operateRecordRepository;
        _storeRoomWarningRepository = storeRoomWarningRepository;
    }

    /// <summary>
    /// Creates the form directly in the Completed state, with no approval step, and returns its id;
    /// stock changes happen only through the OutStoreItems and InStoreItems lists, which are
    /// separate from Items.
    /// </summary>
    public async Task<Guid> MoveRequestFormAddAsync(CreateMoveRequestFormDto input)
    {
        // When no applicant is given, the signed-in user becomes the applicant.
        if (!input.RequestUserId.HasValue)
            input.RequestUserId = CurrentUser.Id;

        var user = await _hdUserAppService.FindByIdAsync(input.RequestUserId.Value)
                   ?? throw new UserFriendlyException($"申请人不存在[RequestUserId:{input.RequestUserId}]");
        var room = await _storeRoomRepository.FindAsync(input.RoomId);
        if (room is null)
            throw new UserFriendlyException($"仓库不存在[RoomId:{input.RoomId}]");
        if (input.Items == null || input.Items.Count == 0)
            throw new UserFriendlyException($"请至少选择一个备件！");
        // Only zero is rejected here; the sign of Num is not checked.
        if (input.Items.Any(i => i.Num == 0))
            throw new UserFriendlyException($"数量不能为零！");
        if (!room.StoreRoomAdministrators.IsNullOrEmpty())   //为空表示无管理员限制
        {
            // The administrator check applies to the signed-in operator, not to the applicant in
            // RequestUserId.
            if (!room.StoreRoomAdministrators.Select(x => x.UserId).Contains(CurrentUser.GetId()))
                throw new UserFriendlyException($"当前用户不是仓库管理员，不能操作!");
        }
        // The Title uses the operator's full name, while RequestUserName is the applicant's
        // Surname followed by Name, so the two differ when another applicant is given. Because
        // State is already Completed, WorkflowCallback later ignores this form.
        var newForm = new RequestProductFormEntity(GuidGenerator.Create())
        {
            TenantId = CurrentTenant.Id,
            Title = CurrentUser.GetFullName() + "发起的移库申请单",
            RequestUserId = user.Id,
            RequestUserName = user.Surname + user.Name,
            RequestDate = Clock.Now,
            FormType = RequestFormTypeEnum.MoveStore,
            State = RequestProductFormStateEnum.Completed,
            RoomId = input.RoomId,
            ToRoomId = input.ToRoomId,
            Remark = input.Remark
        };

        //获取出入库的产品信息
        var allProductIds = input.Items.Select(i => i.ProductId).ToList();
        // All products named by the items are loaded in one query, so a product id repeated across
        // items costs nothing extra.
        var productQuery = (await _productRepository.GetQueryableAsync())
            .Where(p => allProductIds.Contains(p.Id));
        var allProducts = productQuery.ToList();

        // A missing product throws during ToList, before anything is inserted. The form items are
        // tied to products only; ProductSkuId stays empty.
        newForm.RequestProductFormItems = input.Items.Select(i => new RequestProductFormItemEntity()
        {
            TenantId = CurrentTenant.Id,
            ProductId = i.ProductId,
            ProductSkuId = Guid.Empty,
            ProductName = (allProducts.FirstOrDefault(p => p.Id == i.ProductId)
                           ?? throw new UserFriendlyException($"产品不存在[ProductId:{i.ProductId}]")).ProductName,
            Num = i.Num
        }).ToList();

        // The code has to be set before insert so that the stored row carries it.
        await RequestProductFormManager!.SetCodeAsync(newForm);
        await _requestFormRepository.InsertAsync(newForm);

        //保存操作记录
        var records = newForm.RequestProductFormItems.Select(item => new SparePartOperateRecord(GuidGenerator.Create())
        {
            ProductId = item.ProductId,
            ProductName = item.ProductName,
            InventoryOperateType = InventoryOperateTypeEnum.基础数量变更,
            Count = item.Num,
            Remark = $"【{newForm.RequestUserName}】用户申请{item.ProductName}备件移库！",
            Operator = user.Id,
            OperateName = user.UserName,
            TenantId = CurrentTenant.Id
        }).ToList();
        // One record per form item, with Count equal to that item's Num; two items give two
        // records.
        await _operateRecordRepository.InsertManyAsync(records);
        // Saving here stores the form before the out-store and in-store calls, which reference it
        // through RequestFormId.
        await CurrentUnitOfWork.SaveChangesAsync();


        //插入出库记录
        if (!input.OutStoreItems.IsNullOrEmpty())
        {
            // Resolved as the concrete class. The out-store side always uses the source RoomId and
            // takes items by SKU.
            var outStoreAppService = LazyServiceProvider.LazyGetRequiredService<OutStoreAppService>();
            await outStoreAppService.OutStoreAsync(new CreateOutStoreFormDto()
            {
                RoomId = input.RoomId,
                OperatorId = CurrentUser.GetId(),
                StoreFormRemark = "移库出库",
                StoreFormImages = "",
                FormType = StoreFormOperateTypeEnum.移库出库,
                RequestFormId = newForm.Id,
                Items = input.OutStoreItems.Select(x => new OutStoreFormItemDto
                {
                    Num = x.Num,
                    ProductSkuId = x.ProductSkuId,
                }).ToList()
            });
            // Persists the out-store changes before the in-store step runs.
            await CurrentUnitOfWork.SaveChangesAsync();
        }

        //插入入库记录
        if (!input.InStoreItems.IsNullOrEmpty())
        {
            // The in-store side uses ToRoomId as its room, and maps RoomAreaId to ShelfId.
            var inStoreAppService = LazyServiceProvider.LazyGetRequiredService<InStoreAppService>();

            // Unlike the out-store DTO, this FormType is an int, so the enum is cast.
            await inStoreAppService.InStoreAsync(new CreateInStoreFormDto()
            {
                RoomId = input.ToRoomId,
                OperatorId = CurrentUser.GetId(),
                StoreFormRemark = "移库入库",
                StoreFormImages = "",
                FormType = (int)StoreFormOperateTypeEnum.移库入库,
                RequestFormId = newForm.Id,
                Items = input.InStoreItems.Select(x => new InStoreFormItemDto
                {
                    Num = x.Num,
                    ProductId = x.ProductId,
                    ShelfId = x.RoomAreaId,
                    ProductionDate = x.ProductionDate
                }).ToList()
            });
            await CurrentUnitOfWork.SaveChangesAsync();
        }

        // The id is returned even when both stock lists were empty and only the form and records
        // were written.
        return newForm.Id;
    }

    public async Task<RequestFormDto> GetRequestFormAsync(Guid requestFormId)
    {
        // GetAsync throws if no form has this id, rather than returning null.
        var entity = await _requestFormRepository.GetAsync(requestFormId);
        // Loads the items explicitly so the mapping below sees them even without eager loading.
        await _requestFormRepository.EnsureCollectionLoadedAsync(entity, t => t.RequestProductFormItems);
        var formDto = ObjectMapper.Map<RequestProductFormEntity, RequestFormDto>(entity);
        formDto.Items = ObjectMapper.Map<List<RequestProductFormItemEntity>, List<RequestFormItemDto>>(entity.RequestProductFormItems?.ToList());

        // Either room may no longer exist; the matching name then stays null instead of failing.
        var room = await _storeRoomRepository.FindAsync(r => r.Id == entity.RoomId);
        var toRoom = await _storeRoomRepository.FindAsync(r => r.Id == entity.ToRoomId);

        formDto.RoomName = room?.RoomName;
        formDto.ToRoomName = toRoom?.RoomName;

        var allProductIds = formDto.Items?.Select(i => i.ProductId).ToList();
        // All products are fetched in one query and then matched in memory to each item.
        var productQuery = (await _productRepository.GetQueryableAsync())
            .Where(p => allProductIds.Contains(p.Id));
        var allProductDtoList = ObjectMapper.Map<List<StoreProductEntity>, List<ProductDto>>(productQuery.ToList());

        //赋值
        formDto.Items.ForEach(i =>
        {
            // Left null when the product is not found.
            i.Product = allProductDtoList.FirstOrDefault(p => p.Id == i.ProductId);
        });

        return formDto;
    }

    /// <summary>
    /// Returns only MoveStore forms, filtered, sorted and paged, with room names and product DTOs
    /// added after paging.
    /// </summary>
    public async Task<PagedResultDto<RequestFormDto>> GetRequestFormListAsync(QueryRequestFormDto param)
    {
        // Used when the caller gives no sort order, so the newest forms come first.
        if (param.Sorting.IsNullOrWhiteSpace())
            param.Sorting = "CreationTime DESC";

        // Items are included so the keyword filter and the later mapping can use them.
        var queryable = (await _requestFormRepository.WithDetailsAsync(f => f.RequestProductFormItems))
            .Where(r => r.FormType == RequestFormTypeEnum.MoveStore);
        //通过备件名称或者备件编码查询数据，使用Any
        if (!param.Keyword.IsNullOrWhiteSpace())
        {
            // This stays a query, not a list, so it becomes a subquery of the main query instead
            // of loading every matching product id.
            var productIdQuery = (await _productRepository.GetQueryableAsync())
                .Where(p => p.ProductName.Contains(param.Keyword)
                            || p.ProductCode.Contains(param.Keyword))
                .Select(p => p.Id);
            // A form matches when at least one of its items refers to a product whose name or code
            // contains the keyword.
            queryable = queryable.Where(f => f.RequestProductFormItems.Any(i => productIdQuery.Contains(i.ProductId)));
        }

        // The end bound is exclusive at midnight after EndDate's day, so EndDate at 15:30 still
        // includes every form created on that day.
        queryable = queryable
            .WhereIf(param.StartDate.HasValue, f => f.CreationTime >= param.StartDate.Value.Date)
            .WhereIf(param.EndDate.HasValue, f => f.CreationTime < param.EndDate.Value.Date.AddDays(1))
            .WhereIf(param.RequestUserId.HasValue, f => f.RequestUserId == param.RequestUserId)
            .WhereIf(!param.RequestUserName.IsNullOrWhiteSpace(), f => f.RequestUserName.Contains(param.RequestUserName))
            .WhereIf(param.State.HasValue, f => f.State == param.State)
            .WhereIf(param.RoomId.HasValue, f => f.RoomId == param.RoomId)
            .WhereIf(param.ToRoomId.HasValue, f => f.ToRoomId == param.ToRoomId);
        // States is a comma-separated list of enum numbers; "1,3" gives two states, empty entries
        // are skipped, and any non-numeric entry makes int.Parse throw.
        if (!param.States.IsNullOrWhiteSpace())
        {
            var stateList = param.States.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                        .Select(str => (RequestProductFormStateEnum)int.Parse(str))
                                        .ToList();
            queryable = queryable.Where(f => stateList.Contains(f.State));
        }

        // Sorting is a text expression parsed by System.Linq.Dynamic.Core, for example
        // "CreationTime DESC".
        queryable = queryable.OrderBy(param.Sorting);

        // The count is taken before paging, so it is the total across all pages.
        var totalCount = await AsyncExecuter.LongCountAsync(queryable);

        // Uses the skip and max-result values carried by param.
        queryable = queryable.PageBy(param);
        var formList = await AsyncExecuter.ToListAsync(queryable);

        // Source and target rooms are collected together and deduplicated, so a single query loads
        // every room name the page needs.
        var allRoomIds = formList.Select(i => i.RoomId).Union(formList.Select(i => i.ToRoomId)).Distinct().ToList();
        var allRoomList = (await _storeRoomRepository.GetQueryableAsync())
            .Where(r => allRoomIds.Contains(r.Id)).ToList();

        // Only products on the current page's items are loaded.
        var allProductIds = formList.SelectMany(f => f.RequestProductFormItems).Select(i => i.ProductId).ToList();
        var allProductQuery = (await _productRepository.GetQueryableAsync())
            .Where(p => allProductIds.Contains(p.Id));
        var allProductDtoList = ObjectMapper.Map<List<StoreProductEntity>, List<ProductDto>>(allProductQuery.ToList());

        // Mapping runs in memory on the already loaded page, using the room and product lists
        // fetched above.
        var data = formList.Select(form =>
        {
            var dto = ObjectMapper.Map<RequestProductFormEntity, RequestFormDto>(form);
            dto.RoomName = allRoomList.FirstOrDefault(r => form.RoomId == r.Id)?.RoomName;
            dto.ToRoomName = allRoomList.FirstOrDefault(r => form.ToRoomId == r.Id)?.RoomName;

            dto.Items = ObjectMapper.Map<List<RequestProductFormItemEntity>, List<RequestFormItemDto>>
                (form.RequestProductFormItems?.ToList());

            //赋值
            dto.Items.ForEach(i =>
            {
                i.Product = allProductDtoList.FirstOrDefault(p => p.Id == i.ProductId);
            });

            return dto;
        }).ToList();
        return new PagedResultDto<RequestFormDto>(totalCount, data);
    }


    /// <summary>
    /// Exposed as GET; each invalid input is logged and returned from, not thrown, so the caller
    /// always gets a normal response.
    /// </summary>
    [HttpGet]
    public async Task WorkflowCallback(WFCallbackDto input)
    {
        if (!input.BusinessId.HasValue)
        {
            Logger.LogInformation("申领单审批流程回调错误:BusinessId为空!");
            return;
        }
        if (input.State.IsNullOrWhiteSpace())
        {
            Logger.LogInformation("申领单审批流程回调错误:State为空!");
            return;
        }
        //更新申请单状态为审批完成状态
        var form = await _requestFormRepository.FindAsync(f => f.Id == input.BusinessId);
        if (form is null)
        {
            Logger.LogInformation($"申领单审批流程回调错误:申请单不存在,RequestFormId={input.BusinessId}!");
            return;
        }
        // Only forms in WaitVerify are changed; forms in any other state, including those created
        // Completed above, are left unchanged.
        if (form.State != RequestProductFormStateEnum.WaitVerify)
        {
            Logger.LogInformation($"申领单审批流程回调错误:回调函数仅应处理待审批状态的申请单,当前单据状态{form.State}！");
            return;
        }
        // "不通过" contains "通过", so without the second test a rejection text would complete the form
        // instead of cancelling it.
        if (input.State.Contains("通过") && !input.State.Contains("不通过"))
        {
            form.State = RequestProductFormStateEnum.Completed;
            await _requestFormRepository.UpdateAsync(form);
        }
        else if (input.State.Contains("驳回") || input.State.Contains("拒绝") || input.State.Contains("不通过"))
        {
            form.State = RequestProductFormStateEnum.Cancelled;
            await _requestFormRepository.UpdateAsync(form);
        }
        else
            Logger.LogInformation("申领单审批流程回调错误:未知的回调状态," + input.State + "！");
    }
}
