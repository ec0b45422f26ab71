/*
 * Exposes spare-part requisition forms as an application service: creating forms singly or in
 * batches, reading and listing them, and reacting to workflow and dock callbacks. Creating a form
 * reserves stock by raising LockNum on the StoreRoomWarning row for each room and product.
 * Rejection or cancellation lowers it again, through the private helpers AddStockLockAsync and
 * ReduceStockLockAsync. When the IsFlowableRequired option is on, a single form starts in the
 * pending-approval state and starts an approval flow. WorkflowCallback later moves it to received
 * or rejected. A config flag decides whether received forms publish a distributed event carrying
 * their room code and name.
 */
using DataPipeline.Application.Contracts.Users;
using Jalrinix.AbpFlowable.Dtos;
using Jalrinix.SparePart.AbpFlowable;
using Jalrinix.SparePart.Products;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.Purchase.Dtos;
using Jalrinix.SparePart.RequestProductForms.AbpFlowable;
using Jalrinix.SparePart.RequestProductForms.AbpFlowable.Dtos;
using Jalrinix.SparePart.RequestProductForms.Dtos;
using Jalrinix.SparePart.SparePartOperateRecords;
using Jalrinix.SparePart.StoreRooms;
using Jalrinix.SparePart.StoreRoomWarnings;
using Jalrinix.Utility.Date;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SparePart.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace Jalrinix.SparePart.RequestProductForms
{
    /// <summary>
    /// Every endpoint needs an authenticated caller, including WorkflowCallback and
    /// DockEventCallback.
    /// </summary>
    [Authorize]
    public class RequestFromAppService : SparePartAppService, IRequestFormAppService
    {
        private const string WFBusinessName = "SparePart.RequestFormAdd";
        private readonly IDataFilter _dataFilter;
        private readonly IHdUserAppService _hdUserAppService;
        private readonly IRepository<StoreRoom, Guid> _storeRoomRepository;
        private readonly IRepository<StoreProductEntity, Guid> _productRepository;
        private readonly IRequestProductFormRepository _requestFormRepository;
        private readonly IRepository<SparePartOperateRecord, Guid> _operateRecordRepository;
        private readonly IRepository<StoreRoomWarning, Guid> _storeRoomWarningRepository;
        public readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IConfiguration _configuration;
        private readonly ICurrentTenant _currentTenant;
        private readonly bool _IsPublishEvent;

        /// <summary>
        /// Resolved lazily on each access through the ABP lazy service provider rather than
        /// injected in the constructor; it supplies form codes through SetCodeAsync.
        /// </summary>
        protected IRequestProductFormManager _requestProductFormManager =>
            LazyServiceProvider.LazyGetRequiredService<IRequestProductFormManager>();

        protected AbpFlowableOptions FlowableOptions => LazyServiceProvider.LazyGetRequiredService<IOptions<AbpFlowableOptions>>().Value;

        public RequestFromAppService(
            IDataFilter dataFilter,
            IHdUserAppService hdUserAppService,
            IRepository<StoreRoom, Guid> storeRoomRepository,
            IRepository<StoreProductEntity, Guid> productRepository,
            IRequestProductFormRepository requestFormRepository,
            IRepository<SparePartOperateRecord, Guid> operateRecordRepository,
            IRepository<StoreRoomWarning, Guid> storeRoomWarningRepository,
            IHttpContextAccessor httpContextAccessor,
            IConfiguration configuration,
            ICurrentTenant currentTenant)
        {
            _dataFilter = dataFilter;
            _hdUserAppService = hdUserAppService;
            _storeRoomRepository = storeRoomRepository;
            _productRepository = productRepository;
            _requestFormRepository = requestFormRepository;
            _operateRecordRepository = operateRecordRepository;
            _storeRoomWarningRepository = storeRoomWarningRepository;
            _httpContextAccessor = httpContextAccessor;
            _currentTenant = currentTenant;
            _configuration = configuration;
            // Read once at construction; bool.Parse throws if the
            // CommonSettings:IsPublish_ReceiveApplay key is missing or is not "true" or "false",
            // so the service cannot be created without it.
            _IsPublishEvent = bool.Parse(_configuration["CommonSettings:IsPublish_ReceiveApplay"]);
        }

        /// <summary>
        /// 发起申领
        /// </summary>
        [HttpPost]
        public async Task<Guid> RequestFormAddAsync(CreateRequestFormDto input)
        {
            // A process definition key is required even when approval flows are switched off,
            // because this check runs before IsFlowableRequired is consulted.
            if (input.ProcessDefinitionKey.IsNullOrEmpty())
            {
                throw new UserFriendlyException("请选择流程");
            }
            // With no explicit requester, the form is raised for the calling user; the found user
            // then supplies the title, the requester name and the operator on the operate records.
            if (!input.RequestUserId.HasValue)
            {
                input.RequestUserId = CurrentUser.Id;
            }
            var user = await _hdUserAppService.FindByIdAsync(input.RequestUserId.Value);
            if (input.Items == null || input.Items.Count == 0)
            {
                throw new UserFriendlyException("请至少选择一个申领的备件！");
            }
            // Only exact zero is rejected here; the available-stock check in AddStockLockAsync is
            // the other quantity guard.
            if (input.Items.Any(i=>i.Num == 0))
            {
                throw new UserFriendlyException("申领数量不能为零！");
            }
            var newForm = new RequestProductFormEntity(GuidGenerator.Create());
            newForm.TenantId = CurrentTenant.Id;
            // The default title names the requester; a non-empty BusinessName replaces it, giving
            // a title of the form "<BusinessName>-发起领用申请单".
            newForm.Title = $"{user.GetFullName()}发起的领用申请单";
            if (!input.BusinessName.IsNullOrEmpty())
            { 
                newForm.Title = $"{input.BusinessName}-发起领用申请单"; 
            }
            newForm.RequestUserId = user.Id;
            newForm.RequestUserName = user.Surname + user.Name;
            newForm.RequestDate = Clock.Now;
            newForm.FormType = RequestFormTypeEnum.领用;
            // With approval flows on, the form waits as 待审批 (pending approval) for
            // WorkflowCallback; otherwise it is 已领用 (received) at once and no flow is started.
            newForm.State = Options.IsFlowableRequired
                ? RequestProductFormStateEnum.待审批
                : RequestProductFormStateEnum.已领用;
            newForm.RoomId = input.RoomId;
            newForm.RequestOrganizationUnitId = input.RequestOrganizationUnitId;
            newForm.RequestOrganizationUnitName = input.RequestOrganizationUnitName;
            newForm.UserPlace = input.UserPlace;
            newForm.Remark = input.Remark;

            newForm.BusinessType = input.BusinessType;
            newForm.BusinessNo = input.BusinessNo;
            newForm.BusinessName = input.BusinessName;
            newForm.PlanUseTime = input.PlanUseTime;

            //生成单号
            await _requestProductFormManager.SetCodeAsync(newForm);
            var allProductIds = input.Items.Select(i => i.ProductId).ToList();
            // All requested products are loaded in one query; any item whose product id is not
            // found throws while the items are being built, before any stock is locked or anything
            // is inserted.
            var allProducts = (await _productRepository.GetQueryableAsync())
              .Where(p => allProductIds.Contains(p.Id)).ToList();
            // Each item copies only the product name and quantity; the SKU is always Guid.Empty on
            // this path.
            newForm.RequestProductFormItems = input.Items.Select(i => new RequestProductFormItemEntity
            {
                TenantId = CurrentTenant.Id,
                ProductId = i.ProductId,
                ProductSkuId = Guid.Empty,
                ProductName = (allProducts.FirstOrDefault(p => p.Id == i.ProductId) ?? throw new UserFriendlyException("申领的备件不存在！")).ProductName,
                Num = i.Num
            }).ToList();
            //汇总产品需求数量到库存预警表库存-锁定
            await AddStockLockAsync(newForm);
            await _requestFormRepository.InsertAsync(newForm);
            // One Reduce-type operate record is written per item, using the requested quantity and
            // the requester's user name as operator.
            var operateRecords = newForm.RequestProductFormItems.Select(item => new SparePartOperateRecord(GuidGenerator.Create())
            {
                ProductId = item.ProductId,
                ProductName = item.ProductName,
                InventoryOperateType = InventoryOperateTypeEnum.Reduce,
                Count = item.Num,
                Remark = $"【{newForm.RequestUserName}】用户申请领用{item.ProductName}备件！",
                Operator = user.Id,
                OperateName = user.UserName,
                TenantId=CurrentTenant.Id
            }).ToList();
            await _operateRecordRepository.InsertManyAsync(operateRecords);
            // The form and its records are saved first, so the form exists before the approval
            // flow is started for it.
            await CurrentUnitOfWork.SaveChangesAsync();
            //发起审批
            if (Options.IsFlowableRequired)
            {
                // With no audit unit given, the requesting organization unit audits; if both are
                // null, the .Value on the next line throws.
                if (input.AuditOrganizationUnitId == null)
                {
                    input.AuditOrganizationUnitId = input.RequestOrganizationUnitId;
                }

                await LazyServiceProvider.LazyGetRequiredService<AbpFlowableHelper>().StartRequestFormFlowInstanceAsync(newForm, input.AuditOrganizationUnitId!.Value);
                // Saves again so that anything changed while starting the flow instance is
                // flushed.
                await CurrentUnitOfWork.SaveChangesAsync();
            }
            return newForm.Id;
        }

        /// <summary>
        /// 取申领单详情
        /// </summary>
        /// <param name="requestFormId"></param>
        /// <returns></returns>
        public async Task<RequestFormDto> GetRequestFormAsync(Guid requestFormId)
        {
            // GetAsync throws when no form has this id; the items collection is then loaded
            // explicitly so it can be mapped.
            var entity = await _requestFormRepository.GetAsync(requestFormId);
            await _requestFormRepository.EnsureCollectionLoadedAsync(entity, t => t.RequestProductFormItems);
            var formDto = ObjectMapper.Map<RequestProductFormEntity, RequestFormDto>(entity);

            formDto.Items = ObjectMapper.Map<List<RequestProductFormItemEntity>, List<RequestFormItemDto>?>(
                entity.RequestProductFormItems?.ToList());

            // A missing room leaves RoomName null instead of failing.
            var room = await _storeRoomRepository.FindAsync(r => r.Id == entity.RoomId);
            formDto.RoomName = room?.RoomName;

            var allProductIds = formDto.Items?.Select(i => i.ProductId).ToList();
            // Products for all items are fetched in one query and matched by id in memory; an item
            // whose product no longer exists keeps a null Product.
            var allProducts = (await _productRepository.GetQueryableAsync())
                   .Where(p => allProductIds.Contains(p.Id)).ToList();
            var allProductDtoList = ObjectMapper.Map<List<StoreProductEntity>, List<ProductDto>>(allProducts);
            formDto.Items.ForEach(i =>
            {
                i.Product = allProductDtoList.FirstOrDefault(p => p.Id == i.ProductId);
            });
            return formDto;
        }

        /// <summary>
        /// 获取申领单列表
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<RequestFormDto>> GetRequestFormListAsync(QueryRequestFormDto param)
        {
            // A tenant must come either from the ambient context or from the query; a host-side
            // caller has to pass TenantId.
            if (CurrentTenant.Id == null && param.TenantId == null)
            {
                throw new UserFriendlyException("请选择租户信息!");
            }

            //构建查询条件
            using (var _ = param.TenantId == null ? null : CurrentTenant.Change(param.TenantId))
            {
                if (param.Sorting.IsNullOrWhiteSpace())
                {
                    param.Sorting = "CreationTime DESC";
                }

                // Items are loaded with the forms because the keyword filter and the later DTO
                // mapping both read them.
                var query = await _requestFormRepository.WithDetailsAsync(f => f.RequestProductFormItems);

                // Only requisition-type forms are listed here, whatever other form types share the
                // repository.
                query = query.Where(f => f.FormType == RequestFormTypeEnum.领用);

                if (!param.Keyword.IsNullOrWhiteSpace())
                {
                    // Keyword matching is on product name or code, not on the form: a form
                    // qualifies if any of its items references a matching product; the title is
                    // matched separately through FormKeyWord.
                    var productIdQuery = (await _productRepository.GetQueryableAsync())
                        .Where(p => p.ProductName.Contains(param.Keyword) || p.ProductCode.Contains(param.Keyword))
                        .Select(p => p.Id);
                    query = query.Where(f => f.RequestProductFormItems.Any(i => productIdQuery.Contains(i.ProductId)));
                }
                // Date bounds compare against the start of the day; an end date of day D uses "<
                // D+1 00:00", so the whole of day D is included. PlanUse bounds follow the same
                // rule.
                query = query.WhereIf(!param.FormKeyWord.IsNullOrWhiteSpace(), x => x.Title.Contains(param.FormKeyWord))
                    .WhereIf(param.StartDate.HasValue, f => f.CreationTime >= param.StartDate.Value.Date)
                    .WhereIf(param.EndDate.HasValue, f => f.CreationTime < param.EndDate.Value.Date.AddDays(1))
                    .WhereIf(param.RequestUserId.HasValue, f => f.RequestUserId == param.RequestUserId)
                    .WhereIf(!param.RequestUserName.IsNullOrWhiteSpace(), f => f.RequestUserName.Contains(param.RequestUserName))
                    .WhereIf(param.State != null, f => f.State == param.State)
                    .WhereIf(param.RoomId.HasValue, f => f.RoomId == param.RoomId)
                    .WhereIf(!param.BusinessNo.IsNullOrEmpty(), x => x.BusinessNo == param.BusinessNo)
                    .WhereIf(param.BusinessType != null, x => x.BusinessType == param.BusinessType)
                    .WhereIf(param.PlanUseBeginTime != null, f => f.PlanUseTime >= param.PlanUseBeginTime.Value.Date)
                    .WhereIf(param.PlanUseEndTime != null, f => f.PlanUseTime < param.PlanUseEndTime.Value.Date.AddDays(1));

                // States is a comma-separated list of the enum's integer values, such as "1,3";
                // empty entries are skipped and a non-numeric entry makes int.Parse throw.
                if (!param.States.IsNullOrWhiteSpace())
                {
                    var stateList = param.States.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(str => (RequestProductFormStateEnum)int.Parse(str)).ToList();
                    query = query.Where(f => stateList.Contains(f.State));
                }
                // Sorting is a dynamic LINQ string, defaulting to newest-created first.
                query = query.OrderBy(param.Sorting);

                // The total is counted on the filtered, sorted query before paging, so it reflects
                // all matches and not just this page.
                var totalCount = await AsyncExecuter.LongCountAsync(query);
                query = query.PageBy(param);

                var list = await AsyncExecuter.ToListAsync(query);

                // Rooms and products are loaded only for the forms on this page, one query each,
                // and joined in memory.
                var allRoomIds = list.Select(i => i.RoomId).Distinct().ToList();
                var allRoomList = (await _storeRoomRepository.GetQueryableAsync())
                    .Where(r => allRoomIds.Contains(r.Id)).ToList();

                var allProductIds = list.SelectMany(f => f.RequestProductFormItems).Select(i => i.ProductId).ToList();
                var allProducts = (await _productRepository.GetQueryableAsync())
                    .Where(p => allProductIds.Contains(p.Id)).ToList();
                var allProductDtoList = ObjectMapper.Map<List<StoreProductEntity>, List<ProductDto>>(allProducts);

                var formDtoList = list.Select(form =>
                {
                    var formDto = ObjectMapper.Map<RequestProductFormEntity, RequestFormDto>(form);
                    // A form without a room, or with a deleted room, gets a null RoomName.
                    formDto.RoomName = allRoomList.FirstOrDefault(r => r.Id == form.RoomId)?.RoomName;

                    formDto.Items = ObjectMapper.Map<List<RequestProductFormItemEntity>, List<RequestFormItemDto>?>(
                        form.RequestProductFormItems?.ToList());

                    formDto.Items.ForEach(i =>
                    {
                        i.Product = allProductDtoList.FirstOrDefault(p => p.Id == i.ProductId);
                    });

                    return formDto;
                }).ToList();

                return new PagedResultDto<RequestFormDto>(totalCount, formDtoList);
            }
        }

        /// <summary>
        /// 取申领项列表(用于备件统计)
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<RequestFormItemDto>> GetRequestFormItemListAsync(QueryRequestFormItemDto input)
        {
            //取出列表
            var list = await _requestFormRepository.GetRequestFormItemListAsync(
                input.Filter,
                input.RequestProductFormId,
                input.ProductId,
                input.BusinessType,
                input.PlanUseBeginTime.Begin(),
                input.PlanUseEndTime.End(),
                input.Sorting,
                input.SkipCount,
                input.MaxResultCount);
            //取申领项统计数量
            var totalCount = await _requestFormRepository.GetRequestFormItemCountAsync(input.Filter,
                input.RequestProductFormId,
                input.ProductId,
                input.BusinessType,
                input.PlanUseBeginTime.Begin(),
                input.PlanUseEndTime.End());
            //数据转换
            var dtos = list.Select(x =>
            {
                var item = ObjectMapper.Map<RequestProductFormItemEntity, RequestFormItemDto>(x
                    .RequestProductFormItem);
                item.RequestProductFormDto = ObjectMapper.Map<RequestProductFormEntity, RequestFormDto>(x.RequestProductForm);
                item.Product = ObjectMapper.Map<StoreProductEntity, ProductDto>(x.Product);
                return item;
            }).ToList();
            //返回分页数据
            return new PagedResultDto<RequestFormItemDto>(totalCount, dtos);
        }

        /// <summary>
        /// 工作流回调函数
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task WorkflowCallback(ProcessCallbackRequestDto input)
        {
            // Bad or stale callbacks are logged and ignored rather than thrown, so the caller gets
            // a normal completion; Guid.Parse below still throws on a non-GUID id.
            if (input.BusinessId == null)
            {
                Logger.LogInformation("申领单审批流程回调错误:BusinessId为空!");
                return;
            }
            //确认申请单是否存在
            var formEntity = await _requestFormRepository.FindAsync(Guid.Parse(input.BusinessId));
            if (formEntity == null)
            {
                Logger.LogInformation("申领单审批流程回调错误:申请单不存在,RequestFormId=" + input.BusinessId + "!");
                return;
            }
            //回调函数仅处理待审批阶段的单据
            if (formEntity.State != RequestProductFormStateEnum.待审批)
            {
                Logger.LogInformation($"申领单审批流程回调错误:回调函数仅应处理待审批状态的申请单,当前单据状态{formEntity.State}！");
                return;
            }
            //处理流程回调状态信息
            if (input.EndEventName.IsNullOrEmpty() || (input.EndEventName.Contains("通过") && !input.EndEventName.Contains("不通过")))
            {
                formEntity.State = RequestProductFormStateEnum.已领用;
                #region 获取最终通过时确认的产品申领数量

                try
                {
                    // An optional ProductCounts entry lets the approver change the final
                    // quantities. Each entry overwrites Num on the first item with the same
                    // product id; unknown products are ignored.
                    if (input.ExtraProperties.ContainsKey("ProductCounts"))
                    {
                        foreach (var item in (List<WorkflowCallbackProductCountInfoDto>)input.ExtraProperties[
                            "ProductCounts"])
                        {
                            var formItem = formEntity.RequestProductFormItems.FirstOrDefault(x => x.ProductId == item.ProductId);
                            if (formItem != null)
                            {
                                formItem.Num = item.Count;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.LogError("解析产品数量信息出错！");
                    Logger.LogWarning(JsonSerializer.Serialize(input.ExtraProperties));
                    Logger.LogException(e);
                }
                #endregion

                // Saved immediately, so the state and any changed quantities are stored before the
                // event data is built.
                await _requestFormRepository.UpdateAsync(formEntity, true);

                //发布事件数据
                if (_IsPublishEvent && formEntity.FormType == RequestFormTypeEnum.领用)
                {
                    // The form is fetched again by id, and its data is published with the room
                    // code and name, or with empty strings when the form has no room.
                    var entity = await _requestFormRepository.GetAsync(formEntity.Id);
                    var roomCode = string.Empty;
                    var roomName = string.Empty;
                    if (entity.RoomId.HasValue)
                    {
                        var storeRoomEnity = await _storeRoomRepository.GetAsync(entity.RoomId.Value);
                        if (storeRoomEnity != null)
                        {
                            roomCode = storeRoomEnity.RoomCode;
                            roomName = storeRoomEnity.RoomName;
                        }
                    }
                    entity.PublishDistributedEventData(roomCode, roomName);
                }
            }
            else if (input.EndEventName.Contains("驳回") || input.EndEventName.Contains("拒绝") || input.EndEventName.Contains("不通过"))
            {
                formEntity.State = RequestProductFormStateEnum.已驳回;
                await _requestFormRepository.UpdateAsync(formEntity, true);
                await ReduceStockLockAsync(formEntity.Id);
            }
            else
            {
                // Any other end-event name leaves the form pending and only logs it.
                Logger.LogInformation("申领单审批流程回调错误:未知的回调状态," + input.EndEventName + "！");
            }
        }

        /// <summary>
        /// 撤销申领
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [UnitOfWork]
        public async Task CancelAsync(Guid id, CancelRequestFormDto input)
        {
            // GetAsync throws for an unknown id; only pending forms can be cancelled, so received
            // or already-closed forms fail with a friendly error.
            var entity = await _requestFormRepository.GetAsync(id);
            if (entity.State != RequestProductFormStateEnum.待审批)
            {
                throw new UserFriendlyException("当前单据状态不支持撤销！");
            }

            //关闭流程实例
            if (Options.IsFlowableRequired && !entity.WorkflowTemplateInstanceId.IsNullOrEmpty())
            {
                await LazyServiceProvider.LazyGetRequiredService<AbpFlowableHelper>().StopAsync(entity.WorkflowTemplateInstanceId!, input.Remark);
            }
            entity.State = RequestProductFormStateEnum.已撤销;
            entity.CancelRemark = input.Remark;
            // The cancel state and remark are saved before the locks are released, all inside the
            // method's unit of work.
            await _requestFormRepository.UpdateAsync(entity, true);
            await ReduceStockLockAsync(entity.Id);
        }

        /// <summary>
        /// 增加库存锁定
        /// </summary> 
        /// <param name="entity"></param>
        private async Task AddStockLockAsync(RequestProductFormEntity entity)
        {
            // Loads the warning rows for the form's room and products in one query, then checks
            // each item in form order.
            var allProductIds = entity.RequestProductFormItems.Select(i => i.ProductId).ToList();
            var stores = await _storeRoomWarningRepository.GetListAsync(x => x.RoomId == entity.RoomId && allProductIds.Contains(x.ProductId));
            foreach (var item in entity.RequestProductFormItems)
            {
                var st = stores.FirstOrDefault(s => s.ProductId == item.ProductId);
                if (st == null)
                {
                    throw new UserFriendlyException(item.ProductName + "-无库存!");
                }
                // Available stock is CurrentNum minus LockNum: with CurrentNum 10, LockNum 7 and a
                // request of 4, only 3 are free, so this throws and nothing is reserved.
                if (st.CurrentNum - st.LockNum < item.Num)
                {
                    throw new UserFriendlyException(item.ProductName + "-可用库存数量不足!");
                }
                // Two items for the same product add up against the same row. The available check
                // for the second item already sees the first item's lock.
                st.LockNum += item.Num;
            }
            await _storeRoomWarningRepository.UpdateManyAsync(stores);
        }

        /// <summary>
        /// 减少库存锁定
        /// </summary>
        private async Task ReduceStockLockAsync(Guid id)
        {
            // Reloads the form by id and uses its current item quantities. After an approval that
            // changed quantities through ProductCounts, these are the adjusted numbers.
            var entity = await _requestFormRepository.GetAsync(id);
            var allProductIds = entity.RequestProductFormItems.Select(i => i.ProductId).ToList();
            var stores = await _storeRoomWarningRepository.GetListAsync(x => x.RoomId == entity.RoomId && allProductIds.Contains(x.ProductId));
            foreach (var item in entity.RequestProductFormItems)
            {
                var st = stores.FirstOrDefault(s => s.ProductId == item.ProductId);
                // Products without a warning row are skipped quietly, unlike in AddStockLockAsync.
                if (st != null)
                {
                    // The lock never goes below zero: LockNum 3 with an item of 5 gives 0, and
                    // LockNum 8 with 5 gives 3.
                    st.LockNum = st.LockNum > item.Num ? st.LockNum - item.Num : 0;
                }
            }
            await _storeRoomWarningRepository.UpdateManyAsync(stores);
        }

        //<summary>
        // 申领单批量下单
        // </summary>
        // <param name="dtos"></param>
        // <returns></returns>
        public async Task BatchReceiveApplayAsync(List<CreateReceiveApplayDto> dtos)
        {
            // The calling user is the requester of every form in the batch. Batch forms are
            // created directly as 已领用 (received), with no approval flow and no operate records.
            var user = await _hdUserAppService.FindByIdAsync(CurrentUser.Id!.Value);
            var lockItems = new List<ProductApplayItemDto>();//锁定库存明细
            var entitys = new List<RequestProductFormEntity>();
            for (int i = 0; i < dtos.Count; i++)
            {
                var dto = dtos[i];
                // Products are queried once per form. An unknown product id aborts the whole batch
                // before any stock is checked.
                var productIds = dto.Items.Select(u => u.ProductId).ToList();
                var allProducts = (await _productRepository.GetQueryableAsync())
                          .Where(p => productIds.Contains(p.Id)).ToList();
                var entityItems = new List<RequestProductFormItemEntity>();
                foreach (var item in dto.Items)
                {
                    var product = allProducts.FirstOrDefault(p => p.Id == item.ProductId) ?? throw new UserFriendlyException("申领的备件不存在！");
                    entityItems.Add(new RequestProductFormItemEntity
                    {
                        TenantId = CurrentTenant.Id,
                        ProductId = product!.Id,
                        ProductCode = product.ProductCode,
                        ProductSpec = product.SpecificationName,
                        ProductName = product.ProductName,
                        Num = item.ApplayNumber,
                        Remark = item.Remark
                    });
                    // Quantities are merged per room and product across all forms. Two forms
                    // asking for 2 and 3 of the same product from the same room become one lock of
                    // 5, which is checked once against available stock.
                    if (!lockItems.Exists(s => s.RoomId == dto.RoomId && s.ProductId == product.Id))
                    {
                        lockItems.Add(new ProductApplayItemDto
                        {
                            RoomId = dto.RoomId,
                            ProductId = product.Id,
                            ProductName = product.ProductName,
                            ApplayNumber = item.ApplayNumber
                        });
                    }
                    else
                    {
                        lockItems.Find(s => s.RoomId == dto.RoomId && s.ProductId == product.Id)!.ApplayNumber += item.ApplayNumber;
                    }
                }
                var newForm = new RequestProductFormEntity(GuidGenerator.Create())
                {
                    TenantId = CurrentTenant.Id,
                    Title = $"{user.GetFullName()}发起的领用申请单",
                    RequestOrganizationUnitId = dto.DepartmentId,
                    RequestOrganizationUnitName = dto.DepartmentName,
                    RequestUserId = CurrentUser.Id,
                    RequestUserName = user.Surname + user.Name,
                    RequestDate = Clock.Now,
                    FormType = RequestFormTypeEnum.领用,
                    State = RequestProductFormStateEnum.已领用,
                    RoomId = dto.RoomId,
                    BusinessType = dto.BusinessType,
                    BusinessNo = dto.BusinessNo,
                    BusinessName = dto.BusinessName,
                    PlanUseTime = dto.PlanUseTime,
                    Remark = dto.Remark,
                    RequestProductFormItems = entityItems
                };
                // Each form receives its code before being added to the batch list; nothing is
                // inserted until every lock has passed.
                await _requestProductFormManager.SetCodeAsync(newForm);
                entitys.Add(newForm);
            }
            //同一个仓库进行合并完以后判断库存
            var allProductIds = lockItems.Select(v => v.ProductId).ToList();
            // Warning rows are fetched by product across all rooms and then matched by room in
            // memory, because one batch can span several rooms.
            var stores = await _storeRoomWarningRepository.GetListAsync(x => allProductIds.Contains(x.ProductId));
            var updateStores = new List<StoreRoomWarning>();
            foreach (var item in lockItems)
            {
                var st = stores.FirstOrDefault(s => s.RoomId == item.RoomId && s.ProductId == item.ProductId);
                if (st == null)
                {
                    throw new UserFriendlyException(item.ProductName + "-无库存!");
                }
                // Same availability rule as AddStockLockAsync. The first product that falls short
                // stops the whole batch, before any form is inserted.
                if (st.CurrentNum - st.LockNum < item.ApplayNumber)
                {
                    throw new UserFriendlyException(item.ProductName + "-可用库存数量不足!");
                }
                st.LockNum += item.ApplayNumber;
                updateStores.Add(st);
            }
            // Forms are inserted before the raised locks are written back.
            await _requestFormRepository.InsertManyAsync(entitys);//批量保存
            await _storeRoomWarningRepository.UpdateManyAsync(updateStores);//回写锁定库存
            //发布领用单事件
            if (_IsPublishEvent)
            {
                foreach (var item in entitys)
                {
                    var roomCode = string.Empty;
                    var roomName = string.Empty;
                    if (item.RoomId.HasValue)
                    {
                        var storeRoomEnity = await _storeRoomRepository.GetAsync(item.RoomId.Value);
                        if (storeRoomEnity != null)
                        {
                            roomCode = storeRoomEnity.RoomCode;
                            roomName = storeRoomEnity.RoomName;
                        }
                    }
                    item.PublishDistributedEventData(roomCode, roomName);
                }
            }
        }

        /// <summary>
        /// 采购计划变化回调接口
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        public async Task DockEventCallback(DockEventCallbackDto dto)
        {
            // The dock number is written onto the form named by ApplayId. With a tenant id, the
            // lookup and update run under that tenant so its data filter applies; GetAsync throws
            // if no form matches.
            if (dto.TenantId != null)
            {
                using (_currentTenant.Change(dto.TenantId))
                {
                    var entity = await _requestFormRepository.GetAsync(dto.ApplayId);
                    entity.DockNo = dto.DockNo;
                    await _requestFormRepository.UpdateAsync(entity);
                }
            }
            else
            {
                var entity = await _requestFormRepository.GetAsync(dto.ApplayId);
                entity.DockNo = dto.DockNo;
                await _requestFormRepository.UpdateAsync(entity);
            }
        }
    }
}
