/*
 * Application service that stores purchase requests with their items and moves each one through
 * editing, approval, cancellation and dock assignment. Create and update save the request and,
 * when it is submitted for approval and workflows are enabled, publish a local workflow event; the
 * workflow later calls WorkflowCallback, which sets the approved or rejected status. On approval
 * it adds the request total to the department's budget and may publish a distributed event.
 * CancelAsync stops the linked workflow, DockEventCallback records a dock number under the
 * caller's tenant, and GetViewListAsync returns a paged list with one row per item.
 */
using Jalrinix.AbpFlowable.Dtos;
using Jalrinix.SparePart.AbpFlowable;
using Jalrinix.SparePart.Purchase.Dtos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DataPipeline.Application.Contracts.Users;
using Volo.Abp;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Json;
using Jalrinix.SparePart.RequestProductForms.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePart.Purchase
{
    [RemoteService(true, IsEnabled = false), Authorize()]
    public class PurchaseApplayAppService : CrudAppService<PurchaseApplay, PurchaseApplayDto,
        Guid, GetPurchaseApplayDto, CreateUpdatePurchaseApplayDto, CreateUpdatePurchaseApplayDto>,
        IPurchaseApplayAppService
    {
        /// <summary>
        /// Resolved lazily on each access; its IsFlowableRequired flag decides whether create,
        /// update and cancel touch the workflow at all.
        /// </summary>
        protected SparePartOptions Options => LazyServiceProvider.LazyGetRequiredService<IOptions<SparePartOptions>>().Value;
        private readonly IPurchaseApplayRepository _purchaseApplayRepository;
        private readonly IPurchaseApplayItemRepository _purchaseApplayItemRepository;
        private readonly IPurchaseBudgetRepository _purchaseBudgetRepository;
        private readonly IHdUserAppService _hdUserAppService;
        private readonly ICurrentTenant _currentTenant;
        private readonly IConfiguration _configuration;
        private readonly IJsonSerializer _jsonSerializer;
        /// <summary>
        /// Read once at construction: bool.Parse throws if the setting is missing or is not
        /// "true"/"false", so the service cannot be built without it.
        /// </summary>
        private readonly bool _IsPublishEvent;
        public PurchaseApplayAppService(IPurchaseApplayRepository purchaseApplayRepository
            , IPurchaseApplayItemRepository purchaseApplayItemRepository
            , IPurchaseBudgetRepository purchaseBudgetRepository
            , IHdUserAppService hdUserAppService
            , ICurrentTenant currentTenant
            , IConfiguration configuration
            , IJsonSerializer jsonSerializer) : base(purchaseApplayRepository)
        {
            _purchaseApplayRepository = purchaseApplayRepository;
            _purchaseApplayItemRepository = purchaseApplayItemRepository;
            _purchaseBudgetRepository = purchaseBudgetRepository;
            _hdUserAppService = hdUserAppService;
            _currentTenant = currentTenant;
            _configuration = configuration;
            _jsonSerializer = jsonSerializer;
            _IsPublishEvent = bool.Parse(_configuration["CommonSettings:IsPublish_PurchaseApplay"]);
        }

        /// <summary>
        /// 自定义查询条件
        /// </summary>
        protected override async Task<IQueryable<PurchaseApplay>> CreateFilteredQueryAsync(GetPurchaseApplayDto input)
        {
            // Orders are loaded eagerly for the output DTOs. Each filter applies only when its
            // input is set; ApplayNo and ApplayName need an exact match, KeyWords matches a
            // substring of either, and both PlanUseTime bounds are inclusive.
            return (await ReadOnlyRepository.WithDetailsAsync(s => s.Orders).ConfigureAwait(false))
                    .WhereIf(input.Status.HasValue,
                        x => x.Status == input.Status)
                    .WhereIf(!input.ApplayNo.IsNullOrEmpty(), x => x.ApplayNo == input.ApplayNo)
                    .WhereIf(!input.ApplayName.IsNullOrEmpty(), x => x.ApplayName == input.ApplayName)
                    .WhereIf(input.BusinessType.HasValue, x => x.BusinessType == input.BusinessType)
                    .WhereIf(input.StartTime.HasValue,
                        s => s.PlanUseTime >= input.StartTime)
                    .WhereIf(input.EndTime.HasValue,
                        s => s.PlanUseTime <= input.EndTime)
                    .WhereIf(input.DepartmentId.HasValue, x => x.DepartmentId == input.DepartmentId)
                    .WhereIf(!input.KeyWords.IsNullOrWhiteSpace(), x => x.ApplayNo.Contains(input.KeyWords) || x.ApplayName.Contains(input.KeyWords));
        }

        protected override async Task<PurchaseApplay> MapToEntityAsync(CreateUpdatePurchaseApplayDto input)
        {
            // Validated before the base mapping runs, so a request with no items is never built or
            // numbered.
            if (input.Items == null || input.Items.Count == 0)
            {
                throw new UserFriendlyException("物料不能为空!");
            }

            var purchaseApplay = await base.MapToEntityAsync(input);
            // The number comes from the local clock at one-second resolution, for example "CG_"
            // followed by the date and then the time as digits.
            purchaseApplay.ApplayNo = "CG_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            return purchaseApplay;
        }




        protected override async Task MapToEntityAsync(CreateUpdatePurchaseApplayDto input, PurchaseApplay entity)
        {
            // Adds nothing to the base mapping; UpdateAsync relies on it to copy every input
            // field, including Status, onto the tracked entity.
            await base.MapToEntityAsync(input, entity);
        }
        public override async Task<PurchaseApplayDto> CreateAsync(CreateUpdatePurchaseApplayDto input)
        {
            await CheckCreatePolicyAsync();

            var entity = await MapToEntityAsync(input);
            TryToSetTenantId(entity);
            await Repository.InsertAsync(entity, autoSave: true);
            // A request saved with any other status is stored without starting a workflow; only a
            // submitted request with workflows enabled publishes the event.
            if (input.Status == PurchaseApplayEnum.待审批
                && Options.IsFlowableRequired)
            {
                await CurrentUnitOfWork.SaveChangesAsync();//为保证采购申请单与工作流关联的实体保持一致性,此处需要先立即保存数据
                entity.PublishLocalFlowableEventData();
            }
            return await MapToGetOutputDtoAsync(entity);
        }

        public override async Task<PurchaseApplayDto> UpdateAsync(Guid id, CreateUpdatePurchaseApplayDto input)
        {
            await CheckUpdatePolicyAsync();
            // This is checked before loading the entity, so an empty item list fails even for an
            // id that does not exist.
            if (input.Items == null || input.Items.Count == 0)
            {
                throw new UserFriendlyException("物料不能为空!");
            }

            var purchaseApplay = await GetEntityByIdAsync(id);

            // The check uses the stored status, not the input, so only a request still in 编辑中 can
            // change; the input may then move it to 待审批 in the same call.
            if (purchaseApplay.Status != PurchaseApplayEnum.编辑中)
            {
                throw new UserFriendlyException("当前状态不能编辑!");
            }

            await MapToEntityAsync(input, purchaseApplay);

            await Repository.UpdateAsync(purchaseApplay, autoSave: true);

            if (input.Status == PurchaseApplayEnum.待审批
                && Options.IsFlowableRequired)
            {
                await CurrentUnitOfWork.SaveChangesAsync();//为保证采购申请单与工作流关联的实体保持一致性,此处需要先立即保存数据
                purchaseApplay.PublishLocalFlowableEventData();
            }

            return await MapToGetOutputDtoAsync(purchaseApplay);
        }
        public override async Task DeleteAsync(Guid id)
        {
            // Uses this service's own GetAsync, so a missing id throws before the status check,
            // and the status is read from the returned DTO.
            var entity = await GetAsync(id);
            if (entity.Status != PurchaseApplayEnum.编辑中)
            {
                throw new UserFriendlyException("当前状态不能删除!");
            }
            await base.DeleteAsync(id);
        }

        public override async Task<PurchaseApplayDto> GetAsync(Guid id)
        {
            return await base.GetAsync(id);
        }

        public async Task<PagedResultDto<PurchaseApplayViewDto>> GetViewListAsync(GetPurchaseApplayViewDto input)
        {
            // The request filters run in memory after ToList, and the matching ids then limit the
            // item query; paging and the total count apply to item rows, not to requests.
            var query = await _purchaseApplayRepository.WithDetailsAsync();
            var entitys = query
                .WhereIf(input.BusinessType.HasValue,
                 x => x.BusinessType == input.BusinessType)
                  .WhereIf(input.StartTime.HasValue,
                 s => s.PlanUseTime >= input.StartTime)
                   .WhereIf(input.EndTime.HasValue,
                 s => s.PlanUseTime <= input.EndTime)
               .WhereIf(!input.KeyWords.IsNullOrWhiteSpace(), x => x.ApplayNo.Contains(input.KeyWords) || x.ApplayName.Contains(input.KeyWords))
               .ToList();
            var ids = entitys.Select(s => s.Id).ToArray();

            var itemQuery = (await _purchaseApplayItemRepository.GetQueryableAsync()).Where(s => ids.Contains(s.ApplayId));

            // Counts items, for example requests with 2, 4 and 1 items give a total of 7 even if
            // the page shows fewer.
            var count = await itemQuery.CountAsync();
            // Ordering by ApplayId first keeps each request's items together across pages, with
            // the newest item first within a request.
            var items = await itemQuery
                .OrderBy(s => s.ApplayId).ThenByDescending(s => s.CreationTime)
                .PageBy(input)
                .ToListAsync();

            var dtos = ObjectMapper.Map<List<PurchaseApplayItem>, List<PurchaseApplayViewDto>>(items);

            foreach (var dto in dtos)
            {

                // Copies the header fields of the request onto each item row; the lookup is a
                // linear search of the in-memory list for each row.
                var order = entitys.FirstOrDefault(s => s.Id == dto.ApplayId);
                if (order != default)
                {

                    dto.ApplayNo = order.ApplayNo;
                    dto.ApplayName = order.ApplayName;
                    dto.BusinessType = order.BusinessType;
                    dto.PlanUseTime = order.PlanUseTime;
                    dto.DepartmentId = order.DepartmentId;
                    dto.DepartmentName = order.DepartmentName;
                    dto.DockNo = order.DockNo;
                    dto.CancelRemark = order.CancelRemark;
                    if (order.Orders != null)
                        dto.Orders = ObjectMapper.Map<List<PurchaseApplayBusiness>, List<PurchaseApplayBusinessDto>>(order.Orders.ToList());
                }
            }

            return new PagedResultDto<PurchaseApplayViewDto>(
              count,
             dtos
             );
        }


        /// <summary>
        /// 审批流程回调
        /// </summary>
        /// <returns></returns>
        public async Task WorkflowCallback(ProcessCallbackRequestDto input)
        {
            // Returning without throwing lets the workflow's callback finish even when the request
            // cannot be handled; Guid.Parse below still throws on a malformed id.
            if (input.BusinessId == null)
            {
                Logger.LogInformation("物料采购申请审批流程回调错误:BusinessId为空!");
                return;
            }
            var entity = await _purchaseApplayRepository.FindAsync(Guid.Parse(input.BusinessId), includeDetails: true);
            if (entity == null)
            {
                Logger.LogInformation($"物料采购申请审批流程回调错误:申请单不存在,Id={input.BusinessId}!");
                return;
            }
            // Only a request still in 待审批 is changed, so a repeated callback after approval or
            // rejection is logged and ignored.
            if (entity.Status != PurchaseApplayEnum.待审批)
            {
                Logger.LogInformation($"物料采购申请审批流程回调错误:回调函数仅应处理待审批状态的申请单,当前单据状态{entity.Status}！");
                return;
            }
            // An empty end-event name counts as approval. The "不通过" exclusion is needed because
            // that text also contains "通过"; such names fall through to the rejection branch below.
            if (input.EndEventName.IsNullOrEmpty()
                || (input.EndEventName.Contains("通过") && !input.EndEventName.Contains("不通过")))
            {
                entity.Status = PurchaseApplayEnum.已审批;
                await _purchaseApplayRepository.UpdateAsync(entity, autoSave: true);

                // Only the department's current budget (Status 1): once a new budget retired the old one, the
                // department has two.
                var purchaseBudget = await _purchaseBudgetRepository.FindAsync(s => s.DepartmentId == entity.DepartmentId && s.Status == 1);
                // The budget is capped rather than overspent: with BudgetAmount 1000, UsedAmount
                // 900 and a TotalAmount of 150, the sum of 1050 exceeds the limit, so UsedAmount
                // becomes 1000. A department with no current budget is skipped.
                if (purchaseBudget != null)
                {
                    if (purchaseBudget.UsedAmount + entity.TotalAmount <= purchaseBudget.BudgetAmount)
                        purchaseBudget.UsedAmount += entity.TotalAmount;
                    else
                        purchaseBudget.UsedAmount = purchaseBudget.BudgetAmount;
                    // Unlike the request updates, this is not auto-saved, so it is persisted when
                    // the surrounding unit of work completes.
                    await _purchaseBudgetRepository.UpdateAsync(purchaseBudget);
                }
                //发布分布式事件
                if (_IsPublishEvent)
                {
                    // The creator's name is joined from Surname and Name with no separator and
                    // stays empty if there is no creator or the user lookup returns null.
                    var userName = string.Empty;
                    if (entity.CreatorId.HasValue)
                    {
                        var user = await _hdUserAppService.GetAsync(entity.CreatorId.Value);
                        if (user != null)
                        {
                            userName = user.Surname + user.Name;
                        }
                    }
                    entity.PublishDistributedEventData(userName);
                }
            }
            else if (input.EndEventName.Contains("驳回")
                || input.EndEventName.Contains("拒绝")
                || input.EndEventName.Contains("不通过"))
            {
                // Only the status changes here; the budget and the distributed event are left
                // untouched.
                entity.Status = PurchaseApplayEnum.审批驳回;
                await _purchaseApplayRepository.UpdateAsync(entity, autoSave: true);
            }
            else
            {
                // Any other end-event name leaves the request in 待审批, so a later callback can
                // still settle it.
                Logger.LogInformation("物料采购申请审批流程回调错误:未知的回调状态," + input.EndEventName + "！");
            }
        }

        /// <summary>
        /// 撤销关联审批并作废申请单
        /// </summary>
        /// <param name="id">采购申请单Id</param>
        /// <param name="input">撤销原因备注</param>
        /// <returns></returns>
        public async Task CancelAsync(Guid id, CancelRequestFormDto input)
        {
            var entity = await _purchaseApplayRepository.GetAsync(id);
            // Only a request that is awaiting approval can be cancelled; one still being edited is
            // deleted through DeleteAsync instead.
            if (entity.Status != PurchaseApplayEnum.待审批)
            {
                throw new UserFriendlyException("当前单据状态不支持撤销！");
            }

            // The workflow is stopped before the status changes, so if StopAsync throws, the
            // request stays in 待审批.
            if (Options.IsFlowableRequired
                && !entity.WorkflowInstanceId.IsNullOrEmpty())
            {
                await LazyServiceProvider.LazyGetRequiredService<ApplyPlanFlowableHelper>().StopAsync(entity.WorkflowInstanceId, input.Remark);
            }

            entity.Status = PurchaseApplayEnum.已作废;
            entity.CancelRemark = input.Remark;
            await _purchaseApplayRepository.UpdateAsync(entity, autoSave: true);
        }



        /// <summary>
        /// 码头事件回调
        /// </summary>
        /// <param name="dto">分布式事件回调实体，目前仅支持服务对接类型</param>
        public async Task DockEventCallback(DockEventCallbackDto dto)
        {
            // The tenant comes from the external caller, and every repository call inside the
            // scope uses that tenant's data; leaving the using block restores the previous tenant.
            using (_currentTenant.Change(dto.TenantId))//根据外部系统传过来的租户id，切换租户库
            {
                // GetAsync throws if the id does not exist in that tenant, so no dock number is
                // written for an unknown request.
                var purchaseApplay = await _purchaseApplayRepository.GetAsync(dto.ApplayId);
                purchaseApplay.DockNo = dto.DockNo;
                await _purchaseApplayRepository.UpdateAsync(purchaseApplay);
            }

        }


    }
}
