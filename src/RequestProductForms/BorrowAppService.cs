/*
 * Handles spare-part borrow request forms: creating a form with its items and one operation record
 * per item, optionally starting an approval flow, taking that flow's result back through a
 * callback, and reading single forms or filtered pages. Creation decides the form's initial state
 * from whether approval is required. Only forms still in the auditing state are changed later by
 * the callback. The read methods map entities to DTOs and then attach room names and product DTOs.
 * Each read loads those rooms and products in batched queries rather than one query per item.
 */
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.Products;
using Jalrinix.SparePart.AbpFlowable;
using Jalrinix.SparePart.RequestProductForms.AbpFlowable;
using Jalrinix.SparePart.SparePartOperateRecords;
using Jalrinix.SparePart.StoreRooms;
using Jalrinix.SparePart.WorkFlows;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SparePart.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using DataPipeline.Application.Contracts.Users;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;
using Microsoft.AspNetCore.Mvc;
using Jalrinix.SparePart.RequestProductForms.Dtos;
namespace Jalrinix.SparePart.RequestProductForms
{
    /// <summary>
    /// 备件借用相关功能
    /// </summary>
    [Authorize]
    public class BorrowAppService :
        SparePartAppService, IBorrowAppService
    {
        private readonly IDataFilter _dataFilter;
        private readonly IHdUserAppService _hdUserAppService;
        private readonly IRepository<StoreRoom, Guid> _storeRoomRepository;
        private readonly IRepository<StoreProductEntity, Guid> _productRepository;
        private readonly IRepository<RequestProductFormEntity, Guid> _requestFormRepository;
        private readonly IRepository<SparePartOperateRecord, Guid> _operateRecordRepository;
        /// <summary>
        /// Resolved from the lazy service provider on first access instead of through the
        /// constructor; the flowable options property below works the same way.
        /// </summary>
        protected IRequestProductFormManager RequestProductFormManager => LazyServiceProvider.LazyGetRequiredService<IRequestProductFormManager>();
        protected AbpFlowableOptions FlowableOptions => LazyServiceProvider.LazyGetRequiredService<IOptions<AbpFlowableOptions>>().Value;

        public BorrowAppService(IDataFilter dataFilter,
            IHdUserAppService hdUserAppService,
            IRepository<StoreRoom, Guid> storeRoomRepository,
            IRepository<StoreProductEntity, Guid> productRepository,
            IRepository<RequestProductFormEntity, Guid> requestFormRepository,
            IRepository<SparePartOperateRecord, Guid> operateRecordRepository)
        {
            _dataFilter = dataFilter;
            _hdUserAppService = hdUserAppService;
            _storeRoomRepository = storeRoomRepository;
            _productRepository = productRepository;
            _requestFormRepository = requestFormRepository;
            _operateRecordRepository = operateRecordRepository;
        }
        [HttpPost]
        public async Task<Guid> BorrowRequestFormAddAsync(CreateRequestFormDto input)
        {
            // When the caller gives no applicant, the logged-in user becomes the applicant; the
            // user lookup on the next line then runs against that id.
            if (!input.RequestUserId.HasValue) input.RequestUserId = CurrentUser.Id;//未指定申请人时，从登录获取
            var user = await _hdUserAppService.FindByIdAsync(input.RequestUserId!.Value);//找不到异常在方法中抛出
            // An empty or missing item list is rejected before anything is built or saved.
            if (input.Items == null || input.Items.Count == 0) { throw new UserFriendlyException(L["请至少选择一个借用的备件！"], logLevel: LogLevel.Warning); }
            // Only a quantity of exactly zero is rejected here; other values pass through
            // unchanged.
            if (input.Items.Any(i => i.Num == 0)) { throw new UserFriendlyException(L["借用数量不能为零！"], logLevel: LogLevel.Warning); }
            // The initial state depends on Options.IsFlowableRequired. If it is true the form
            // starts as Auditing and waits for WorkflowCallback. If it is false the form is
            // Audited at once and no flow is started further down.
            var newForm = new RequestProductFormEntity(GuidGenerator.Create())
            {
                TenantId = CurrentTenant.Id,
                Title = $"{user!.GetFullName()}发起的借用申请单",
                RequestUserId = user!.Id,
                RequestUserName = user!.GetFullName(),
                RequestDate = Clock.Now,
                FormType = RequestFormTypeEnum.Borrow,
                State = Options.IsFlowableRequired ?
                    RequestProductFormStateEnum.Auditing :
                    RequestProductFormStateEnum.Audited,
                RoomId = input.RoomId,
                UserPlace = input.UserPlace,
                Remark = input.Remark,
                RequestOrganizationUnitId = input.RequestOrganizationUnitId,
                RequestOrganizationUnitName = input.RequestOrganizationUnitName,
            };

            // All requested products are fetched in one query. Lookups for each item then run in
            // memory.
            var allProductIds = input.Items.Select(i => i.ProductId).ToList();
            var allProducts = (await _productRepository.GetQueryableAsync())
                .Where(p => allProductIds.Contains(p.Id))
                .ToList();
            // An item whose product id matches no fetched product throws while ToList runs. That
            // happens before SetCodeAsync or any insert, so nothing is stored for that request.
            newForm.RequestProductFormItems = input.Items.Select(i => new RequestProductFormItemEntity()
            {
                TenantId = CurrentTenant.Id,
                ProductId = i.ProductId,
                ProductSkuId = Guid.Empty,
                ProductName = (allProducts.FirstOrDefault(p => p.Id == i.ProductId) ?? throw new UserFriendlyException(L["借用的备件不存在！"], logLevel: LogLevel.Warning)).ProductName,
                Num = i.Num,
            }).ToList();
            // The form code is assigned before the insert, so the inserted entity already carries
            // it.
            await RequestProductFormManager.SetCodeAsync(newForm);
            await _requestFormRepository.InsertAsync(newForm);

            // One lend-out operation record is built per form item, with the same product, name
            // and count. For example, a form with three items produces three records.
            var operateRecords = newForm.RequestProductFormItems.Select(item => new SparePartOperateRecord(GuidGenerator.Create())
            {
                ProductId = item.ProductId,
                ProductName = item.ProductName,
                InventoryOperateType = InventoryOperateTypeEnum.DischargeLendOut,
                Count = item.Num,
                Remark = $"【{newForm.RequestUserName}】用户申请借用{item.ProductName}备件！",
                Operator = user.Id,
                OperateName = user.UserName,
                TenantId = CurrentTenant.Id,
            }).ToList();
            await _operateRecordRepository.InsertManyAsync(operateRecords);
            // Writes the form, its items and the operation records before the approval flow is
            // started below.
            await CurrentUnitOfWork!.SaveChangesAsync();

            if (Options.IsFlowableRequired)
            {
                // An audit organization unit is required only when approval is enabled; it is
                // passed to the flow start call.
                if (!input.AuditOrganizationUnitId.HasValue)
                {
                    throw new UserFriendlyException("请填写审批部门！", logLevel: LogLevel.Warning);
                }
                await LazyServiceProvider.LazyGetRequiredService<AbpFlowableHelper>().StartRequestFormFlowInstanceAsync(newForm, input.AuditOrganizationUnitId.Value);
            }
            return newForm.Id;
        }
        /// <summary>
        /// 借用流程回调函数
        /// </summary>
        [HttpGet]
        public async Task WorkflowCallback(WFCallbackDto input)
        {
            // Each guard below logs and returns without throwing, so invalid callbacks end quietly
            // and leave data unchanged.
            if (input.BusinessId == null)
            {
                Logger.LogInformation($"申领单审批流程回调错误:BusinessId为空!");
                return;
            }
            if (input.State.IsNullOrWhiteSpace())
            {
                Logger.LogInformation($"申领单审批流程回调错误:State为空!");
                return;
            }
            var requestForm = await _requestFormRepository.FindAsync(f => f.Id == input.BusinessId);
            if (requestForm == null)
            {
                Logger.LogInformation($"申领单审批流程回调错误:申请单不存在,RequestFormId={input.BusinessId}!");
                return;
            }
            // Only Auditing forms are changed. A repeated callback for a form that is already
            // Audited or Disapproved is logged and ignored.
            if (requestForm.State != RequestProductFormStateEnum.Auditing)
            {
                Logger.LogInformation($"申领单审批流程回调错误:回调函数仅应处理待审批状态的申请单,当前单据状态{requestForm.State}！");
                return;
            }
            // A state containing "不通过" also contains "通过". Such a state is excluded here and
            // reaches the Disapproved branch instead.
            if (input.State.Contains("通过") && !input.State.Contains("不通过"))
            {
                requestForm.State = RequestProductFormStateEnum.Audited;
                await _requestFormRepository.UpdateAsync(requestForm);
            }
            else if (input.State.Contains("驳回") || input.State.Contains("拒绝") || input.State.Contains("不通过"))
            {
                requestForm.State = RequestProductFormStateEnum.Disapproved;
                await _requestFormRepository.UpdateAsync(requestForm);
            }
            else
            {
                // A state that matches neither branch leaves the form in Auditing, so a later
                // callback can still decide it.
                Logger.LogInformation("申领单审批流程回调错误:未知的回调状态," + input.State + "！");
            }
        }

        public async Task<RequestFormDto> GetRequestFormAsync(Guid requestFormId)
        {
            // GetAsync throws when no form has this id, so the rest of the method always works on
            // an existing entity.
            var entity = await _requestFormRepository.GetAsync(requestFormId);
            // Loads the item collection so the item mapping on the following lines has entries to
            // map.
            await _requestFormRepository.EnsureCollectionLoadedAsync(entity, t => t.RequestProductFormItems);
            RequestFormDto formDto = ObjectMapper.Map<RequestProductFormEntity, RequestFormDto>(entity);
            formDto.Items = ObjectMapper.Map<List<RequestProductFormItemEntity>, List<RequestFormItemDto>>(entity.RequestProductFormItems?.ToList());
            var room = await _storeRoomRepository.FindAsync(r => r.Id == entity.RoomId);
            // If the room no longer exists, RoomName ends up null.
            formDto.RoomName = room?.RoomName!;
            var allProductIds = formDto.Items?.Select(i => i.ProductId).ToList();
            var allProducts = (await _productRepository.GetQueryableAsync())
                .Where(p => allProductIds.Contains(p.Id))
                .ToList();
            // Products are mapped once and matched to items by id. An item whose product is
            // missing keeps a null Product.
            var allProductDtoList = ObjectMapper.Map<List<StoreProductEntity>, List<ProductDto>>(allProducts);
            formDto.Items.ForEach(i => 
            {
                i.Product = allProductDtoList.FirstOrDefault(p => p.Id == i.ProductId);
            }); 
            return formDto;
        }

        public async Task<PagedResultDto<RequestFormDto>> GetRequestFormListAsync(QueryRequestFormDto param)
        {
            // Falls back to newest-first when no sort expression is given.
            if (param.Sorting.IsNullOrWhiteSpace())
            {
                param.Sorting = "CreationTime DESC";
            }
            // Only borrow forms are listed, and their items are included for the keyword filter
            // and the mapping below.
            var query = (await _requestFormRepository.WithDetailsAsync(f => f.RequestProductFormItems))
                .Where(r => r.FormType == RequestFormTypeEnum.Borrow);
            if (!param.Keyword.IsNullOrWhiteSpace())
            {
                // The product-id subquery stays an IQueryable, so it becomes part of the form
                // query. A form matches when any of its items refers to a product whose name or
                // code contains the keyword.
                var productIdQuery = (await _productRepository.GetQueryableAsync()).Where(p => p.ProductName.Contains(param.Keyword) || p.ProductCode.Contains(param.Keyword)).Select(p => p.Id);
                query = query.Where(f => f.RequestProductFormItems.Any(i => productIdQuery.Contains(i.ProductId)));
            }
            if (!param.FormKeyWord.IsNullOrWhiteSpace())
            {
                query = query.WhereIf(!param.FormKeyWord.IsNullOrWhiteSpace(), x => x.Title.Contains(param.FormKeyWord!));
            }
            // The end bound is the start of the day after EndDate, so forms created at any time on
            // the EndDate day are still included.
            query = query
                .WhereIf((param.StartDate != null), f => f.CreationTime >= param.StartDate.Value.Date)
                .WhereIf((param.EndDate != null), f => f.CreationTime < param.EndDate.Value.Date.AddDays(1.0))
                .WhereIf(param.RequestUserId != null, f => f.RequestUserId == param.RequestUserId)
                .WhereIf(!param.RequestUserName.IsNullOrWhiteSpace(), f => f.RequestUserName.Contains(param.RequestUserName!))
                .WhereIf(param.State != null, f => f.State == param.State)
                .WhereIf(param.RoomId != null, f => f.RoomId == param.RoomId)
                .WhereIf(param.ToRoomId != null, f => f.ToRoomId == param.ToRoomId);
            // States is a comma-separated list of numeric enum values; for example "1,3" keeps
            // forms in either state. Empty entries are dropped, and any entry that is not a number
            // makes int.Parse throw.
            if (!param.States.IsNullOrWhiteSpace())
            {
                var stateList = param.States!.Split(",", StringSplitOptions.RemoveEmptyEntries).Select(str => (RequestProductFormStateEnum)int.Parse(str)).ToList();
                query = query.Where(f => stateList.Contains(f.State));
            }
            // Sorting is a dynamic LINQ string, for example the default "CreationTime DESC".
            query = query.OrderBy(param.Sorting);
            // The total is counted before paging, so it covers every matching form and not just
            // the current page.
            var total = await AsyncExecuter.LongCountAsync(query);
            query = query.PageBy(param);
            var list = await AsyncExecuter.ToListAsync(query);
            // Room ids come from both RoomId and ToRoomId of the current page, so one query
            // resolves both names for every form.
            var allRoomIds = list.Select(i => i.RoomId).Union(list.Select(i => i.ToRoomId)).Distinct().ToList();
            var allRoomList = (await _storeRoomRepository.GetQueryableAsync()).Where(r => allRoomIds.Contains(r.Id)).ToList();
            // Product ids are gathered across all items on the page and fetched in one query. Each
            // form is then filled in memory from that shared list.
            var allProductIds = list.SelectMany(f => f.RequestProductFormItems).Select(i => i.ProductId).ToList();
            var allProducts = (await _productRepository.GetQueryableAsync())
                .Where(p => allProductIds.Contains(p.Id))
                .ToList();
            var allProductDtoList = ObjectMapper.Map<List<StoreProductEntity>, List<ProductDto>>(allProducts);
            var formDtoList = list.Select(form =>
            {
                var formDto = ObjectMapper.Map<RequestProductFormEntity, RequestFormDto>(form);
                // When a room id has no matching room, the room name stays null.
                formDto.RoomName = allRoomList.FirstOrDefault(r => form.RoomId == r.Id)?.RoomName;
                formDto.ToRoomName = allRoomList.FirstOrDefault(r => form.ToRoomId == r.Id)?.RoomName;
                formDto.Items = ObjectMapper.Map<List<RequestProductFormItemEntity>, List<RequestFormItemDto>>(form.RequestProductFormItems?.ToList());
                formDto.Items.ForEach(i => 
                {
                    i.Product = allProductDtoList.FirstOrDefault(p => p.Id == i.ProductId);
                });
                return formDto;
            }).ToList();
            return new PagedResultDto<RequestFormDto>(total, formDtoList);
        }
    }
}
