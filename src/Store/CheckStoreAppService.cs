/*
 * Records stock-count (check) forms for spare parts and lets callers read them back, either as a
 * single form, a page of forms or a page of individual count lines. CheckStoreAsync is the only
 * writer: it validates the counted lines, numbers the new form per day, creates or overwrites
 * stock records (ProductSku) for the room, then compares each product's new room total with its
 * StoreRoomWarning record to write gain or loss entries into the inventory log, all saved through
 * the current unit of work. The three read methods query forms or form lines, then batch-load
 * rooms, shelves (StoreRoomArea) and products only for the rows returned, and copy their names,
 * codes, category and images onto the DTOs.
 */
using DataPipeline.Application.Contracts.Users;
using DataPipeline.Application.Contracts.OrgaizationUnits;
using Jalrinix.SparePart;
using Jalrinix.SparePart.Store;
using Microsoft.AspNetCore.Authorization;
using SparePart.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.AutoMapper;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Users;

namespace Jalrinix.SparePart.Store
{
    /// <summary>
    /// 盘点管理
    /// </summary>
    [Authorize]
    public class CheckStoreAppService : SparePartAppService, ICheckStoreAppService
    {
        /// <summary>
        /// Used only in CheckStoreAsync to switch off the soft-delete filter while counting today's
        /// check forms, so deleted forms still use up a sequence number.
        /// </summary>
        private readonly IDataFilter _dataFilter;
        /// <summary>
        /// 操作人
        /// </summary>
        private readonly IHdUserAppService _hdUserAppService;
        /// <summary>
        /// 单位组织
        /// </summary>
        private readonly IHdOrganizationUnitLookupAppService _hdOrganizationUnitAppService;
        /// <summary>
        /// 仓库
        /// </summary>
        private readonly IRepository<StoreRoom, Guid> _storeRoomRepository;
        /// <summary>
        /// 货位
        /// </summary>
        private readonly IRepository<StoreRoomArea, Guid> _storeRoomAreaRepository;
        /// <summary>
        /// 备品备件
        /// </summary>
        private readonly IRepository<StoreProductEntity, Guid> _productRepository;
        /// <summary>
        /// 单据
        /// </summary>
        private readonly IRepository<StoreFormEntity, Guid> _storeFormRepository;
        /// <summary>
        /// 单据明细
        /// </summary>
        private readonly IRepository<StoreFormItemEntity, long> _storeFormItemRepository;
        /// <summary>
        /// 库存
        /// </summary>
        private readonly IRepository<ProductSku, Guid> _productSkuRepository;
        /// <summary>
        /// 出入库明细
        /// </summary>
        private readonly IRepository<InventoryEntity, Guid> _inventoryEntityRepository;
        /// <summary>
        /// 申购单
        /// </summary>
        private readonly IRepository<RequestProductFormEntity, Guid> _requestFormRepository;
        /// <summary>
        /// 操作记录
        /// </summary>
        private readonly IRepository<SparePartOperateRecord, Guid> _operateRecordRepository;
        /// <summary>
        /// 库存预警信息
        /// </summary>
        private readonly IRepository<StoreRoomWarning, Guid> _storeRoomWarningRepository;

        /// <summary>
        /// CheckStoreAppService
        /// </summary>
        /// <param name="dataFilter"></param>
        /// <param name="hdUserAppService"></param>
        /// <param name="hdOrganizationUnitAppService"></param>
        /// <param name="storeRoomRepository"></param>
        /// <param name="storeRoomAreaRepository"></param>
        /// <param name="productRepository"></param>
        /// <param name="storeFormRepository"></param>
        /// <param name="storeFormItemRepository"></param>
        /// <param name="productSkuRepository"></param>
        /// <param name="inventoryEntityRepository"></param>
        /// <param name="requestFormRepository"></param>
        /// <param name="operateRecordRepository"></param>
        /// <param name="storeRoomWarningRepository"></param>
        public CheckStoreAppService(IDataFilter dataFilter, IHdUserAppService hdUserAppService, IHdOrganizationUnitLookupAppService hdOrganizationUnitAppService,
            IRepository<StoreRoom, Guid> storeRoomRepository, IRepository<StoreRoomArea, Guid> storeRoomAreaRepository,
            IRepository<StoreProductEntity, Guid> productRepository, IRepository<StoreFormEntity, Guid> storeFormRepository,
            IRepository<StoreFormItemEntity, long> storeFormItemRepository, IRepository<ProductSku, Guid> productSkuRepository,
            IRepository<InventoryEntity, Guid> inventoryEntityRepository, IRepository<RequestProductFormEntity, Guid> requestFormRepository,
            IRepository<SparePartOperateRecord, Guid> operateRecordRepository, IRepository<StoreRoomWarning, Guid> storeRoomWarningRepository
        )
        {
            // Plain assignment of injected services; no method depends on an order between them.
            _dataFilter = dataFilter;
            _hdUserAppService = hdUserAppService;
            _hdOrganizationUnitAppService = hdOrganizationUnitAppService;
            _storeRoomRepository = storeRoomRepository;
            _storeRoomAreaRepository = storeRoomAreaRepository;
            _productRepository = productRepository;
            _storeFormRepository = storeFormRepository;
            _storeFormItemRepository = storeFormItemRepository;
            _productSkuRepository = productSkuRepository;
            _inventoryEntityRepository = inventoryEntityRepository;
            _requestFormRepository = requestFormRepository;
            _operateRecordRepository = operateRecordRepository;
            _storeRoomWarningRepository = storeRoomWarningRepository;
        }
        /// <summary>
        /// 新建盘点单
        /// </summary>
        /// <param name="input"></param>
        public async Task<Guid> CheckStoreAsync(CreateCheckStoreFormDto input)
        {
            #region 数据验证
            // 盘点单验证
            if (input.Items == null || input.Items.Count < 1)
            {
                // An empty or missing item list is rejected before any repository call, so no
                // form, stock or warning row is written.
                throw new UserFriendlyException("无盘点的备品备件明细数据！");
            }
            // Every line must carry a non-empty stock id, even for stock that does not exist yet;
            // an id that is not found later leads to a fresh stock record with a newly generated
            // id, not the supplied one.
            if (input.Items.Any(i => i.ProductSkuId == Guid.Empty))
            {
                throw new UserFriendlyException("产品Id不能为Guid.Empty！");
            }
            #endregion

            // 仓库
            StoreRoom? storeRoom = await _storeRoomRepository.FindAsync(input.RoomId);
            // The room must exist; the check throws a plain Exception, not a
            // UserFriendlyException, when FindAsync returns null.
            if (storeRoom == null)
            {
                throw new Exception($"仓库不存在[RoomId:{input.RoomId}]！");
            }
            // 获取操作人
            if (input.OperatorId == null)
            {
                // When the caller names no operator, the logged-in user is used; the operator is
                // then looked up and must exist.
                input.OperatorId = CurrentUser.Id;
            }
            // The found user's surname and name are joined with no separator to build OperatorName
            // on the form.
            var user = await _hdUserAppService.FindByIdAsync(input.OperatorId.Value)
                ?? throw new UserFriendlyException($"操作人不存在[OperatorId:{input.OperatorId}]！");
            //盘点任务
            int formNumber;
            // The daily sequence counts check forms whose OperationTime falls on today's date,
            // soft-deleted ones included, plus one; with 3 earlier forms today the new form gets
            // 4, padded to "0004" in both the title and the PD batch code.
            using (_dataFilter.Disable<ISoftDelete>())
            {
                formNumber = (await _storeFormRepository.GetQueryableAsync()).Where(m => m.OperationTime.Date == DateTime.Now.Date)
                    .Where(m => m.FormType == StoreFormOperateTypeEnum.Check).Count() + 1;
            }
            //保存主单
            StoreFormEntity newStoreForm = new StoreFormEntity(GuidGenerator.Create())
            {
                TenantId = CurrentTenant.Id,
                Title = "盘点单" + DateTime.Now.ToString("yyyyMMdd") + "-" + formNumber.ToString().PadLeft(4, '0'),
                Batch = "PD" + DateTime.Now.ToString("yyyyMMdd") + formNumber.ToString().PadLeft(4, '0'),
                FormType = StoreFormOperateTypeEnum.Check,
                OperatorId = user.Id,
                OperatorName = user.Surname + user.Name,
                OperationTime = DateTime.Now
            };
            // Products and existing stock are each loaded once for all lines, so the per-line
            // lambda below only searches in-memory lists.
            var allProductIds = input.Items.Select(p => p.ProductId).Distinct();
            var allProducts = (await _productRepository.GetQueryableAsync()).Where(p => allProductIds.Contains(p.Id)).ToList();
            // Only stock already in this room is loaded, so a line whose stock id belongs to
            // another room is treated as new stock for this room.
            var allExistProductSkuList = (await _productSkuRepository.GetQueryableAsync()).Where(k => k.RoomId == storeRoom.Id && allProductIds.Contains(k.ProductId)).ToList();
            // 新增的库存
            List<ProductSku> addProductSkuList = new List<ProductSku>();
            // 操作明细列表
            newStoreForm.StoreFormItems = input.Items.Select(item =>
            {
                // 盘点产品信息
                var theProduct = allProducts.FirstOrDefault(p => p.Id == item.ProductId);
                // Each line's product must exist; a missing one aborts the whole call, since
                // nothing has been inserted yet.
                if (theProduct == null)
                {
                    throw new UserFriendlyException($"产品不存在：[ProductId:{item.ProductId}]。");
                }
                // 检查现有的库存
                var theProductSku = allExistProductSkuList.FirstOrDefault(p => p.Id == item.ProductSkuId);
                bool isFirstIn = false;
                // For existing stock, isFirstIn stays false and the record is only changed in
                // place, to be saved by UpdateManyAsync below.
                if (theProductSku != null)
                {
                    isFirstIn = false;
                    // A stock record cannot be moved to another product: sending ProductId B with
                    // the id of a stock record holding product A throws.
                    if (theProductSku.ProductId != item.ProductId)
                    {
                        throw new UserFriendlyException($"不允许更改当前库存记录的产品：ProductSkuId={theProductSku.Id},ProductId={item.ProductId},CurrentProductId={theProductSku.ProductId}。");
                    }
                }
                else
                {
                    // 没存在产品
                    isFirstIn = true;
                    // New stock copies the product's descriptive fields and starts at 0, so the
                    // line below records NumBefore 0 and the whole counted quantity becomes the
                    // new Num.
                    theProductSku = new ProductSku(GuidGenerator.Create())
                    {
                        TenantId = CurrentTenant.Id,
                        RoomId = input.RoomId,
                        ShelfId = item.ShelfId,
                        // 产品信息复制过来
                        ProductId = item.ProductId,
                        ProductName = theProduct.ProductName,
                        Unit = theProduct.Unit,
                        FactoryId = theProduct.FactoryId,
                        FactoryName = theProduct.FactoryName,
                        SupplierId = theProduct.SupplierId,
                        SupplierName = theProduct.SupplierName,
                        Warranty = theProduct.Warranty,
                        WarrantyType = theProduct.WarrantyType,
                        // 首次入库，设置为0
                        Num = 0,
                        ProductionDate = item.ProductionDate?.Date,
                    };
                }
                // 保存盘点单明细
                var newFormItem = new StoreFormItemEntity
                {
                    TenantId = CurrentTenant.Id,
                    FormId = newStoreForm.Id,
                    RoomId = input.RoomId,
                    ShelfId = item.ShelfId,
                    // 产品Id
                    ProductId = theProduct.Id,
                    ProductSkuId = theProductSku?.Id,
                    ProductName = theProduct.ProductName,
                    // 库存-备品备件单位
                    Unit = theProduct.Unit,
                    // 生产厂家
                    FactoryId = theProduct.FactoryId,
                    FactoryName = theProduct.FactoryName,
                    // 供应商
                    SupplierId = theProduct.SupplierId,
                    SupplierName = theProduct.SupplierName,
                    // 质保期
                    Warranty = theProduct.Warranty,
                    WarrantyType = theProduct.WarrantyType,
                    // 盘点后数量
                    Num = item.Num,
                    // 盘点前数量
                    NumBefore = theProductSku.Num,
                    // 生产日期
                    ProductionDate = item.ProductionDate?.Date,
                };
                // 入库成品过保日期
                if (newFormItem.ProductionInDate == null
                && newFormItem.ProductionDate != null)
                {
                    // Expiry is computed only when the line has a production date and the product
                    // has both a warranty length and a type.
                    if (newFormItem.Warranty != null && newFormItem.WarrantyType != null)
                    {
                        // The warranty value is cast to int, so any fraction is dropped; Year adds
                        // years, Month adds months, and any other type adds days, e.g. Month with
                        // 18 gives production date plus 18 months.
                        if (newFormItem.WarrantyType == WarrantyTypeEnum.Year)
                        {
                            // Yearly warranty: expiry is production date plus that many years.
                            newFormItem.ProductionInDate = newFormItem.ProductionDate.Value.AddYears((int)newFormItem.Warranty.Value);
                        }
                        else if (newFormItem.WarrantyType == WarrantyTypeEnum.Month)
                        {
                            // Monthly warranty: expiry is production date plus that many months.
                            newFormItem.ProductionInDate = newFormItem.ProductionDate.Value.AddMonths((int)newFormItem.Warranty.Value);
                        }
                        else
                        {
                            // Any other warranty type is treated as a number of days.
                            newFormItem.ProductionInDate = newFormItem.ProductionDate.Value.AddDays((int)newFormItem.Warranty.Value);
                        }
                    }
                }
                // 更新库存信息
                theProductSku.ProductionDate = newFormItem.ProductionDate;
                // The stock record takes the line's production and expiry dates even when they are
                // null, so a count without a production date clears them.
                theProductSku.ProductionInDate = newFormItem.ProductionInDate;
                // The counted shelf replaces the stock's shelf, so a count can also move stock
                // between shelves in the room.
                theProductSku.ShelfId = newFormItem.ShelfId;
                // Overwriting Num happens after NumBefore was read above; if a second line uses
                // the same stock id, its NumBefore is the first line's counted number.
                theProductSku.Num = newFormItem.Num;
                // Only newly created records are queued for insertion; existing ones are already
                // in allExistProductSkuList.
                if (isFirstIn)
                {
                    // Each line that finds no stock adds its own new record, so two such lines for
                    // one product create two stock records.
                    addProductSkuList.Add(theProductSku);
                }
                // The lambda runs eagerly through ToList, so any exception thrown above stops the
                // call before the inserts below.
                return newFormItem;
            }).ToList();

            #region 保存到数据库
            // The form is inserted together with its StoreFormItems collection built above.
            await _storeFormRepository.InsertAsync(newStoreForm);
            // 保存商品
            await _productSkuRepository.UpdateManyAsync(allExistProductSkuList);
            // New stock records are inserted after the update so the two lists never overlap.
            await _productSkuRepository.InsertManyAsync(addProductSkuList);

            #endregion

            #region 预警信息
            // 获取所有产品的库存
            var allStocks = allExistProductSkuList.Union(addProductSkuList).ToList();

            //说明：只拿盘点的仓库进行预警数据比较
            var allWarnings = _storeRoomWarningRepository.GetQueryableAsync().Result.Where(w => w.RoomId == storeRoom.Id && allProductIds.Contains(w.ProductId));
            // allWarnings is kept as a query, not a list; each FirstOrDefault in the loop and the
            // UpdateManyAsync below run it again against the store, limited to this room and these
            // products.
            var newWarnings = new List<StoreRoomWarning>();
            var inventoryEntitys = new List<InventoryEntity>();

            // 更新库存盈亏，预警
            foreach (var product in allProducts)
            {
                // The total is taken over all stock of the product in this room, not only counted
                // lines: shelves holding 5 and 3 with the 5 recounted to 4 give allNum 7.
                var allNum = allStocks.Where(p => p.RoomId == storeRoom.Id && p.ProductId == product.Id).Sum(k => k.Num);
                // A product has at most one warning looked up here; FirstOrDefault takes the first
                // match for the room and product.
                var warning = allWarnings.FirstOrDefault(w => w.ProductId == product.Id);
                // changeNum is the warning's stored quantity minus the new room total; it stays 0
                // when they agree, and then no log entry is written.
                decimal changeNum = 0;
                if (warning != null)
                {
                    // Example: a stored CurrentNum of 10 and a new total of 7 give changeNum 3, a
                    // loss of 3; the warning then takes 7 as its current quantity.
                    changeNum = warning.CurrentNum - allNum;
                    warning.CurrentNum = allNum;
                }
                else
                {
                    //说明：与盘点实物上存在差异(这里暂时if信息提醒)
                    changeNum = 0 - allNum;
                    //说明：预警信息存在是自动提醒生成;不存在，则自动创建对应的产品预警信息
                    warning = new StoreRoomWarning(GuidGenerator.Create())
                    {
                        TenantId = CurrentTenant.Id,
                        ProductId = product.Id,
                        ProductName = product.ProductName,
                        RoomId = storeRoom.Id,
                        CurrentNum = allNum,
                        MaxLimit = 0,
                        MinLimit = 0
                    };
                    // New warnings start with MaxLimit and MinLimit 0 and are inserted after the
                    // loop.
                    newWarnings.Add(warning);
                }
                // 保存到数据
                #region 添加盘盈盘亏记录 InventoryEntity
                //说明：盘点无实物的增盈(CheckProfit)，盘点无实物的减亏(CheckLos)
                if (changeNum != 0)
                {
                    // changeNum 为盘点前数量减盘点后数量：大于0为盘亏，小于0为盘盈
                    InventoryOperateTypeEnum opType = changeNum > 0 ? InventoryOperateTypeEnum.CheckLos : InventoryOperateTypeEnum.CheckProfit;
                    // 产品
                    InventoryEntity inOperateRecord = new InventoryEntity(GuidGenerator.Create())
                    {
                        // 租户
                        TenantId = CurrentTenant.Id,
                        // 批次
                        Batch = newStoreForm.Batch,
                        // 盘点
                        IsAccounOf = false,
                        // 盘点
                        OperateType = opType,
                        // 数量
                        Num = Math.Abs(changeNum),
                        // 产品
                        ProductId = warning.ProductId,
                        // 产品名称
                        ProductName = warning.ProductName,
                        // 操作人
                        OperatorId = newStoreForm.OperatorId,
                        // 操作人名称
                        OperatorName = newStoreForm.OperatorName,
                        // 操作时间
                        OperationTime = newStoreForm.OperationTime,
                    };
                    // 下面出入库记录中保存
                    inventoryEntitys.Add(inOperateRecord);
                }
                #endregion
            }
            // 保存警告信息
            await _storeRoomWarningRepository.InsertManyAsync(newWarnings);
            // Existing warnings whose CurrentNum was set in the loop are written back here.
            await _storeRoomWarningRepository.UpdateManyAsync(allWarnings);
            // 出入库记录
            await _inventoryEntityRepository.InsertManyAsync(inventoryEntitys);
            // 保存所有的修改
            await CurrentUnitOfWork.SaveChangesAsync();
            #endregion
            // Everything above is saved by the explicit SaveChangesAsync on the current unit of
            // work before the new form id is returned.
            return newStoreForm.Id;
        }

        /// <summary>
        /// 盘点单
        /// </summary>
        /// <param name="checkStoreFormId"></param>
        /// <returns></returns>
        public async Task<StoreFormDto> GetCheckStoreFormAsync(Guid checkStoreFormId)
        {
            // 盘点单主单
            var entity = await _storeFormRepository.GetAsync(checkStoreFormId);
            // 子单
            await _storeFormRepository.EnsureCollectionLoadedAsync(entity, t => t.StoreFormItems);
            // 获取整个盘点的仓库
            var roomId = entity.StoreFormItems.FirstOrDefault()?.RoomId;
            // The room comes from the first line only; a form without lines gives a null roomId,
            // no room and a null RoomName.
            var room = await _storeRoomRepository.FindAsync(r => r.Id == roomId);
            // Shelf and product ids are gathered once so names and product details load in two
            // queries instead of one per line.
            var shelfIds = entity.StoreFormItems?.Select(f => f.ShelfId).Distinct().ToList();
            var allShelfList = (await _storeRoomAreaRepository.GetQueryableAsync()).Where(s => shelfIds.Contains(s.Id)).ToList();
            var allProductIds = entity.StoreFormItems?.Select(i => i.ProductId).Distinct().ToList();
            var allProductList = (await _productRepository.GetQueryableAsync()).Where(p => allProductIds.Contains(p.Id)).ToList();
            // 转换为DTO
            var dto = ObjectMapper.Map<StoreFormEntity, StoreFormDto>(entity);
            // Room fields are set on the DTO after mapping, so they replace whatever the mapper
            // filled in.
            dto.RoomId = roomId;
            dto.RoomName = room?.RoomName;
            // Each line DTO gets the room name from the form's single room and the shelf name from
            // the loaded shelves, or null when not found.
            dto.StoreFormItems = entity.StoreFormItems?.Select(item =>
            {
                // A line whose product no longer exists keeps its stored name; the
                // product-specific fields below are then left null.
                var theProduct = allProductList.FirstOrDefault(p => p.Id == item.ProductId);
                // Mapping runs per line before the enrichment below, so these fields replace
                // mapped values.
                var itemDto = ObjectMapper.Map<StoreFormItemEntity, StoreFormItemDto>(item);
                itemDto.RoomName = room?.RoomName;
                // Shelf name is the StoreRoomArea AreaName matched on the line's ShelfId.
                itemDto.ShelfName = allShelfList.FirstOrDefault(s => s.Id == itemDto.ShelfId)?.AreaName;
                // 备品备件信息
                itemDto.ProductCode = theProduct?.ProductCode;
                // Category id comes from the current product record.
                itemDto.CategoryId = theProduct?.CategoryId;
                // Category name comes from the current product record.
                itemDto.CategoryName = theProduct?.CategoryName;
                // Specification comes from the current product record.
                itemDto.SpecificationName = theProduct?.SpecificationName;
                // Images come from the current product record.
                itemDto.ProductImages = theProduct?.ProductImages;

                // Each line is returned after its lookups; no line is dropped.
                return itemDto;
            }).ToList();
            // The lines follow the order of the loaded collection.
            return dto;
        }
        /// <summary>
        /// 盘点单
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<StoreFormDto>> GetCheckStoreFormListAsync(QueryInStoreFormDto param)
        {
            // 排序字段
            if (param.Sorting.IsNullOrWhiteSpace())
            {
                // 默认按照创建时间排序
                param.Sorting = $"{nameof(InStoreFormEntity.CreationTime)} DESC";
            }
            // 获取关联的数据
            var query = (await _storeFormRepository.WithDetailsAsync(f => f.StoreFormItems))
                .Where(f => f.FormType == StoreFormOperateTypeEnum.Check);
            // 按关键字的模糊查询
            if (!param.Keyword.IsNullOrWhiteSpace())
            {
                // 产品名称查找
                var productIdQuery = (await _productRepository.GetQueryableAsync()).Where(p => p.ProductName.Contains(param.Keyword) || p.ProductCode.Contains(param.Keyword)).Select(p => p.Id);
                // 订单明细要包含这个Id，或者订单批次
                query = query.Where(f => f.Batch.Contains(param.Keyword) || f.StoreFormItems.Any(i => productIdQuery.Contains(i.ProductId)));
            }
            // 时间查询
            query = query.WhereIf(param.StartDate != null, f => f.CreationTime >= param.StartDate.Value.Date);
            // The end date is inclusive for its whole day: an EndDate of day D keeps forms created
            // before midnight ending D, i.e. CreationTime < D + 1 day.
            query = query.WhereIf(param.EndDate != null, f => f.CreationTime < param.EndDate.Value.Date.AddDays(1));
            // 启用排序
            query = query.OrderBy(param.Sorting);
            // 总记录
            var totalCount = await AsyncExecuter.LongCountAsync(query);
            // 启用页码参数
            query = query.PageBy(param);
            // Sorting comes from a text expression through System.Linq.Dynamic.Core; totals are
            // counted before PageBy, so TotalCount covers all matches, not just this page.
            var list = await AsyncExecuter.ToListAsync(query);
            // 所有的仓库
            var allRoomIds = list.SelectMany(f => f.StoreFormItems).Select(i => i.RoomId).Distinct().ToList();
            // Rooms, shelves and products are loaded only for lines on the current page, one query
            // each.
            var allRoomList = (await _storeRoomRepository.GetQueryableAsync()).Where(r => allRoomIds.Contains(r.Id)).ToList();
            // 批量查询所有的货位
            var allShelfIds = list.SelectMany(f => f.StoreFormItems).Select(i => i.ShelfId).Distinct().ToList();
            // Shelves are matched on the page lines' ShelfId values.
            var allShelfList = (await _storeRoomAreaRepository.GetQueryableAsync()).Where(s => allShelfIds.Contains(s.Id)).ToList();
            // 批量查询所有的产品
            var allProductIds = list.SelectMany(f => f.StoreFormItems).Select(i => i.ProductId).Distinct().ToList();
            // Products are matched on the page lines' ProductId values.
            var allProductList = (await _productRepository.GetQueryableAsync()).Where(p => allProductIds.Contains(p.Id)).ToList();

            // 转换为DTO
            var dtoList = list.Select(form =>
            {
                // 转化DTO
                var dto = ObjectMapper.Map<StoreFormEntity, StoreFormDto>(form);
                // Unlike the single-form method, each line looks up its own room, so lines from
                // different rooms keep their own names.
                dto.StoreFormItems = form.StoreFormItems?.Select(item =>
                {
                    // Missing products leave the product fields null and keep the stored line
                    // data.
                    var theProduct = allProductList.FirstOrDefault(p => p.Id == item.ProductId);
                    // Line mapping runs first; the lookups below then replace room, shelf and
                    // product fields.
                    var itemDto = ObjectMapper.Map<StoreFormItemEntity, StoreFormItemDto>(item);
                    // Room name is matched on the line's RoomId among rooms loaded for this page.
                    itemDto.RoomName = allRoomList.FirstOrDefault(r => r.Id == itemDto.RoomId)?.RoomName;
                    // Shelf name is matched on the line's ShelfId.
                    itemDto.ShelfName = allShelfList.FirstOrDefault(s => s.Id == itemDto.ShelfId)?.AreaName;
                    // 备品备件信息
                    itemDto.ProductCode = theProduct?.ProductCode;
                    // Category id comes from the current product record.
                    itemDto.CategoryId = theProduct?.CategoryId;
                    // Category name comes from the current product record.
                    itemDto.CategoryName = theProduct?.CategoryName;
                    // Specification comes from the current product record.
                    itemDto.SpecificationName = theProduct?.SpecificationName;
                    // Images come from the current product record.
                    itemDto.ProductImages = theProduct?.ProductImages;
                    // Each line DTO is returned after enrichment.
                    return itemDto;
                }).ToList();
                // The form's room is taken from its first line after mapping; a form with no lines
                // gets Guid.Empty and a null name.
                dto.RoomId = dto.StoreFormItems?.FirstOrDefault()?.RoomId ?? Guid.Empty;
                // Room name follows the same first-line rule as RoomId.
                dto.RoomName = dto.StoreFormItems?.FirstOrDefault()?.RoomName;
                // Each form DTO keeps the order set by the sort above.
                return dto;
            }).ToList();

            // TotalCount counts every matching form while the list holds only this page.
            return new PagedResultDto<StoreFormDto>(
                totalCount,
                dtoList
            );
        }

        /// <summary>
        /// 根据条件查询单据
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public async Task<CheckStoreFormItemPagedResultDto<CheckStoreFormItemDto>> GetCheckStoreFormItemListAsync(QueryCheckStoreFormItemDto param)
        {
            // 排序字段
            if (param.Sorting.IsNullOrWhiteSpace())
            {
                // 默认按照创建时间排序
                param.Sorting = $"{nameof(InStoreFormEntity.CreationTime)} DESC";
            }
            // 获取关联的数据
            var query = (await _storeFormItemRepository.WithDetailsAsync(i => i.StoreForm))
                .Where(c => c.StoreForm.FormType == StoreFormOperateTypeEnum.Check)
                .WhereIf(param.RoomId != null, i => i.RoomId == param.RoomId)
                .WhereIf(param.ShelfId != null, i => i.ShelfId == param.ShelfId)
                .WhereIf(param.ProductId != null, i => i.ProductId == param.ProductId)
                .WhereIf(!param.Keyword.IsNullOrWhiteSpace(), i => i.ProductName.Contains(param.Keyword))
                .WhereIf(param.StartDate != null, f => f.CreationTime >= param.StartDate.Value.Date)
                .WhereIf(param.EndDate != null, f => f.CreationTime < param.EndDate.Value.Date.AddDays(1))
                .WhereIf(param.CheckStoreType == CheckStoreTypeEnum.ProfitNum, f => f.Num > f.NumBefore)
                .WhereIf(param.CheckStoreType == CheckStoreTypeEnum.LossNum, f => f.Num < f.NumBefore);
            // 总记录
            var totalCount = query.Count();
            // Totals use the whole filtered query before paging; gains sum Num minus NumBefore
            // where the count went up, e.g. 5 to 8 adds 3; rows with a null NumBefore match
            // neither total.
            decimal totalNumPY = query.Where(f => f.Num > f.NumBefore).Sum(f => (f.Num - f.NumBefore.Value));
            // Losses use the same subtraction, so the result is negative or zero: a count going
            // from 6 to 2 adds -4.
            decimal totalNumPK = query.Where(f => f.Num < f.NumBefore).Sum(f => (f.Num - f.NumBefore.Value));
            // 启用排序和页码参数
            query = query.OrderBy(param.Sorting).PageBy(param);
            // Sorting and paging are applied only after the count and both sums, so they reflect
            // all matching lines.
            var list = await AsyncExecuter.ToListAsync(query);
            // 所有的仓库
            var allRoomIds = list.Select(i => i.RoomId).Distinct().ToList();
            // Room names are loaded for the page's rooms only.
            var allRoomList = (await _storeRoomRepository.GetQueryableAsync()).Where(r => allRoomIds.Contains(r.Id)).ToList();
            // 批量查询所有的货位
            var allShelfIds = list.Select(i => i.ShelfId).Distinct().ToList();
            // Shelf names are loaded for the page's shelves only.
            var allShelfList = (await _storeRoomAreaRepository.GetQueryableAsync()).Where(s => allShelfIds.Contains(s.Id)).ToList();
            // 批量查询所有的产品
            var allProductIds = list.Select(i => i.ProductId).Distinct().ToList();
            // Products are loaded for the page's products only.
            var allProductList = (await _productRepository.GetQueryableAsync()).Where(p => allProductIds.Contains(p.Id)).ToList();
            // 转换为DTO
            var dtoList = list.Select(item =>
            {
                // Missing products leave the product fields null; the stored line name is then
                // kept.
                var theProduct = allProductList.FirstOrDefault(p => p.Id == item.ProductId);
                // Each line maps to a CheckStoreFormItemDto before enrichment.
                var itemDto = ObjectMapper.Map<StoreFormItemEntity, CheckStoreFormItemDto>(item);
                // Room name is matched on the line's RoomId.
                itemDto.RoomName = allRoomList.FirstOrDefault(r => r.Id == itemDto.RoomId)?.RoomName;
                // Shelf name is matched on the line's ShelfId.
                itemDto.ShelfName = allShelfList.FirstOrDefault(s => s.Id == itemDto.ShelfId)?.AreaName;
                // 备品备件信息
                itemDto.ProductCode = theProduct?.ProductCode;
                // Category id comes from the current product record.
                itemDto.CategoryId = theProduct?.CategoryId;
                // Category name comes from the current product record.
                itemDto.CategoryName = theProduct?.CategoryName;
                // Specification comes from the current product record.
                itemDto.SpecificationName = theProduct?.SpecificationName;
                // Images come from the current product record.
                itemDto.ProductImages = theProduct?.ProductImages;
                // Only when the product still exists does its current name replace the name stored
                // on the line.
                if (theProduct != null)
                {
                    // The current product name replaces the stored line name.
                    itemDto.ProductName = theProduct.ProductName;
                }
                // Form title, batch and operator come from the parent form loaded through
                // WithDetailsAsync and stay null if it was not loaded.
                itemDto.FormTitle = item.StoreForm?.Title;
                // Batch comes from the parent form.
                itemDto.FormBatch = item.StoreForm?.Batch;
                // Operator id comes from the parent form.
                itemDto.OperatorId = item.StoreForm?.OperatorId;
                // Operator name comes from the parent form.
                itemDto.OperatorName = item.StoreForm?.OperatorName;
                // Each enriched line DTO is returned.
                return itemDto;
            }).ToList();

            // The gain and loss sums travel with the page so a caller can show totals for all
            // matching lines, not only the visible ones.
            return new CheckStoreFormItemPagedResultDto<CheckStoreFormItemDto>(
                totalCount, dtoList
            )
            { TotalNumPY = totalNumPY, TotalNumPK = totalNumPK };
        }
    }
}
