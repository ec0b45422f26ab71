/*
 * Creates, edits, reads, deletes and pages spare-part demand plans. Create and Update follow the
 * same path: they validate the requested items, resolve the requesting user, copy the header
 * fields onto the plan, and rebuild the item rows from one batched product lookup. When the
 * submitted state is Audit, they also write one Apply operation record per item and, if
 * Options.IsFlowableRequired is set, start a workflow instance through ApplyPlanFlowableHelper.
 * Edits and deletes are accepted only while a plan is Draft. The read methods attach a product DTO
 * to each item from a single product query per call.
 */
using Jalrinix.AbpFlowable.Dtos;
using Jalrinix.SparePart.AbpFlowable;
using Jalrinix.SparePart.ApplyProductPlans;
using Jalrinix.SparePart.Products;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.RequestProductForms;
using Jalrinix.SparePart.RequestProductForms.Dtos;
using Jalrinix.SparePart.SparePartOperateRecords;
using Jalrinix.SparePart.Store;
using Jalrinix.Utility;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using DataPipeline.Application.Contracts.Users;
using Newtonsoft.Json;
using SparePart.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Auditing;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Users;
using Volo.Abp.Uow;

namespace Jalrinix.SparePart.ApplyProductPlans
{
    [Authorize]
    public partial class ApplyPlanAppService : SparePartAppService, IApplyPlanAppService
    {
        private const string WFBusinessName = "SparePart.RequestFormAdd";
        /// <summary>
        /// Resolved lazily on first use; in this class it is used only to assign the plan code
        /// through SetCodeAsync.
        /// </summary>
        protected IApplyProductPlanManager ApplyProductPlanManager => LazyServiceProvider.LazyGetRequiredService<IApplyProductPlanManager>();
        private readonly IRepository<ApplyProductPlan, Guid> _applyPlanRepository;
        private readonly IRepository<ApplyProductPlanItem, long> _applyPlanItemRepository;
        private readonly IRepository<StoreProductEntity, Guid> _productRepository;
        private readonly IRepository<SparePartOperateRecord, Guid> _recordRepository;
        public readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IHdUserAppService _hdUserAppService;
        private readonly IDataFilter _dataFilter;

        public ApplyPlanAppService(
            IRepository<ApplyProductPlan, Guid> applyPlanRepository,
            IRepository<ApplyProductPlanItem, long> applyPlanItemRepository,
            IRepository<StoreProductEntity, Guid> productRepository,
            IRepository<SparePartOperateRecord, Guid> recordRepository,
            IHttpContextAccessor httpContextAccessor,
            IHdUserAppService hdUserAppService,
            IDataFilter dataFilter)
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
        /// Builds and inserts a new plan from the input; the submitted State decides whether it
        /// stays a draft or goes straight to approval.
        /// </summary>
        public async Task<ApplyProductPlanDto> CreateAsync(CreateApplyProductPlanDto input)
        {
            if (input.Items == null || input.Items.Count == 0)
                throw new UserFriendlyException("请至少选择一个申请的备件！");
            // Only a quantity of exactly zero is rejected here; the sign of the quantity is not
            // checked.
            if (input.Items.Any(i => i.Num == decimal.Zero))
                throw new UserFriendlyException("申请数量不能为零！");
            // Defaults the requester to the signed-in user; with no current user id, the nullable
            // .Value throws InvalidOperationException.
            if (!input.RequestUserId.HasValue)
                input.RequestUserId = CurrentUser.Id.Value;
            // The looked-up user supplies the display name and also the operator id and user name
            // on the operation records below.
            var user = await _hdUserAppService.FindByIdAsync(input.RequestUserId.Value);

            var entity = new ApplyProductPlan(GuidGenerator.Create());
            entity.RequestUserId = input.RequestUserId;
            // Surname and Name are joined with no separator, so Surname "A" and Name "B" give
            // "AB".
            entity.RequestUserName = string.Concat(user.Surname, user.Name);
            entity.TenantId = CurrentTenant.Id;
            entity.Title = entity.RequestUserName + "发起的备件需求申请单";
            entity.BegPlanUseDate = input.BegPlanUseDate;
            entity.EndPlanUseDate = input.EndPlanUseDate;
            entity.BusinessType = input.BusinessType;
            entity.RequestOrganizationUnitId = input.RequestOrganizationUnitId;
            entity.RequestOrganizationUnitName = input.RequestOrganizationUnitName;
            entity.UserPlace = input.UserPlace;
            entity.Remark = input.Remark;
            // State comes straight from the caller, so the same call can save a draft or submit
            // for approval.
            entity.State = input.State;

            // The plan code is assigned before the insert.
            await ApplyProductPlanManager.SetCodeAsync(entity);

            //===先把用户申请的备件查出来
            var allProductIds = input.Items.Select(i => i.ProductId).ToList();
            // One query fetches every requested product; repeated product ids in the input just
            // match the same row.
            var productQuery = (await _productRepository.GetQueryableAsync()).Where(p => allProductIds.Contains(p.Id));
            var allProducts = productQuery.ToList();

            // Each input line becomes one plan item, with ProductSkuId fixed to Guid.Empty. An
            // unknown product id throws during ToList, before the insert, so no plan is written.
            entity.RequestProductFormItems = input.Items.Select(i => new ApplyProductPlanItem
            {
                TenantId = CurrentTenant.Id,
                ProductId = i.ProductId,
                ProductSkuId = Guid.Empty,
                ProductName = (allProducts.FirstOrDefault(p => p.Id == i.ProductId) ?? throw new UserFriendlyException("申请的备件不存在！")).ProductName,
                Num = i.Num
            }).ToList();

            // Inserted without autoSave; the explicit SaveChangesAsync calls below or the unit of
            // work commit it.
            var result = await _applyPlanRepository.InsertAsync(entity);

            // On submission, each item gets one Apply record whose Count equals the requested
            // quantity.
            if (input.State == ApplyProductPlanStateEnum.Audit)
            {
                var records = entity.RequestProductFormItems.Select(item => new SparePartOperateRecord(GuidGenerator.Create())
                {
                    ProductId = item.ProductId,
                    ProductName = item.ProductName,
                    InventoryOperateType = InventoryOperateTypeEnum.Apply,
                    Count = item.Num,
                    Remark = $"【{entity.RequestUserName}】用户需求申请{item.ProductName}备件！",
                    Operator = user.Id,
                    OperateName = user.UserName,
                    TenantId = CurrentTenant.Id
                }).ToList();
                await _recordRepository.InsertManyAsync(records);
                // Flushes the plan and its records together before the workflow start below.
                await CurrentUnitOfWork.SaveChangesAsync();
            }

            if (input.State == ApplyProductPlanStateEnum.Audit)
            {
                if (Options.IsFlowableRequired)
                {
                    var flowableService = LazyServiceProvider.LazyGetRequiredService<ApplyPlanFlowableHelper>();
                    // RequestOrganizationUnitId must have a value on this path, or .Value throws
                    // InvalidOperationException.
                    await flowableService.StartFlowInstanceAsync(entity, input.RequestOrganizationUnitId.Value);
                    // Flushes again after starting the workflow instance.
                    await CurrentUnitOfWork.SaveChangesAsync();
                }
            }
            return ObjectMapper.Map<ApplyProductPlan, ApplyProductPlanDto>(result);
        }

        /// <summary>
        /// Replaces the header fields and the full item list of an existing Draft plan, and can
        /// also submit it in the same call.
        /// </summary>
        public async Task<ApplyProductPlanDto> UpdateAsync(Guid id, CreateApplyProductPlanDto input)
        {
            if (input.Items == null || input.Items.Count == 0)
                throw new UserFriendlyException("请至少选择一个申请的备件！");
            if (input.Items.Any(i => i.Num == decimal.Zero))
                throw new UserFriendlyException("申请数量不能为零！");
            if (!input.RequestUserId.HasValue)
                input.RequestUserId = CurrentUser.Id.Value;

            //加载
            var entity = await _applyPlanRepository.GetAsync(id);

            // 只有待提交的状态下能编辑
            if (entity.State != ApplyProductPlanStateEnum.Draft)
                throw new UserFriendlyException("当前状态不能编辑！");

            // The user is looked up only after the Draft check, so a non-draft plan fails before
            // this lookup.
            var user = await _hdUserAppService.FindByIdAsync(input.RequestUserId.Value);
            entity.RequestUserId = input.RequestUserId;
            entity.RequestUserName = string.Concat(user.Surname, user.Name);
            // TenantId is overwritten with the current tenant on every edit.
            entity.TenantId = CurrentTenant.Id;
            entity.Title = entity.RequestUserName + "发起的备件需求申请单";

            entity.BegPlanUseDate = input.BegPlanUseDate;
            entity.EndPlanUseDate = input.EndPlanUseDate;
            entity.BusinessType = input.BusinessType;
            entity.RequestOrganizationUnitId = input.RequestOrganizationUnitId;
            entity.RequestOrganizationUnitName = input.RequestOrganizationUnitName;
            entity.UserPlace = input.UserPlace;
            entity.Remark = input.Remark;
            entity.State = input.State;
            // An existing code is kept; one is generated only if the plan never got one.
            if (string.IsNullOrEmpty(entity.Code))
                await ApplyProductPlanManager.SetCodeAsync(entity);

            //===先把用户申请的备件查出来
            var allProductIds = input.Items.Select(i => i.ProductId).ToList();
            var productQuery = (await _productRepository.GetQueryableAsync()).Where(p => allProductIds.Contains(p.Id));
            var allProducts = productQuery.ToList();

            // The new item list replaces the navigation collection; the stored rows are removed
            // separately below.
            entity.RequestProductFormItems = input.Items.Select(i => new ApplyProductPlanItem
            {
                TenantId = CurrentTenant.Id,
                ProductId = i.ProductId,
                ProductSkuId = Guid.Empty,
                ProductName = (allProducts.FirstOrDefault(p => p.Id == i.ProductId) ?? throw new UserFriendlyException("申请的备件不存在！")).ProductName,
                Num = i.Num,
            }).ToList();

            var allItemsQuery = await _applyPlanItemRepository.GetQueryableAsync();
            // Loads the plan's stored items by RequestProductFormId and deletes them, so only the
            // rows from this input remain after the update.
            var willRemoveItems = allItemsQuery.Where(p => p.RequestProductFormId == entity.Id).ToList();
            await _applyPlanItemRepository.DeleteManyAsync(willRemoveItems);

            // Saves the header together with the rebuilt item collection.
            var result = await _applyPlanRepository.UpdateAsync(entity);

            // Each submission through Update writes a fresh set of Apply records, one per current
            // item.
            if (input.State == ApplyProductPlanStateEnum.Audit)
            {
                var records = entity.RequestProductFormItems.Select(item => new SparePartOperateRecord(GuidGenerator.Create())
                {
                    ProductId = item.ProductId,
                    ProductName = item.ProductName,
                    InventoryOperateType = InventoryOperateTypeEnum.Apply,
                    Count = item.Num,
                    Remark = $"【{entity.RequestUserName}】用户需求申请{item.ProductName}备件！",
                    Operator = user.Id,
                    OperateName = user.UserName,
                    TenantId = CurrentTenant.Id
                }).ToList();
                await _recordRepository.InsertManyAsync(records);
                await CurrentUnitOfWork.SaveChangesAsync();
            }

            if (input.State == ApplyProductPlanStateEnum.Audit)
            {
                if (Options.IsFlowableRequired)
                {
                    var flowableService = LazyServiceProvider.LazyGetRequiredService<ApplyPlanFlowableHelper>();
                    // As in CreateAsync, RequestOrganizationUnitId must be set when the workflow
                    // is required.
                    await flowableService.StartFlowInstanceAsync(entity, input.RequestOrganizationUnitId.Value);
                    await CurrentUnitOfWork.SaveChangesAsync();
                }
            }

            return ObjectMapper.Map<ApplyProductPlan, ApplyProductPlanDto>(result);
        }

        /// <summary>
        /// Returns one plan with its items, each item carrying the matching product DTO.
        /// </summary>
        public async Task<ApplyProductPlanDto> GetDataByIdAsync(Guid id)
        {
            var entity = await _applyPlanRepository.GetAsync(id);
            if (entity == null)
                throw new UserFriendlyException($"数据Id={id}无此数据!");
            // Makes sure the item collection is loaded before the items are mapped.
            await _applyPlanRepository.EnsureCollectionLoadedAsync(entity, t => t.RequestProductFormItems);

            var entityDto = ObjectMapper.Map<ApplyProductPlan, ApplyProductPlanDto>(entity);
            entityDto.Items = ObjectMapper.Map<List<ApplyProductPlanItem>, List<ApplyProductPlanItemDto>>(entity.RequestProductFormItems?.ToList());

            // Collects the item product ids so all products are fetched in one query.
            var allProductIds = entityDto.Items?.Select(i => i.ProductId).ToList();
            var productQuery = (await _productRepository.GetQueryableAsync()).Where(p => allProductIds.Contains(p.Id));
            var allProducts = productQuery.ToList();
            var allProductDtoList = ObjectMapper.Map<List<StoreProductEntity>, List<ProductDto>>(allProducts);

            entityDto.Items.ForEach(i =>
            {
                // FirstOrDefault leaves Product null for an item whose product is no longer found.
                i.Product = allProductDtoList.FirstOrDefault(p => p.Id == i.ProductId);
            });
            return entityDto;
        }

        /// <summary>
        /// Only Draft plans can be deleted; submitted or settled plans are refused.
        /// </summary>
        public async Task DeleteAsync(Guid id)
        {
            //加载
            var plan = await _applyPlanRepository.GetAsync(id);
            if (plan == null)
                throw new UserFriendlyException($"数据Id={id}无此数据!");
            if (plan.State != ApplyProductPlanStateEnum.Draft)
                throw new UserFriendlyException("当前状态不能删除!");
            await _applyPlanRepository.DeleteAsync(id);
        }

        /// <summary>
        /// Returns one page of plans matching the filters, with the total count taken before
        /// paging.
        /// </summary>
        public async Task<PagedResultDto<ApplyProductPlanDto>> GetQueryByPageAsync(GetApplyProductPlanDto param)
        {
            // Without an explicit sort, the newest plans come first.
            if (string.IsNullOrWhiteSpace(param.Sorting))
                param.Sorting = $"{nameof(param.CreationTime)} DESC";

            //构建可查询对象
            var queryable = await _applyPlanRepository.WithDetailsAsync(f => f.RequestProductFormItems);
            //关键词过滤条件
            if (!param.Keyword.IsNullOrWhiteSpace())
            {
                // The keyword matches a product name or product code; this id query is composed
                // into the plan query rather than run separately.
                var productIdQuery = (await _productRepository.GetQueryableAsync())
                    .Where(p => p.ProductName.Contains(param.Keyword) || p.ProductCode.Contains(param.Keyword))
                    .Select(p => p.Id);
                // A plan matches if any of its items references one of the matching products.
                queryable = queryable.Where(f => f.RequestProductFormItems.Any(i => productIdQuery.Contains(i.ProductId)));
            }
            // StartDate is cut to midnight. EndDate admits everything before the next midnight, so
            // an EndDate on day D includes all of day D.
            queryable = queryable
                .WhereIf(param.StartDate.HasValue, f => f.CreationTime >= param.StartDate.Value.Date)
                .WhereIf(param.EndDate.HasValue, f => f.CreationTime < param.EndDate.Value.Date.AddDays(1))
                .WhereIf(param.UserId.HasValue, f => f.RequestUserId == param.UserId)
                .WhereIf(param.State.HasValue, f => f.State == param.State)
                .OrderBy(param.Sorting);
            // Counted before PageBy, so the total reflects every filtered plan, not just the
            // current page.
            var totalCount = await AsyncExecuter.LongCountAsync(queryable);
            //分页
            queryable = queryable.PageBy(param);

            //执行查询
            var resultList = await AsyncExecuter.ToListAsync(queryable);
            // Product ids from every plan on the page feed one batched product query.
            var allProductIds = resultList.SelectMany(f => f.RequestProductFormItems).Select(i => i.ProductId).ToList();
            //==获取备件详情
            var productQuery = (await _productRepository.GetQueryableAsync())
                .Where(p => allProductIds.Contains(p.Id));
            var allProducts = productQuery.ToList();
            var allProductDtoList = ObjectMapper.Map<List<StoreProductEntity>, List<ProductDto>>(allProducts);

            var resultDtoList = resultList.Select(form =>
            {
                var formDto = ObjectMapper.Map<ApplyProductPlan, ApplyProductPlanDto>(form);
                formDto.Items = ObjectMapper.Map<List<ApplyProductPlanItem>, List<ApplyProductPlanItemDto>>(form.RequestProductFormItems?.ToList());
                formDto.Items.ForEach(i =>
                {
                    // Products are matched in memory; an item whose product is missing gets a null
                    // Product.
                    i.Product = allProductDtoList.FirstOrDefault(p => p.Id == i.ProductId);
                });
                return formDto;
            }).ToList();

            return new PagedResultDto<ApplyProductPlanDto>(totalCount, resultDtoList);
        }
    }
}
