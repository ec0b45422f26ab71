/*
 * Creates, reads, lists and advances store-move request forms, which move spare parts from one
 * storeroom to another. Creation checks the requester, the source room, the items and the caller's
 * administrator rights. It then inserts the form straight into the awaiting-out-confirmation
 * state, together with one operation record per item, and saves. Only after that save does it
 * optionally call the out-store service for the source room and the in-store service for the
 * target room, each tied to the new form id. The read methods map entities to DTOs and fill in
 * room names and product DTOs with batched lookups. The workflow callback moves forms that are
 * awaiting audit to approved or refused, based on the text of the state it receives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Jalrinix.SparePart.Products;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.RequestProductForms.Dtos;
using Jalrinix.SparePart.Store;
using Jalrinix.SparePart.StoreForms;
using Jalrinix.SparePart.StoreRooms;
using Jalrinix.SparePart.WorkFlows;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using DataPipeline.Application.Contracts.Users;
using SparePart.Core;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Users;
using Jalrinix.SparePart.SparePartOperateRecords;

namespace Jalrinix.SparePart.RequestProductForms
{
    [Authorize]
    public class MoveStoreAppService : ApplicationService, IMoveStoreAppService
    {
        private const string WFBusinessName = "SparePart.MoveStoreFormAdd"; //工作流业务名称

        /// <summary>
        /// Resolved from LazyServiceProvider on each access. In this class it is used only to
        /// assign the form code before insertion.
        /// </summary>
        protected IRequestProductFormManager RequestProductFormManager => LazyServiceProvider.LazyGetRequiredService<IRequestProductFormManager>();

        private readonly IDataFilter _dataFilter;
        private readonly IHdUserAppService _hdUserAppService;
        private readonly IRepository<StoreRoom, Guid> _storeRoomRepository;
        private readonly IRepository<StoreProductEntity, Guid> _productRepository;
        private readonly IRepository<RequestProductFormEntity, Guid> _requestFormRepository;
        private readonly IRepository<SparePartOperateRecord, Guid> _operateRecordRepository;

        public MoveStoreAppService(IDataFilter dataFilter,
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

        /// <summary>
        /// 移库添加(由仓库后台直接使用的接口)
        /// </summary>
        /// <returns></returns>
        public async Task<Guid> MoveRequestFormAddAsync(CreateMoveRequestFormDto input)
        {
            // An omitted requester defaults to the calling user, so the rest of the method always
            // has a requester id to look up.
            if (!input.RequestUserId.HasValue)
            {
                input.RequestUserId = CurrentUser.Id;
            }
            // 1.获取申请人信息
            var user = await _hdUserAppService.FindByIdAsync(input.RequestUserId.Value)
                ?? throw new UserFriendlyException($"申请人不存在[RequestUserId:{input.RequestUserId}]");
            // 2.验证参数合法性,获取仓库
            var room = await _storeRoomRepository.FindAsync(input.RoomId);
            // A missing source room stops the request before any entity is built.
            if (room == null)
            {
                throw new UserFriendlyException($"仓库不存在[RoomId:{input.RoomId}]");
            }

            // A null or empty item list is rejected before any write, so a form always has at
            // least one item.
            if (input.Items == null || input.Items.Count == 0)
            {
                throw new UserFriendlyException("请至少选择一个备件！");
            }
            // Only an exact zero quantity is rejected here; every other value passes through to
            // the items and the operation records.
            if (input.Items.Any(i => i.Num == 0))
            {
                throw new UserFriendlyException("数量不能为零！");
            }
            // The administrator check applies only when the room lists administrators; a room with
            // none lets any caller that passes the other checks create the form.
            if (!room.StoreRoomAdministrators.IsNullOrEmpty() && !room.StoreRoomAdministrators.Select(x => x.UserId).Contains(CurrentUser.GetId()))
            {
                throw new UserFriendlyException("当前用户不是仓库管理员，不能操作!");
            }

            // 3.创建移库申请单
            var newForm = new RequestProductFormEntity(GuidGenerator.Create())
            {
                TenantId = CurrentTenant.Id,
                Title = CurrentUser.GetFullName() + "发起的移库申请单",
                RequestUserId = user.Id,
                RequestUserName = $"{user.Surname}{user.Name}",
                RequestDate = Clock.Now,
                FormType = RequestFormTypeEnum.StoreMove,
                State = RequestProductFormStateEnum.WaitOutConfirm, // 无须审核，直接待出库
                RoomId = input.RoomId,
                ToRoomId = input.ToRoomId,
                Remark = input.Remark,
            };

            // Duplicate product ids are harmless here because the list only feeds a Contains
            // filter.
            var allProductIds = input.Items.Select(i => i.ProductId).ToList();
            // All products are loaded in one query and then matched in memory. A product id with
            // no match throws while the items are built, before anything is inserted. Every item
            // gets an empty SKU id.
            var allProducts = (await _productRepository.GetQueryableAsync()).Where(p => allProductIds.Contains(p.Id)).ToList();
            // 3.1选中添加备件
            newForm.RequestProductFormItems = input.Items.Select(i => new RequestProductFormItemEntity()
            {
                TenantId = CurrentTenant.Id,
                ProductId = i.ProductId,
                ProductSkuId = Guid.Empty,
                ProductName = (allProducts.FirstOrDefault(p => p.Id == i.ProductId) ?? throw new UserFriendlyException($"备件不存在[ProductId:{i.ProductId}]")).ProductName,
                
                Num = i.Num
            }).ToList();

            // The code is assigned before the insert so that it is stored with the new row.
            await RequestProductFormManager.SetCodeAsync(newForm);
            await _requestFormRepository.InsertAsync(newForm);

            // One record is built per form item, with Count equal to the item quantity. Operator
            // is the requester, not the calling user, so the two differ when RequestUserId was
            // supplied.
            var operateRecords = newForm.RequestProductFormItems.Select(item => new SparePartOperateRecord(GuidGenerator.Create())
            {
                ProductId = item.ProductId,
                ProductName = item.ProductName,
                InventoryOperateType = InventoryOperateTypeEnum.StoreMove,
                Count = item.Num,
                Remark = $"【{newForm.RequestUserName}】用户申请{item.ProductName}备件移库！",
                Operator = user.Id,
                OperateName = user.UserName,
                TenantId = CurrentTenant.Id
            }).ToList();

            await _operateRecordRepository.InsertManyAsync(operateRecords);
            // Saving here writes the form and its records before the out-store and in-store
            // services run with RequestFormId pointing at this form.
            await CurrentUnitOfWork.SaveChangesAsync();

            // 4.出库操作
            if (!input.OutStoreItems.IsNullOrEmpty())
            {
                // The out-store request is built only from OutStoreItems, by SKU, against the
                // source room; the form's Items are not consulted.
                var outCreateDto = new CreateOutStoreFormDto
                {
                    RoomId = input.RoomId,
                    OperatorId = CurrentUser.GetId(),
                    StoreFormRemark = "移库出库",
                    StoreFormImages = "",
                    FormType = StoreFormOperateTypeEnum.StoreMove,
                    RequestFormId = newForm.Id,
                    Items = input.OutStoreItems?.Select(x => new OutStoreFormItemDto
                    {
                        Num = x.Num,
                        ProductSkuId = x.ProductSkuId
                    }).ToList()
                };
                // The concrete service is resolved lazily; any exception it throws propagates out
                // of this method after the form has already been saved.
                await LazyServiceProvider.LazyGetRequiredService<OutStoreAppService>().OutStoreAsync(outCreateDto);
                await CurrentUnitOfWork.SaveChangesAsync();
            }
            // 5.入库操作
            if (!input.InStoreItems.IsNullOrEmpty())
            {
                // The in-store request targets ToRoomId and maps RoomAreaId to ShelfId. Its
                // FormType takes the enum cast to int, while the out-store DTO takes the enum
                // itself.
                var inCreateDto = new CreateInStoreFormDto
                {
                    RoomId = input.ToRoomId,
                    OperatorId = CurrentUser.GetId(),
                    StoreFormRemark = "移库入库",
                    StoreFormImages = "",
                    FormType = (int)StoreFormOperateTypeEnum.StoreMove,
                    RequestFormId = newForm.Id,
                    Items = input.InStoreItems?.Select(x => new InStoreFormItemDto
                    {
                        Num = x.Num,
                        ProductId = x.ProductId,
                        ShelfId = x.RoomAreaId,
                        ProductionDate = x.ProductionDate
                    }).ToList()
                };
                await LazyServiceProvider.LazyGetRequiredService<InStoreAppService>().InStoreAsync(inCreateDto);
                await CurrentUnitOfWork.SaveChangesAsync();
            }

            // The form id is returned whether or not either stock step ran.
            return newForm.Id;
        }

        /// <summary>
        /// 根据ID获取移库单(包括Item信息、仓库名称)
        /// </summary>
        /// <returns></returns>
        public async Task<RequestFormDto> GetRequestFormAsync(Guid requestFormId)
        {
            // GetAsync throws when the id does not exist, so callers never get a null form.
            var entity = await _requestFormRepository.GetAsync(requestFormId);
            // Loading the items explicitly makes sure they are present before they are mapped to
            // Items.
            await _requestFormRepository.EnsureCollectionLoadedAsync(entity, t => t.RequestProductFormItems);

            var formDto = ObjectMapper.Map<RequestProductFormEntity, RequestFormDto>(entity);

            formDto.Items = ObjectMapper.Map<List<RequestProductFormItemEntity>, List<RequestFormItemDto>>(entity.RequestProductFormItems?.ToList());
            // 填充仓库名称
            var room = await _storeRoomRepository.FindAsync(r => r.Id == entity.RoomId);
            // A missing room leaves the name null instead of failing; the same holds for the
            // target room.
            formDto.RoomName = room?.RoomName;
            var toRoom = await _storeRoomRepository.FindAsync(r => r.Id == entity.ToRoomId);
            formDto.ToRoomName = toRoom?.RoomName;
            var allProductIds = formDto.Items?.Select(i => i.ProductId).ToList();
            // The products for all items are fetched in one query and mapped once.
            var allProductDtoList = ObjectMapper.Map<List<StoreProductEntity>, List<ProductDto>>((await _productRepository.GetQueryableAsync()).Where(p => allProductIds.Contains(p.Id)).ToList());
            // An item whose product is not found keeps a null Product.
            formDto.Items.ForEach(i => { i.Product = allProductDtoList.FirstOrDefault(p => p.Id == i.ProductId); });
            return formDto;
        }

        /// <summary>
        /// 分页获取移库单列表
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<RequestFormDto>> GetRequestFormListAsync(QueryRequestFormDto param)
        {
            if (param.Sorting.IsNullOrWhiteSpace() == true)
            {
                // Without a sort string, the newest forms come first.
                param.Sorting = "CreationTime DESC";
            }

            // The items are included because the keyword filter and the later DTO mapping both
            // read them.
            var query = await _requestFormRepository.WithDetailsAsync(f => f.RequestProductFormItems);
            // Other form types that share this repository are excluded.
            query = query.Where(r => r.FormType == RequestFormTypeEnum.StoreMove);
            if (param.Keyword.IsNullOrWhiteSpace() == false)
            {
                // This stays an unexecuted query, so the keyword match on product name or code
                // becomes part of the single form query.
                var productIdQuery = (await _productRepository.GetQueryableAsync()).Where(p => p.ProductName.Contains(param.Keyword) || p.ProductCode.Contains(param.Keyword)).Select(p => p.Id);
                query = query.Where(f => f.RequestProductFormItems.Select(i => i.ProductId).Any(pId => productIdQuery.Contains(pId)));
            }
            // StartDate is cut to midnight. The end bound is midnight of the day after EndDate, so
            // forms created at any time on the end day are included.
            query = query
                .WhereIf(param.StartDate != null, f => f.CreationTime >= param.StartDate.Value.Date)
                .WhereIf(param.EndDate != null, f => f.CreationTime < param.EndDate.Value.Date.AddDays(1))
                .WhereIf(param.RequestUserId.HasValue, f => f.RequestUserId == param.RequestUserId)
                .WhereIf(param.RequestUserName.IsNullOrWhiteSpace() == false, f => f.RequestUserName.Contains(param.RequestUserName))
                .WhereIf(param.State != null, f => f.State == param.State)
                .WhereIf(param.RoomId.HasValue, f => f.RoomId == param.RoomId)
                .WhereIf(param.ToRoomId.HasValue, f => f.ToRoomId == param.ToRoomId);

            // 状态列表
            if (!param.States.IsNullOrWhiteSpace())
            {
                // States is a comma-separated list of enum integers: "1,3" becomes two states,
                // empty entries are skipped, and a non-numeric entry throws. This filter applies
                // together with State.
                var stateList = param.States.Split(",", StringSplitOptions.RemoveEmptyEntries).Select(str => (RequestProductFormStateEnum)int.Parse(str)).ToList();
                query = query.Where(f => stateList.Contains(f.State));
            }
            // The sort string is applied through dynamic LINQ, so it must name real entity
            // properties.
            query = query.OrderBy(param.Sorting);

            // 查询总数
            var totalCount = await AsyncExecuter.LongCountAsync(query);
            // Paging uses the skip count and page size carried by param.
            query = query.PageBy(param);
            var list = await AsyncExecuter.ToListAsync(query);
            // Room ids from both ends of every form on the page are collected so that a single
            // query fetches all the room names.
            var allRoomIds = list.Select(i => i.RoomId).Union(list.Select(i => i.ToRoomId)).Distinct().ToList();
            var allRoomList = (await _storeRoomRepository.GetQueryableAsync()).Where(r => allRoomIds.Contains(r.Id)).ToList();
            // The products for every item on the page are fetched in one query rather than once
            // per form.
            var allProductIds = list.SelectMany(f => f.RequestProductFormItems).Select(i => i.ProductId).ToList();
            var allProductDtoList = ObjectMapper.Map<List<StoreProductEntity>, List<ProductDto>>((await _productRepository.GetQueryableAsync()).Where(p => allProductIds.Contains(p.Id)).ToList());
            var listDto = list.Select(form =>
                    {
                        var formDto = ObjectMapper.Map<RequestProductFormEntity, RequestFormDto>(form);
                        formDto.RoomName = allRoomList.FirstOrDefault(r => r.Id == form.RoomId)?.RoomName;
                        formDto.ToRoomName = allRoomList.FirstOrDefault(r => r.Id == form.ToRoomId)?.RoomName;
                        formDto.Items = ObjectMapper.Map<List<RequestProductFormItemEntity>, List<RequestFormItemDto>>(form.RequestProductFormItems?.ToList());
                        formDto.Items.ForEach(i => { i.Product = allProductDtoList.FirstOrDefault(p => p.Id == i.ProductId); });
                        return formDto;
                    })
                    .ToList();

            return new PagedResultDto<RequestFormDto>(totalCount, listDto);
        }

        #region 工作流

        /// <summary>
        /// 工作流回调函数
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task WorkflowCallback(WFCallbackDto input)
        {
            // Invalid callbacks are logged and the method returns normally, without throwing and
            // without changing any form.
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

            var form = await _requestFormRepository.FindAsync(f => f.Id == input.BusinessId);
            if (form == null)
            {
                Logger.LogInformation($"申领单审批流程回调错误:申请单不存在,RequestFormId={input.BusinessId}!");
                return;
            }

            // Only forms awaiting audit are handled. Forms created by MoveRequestFormAddAsync
            // start in the awaiting-out-confirmation state, so this callback ignores them.
            if (form.State != RequestProductFormStateEnum.WaitAudit)
            {
                Logger.LogInformation($"申领单审批流程回调错误:回调函数仅应处理待审批状态的申请单,当前单据状态{form.State}！");
                return;
            }

            // The refusal phrase 不通过 contains 通过, so the approval test excludes it. A state of
            // 审批通过 approves the form, while 审批不通过 falls through to the refusal branch.
            if (input.State!.Contains("通过") && !input.State.Contains("不通过")) // 审批通过
            {
                form.State = RequestProductFormStateEnum.WaitOutConfirm; // 待出库状态
                await _requestFormRepository.UpdateAsync(form);
            }
            else if (input.State.Contains("驳回") || input.State.Contains("拒绝") || input.State.Contains("不通过")) // 审批不通过直接单据作废
            {
                // A refused form is marked AuditRefuse, which voids it.
                form.State = RequestProductFormStateEnum.AuditRefuse; // 作废
                await _requestFormRepository.UpdateAsync(form);
            }
            else
            {
                // An unrecognized state is only logged; the form keeps its awaiting-audit state
                // and can still be handled by a later callback.
                Logger.LogInformation("申领单审批流程回调错误:未知的回调状态," + input.State + "！");
            }
        }

        #endregion
    }
}
