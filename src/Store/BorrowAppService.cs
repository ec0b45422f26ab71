/*
 * Application service for spare-part borrow requests: it creates borrow forms, reads one form or a
 * page of forms, and applies approval results sent back by a workflow. Creating a form saves the
 * form, its items and one operate record per item in the current unit of work. When
 * Options.IsFlowableRequired is set, it then starts a workflow, and the later WorkflowCallback
 * moves the form out of 待审批. Both read methods map entities to DTOs, then fill in room names and
 * product DTOs from batched lookups of the ids they collect.
 */
using Jalrinix.SparePart.AbpFlowable;
using Jalrinix.SparePart.Products;
using Jalrinix.SparePart.WorkFlows;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SparePart.Core;
using SparePart.Core.Manager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using DataPipeline.Application.Contracts.Users;
using Jalrinix.AbpExtensions.JWorkflow;
using DataPipeline.Application.Contracts.OrgaizationUnits;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Users;

namespace Jalrinix.SparePart.Store
{
    /// <summary>
    /// The class-level [Authorize] requires an authenticated caller for every method here, the
    /// workflow callback included.
    /// </summary>
    [Authorize]
    public class BorrowAppService : SparePartAppService, IBorrowAppService
    {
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

        /// <summary>
        /// These two are resolved through LazyServiceProvider on first access instead of being
        /// injected in the constructor.
        /// </summary>
        protected IRequestProductFormManager RequestProductFormManager =>
            LazyServiceProvider.LazyGetRequiredService<IRequestProductFormManager>();
        protected AbpFlowableOptions FlowableOptions=> LazyServiceProvider.LazyGetRequiredService<IOptions<AbpFlowableOptions>>().Value;
        public BorrowAppService(IDataFilter dataFilter, IHdUserAppService hdUserAppService, IHdOrganizationUnitLookupAppService hdOrganizationUnitAppService, IJWorkflowSettingAppService jWorkflowSettingAppService, IRepository<StoreRoom, Guid> storeRoomRepository, IRepository<StoreProductEntity, Guid> productRepository, IRepository<StoreFormEntity, Guid> storeFormRepository, IRepository<ProductSku, Guid> productSkuRepository, IRepository<InventoryEntity, Guid> inventoryEntityRepository, IRepository<RequestProductFormEntity, Guid> requestFormRepository, IRepository<SparePartOperateRecord, Guid> operateRecordRepository, IRepository<StoreRoomWarning, Guid> storeRoomWarningRepository)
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
        [HttpPost]
        public async Task<Guid> BorrowRequestFormAddAsync(CreateRequestFormDto input)
        {
            // A form created without an explicit requester is filed for the current user.
            if (!input.RequestUserId.HasValue)
            {
                input.RequestUserId = CurrentUser.Id;
            }
            // The requester must exist. The user record also supplies the full name used in Title
            // and RequestUserName, and the user name written to the operate records.
            var user = await _hdUserAppService.FindByIdAsync(input.RequestUserId!.Value)
                ?? throw new UserFriendlyException(L["申请人不存在！"], null, null, null, LogLevel.Warning);
            if (input.Items == null || input.Items.Count == 0)
            {
                throw new UserFriendlyException(L["请至少选择一个借用的备件！"], null, null, null, LogLevel.Warning);
            }
            // A zero quantity is rejected before anything is built. Null or empty Items is checked
            // first, so this Any never sees a null list.
            if (input.Items.Any(i => i.Num == 0))
            {
                throw new UserFriendlyException(L["借用数量不能为零！"], null, null, null, LogLevel.Warning);
            }
            // State depends on the flowable option. With approval required, the form waits in 待审批
            // until WorkflowCallback changes it; otherwise it starts directly in 执行中.
            var newForm = new RequestProductFormEntity(GuidGenerator.Create())
            {
                TenantId = CurrentTenant.Id,
                Title = user.GetFullName() + "发起的借用申请单",
                RequestUserId = user.Id,
                RequestUserName = user.GetFullName(),
                RequestDate = Clock.Now,
                FormType = RequestFormTypeEnum.借用申请,
                State = Options.IsFlowableRequired ? RequestProductFormStateEnum.待审批 : RequestProductFormStateEnum.执行中,
                RoomId = input.RoomId,
                UserPlace = input.UserPlace,
                Remark = input.Remark,
                RequestOrganizationUnitId = input.RequestOrganizationUnitId,
                RequestOrganizationUnitName = input.RequestOrganizationUnitName, 
            };

            var allProductIds = input.Items.Select(i=>i.ProductId).ToList();
            
            // All requested products are fetched in one query by id. A requested id with no match
            // is not caught here but in the item mapping below.
            var allProducts = (await _productRepository.GetQueryableAsync()).Where(p => allProductIds.Contains(p.Id)).ToList();
            // The FirstOrDefault ?? throw runs while ToList enumerates the items, so one unknown
            // ProductId aborts the call before the form is given a code or inserted.
            newForm.RequestProductFormItems = input.Items.Select(i => new RequestProductFormItemEntity
            {
                TenantId = CurrentTenant.Id,
                ProductId = i.ProductId,
                ProductSkuId = Guid.Empty,
                ProductName = (allProducts.FirstOrDefault(p => p.Id == i.ProductId)
                    ?? throw new UserFriendlyException(L["借用的备件不存在！"], null, null, null, LogLevel.Warning)).ProductName,
                Num = i.Num,
            }).ToList();

            // The form is passed to the manager's SetCodeAsync before it is inserted.
            await RequestProductFormManager.SetCodeAsync(newForm);
            await _requestFormRepository.InsertAsync(newForm);
            // One 取出 record is written per item, with the item's Num as Count. It is written when
            // the request is made, not in the callback, and attributed to the requester (Operator
            // is user.Id).
            var newRecords = newForm.RequestProductFormItems.Select(item => new SparePartOperateRecord(GuidGenerator.Create())
            {
                ProductId = item.ProductId,
                ProductName = item.ProductName,
                InventoryOperateType = InventoryOperateTypeEnum.取出,
                Count = item.Num,
                Remark = $"【{newForm.RequestUserName}】用户申请借用{item.ProductName}备件！",
                Operator = user.Id,
                OperateName = user.UserName,
                TenantId = CurrentTenant.Id,
            }).ToList();

            await _operateRecordRepository.InsertManyAsync(newRecords);
            // Saving here flushes the form, its items and the records to the database before the
            // workflow is started with newForm.
            await CurrentUnitOfWork!.SaveChangesAsync();

            if (Options.IsFlowableRequired)
            {
                //不通过前端选择直接发起工作流
                await LazyServiceProvider.LazyGetRequiredService<AbpFlowableHelper>().StartRequestFormFlowInstanceAsync(newForm, input.AuditOrganizationUnitId);
            }
            // The new form id is returned whether or not a workflow was started.
            return newForm.Id;
        }

        /// <summary>
        /// 获取申请单全部信息
        /// </summary>
        public async Task<RequestFormDto> GetRequestFormAsync(Guid requestFormId)
        {
            // GetAsync with includeDetails set throws EntityNotFoundException for an unknown id.
            // EnsureCollectionLoadedAsync then makes sure the items collection is loaded before
            // mapping.
            var entity = await _requestFormRepository.GetAsync(requestFormId, true);
            await _requestFormRepository.EnsureCollectionLoadedAsync(entity, t => t.RequestProductFormItems);

            var formDto = ObjectMapper.Map<RequestProductFormEntity, RequestFormDto>(entity);
            formDto.Items = ObjectMapper.Map<List<RequestProductFormItemEntity>, List<RequestFormItemDto>>(entity.RequestProductFormItems?.ToList());
            // A missing room leaves RoomName null instead of failing.
            var room = await _storeRoomRepository.FindAsync(r => r.Id == entity.RoomId, true);
            formDto.RoomName = room?.RoomName;

            // Each item's Product comes from one batched product query. An item whose product is
            // not found gets a null Product.
            var allProductIds = formDto.Items?.Select(i => i.ProductId).ToList();
            var allProducts = (await _productRepository.GetQueryableAsync()).Where(p => allProductIds.Contains(p.Id)).ToList();
            var allProductDtoList = ObjectMapper.Map<List<StoreProductEntity>, List<ProductDto>>(allProducts);
            formDto.Items.ForEach(i => { i.Product = allProductDtoList.FirstOrDefault(p => p.Id == i.ProductId); });
            return formDto;
        }

        public async Task<PagedResultDto<RequestFormDto>> GetRequestFormListAsync(QueryRequestFormDto param)
        {
            // Without a sort expression, the newest forms come first. Sorting is a string applied
            // by System.Linq.Dynamic.Core's OrderBy, so it must name properties of
            // RequestProductFormEntity, e.g. "CreationTime DESC".
            if (param.Sorting.IsNullOrWhiteSpace())
            {
                param.Sorting = nameof(RequestProductFormEntity.CreationTime) + " DESC";
            }
            // Items are included so that each form's items can be mapped after paging. Only 借用申请
            // forms are listed.
            var query = await _requestFormRepository.WithDetailsAsync(f => f.RequestProductFormItems);
            query = query.Where(r => r.FormType == RequestFormTypeEnum.借用申请);
            if (!param.Keyword.IsNullOrWhiteSpace())
            {
                // The keyword matches product name or code, not form fields. The product id query
                // is not executed on its own but is composed into the form query, so a form is
                // kept when any of its items refers to a matching product.
                var productIdQuery = ((await _productRepository.GetQueryableAsync())
                    .Where(p => p.ProductName.Contains(param.Keyword!) || p.ProductCode.Contains(param.Keyword!))
                    .Select(p => p.Id));
                query = query.Where(f => f.RequestProductFormItems.Any(i => productIdQuery.Contains(i.ProductId)));
            }

            // Each WhereIf adds its filter only when the parameter is set. Date bounds work on
            // whole days: StartDate's date is inclusive, and EndDate becomes an exclusive bound at
            // the next midnight. For example, an EndDate on the 5th at any time keeps forms
            // created up to the end of the 5th.
            var queryResult = query
                .WhereIf(param.StartDate != null, f => f.CreationTime >= param.StartDate!.Value.Date)
                .WhereIf(param.EndDate != null, f => f.CreationTime < param.EndDate!.Value.Date.AddDays(1))
                .WhereIf(param.RequestUserId != null, f => f.RequestUserId == param.RequestUserId)
                .WhereIf(!param.RequestUserName.IsNullOrWhiteSpace(), f => f.RequestUserName.Contains(param.RequestUserName!))
                .WhereIf(param.State != null, f => f.State == param.State)
                .WhereIf(param.RoomId != null, f => f.RoomId == param.RoomId)
                .WhereIf(param.ToRoomId != null, f => f.ToRoomId == param.ToRoomId);
            // States is a comma-separated list of numeric enum values, applied together with any
            // single State filter; e.g. "1,3" keeps forms in either state. Empty entries are
            // skipped, and a non-numeric entry makes int.Parse throw.
            if (!param.States.IsNullOrWhiteSpace())
            {
                var stateList = param.States!.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(str => (RequestProductFormStateEnum)int.Parse(str)).ToList();
                queryResult = queryResult.Where(f => stateList.Contains(f.State));
            }
            queryResult = queryResult.OrderBy(param.Sorting!);
            // The total is counted after filtering but before PageBy, so it counts all matches,
            // not just this page.
            var count = await AsyncExecuter.LongCountAsync(queryResult);
            queryResult = queryResult.PageBy(param);
            var data = await AsyncExecuter.ToListAsync(queryResult);

            // Rooms (both RoomId and ToRoomId) and products for the whole page are fetched with
            // one query each, then matched in memory per form.
            var allRoomIds = data.Select(i => i.RoomId).Union(data.Select(i => i.ToRoomId)).Distinct().ToList();
            var allRoomList = (await _storeRoomRepository.GetQueryableAsync()).Where(r=>allRoomIds.Contains(r.Id)).ToList();
            var allProductIds = data.SelectMany(f => f.RequestProductFormItems).Select(i=>i.ProductId).ToList();
            var allProducts = (await _productRepository.GetQueryableAsync()).Where(p => allProductIds.Contains(p.Id)).ToList();
            
            var allProductDtoList = ObjectMapper.Map<List<StoreProductEntity>, List<ProductDto>>(allProducts);
            var allFormDto = data.Select(form =>
            {
                var formDto = ObjectMapper.Map<RequestProductFormEntity, RequestFormDto>(form);
                formDto.RoomName = allRoomList.FirstOrDefault(r=>r.Id==form.RoomId)?.RoomName;
                formDto.ToRoomName = allRoomList.FirstOrDefault(r => r.Id == form.ToRoomId)?.RoomName;
                formDto.Items = ObjectMapper.Map<List<RequestProductFormItemEntity>, List<RequestFormItemDto>>(form.RequestProductFormItems?.ToList());
                formDto.Items.ForEach(i =>
                {
                    i.Product = allProductDtoList.FirstOrDefault(p => p.Id == i.ProductId);
                });
                return formDto;
            }).ToList();
            return new PagedResultDto<RequestFormDto>(count, allFormDto);
        }
        /// <summary>
        /// 流程审批回调
        /// </summary>
        [HttpGet]
        public async Task WorkflowCallback(WFCallbackDto input)
        {
            // Invalid callbacks are logged and the method returns without throwing. This covers a
            // missing id, a missing state, an unknown form and a form not in 待审批.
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

            var form = await _requestFormRepository.FindAsync(f => f.Id == input.BusinessId);
            if (form == null)
            {
                Logger.LogInformation($"申领单审批流程回调错误:申请单不存在,RequestFormId={input.BusinessId}!");
                return;
            }
            // Only forms in 待审批 are changed, so a repeated callback for a form that has already
            // been decided does nothing.
            if (form.State != RequestProductFormStateEnum.待审批)
            {
                Logger.LogInformation($"申领单审批流程回调错误:回调函数仅应处理待审批状态的申请单,当前单据状态{form.State}！");
                return;
            }
            // State is matched by substring. Because "不通过" itself contains "通过", the first test
            // must exclude it. For example, "审批通过" sets 执行中, while "审批不通过" fails the first test
            // and sets 审批不通过 in the second branch.
            if (input.State.Contains("通过") && !input.State.Contains("不通过"))
            {
                form.State = RequestProductFormStateEnum.执行中;
                await _requestFormRepository.UpdateAsync(form);
            }
            else if (input.State.Contains("驳回") || input.State.Contains("拒绝") || input.State.Contains("不通过"))
            {
                form.State = RequestProductFormStateEnum.审批不通过;
                await _requestFormRepository.UpdateAsync(form);
            }
            else
            {
                // Any other text leaves the form in 待审批, so a later callback can still decide it.
                Logger.LogInformation("申领单审批流程回调错误:未知的回调状态," + input.State + "！");
            }
        }
    }
}
