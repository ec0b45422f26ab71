/*
 * Records stock-check forms for one storeroom and lists them back. CheckStoreAsync checks the
 * input and builds a numbered form with one item per counted line. It sets each matching stock
 * record's quantity to the counted number, or creates a record for a new line. It then recomputes
 * each product's room total in the warning records and writes an inventory entry for every total
 * that changed, saving all of it in one unit of work. The query methods filter, sort by a dynamic
 * string and page. They then fill in room, shelf and product details from full room and area lists
 * and a product lookup.
 */
using AutoMapper.Internal.Mappers;
using DataPipeline.Application.Contracts.OrgaizationUnits;
using DataPipeline.Application.Contracts.Users;
using Jalrinix.SparePart.Inventories;
using Jalrinix.SparePart.Products.ProductSkus;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.RequestProductForms;
using Jalrinix.SparePart.RequestProductForms.Dtos;
using Jalrinix.SparePart.SparePartOperateRecords;
using Jalrinix.SparePart.Store;
using Jalrinix.SparePart.StoreFroms;
using Jalrinix.SparePart.StoreRoomAreas;
using Jalrinix.SparePart.StoreRooms;
using Jalrinix.SparePart.StoreRoomWarnings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using SparePart.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection.Metadata.Ecma335;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Caching;
using Volo.Abp.Data;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Json;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Users;
using static System.Collections.Specialized.BitVector32;

namespace Jalrinix.SparePart.StoreForms
{
    /// <summary>
    /// 盘点单应用服务类
    /// </summary>
    [Authorize]
    public class CheckStoreAppService : SparePartAppService, ICheckStoreAppService
    {
        /// <summary>
        /// Used only to switch off the soft-delete filter while counting today's check forms, so
        /// deleted forms still use up a sequence number.
        /// </summary>
        private readonly IDataFilter _dataFilter;

        /// <summary>
        /// Resolves the operator, whose surname and name are joined into the form's OperatorName.
        /// </summary>
        private readonly IHdUserAppService _hdUserAppService;

        private readonly IHdOrganizationUnitLookupAppService _hdOrganizationUnitAppService;

        /// <summary>
        /// Used to confirm the target room exists and to look up room names when mapping.
        /// </summary>
        private readonly IRepository<StoreRoom, Guid> _storeRoomRepository;

        /// <summary>
        /// Full area list passed to GetRoomAreaName to resolve shelf names.
        /// </summary>
        private readonly IRepository<StoreRoomArea, Guid> _storeRoomAreaRepository;

        private readonly IRepository<StoreProductEntity, Guid> _productRepository;

        private readonly IRepository<StoreFormEntity, Guid> _storeFormRepository;

        /// <summary>
        /// Keyed by long, unlike the other entities; queried directly by the item listing with its
        /// form included.
        /// </summary>
        private readonly IRepository<StoreFormItemEntity, long> _storeFormItemRepository;

        /// <summary>
        /// Per-room, per-product stock rows; a check overwrites their Num with the counted
        /// quantity.
        /// </summary>
        private readonly IRepository<ProductSku, Guid> _productSkuRepository;

        /// <summary>
        /// Receives one CheckPlus or CheckMinus entry per product whose room total changed.
        /// </summary>
        private readonly IRepository<InventoryEntity, Guid> _inventoryEntityRepository;

        private readonly IRepository<RequestProductFormEntity, Guid> _requestFormRepository;

        private readonly IRepository<SparePartOperateRecord, Guid> _operateRecordRepository;

        /// <summary>
        /// Holds each product's running total in a room (CurrentNum) plus limits; the check keeps
        /// CurrentNum in line with the stock rows.
        /// </summary>
        private readonly IRepository<StoreRoomWarning, Guid> _storeRoomWarningRepository;

        public CheckStoreAppService(IDataFilter dataFilter, IHdUserAppService hdUserAppService, IHdOrganizationUnitLookupAppService hdOrganizationUnitAppService, IRepository<StoreRoom, Guid> storeRoomRepository, IRepository<StoreRoomArea, Guid> storeRoomAreaRepository, IRepository<StoreProductEntity, Guid> productRepository, IRepository<StoreFormEntity, Guid> storeFormRepository, IRepository<StoreFormItemEntity, long> storeFormItemRepository, IRepository<ProductSku, Guid> productSkuRepository, IRepository<InventoryEntity, Guid> inventoryEntityRepository, IRepository<RequestProductFormEntity, Guid> requestFormRepository, IRepository<SparePartOperateRecord, Guid> operateRecordRepository, IRepository<StoreRoomWarning, Guid> storeRoomWarningRepository)
        {
            _dataFilter = dataFilter;
            _hdUserAppService = hdUserAppService;
            _storeRoomRepository = storeRoomRepository;
            _storeRoomAreaRepository = storeRoomAreaRepository;
            _productRepository = productRepository;
            _storeFormRepository = storeFormRepository;
            _storeFormItemRepository = storeFormItemRepository;
            _productSkuRepository = productSkuRepository;
            _inventoryEntityRepository = inventoryEntityRepository;
            _requestFormRepository = requestFormRepository;
            _operateRecordRepository = operateRecordRepository;
            _hdOrganizationUnitAppService = hdOrganizationUnitAppService;
            _storeRoomWarningRepository = storeRoomWarningRepository;
        }

        #region List/GetModel

        /// <summary>
        /// Needs StoreFormItems already loaded on the entity. It maps the form and takes the form's
        /// room from its first item, so both RoomId and RoomName stay null when there are no items.
        /// It then fills each item's names and product details from every room and room area plus
        /// the products the items name.
        /// </summary>
        private async Task<StoreFormDto> MapStoreFormEntityAsync(StoreFormEntity storeFrom)
        {
            var allRoomList = await _storeRoomRepository.GetListAsync();
            var allShelfList = await _storeRoomAreaRepository.GetListAsync();
            var productIds = storeFrom.StoreFormItems.Select(i => i.ProductId);
            var products = await _productRepository.GetListAsync(x => productIds.Contains(x.Id));
            var storeFormDto = ObjectMapper.Map<StoreFormEntity, StoreFormDto>(storeFrom);
            storeFormDto.RoomId = storeFrom.StoreFormItems.FirstOrDefault()?.RoomId;
            storeFormDto.RoomName = allRoomList.FirstOrDefault(x => x.Id == storeFrom.StoreFormItems.FirstOrDefault()?.RoomId)?.RoomName;
           if(storeFormDto.RequestFormId != null)
            {
                // One extra query, made only when the form is tied to a request form.
                var form = await _requestFormRepository.FindAsync(x => x.Id == storeFormDto.RequestFormId.Value);
                storeFormDto.RequestForm = ObjectMapper.Map<RequestProductFormEntity, RequestFormDto>(form);
            }

            foreach (var storeFormItem in storeFormDto.StoreFormItems)
            {
                storeFormItem.RoomName = allRoomList.FirstOrDefault(x => x.Id == storeFormItem.RoomId)?.RoomName;
                // No shelf gives an empty string, not null; otherwise the name comes from the area
                // list.
                storeFormItem.ShelfName = storeFormItem.ShelfId == null ? "" : allShelfList.GetRoomAreaName(storeFormItem.ShelfId!.Value);
                // A RealNum of zero or less falls back to Num; e.g. RealNum 0 with Num 5 shows 5.
                storeFormItem.RealNum = (storeFormItem.RealNum > 0) ? storeFormItem.RealNum : storeFormItem.Num;
                var product = products.FirstOrDefault(x => x.Id == storeFormItem.ProductId);
                // An item whose product is no longer found keeps only what the object mapper
                // copied.
                if (product != null)
                {
                    storeFormItem.ProductCode = product.ProductCode;
                    storeFormItem.CategoryId = product.CategoryId;
                    storeFormItem.CategoryName = product.CategoryName;
                    storeFormItem.SpecificationName = product?.SpecificationName;
                    storeFormItem.ProductImages = product?.ProductImages;
                }
            }
            return storeFormDto;
        }

        /// <summary>
        /// Same enrichment as MapStoreFormEntityAsync, but rooms, areas and products are loaded
        /// once for the whole page. The request form is still fetched per form inside the loop.
        /// Each entity must have its items loaded.
        /// </summary>
        private async Task<List<StoreFormDto>> MapStoreFormEntityListAsync(List<StoreFormEntity> storeForms )
        {
            var allRoomList = await _storeRoomRepository.GetListAsync();
            var allShelfList = await _storeRoomAreaRepository.GetListAsync();
            // Deferred enumerable that may hold duplicate ids; it is only used inside the Contains
            // predicate of the next query.
            var productIds = storeForms.SelectMany(s => s.StoreFormItems.Select(i => i.ProductId));
            var products = await _productRepository.GetListAsync(x => productIds.Contains(x.Id));
            var result = new List<StoreFormDto>();

            foreach (var storeFrom in storeForms)
            {
                var storeFormDto = ObjectMapper.Map<StoreFormEntity, StoreFormDto>(storeFrom);
                storeFormDto.RoomId = storeFrom.StoreFormItems.FirstOrDefault()?.RoomId;
                storeFormDto.RoomName = allRoomList.FirstOrDefault(x => x.Id == storeFrom.StoreFormItems.FirstOrDefault()?.RoomId)?.RoomName;
                if (storeFormDto.RequestFormId != null)
                {
                    var form = await _requestFormRepository.FindAsync(x => x.Id == storeFormDto.RequestFormId.Value);
                    storeFormDto.RequestForm = ObjectMapper.Map<RequestProductFormEntity, RequestFormDto>(form);
                }

                foreach (var storeFormItem in storeFormDto.StoreFormItems)
                {
                    storeFormItem.RoomName = allRoomList.FirstOrDefault(x => x.Id == storeFormItem.RoomId)?.RoomName;
                    storeFormItem.ShelfName = storeFormItem.ShelfId == null ? "" : allShelfList.GetRoomAreaName(storeFormItem.ShelfId!.Value);
                    storeFormItem.RealNum = (storeFormItem.RealNum > 0) ? storeFormItem.RealNum : storeFormItem.Num;
                    var product = products.FirstOrDefault(x => x.Id == storeFormItem.ProductId);
                    if (product != null)
                    {
                        storeFormItem.ProductCode = product.ProductCode;
                        storeFormItem.CategoryId = product.CategoryId;
                        storeFormItem.CategoryName = product.CategoryName;
                        storeFormItem.SpecificationName = product?.SpecificationName;
                        storeFormItem.ProductImages = product?.ProductImages;
                    }
                }


                result.Add(storeFormDto);
            }

            return result;
        }
        #endregion

        #region CheckStore


        /// <summary>
        /// 新增盘点单
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        /// <exception cref="UserFriendlyException"></exception>
        /// <exception cref="Exception"></exception>
        public async Task<Guid> CheckStoreAsync(CreateCheckStoreFormDto input)
        {
            #region --数据验证--
            // A null or empty item list is rejected before anything is read or written.
            if (input.Items == null || input.Items.Count < 1)
            {
                throw new UserFriendlyException("无盘点的备品备件明细数据！");
            }
            // A null ProductSkuId is allowed and leads to a new stock record; only an explicit
            // Guid.Empty is refused.
            if (input.Items.Any(i => i.ProductSkuId != null && i.ProductSkuId == Guid.Empty))
            {
                throw new UserFriendlyException("产品Id不能为Guid.Empty！");
            }
            #endregion

            #region --根据前端的出入库信息，创建表单单体及保存--

            //根据传来的编辑id获取原有数据
            var storeRoom = await _storeRoomRepository.FindAsync(input.RoomId);
            // A missing room raises a plain Exception rather than a UserFriendlyException.
            if (storeRoom == null)
            {
                throw new Exception($"仓库不存在[RoomId:{input.RoomId}]！");
            }

            //设置默认值，创建盘点单
            if (input.OperatorId == null)
            {
                // With no operator given, the calling user is recorded as the operator.
                input.OperatorId = CurrentUser.Id;
            }
            var user = await _hdUserAppService.FindByIdAsync(input.OperatorId.Value);
            //这里忽略了软删除的状态
            int totalNum = 0;
            // Counts every check form whose OperationTime falls on today's local date, deleted
            // ones included, and adds one to get today's sequence number.
            using (_dataFilter.Disable<ISoftDelete>())
            {
                totalNum = (await _storeFormRepository.GetQueryableAsync()).Where(m => m.OperationTime.Date == DateTime.Now.Date)
                   .Where(m => m.FormType == StoreFormOperateTypeEnum.CheckStore).Count() + 1;
            }
            
            // Title and Batch share the date and sequence padded to four digits; e.g. the 12th
            // form of a day gets "-0012" after the date in Title and "PD", date, "0012" in Batch.
            // Numbers above 9999 simply grow longer.
            var newStoreForm = new StoreFormEntity(GuidGenerator.Create())
            {
                TenantId= CurrentTenant.Id,
                Title= "盘点单" + DateTime.Now.ToString("yyyyMMdd") +"-"+ totalNum.ToString().PadLeft(4, '0'),
                Batch= "PD" + DateTime.Now.ToString("yyyyMMdd")+ totalNum.ToString().PadLeft(4, '0'),
                FormType =StoreFormOperateTypeEnum.CheckStore,
                OperatorId= user.Id,
                OperatorName= user.Surname + user.Name,
                OperationTime=DateTime.Now
            };

            // Products and existing stock rows are each loaded once here, so the per-item lambda
            // below does no database reads.
            var allProductIds = input.Items.Select(p => p.ProductId).Distinct();
            var allProducts =(await _productRepository.GetQueryableAsync()).Where(p => allProductIds.Contains(p.Id)).ToList();
            // Only stock rows in this room for these products are candidates, so a ProductSkuId
            // from another room finds no match and a new row is created.
            var allExistProductSkuList =( await _productSkuRepository.GetQueryableAsync()).Where(k => k.RoomId == storeRoom.Id && allProductIds.Contains(k.ProductId)).ToList();
            var addProductSkuList = new List<ProductSku>();

            // This lambda runs inside the ToList below. Its side effects, changing stock rows and
            // filling addProductSkuList, all happen there, before any insert or update is issued.
            newStoreForm.StoreFormItems = input.Items.Select(item =>
            {
                var product = allProducts.FirstOrDefault(p => p.Id == item.ProductId);
                if (product == null)
                {
                    throw new UserFriendlyException($"产品不存在：[ProductId:{item.ProductId}]。");
                }

                //验证产品库存记录是否已存在
                var productSku = allExistProductSkuList.FirstOrDefault(p => p.Id == item.ProductSkuId);
                // A null ProductSkuId matches no row, since every loaded Id is a non-null Guid, so
                // such items take the new-record branch.
                var isNewProductSku = false;
                if (productSku != null)
                {
                    isNewProductSku = false;
                    //需求中暂时不允许修改库存记录的产品
                    if (productSku.ProductId != item.ProductId)
                    {
                        throw new UserFriendlyException($"不允许更改当前库存记录的产品：ProductSkuId={productSku.Id},ProductId={item.ProductId},CurrentProductId={productSku.ProductId}。");
                    }
                    // The new count is set further down, once NumBefore has taken the one held before.
                }
                else
                {
                    //生成默认产品库存记录
                    isNewProductSku = true;
                    // A new record starts at Num 0, so the item's NumBefore becomes 0 and the
                    // whole count shows as a gain.
                    productSku = new ProductSku(GuidGenerator.Create())
                    {
                        TenantId = CurrentTenant.Id,
                        RoomId = input.RoomId,
                        ShelfId = item.ShelfId,
                        ProductId = item.ProductId,
                        ProductName = product.ProductName,
                        Unit = product.Unit,
                        FactoryId = product.FactoryId,
                        FactoryName = product.FactoryName,
                        SupplierId = product.SupplierId,
                        SupplierName = product.SupplierName,
                        Warranty = product.Warranty,
                        WarrantyType = product.WarrantyType,
                        Num = 0,
                        ProductionDate = item.ProductionDate?.Date
                    };
                }

                // NumBefore is read from the stock row here, before its Num is replaced below; the
                // later difference relies on that order.
                var newItem = new StoreFormItemEntity()
                {
                    TenantId = CurrentTenant.Id,
                    FormId = newStoreForm.Id,
                    RoomId = input.RoomId,
                    ShelfId = item.ShelfId,
                    ProductId = product.Id,
                    ProductSkuId = productSku?.Id,
                    ProductName = product.ProductName,
                    Unit = product.Unit,
                    FactoryId = product.FactoryId,
                    FactoryName = product.FactoryName,
                    SupplierId = product.SupplierId,
                    SupplierName = product.SupplierName,
                    Warranty = product.Warranty,
                    WarrantyType = product.WarrantyType,
                    Num = item.Num,
                    NumBefore=productSku!.Num,
                    ProductionDate = item.ProductionDate?.Date
                };
                // Expiry is computed from production date plus warranty: Year adds years, Month
                // adds months, any other type adds days. E.g. 18 with Month gives a date 18 months
                // later. The int cast drops any fraction of the warranty.
                if (newItem.ProductionInDate == null && newItem.ProductionDate != null)
                {
                    if (newItem.Warranty != null && newItem.WarrantyType != null)
                    {
                        if (newItem.WarrantyType == WarrantyTypeEnum.Year)
                        {
                            newItem.ProductionInDate = newItem.ProductionDate.Value.AddYears((int)newItem.Warranty.Value);
                        }else if(newItem.WarrantyType == WarrantyTypeEnum.Month)
                        {
                            newItem.ProductionInDate = newItem.ProductionDate.Value.AddMonths((int)newItem.Warranty.Value);
                        }
                        else
                        {
                            newItem.ProductionInDate = newItem.ProductionDate.Value.AddDays((int)newItem.Warranty.Value);
                        }
                    }
                }

                //更改库存记录
                productSku!.ProductionDate = newItem.ProductionDate;
                // The stock row takes the item's dates, shelf and count, so a check replaces the
                // held quantity rather than adjusting it.
                productSku!.ProductionInDate = newItem.ProductionInDate;
                productSku!.ShelfId = newItem.ShelfId;
                productSku!.Num = newItem.Num;
                // Existing rows need no queuing, since they are already in allExistProductSkuList
                // and updated in bulk below.
                if(isNewProductSku)
                {
                    addProductSkuList.Add(productSku);
                }
               


                return newItem;
            }).ToList()!;
            //保存表单及明细
            await _storeFormRepository.InsertAsync(newStoreForm);
            // Updates every loaded row for these products in the room, including rows that no item
            // referred to.
            await _productSkuRepository.UpdateManyAsync(allExistProductSkuList);
            await _productSkuRepository.InsertManyAsync(addProductSkuList);

            // Old and new rows combined give the full set used for each product's room total.
            var allProductSkus = allExistProductSkuList.Union(addProductSkuList).ToList();

            //更新仓库信息
            var storeWarnings = (await _storeRoomWarningRepository.GetQueryableAsync()).Where(w => w.RoomId == storeRoom.Id && allProductIds.Contains(w.ProductId));
            // storeWarnings above is a deferred query; it runs again for each product lookup below
            // and once more when passed to UpdateManyAsync.
            var newStoreWarnings = new List<StoreRoomWarning>();
            var inventoryList = new List<InventoryEntity>();
            foreach (var product in allProducts)
            {
                // The total sums every stock row of the product in this room, not only the counted
                // ones; e.g. rows at 3 and 5, with the first counted as 4, give 9.
                var newNum = allProductSkus.Where(p=>p.RoomId==storeRoom.Id && p.ProductId==product.Id).Sum(k => k.Num);

                var warning = storeWarnings.FirstOrDefault(w => w.ProductId == product.Id);
                decimal changeNum = decimal.Zero; 
                //更新仓库警戒单记录
                if (warning != null)
                {
                    //数量发生变化
                    changeNum = warning.CurrentNum - newNum;
                    // changeNum is the old total less the new one; e.g. CurrentNum 10 and newNum 7
                    // give 3, which becomes a CheckMinus entry of 3.
                    warning.CurrentNum = newNum;
                }
                else
                {
                    //新增仓库警戒单
                    changeNum = decimal.Zero - newNum;
                    // A product with no warning row is treated as having had zero. A nonzero total
                    // then yields a CheckPlus entry for the whole amount, and the new row starts
                    // with both limits at 0.
                    var newWarning = new StoreRoomWarning(GuidGenerator.Create())
                    {
                        TenantId = CurrentTenant.Id,
                        ProductId = product.Id,
                        ProductName = product.ProductName,
                        RoomId = storeRoom.Id,
                        CurrentNum = newNum,
                        MaxLimit = 0,
                        MinLimit = 0
                    };
                    newStoreWarnings.Add(newWarning);
                }
                
                //生成操作记录
                if (changeNum != 0)
                {
                    // changeNum is the stock before less the count, so a positive change is a shortage.
                    var operateType = (changeNum > 0) ? InventoryOperateTypeEnum.CheckMinus : InventoryOperateTypeEnum.CheckPlus;

                    // The entry stores the size of the change and takes the form's batch, operator
                    // and time, linking it to this check.
                    var inventory = new InventoryEntity(GuidGenerator.Create())
                    {
                        TenantId = CurrentTenant.Id,
                        Batch = newStoreForm.Batch,
                        IsAccounOf = false, //脚本来账
                        OperateType = operateType,
                        Num = Math.Abs(changeNum),
                        ProductId = product.Id,
                        ProductName = warning?.ProductName ?? product.ProductName,
                        OperatorId = newStoreForm.OperatorId,
                        OperatorName = newStoreForm.OperatorName,
                        OperationTime = newStoreForm.OperationTime,
                    };
                    inventoryList.Add(inventory);
                }
            }
            // Warnings, stock rows and inventory entries all go through the same unit of work as
            // the form.
            await _storeRoomWarningRepository.InsertManyAsync(newStoreWarnings);
            await _storeRoomWarningRepository.UpdateManyAsync(storeWarnings);
            await _inventoryEntityRepository.InsertManyAsync(inventoryList);
            // Changes are written here, before the new form's Id is returned.
            await CurrentUnitOfWork!.SaveChangesAsync();
            return newStoreForm.Id;
            #endregion
        }

        /// <summary>
        /// 查询盘点单详情（含主表和明细）
        /// </summary>
        /// <param name="checkStoreFormId"></param>
        /// <returns></returns>
        public async Task<StoreFormDto> GetCheckStoreFormAsync(Guid checkStoreFormId)
        {
            // GetAsync throws when no form has this Id; the form type is not checked.
            var entity = await _storeFormRepository.GetAsync(checkStoreFormId);
            // Items must be loaded before mapping, because the mapper reads StoreFormItems from
            // the entity.
            await _storeFormRepository.EnsureCollectionLoadedAsync(entity, t => t.StoreFormItems);
            return await MapStoreFormEntityAsync(entity);
        }

        /// <summary>
        /// 分页查询盘点单列表
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<StoreFormDto>> GetCheckStoreFormListAsync(QueryInStoreFormDto param)
        {
            #region --数据验证/默认值--
            if (param.Sorting.IsNullOrWhiteSpace())
            {
                // Default order when the caller gives none: newest first.
                param.Sorting = "CreationTime DESC";
            }

            #endregion


            // Items are included so that the keyword filter and the mapper can use them.
            var query = await _storeFormRepository.WithDetailsAsync(f => f.StoreFormItems);
            //盘点类型
            query = query.Where(f => f.FormType == StoreFormOperateTypeEnum.CheckStore);
            #region

            if (!param.Keyword.IsNullOrWhiteSpace())
            {
                // productIdQuery stays an IQueryable, so it becomes a subquery. A form matches
                // when its batch contains the keyword or any of its items has a product whose name
                // or code contains it.
                var productIdQuery = (await _productRepository.GetQueryableAsync()).Where(p => p.ProductName.Contains(param.Keyword) || p.ProductCode.Contains(param.Keyword)).Select(p => p.Id);
                query = query.Where(f => f.Batch.Contains(param.Keyword) || f.StoreFormItems.Any(i => productIdQuery.Contains(i.ProductId)));
            }

            // EndDate is inclusive of its whole day: the bound is midnight of the next day,
            // compared with less-than.
            query = query.WhereIf(param.StartDate != null, f => f.CreationTime >= param.StartDate!.Value.Date)
               .WhereIf(param.EndDate != null, f => f.CreationTime < param.EndDate!.Value.Date.AddDays(1));
            #endregion
            // Sorting is a text expression parsed by System.Linq.Dynamic.Core, such as
            // "CreationTime DESC".
            query = query.OrderBy(param.Sorting);

            // The total is counted after filtering and before paging, so it covers every page.
            var totalCount = await AsyncExecuter.LongCountAsync(query);
            // PageBy applies the skip count and page size carried by param.
            query = query.PageBy(param);
            var storeRoomForms = await AsyncExecuter.ToListAsync(query);

            var result = new PagedResultDto<StoreFormDto>()
            {
                TotalCount = totalCount,
                Items = await MapStoreFormEntityListAsync(storeRoomForms)
            };
            return result;

        }

        /// <summary>
        /// 分页查询盘点明细
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public async Task<CheckStoreFormItemPagedResultDto<CheckStoreFormItemDto>> GetCheckStoreFormItemListAsync(QueryCheckStoreFormItemDto param)
        {
            #region --数据验证/默认值--
            if (param.Sorting.IsNullOrWhiteSpace())
            {
                // Default order when the caller gives none: newest first.
                param.Sorting = "CreationTime DESC";
            }

            #endregion
            // The parent form is included for the FormType filter and for the title, batch and
            // operator copied onto each row.
            var query = await _storeFormItemRepository.WithDetailsAsync(i => i.StoreForm);
            // CheckStoreType Plus keeps items counted above NumBefore and Minus keeps those below;
            // any other value adds no filter.
            query = query.Where(c => c.StoreForm.FormType == StoreFormOperateTypeEnum.CheckStore)
                .WhereIf(param.RoomId != null, i => i.RoomId == param.RoomId)
                .WhereIf(param.ShelfId != null, i => i.ShelfId == param.ShelfId)
                .WhereIf(param.ProductId != null, i => i.ProductId == param.ProductId)
                .WhereIf(!param.Keyword.IsNullOrWhiteSpace(), i => i.ProductName.Contains(param.Keyword!))
                .WhereIf(param.StartDate != null, f => f.CreationTime >= param.StartDate!.Value.Date)
                .WhereIf(param.EndDate != null, f => f.CreationTime < param.EndDate!.Value.Date.AddDays(1))
                 .WhereIf(param.CheckStoreType == CheckStoreTypeEnum.Plus, f => f.Num > f.NumBefore)
                 .WhereIf(param.CheckStoreType==CheckStoreTypeEnum.Minus, f => f.Num < f.NumBefore);

            query = query.OrderBy(param.Sorting);
            var totalCount = await AsyncExecuter.LongCountAsync(query);

            // Both totals use the filtered query before paging, so they cover all pages. They run
            // synchronously and give 0 when nothing matches. PY sums gains and PK sums losses as
            // negative numbers. E.g. items 5→8 and 6→2 give PY 3 and PK -4. With the Plus filter,
            // PK is 0.
            var totalNumPY = query.Where(f => f.Num > f.NumBefore).Sum(f => f.Num - f.NumBefore).GetValueOrDefault();
            var totalNumPK = query.Where(f => f.Num < f.NumBefore).Sum(f => f.Num - f.NumBefore).GetValueOrDefault();

            query = query.PageBy(param);

            // Only the current page is loaded; product lookups below are limited to its product
            // ids.
            var data = await AsyncExecuter.ToListAsync(query);

            // Every room and area is loaded to resolve names for this page.
            var allRoomList = await _storeRoomRepository.GetListAsync();
            var allShelfList = await _storeRoomAreaRepository.GetListAsync();
            var allProductIds = data.Select(i => i.ProductId).Distinct().ToList();
            var allProductList = (await _productRepository.GetQueryableAsync()).Where(p => allProductIds.Contains(p.Id)).ToList();

            var items = data.Select(item =>
            {
                //产品信息
                var product = allProductList.FirstOrDefault(p => p.Id == item.ProductId);
                var itemDto = ObjectMapper.Map<StoreFormItemEntity, CheckStoreFormItemDto>(item);
                itemDto.RoomName = allRoomList.FirstOrDefault(r => r.Id == itemDto.RoomId)?.RoomName;
                // No shelf gives an empty string; otherwise the name comes from the area list.
                itemDto.ShelfName = itemDto.ShelfId == null ? "" : allShelfList.GetRoomAreaName(itemDto.ShelfId!.Value);
                itemDto.ProductCode = product?.ProductCode;
                itemDto.CategoryId = product?.CategoryId ?? null;
                itemDto.CategoryName = product?.CategoryName;
                itemDto.SpecificationName = product?.SpecificationName;
                itemDto.ProductImages = product?.ProductImages;
                // Form fields are read null-safely and come back null when the form was not
                // loaded.
                itemDto.FormTitle =item.StoreForm?.Title;
                itemDto.FormBatch = item.StoreForm?.Batch;
                itemDto.OperatorId = item.StoreForm?.OperatorId;
                itemDto.OperatorName = item.StoreForm?.OperatorName;
                return itemDto;
            }).ToList();

            // Returns the count and page items, plus the gain and loss totals taken over all
            // pages.
            return new CheckStoreFormItemPagedResultDto<CheckStoreFormItemDto>(totalCount, items)
            {
                TotalNumPY = totalNumPY,
                TotalNumPK = totalNumPK
            };
        }
        #endregion
    }
}
