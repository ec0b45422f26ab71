/*
 * Manages spare-part request plans as they move between the states 草稿, 待审批, 已审批, 驳回 and 撤回. Create
 * and update check the items, fill in the requester's name, look up product names in one query,
 * and, when the plan is saved as 待审批, write one 需求申请 operate record per item and can start an
 * approval workflow. The workflow's callback then moves a pending plan to 已审批 or 驳回 by its end
 * event name, and CancelAsync stops the flow and sets 撤回. Only 草稿 plans can be edited or deleted.
 * The read methods map plans to DTOs and attach product DTOs fetched in one query per call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Jalrinix.SparePart.Store.RequestForm;
using Jalrinix.AbpFlowable.Dtos;
using Jalrinix.SparePart.AbpFlowable;
using Microsoft.AspNetCore.Mvc;
using SparePart.Core;
using SparePart.Core.Manager;
using Volo.Abp;
using DataPipeline.Application.Contracts.Users;
using Volo.Abp.Uow;
using Volo.Abp.Data;
using AutoMapper;
using System.Linq.Dynamic.Core;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Users;
using Jalrinix.SparePart.Products;

namespace Jalrinix.SparePart.Store;

/// <summary>
/// 申请单的服务
/// </summary>
[Authorize]
public class ApplyPlanAppService : SparePartAppService, IApplyPlanAppService
{
    private const string WFBusinessName = "SparePart.RequestFormAdd";
    /// <summary>
    /// Resolved lazily on first use. It supplies the plan code in CreateAsync, and in UpdateAsync
    /// when the stored plan has no code yet.
    /// </summary>
    protected IApplyProductPlanManager ApplyProductPlanManager => LazyServiceProvider.LazyGetRequiredService<IApplyProductPlanManager>();
    private readonly IRepository<ApplyProductPlan, Guid> _applyPlanRepository;
    private readonly IRepository<ApplyProductPlanItem, long> _applyPlanItemRepository;
    private readonly IRepository<StoreProductEntity, Guid> _productRepository;
    private readonly IRepository<SparePartOperateRecord, Guid> _recordRepository;
    public readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IHdUserAppService _hdUserAppService;
    private readonly IDataFilter _dataFilter;

    /// <summary>
    /// 构造方法
    /// </summary>
    public ApplyPlanAppService(IRepository<ApplyProductPlan, Guid> applyPlanRepository,
        IRepository<ApplyProductPlanItem, long> applyPlanItemRepository,
        IRepository<StoreProductEntity, Guid> productRepository,
        IRepository<SparePartOperateRecord, Guid> recordRepository,
        IHttpContextAccessor httpContextAccessor,
        IHdUserAppService hdUserAppService
        , IDataFilter dataFilter)
    {
        _applyPlanRepository = applyPlanRepository;
        _applyPlanItemRepository = applyPlanItemRepository;
        _productRepository = productRepository;
        _recordRepository = recordRepository;
        _httpContextAccessor = httpContextAccessor;
        _hdUserAppService = hdUserAppService;
        _dataFilter = dataFilter;
    }

    /// <summary>
    /// 创建
    /// </summary>
    /// <param name="input">请求数据</param>
    /// <returns>返回数据</returns>
    public async Task<ApplyProductPlanDto> CreateAsync(CreateApplyProductPlanDto input)
    {
        // Both checks run before anything is read or written. An empty list or an item whose Num
        // is exactly zero is rejected with no side effects.
        if (input.Items == null || input.Items.Count == 0)
        {
            throw new UserFriendlyException("请至少选择一个申请的备件！");
        }
        if (input.Items.Any(i => i.Num == 0))
        {
            throw new UserFriendlyException("申请数量不能为零！");
        }

        // A caller who leaves RequestUserId empty is made the requester. The value is written back
        // into the input so later steps can read it.
        if (!input.RequestUserId.HasValue)
        {
            input.RequestUserId = CurrentUser.Id.Value;
        }

        var user = await _hdUserAppService.FindByIdAsync(input.RequestUserId.Value)
            ?? throw new UserFriendlyException($"申请人不存在[RequestUserId:{input.RequestUserId}]！");
        // RequestUserName and Title are built from the user's Surname followed by Name, with no
        // separator between them.
        var entity = new ApplyProductPlan(GuidGenerator.Create())
        {
            RequestUserId = input.RequestUserId,
            RequestUserName = user.Surname + user.Name,
            TenantId = CurrentTenant.Id,
            Title = user.Surname + user.Name + "发起的备件需求申请单",
            PlanUseDate = input.PlanUseDate,
            BusinessType = input.BusinessType,
            RequestOrganizationUnitId = input.RequestOrganizationUnitId,
            RequestOrganizationUnitName = input.RequestOrganizationUnitName,
            UserPlace = input.UserPlace,
            Remark = input.Remark,
            State = input.State
        };
        await ApplyProductPlanManager.SetCodeAsync(entity);

        var allProductIds = input.Items.Select(i => i.ProductId).ToList();
        // One query loads every referenced product. Names are then matched in memory instead of
        // one lookup per item.
        var allProducts = (await _productRepository.GetQueryableAsync()).Where(p => allProductIds.Contains(p.Id)).ToList();

        // ToList runs the projection at once, so an unknown ProductId throws here, before
        // InsertAsync, and nothing is written.
        entity.RequestProductFormItems = input.Items.Select(i => new ApplyProductPlanItem
        {
            TenantId = CurrentTenant.Id,
            ProductId = i.ProductId,
            ProductSkuId = Guid.Empty,
            ProductName = (allProducts.FirstOrDefault(p => p.Id == i.ProductId)
                ?? throw new UserFriendlyException($"产品不存在[ProductId:{i.ProductId}]！")).ProductName,
            Num = i.Num
        }).ToList();

        var result = await _applyPlanRepository.InsertAsync(entity);
        // Only a plan submitted straight as 待审批 gets operate records and a workflow. A plan saved
        // as 草稿 is stored alone.
        if (input.State == ApplyProductPlanStateEnum.待审批)
        {

            // One 需求申请 record per item, carrying the item's Num as Count. For example, three items
            // give three records, all tied to the requester as Operator.
            var records = entity.RequestProductFormItems.Select(item => new SparePartOperateRecord(GuidGenerator.Create())
            {
                ProductId = item.ProductId,
                ProductName = item.ProductName,
                InventoryOperateType = InventoryOperateTypeEnum.需求申请,
                Count = item.Num,
                Remark = $"【{entity.RequestUserName}】用户需求申请{item.ProductName}备件！",
                Operator = user.Id,
                OperateName = user.UserName,
                TenantId = CurrentTenant.Id
            }).ToList();

            await _recordRepository.InsertManyAsync(records);
            // Saving here writes the plan, its items and the records before the workflow starts.
            // The second save then writes any changes the helper makes within the same unit of
            // work.
            await CurrentUnitOfWork.SaveChangesAsync();
            if (Options.IsFlowableRequired)
            {
                // Calls .Value on RequestOrganizationUnitId, so that id must be set whenever the
                // flow is required.
                await LazyServiceProvider.LazyGetRequiredService<ApplyPlanFlowableHelper>().StartFlowInstanceAsync(entity, input.RequestOrganizationUnitId.Value);
                await CurrentUnitOfWork.SaveChangesAsync();
            }

        }
        return ObjectMapper.Map<ApplyProductPlan, ApplyProductPlanDto>(result);
    }

    /// <summary>
    /// 修改
    /// </summary>
    public async Task<ApplyProductPlanDto> UpdateAsync(Guid id, CreateApplyProductPlanDto input)
    {
        // Same input checks and requester default as CreateAsync. They run before the stored plan
        // is loaded.
        if (input.Items == null || input.Items.Count == 0)
        {
            throw new UserFriendlyException("请至少选择一个申请的备件！");
        }
        if (input.Items.Any(i => i.Num == 0))
        {
            throw new UserFriendlyException("申请数量不能为零！");
        }

        if (!input.RequestUserId.HasValue)
        {
            input.RequestUserId = CurrentUser.Id.Value;
        }

        var entity = await _applyPlanRepository.GetAsync(id);

        // Only a 草稿 plan may be edited. The check uses the stored state, not the state in the
        // input.
        if (entity.State != ApplyProductPlanStateEnum.草稿)
        {

            throw new UserFriendlyException("当前状态不能编辑！");
        }

        var user = await _hdUserAppService.FindByIdAsync(input.RequestUserId.Value)
            ?? throw new UserFriendlyException($"申请人不存在[RequestUserId:{input.RequestUserId}]！");
        entity.RequestUserId = input.RequestUserId;
        entity.RequestUserName = user.Surname + user.Name;
        entity.TenantId = CurrentTenant.Id;
        entity.Title = user.Surname + user.Name + "发起的备件需求申请单";
        entity.PlanUseDate = input.PlanUseDate;
        entity.BusinessType = input.BusinessType;
        entity.RequestOrganizationUnitId = input.RequestOrganizationUnitId;
        entity.RequestOrganizationUnitName = input.RequestOrganizationUnitName;
        entity.UserPlace = input.UserPlace;
        entity.Remark = input.Remark;
        // The state comes from the input, so one update can both edit a draft and submit it as
        // 待审批.
        entity.State = input.State;
        // Keeps an existing code. A new one is generated only when the stored plan has none.
        if (entity.Code.IsNullOrEmpty())
        {
            await ApplyProductPlanManager.SetCodeAsync(entity);
        }

        var allProductIds = input.Items.Select(i => i.ProductId).ToList();
        var allProducts = (await _productRepository.GetQueryableAsync()).Where(p => allProductIds.Contains(p.Id)).ToList();
        // The new item list replaces the collection in full. An unknown ProductId throws before
        // any old item is deleted.
        entity.RequestProductFormItems = input.Items.Select(i => new ApplyProductPlanItem
        {
            TenantId = CurrentTenant.Id,
            ProductId = i.ProductId,
            ProductSkuId = Guid.Empty,
            ProductName = (allProducts.FirstOrDefault(p => p.Id == i.ProductId)
                ?? throw new UserFriendlyException($"产品不存在[ProductId:{i.ProductId}]！")).ProductName,
            Num = i.Num
        }).ToList();
        // Loads the stored items by RequestProductFormId and deletes them, so afterwards the plan
        // holds only the items from this input.
        var oldItems = (await _applyPlanItemRepository.GetQueryableAsync()).Where(p => p.RequestProductFormId == entity.Id).ToList();
        await _applyPlanItemRepository.DeleteManyAsync(oldItems);

        var result = await _applyPlanRepository.UpdateAsync(entity);
        // Same submission branch as CreateAsync: records, then a save, then the optional workflow
        // start and a second save.
        if (input.State == ApplyProductPlanStateEnum.待审批)
        {

            var records = entity.RequestProductFormItems.Select(item => new SparePartOperateRecord(GuidGenerator.Create())
            {
                ProductId = item.ProductId,
                ProductName = item.ProductName,
                InventoryOperateType = InventoryOperateTypeEnum.需求申请,
                Count = item.Num,
                Remark = $"【{entity.RequestUserName}】用户需求申请{item.ProductName}备件！",
                Operator = user.Id,
                OperateName = user.UserName,
                TenantId = CurrentTenant.Id
            }).ToList();

            await _recordRepository.InsertManyAsync(records);
            await CurrentUnitOfWork.SaveChangesAsync();
            if (Options.IsFlowableRequired)
            {
                await LazyServiceProvider.LazyGetRequiredService<ApplyPlanFlowableHelper>().StartFlowInstanceAsync(entity, input.RequestOrganizationUnitId.Value);
                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }
        return ObjectMapper.Map<ApplyProductPlan, ApplyProductPlanDto>(result);
    }

    /// <summary>
    /// 查看
    /// </summary>
    /// <param name="id">Id</param>
    /// <returns>返回详情</returns>
    public async Task<ApplyProductPlanDto> GetDataByIdAsync(Guid id)
    {
        var entity = await _applyPlanRepository.GetAsync(id);
        if (entity == null) throw new UserFriendlyException($"数据Id={id}无此数据!");
        // Loads the item collection explicitly, because GetAsync is not relied on to include it
        // before mapping.
        await _applyPlanRepository.EnsureCollectionLoadedAsync(entity, t => t.RequestProductFormItems);
        var entityDto = ObjectMapper.Map<ApplyProductPlan, ApplyProductPlanDto>(entity);
        // Items are mapped on their own because the plan mapping does not carry them over here.
        entityDto.Items = ObjectMapper.Map<List<ApplyProductPlanItem>, List<ApplyProductPlanItemDto>>(entity.RequestProductFormItems?.ToList());
        var allProductIds = entityDto.Items?.Select(i => i.ProductId).ToList();
        var allProducts = (await _productRepository.GetQueryableAsync()).Where(p => allProductIds.Contains(p.Id)).ToList();
        var allProductDtoList = ObjectMapper.Map<List<StoreProductEntity>, List<ProductDto>>(allProducts);
        // Each item gets its product DTO from the batch. An item whose product no longer exists
        // keeps a null Product.
        entityDto.Items.ForEach(i =>
        {
            i.Product = allProductDtoList.FirstOrDefault(p => p.Id == i.ProductId);
        });
        return entityDto;

    }

    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="id">Id</param>
    public async Task DeleteAsync(Guid id)
    {
        var applyProductPlan = await _applyPlanRepository.GetAsync(id);
        if (applyProductPlan == null) throw new UserFriendlyException($"数据Id={id}无此数据!");
        if (applyProductPlan.State != ApplyProductPlanStateEnum.草稿)
        {
            throw new UserFriendlyException("当前状态不能删除!");
        }
        await _applyPlanRepository.DeleteAsync(id);
    }

    /// <summary>
    /// 查询
    /// </summary>
    /// <param name="param">查询</param>
    /// <returns>返回列表</returns>
    public virtual async Task<PagedResultDto<ApplyProductPlanDto>> GetQueryByPageAsync(GetApplyProductPlanDto param)
    {
        // An empty sort expression falls back to newest first. Any other text is handed to the
        // dynamic LINQ OrderBy as it stands.
        if (param.Sorting.IsNullOrWhiteSpace())
        {
            param.Sorting = "CreationTime DESC";
        }

        // Items are eagerly included, so the keyword filter and the later product lookup can reach
        // them.
        var query = await _applyPlanRepository.WithDetailsAsync(f => f.RequestProductFormItems);
        if (!param.Keyword.IsNullOrWhiteSpace())
        {
            // Kept as an unexecuted query, so the match on product name or code becomes a
            // subquery. A plan passes if any of its items refers to a matching product.
            var productIdQuery = (await _productRepository.GetQueryableAsync()).Where(p => p.ProductName.Contains(param.Keyword) || p.ProductCode.Contains(param.Keyword)).Select(p => p.Id);
            query = query.Where(f => f.RequestProductFormItems.Any(i => productIdQuery.Contains(i.ProductId)));
        }

        // StartDate counts from midnight of its day. EndDate is compared with midnight of the next
        // day, so a time of day on EndDate still takes in that whole day.
        query = query.WhereIf(param.StartDate != null, f => f.CreationTime >= param.StartDate.Value.Date).WhereIf(param.EndDate != null, f => f.CreationTime < param.EndDate.Value.Date.AddDays(1)).WhereIf(param.UserId != null, f => f.RequestUserId == param.UserId).WhereIf(param.State != null, f => f.State == param.State).OrderBy(param.Sorting);


        // The total is counted on the filtered, sorted query before PageBy, so it covers every
        // match, not only the current page.
        var totalCount = await AsyncExecuter.LongCountAsync(query);
        query = query.PageBy(param);

        var data = await AsyncExecuter.ToListAsync(query);
        // Products are fetched only for the plans on this page, in one query shared by the mapping
        // below.
        var allProductIds = data.SelectMany(f => f.RequestProductFormItems).Select(i => i.ProductId).ToList();
        var allProducts = (await _productRepository.GetQueryableAsync()).Where(p => allProductIds.Contains(p.Id)).ToList();
        var allProductDtoList = ObjectMapper.Map<List<StoreProductEntity>, List<ProductDto>>(allProducts);

        // Local helper that maps one plan and its items and attaches product DTOs from the shared
        // page-level list.
        ApplyProductPlanDto MapProductPlan(ApplyProductPlan form)
        {
            var dto = ObjectMapper.Map<ApplyProductPlan, ApplyProductPlanDto>(form);
            dto.Items = ObjectMapper.Map<List<ApplyProductPlanItem>, List<ApplyProductPlanItemDto>>(form.RequestProductFormItems?.ToList());
            dto.Items.ForEach(i =>
            {
                i.Product = allProductDtoList.FirstOrDefault(p => p.Id == i.ProductId);
            });
            return dto;
        }
        var planDtos = data.Select(MapProductPlan).ToList();
        return new PagedResultDto<ApplyProductPlanDto>(totalCount, planDtos);
    }

    //物料申请回调API
    [HttpPost]
    public virtual async Task WorkflowCallback(ProcessCallbackRequestDto input)
    {
        // Every rejection below is logged and returned without throwing, so the workflow side gets
        // no error for a callback that is not applied.
        if (input.BusinessId == null)
        {
            Logger.LogInformation("物料申请审批流程回调错误:BusinessId为空!");
            return;
        }
        // A BusinessId that is not a GUID makes Guid.Parse throw instead of reaching the logged
        // checks.
        var applyPlan = await _applyPlanRepository.FindAsync(Guid.Parse(input.BusinessId));
        if (applyPlan == null)
        {
            Logger.LogInformation("物料申请审批流程回调错误:申请单不存在,Id=" + input.BusinessId + "!");
            return;
        }
        // Only a 待审批 plan is changed. A repeated callback, or one arriving after 撤回, leaves the
        // state as it is.
        if (applyPlan.State != ApplyProductPlanStateEnum.待审批)
        {
            Logger.LogInformation($"物料申请审批流程回调错误:回调函数仅应处理待审批状态的申请单,当前单据状态{applyPlan.State}！");
            return;
        }
        //流程结束后 返回事件名称
        if (input.EndEventName.IsNullOrEmpty() || (input.EndEventName.Contains("通过") && !input.EndEventName.Contains("不通过")))
        {
            // An empty end event name counts as approval. So does a name containing 通过 but not
            // 不通过. For example, "不通过" contains "通过", so the second test keeps it out of this
            // branch and sends it to 驳回.
            applyPlan.State = ApplyProductPlanStateEnum.已审批;
            // The second argument saves at once instead of waiting for the end of the request.
            await _applyPlanRepository.UpdateAsync(applyPlan, true);
        }
        else if (input.EndEventName.Contains("驳回") || input.EndEventName.Contains("拒绝") || input.EndEventName.Contains("不通过"))
        {
            applyPlan.State = ApplyProductPlanStateEnum.驳回;
            await _applyPlanRepository.UpdateAsync(applyPlan, true);
        }
        else
        {
            // A name that matches none of the keywords leaves the plan in 待审批 and is only logged.
            Logger.LogInformation("物料申请审批流程回调错误:未知的回调状态," + input.EndEventName + "！");
        }
    }
    /// <summary>
    /// 撤销申请
    /// </summary>
    /// <param name="id">申请单ID</param>
    /// <param name="input">撤销原因</param>
    [UnitOfWork]
    public virtual async Task CancelAsync(Guid id, CancelRequestFormDto input)
    {
        var entity = await _applyPlanRepository.GetAsync(id);
        // Only a plan still waiting for approval can be withdrawn. Drafts and finished plans
        // throw.
        if (entity.State != ApplyProductPlanStateEnum.待审批)
        {
            throw new UserFriendlyException("当前单据状态不支持撤销！");
        }
        // The workflow is stopped only when flows are enabled and the plan holds an instance id,
        // so a plan submitted with flows off is withdrawn locally.
        if (Options.IsFlowableRequired && !entity.WorkflowTemplateInstanceId.IsNullOrEmpty())
        {
            await LazyServiceProvider.LazyGetRequiredService<ApplyPlanFlowableHelper>().StopAsync(entity.WorkflowTemplateInstanceId, input.Remark);
        }
        // The state and reason are set after the stop call, so an exception from StopAsync leaves
        // the plan in 待审批.
        entity.State = ApplyProductPlanStateEnum.撤回;
        entity.CancelRemark = input.Remark;
        await _applyPlanRepository.UpdateAsync(entity, true);
    }
}
