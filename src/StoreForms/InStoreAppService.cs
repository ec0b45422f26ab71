/*
 * Handles in-store (goods receipt) forms: it reads one form or a filtered, paged list, and it
 * turns WMS import requests into in-store forms. A single read loads the form with its items and
 * passes it to MapStoreFormEntityAsync. A list read builds one query, counts it, pages it and maps
 * the page with MapStoreFormEntityListAsync. Both mappers add room, shelf, product and
 * request-form details to the DTOs. The list result is also written to FormCaches, and the WMS
 * import resolves room, product and shelf codes to ids before handing the form to InStoreAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using DataPipeline.Application.Contracts.OrgaizationUnits;
using DataPipeline.Application.Contracts.Users;
using Jalrinix.SparePart.InStoreAndOutStores;
using Jalrinix.SparePart.Inventories;
using Jalrinix.SparePart.Products;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.RequestProductForms;
using Jalrinix.SparePart.RequestProductForms.Dtos;
using Jalrinix.SparePart.Store;
using Jalrinix.SparePart.StoreForms;
using Jalrinix.SparePart.StoreFroms;
using Jalrinix.SparePart.StoreRooms;
using Jalrinix.SparePart.StoreRoomWarnings;
using Jalrinix.SparePart.SparePartOperateRecords;
using Jalrinix.SparePart.Products.ProductSkus;
using Jalrinix.SparePart.StoreRoomAreas;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using SparePart.Core;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Auditing;
using Volo.Abp.Caching;
using Volo.Abp.Data;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Threading;
using Volo.Abp.Users;

namespace Jalrinix.SparePart.StoreForms
{


    [Authorize]
    public partial class InStoreAppService : SparePartAppService, IInStoreAppService
    {

        private readonly IDataFilter _dataFilter;
        private readonly IRepository<StoreRoom, Guid> _storeRoomRepository;
        private readonly IRepository<StoreRoomArea, Guid> _storeRoomAreaRepository;
        private readonly IRepository<StoreFormEntity, Guid> _storeFormRepository;
        private readonly IRepository<StoreProductEntity, Guid> _productRepository;
        private readonly IRepository<ProductSku, Guid> _productSkuRepository;
        private readonly IRepository<StoreRoomWarning, Guid> _storeRoomWarningRepository;
        private readonly IRepository<InventoryEntity, Guid> _inventoryEntityRepository;
        private readonly IRepository<RequestProductFormEntity, Guid> _requestFormRepository;
        private readonly IRepository<SparePartOperateRecord, Guid> _operateRecordRepository;
        private readonly IHdUserAppService _hdUserAppService;
        private readonly IHdOrganizationUnitLookupAppService _hdOrganizationUnitAppService;

        private readonly IDistributedEventBus _distributedEventBus;


        /// <summary>
        /// Holds paged list results keyed by the query's GetKey value; GetInStoreFormListAsync
        /// writes each entry with a five-minute absolute expiry.
        /// </summary>
        protected IDistributedCache<StoreFormDtoCache> FormCaches { get; }

        public InStoreAppService(IDataFilter dataFilter, IDistributedCache<StoreFormDtoCache> distributedCache, IRepository<StoreRoom, Guid> storeRoomRepository, IRepository<StoreRoomArea, Guid> storeRoomAreaRepository, IRepository<StoreFormEntity, Guid> storeFormRepository, IRepository<StoreProductEntity, Guid> productRepository, IRepository<ProductSku, Guid> productSkuRepository, IRepository<StoreRoomWarning, Guid> storeRoomWarningRepository, IRepository<InventoryEntity, Guid> inventoryEntityRepository, IRepository<RequestProductFormEntity, Guid> requestFormRepository, IRepository<SparePartOperateRecord, Guid> operateRecordRepository, IHdUserAppService hdUserAppService, IHdOrganizationUnitLookupAppService hdOrganizationUnitAppService, IDistributedEventBus distributedEventBus)
        {
            _dataFilter = dataFilter;
            FormCaches = distributedCache;
            _storeRoomRepository = storeRoomRepository;
            _storeRoomAreaRepository = storeRoomAreaRepository;
            _storeFormRepository = storeFormRepository;
            _productRepository = productRepository;
            _productSkuRepository = productSkuRepository;
            _storeRoomWarningRepository = storeRoomWarningRepository;
            _inventoryEntityRepository = inventoryEntityRepository;
            _requestFormRepository = requestFormRepository;
            _operateRecordRepository = operateRecordRepository;
            _hdUserAppService = hdUserAppService;
            _hdOrganizationUnitAppService = hdOrganizationUnitAppService;
            _distributedEventBus = distributedEventBus;
        }

        /// <summary>
        /// Builds the DTO for one form and expects StoreFormItems to be already loaded, as
        /// GetInStoreFormAsync ensures. It loads every room and shelf, plus only the products
        /// referenced by the items, so names can be resolved in memory.
        /// </summary>
        private async Task<StoreFormDto> MapStoreFormEntityAsync(StoreFormEntity storeFrom)
        {
            var allRoomList = await _storeRoomRepository.GetListAsync();
            var allShelfList = await _storeRoomAreaRepository.GetListAsync();
            var productIds = storeFrom.StoreFormItems.Select(i => i.ProductId);
            var products = await _productRepository.GetListAsync(x => productIds.Contains(x.Id));
            var storeFormDto = ObjectMapper.Map<StoreFormEntity, StoreFormDto>(storeFrom);
            // The form-level room comes from the first item only; a form with no items gets a null
            // RoomId and RoomName.
            storeFormDto.RoomId = storeFrom.StoreFormItems.FirstOrDefault()?.RoomId;
            storeFormDto.RoomName = allRoomList.FirstOrDefault(x => x.Id == storeFrom.StoreFormItems.FirstOrDefault()?.RoomId)?.RoomName;
            // The request form is fetched only when the form references one; FindAsync gives null
            // if no row has that id.
            if (storeFormDto.RequestFormId != null)
            {
                var requestForm = await _requestFormRepository.FindAsync(x => x.Id == storeFormDto.RequestFormId.Value);
                storeFormDto.RequestForm = ObjectMapper.Map<RequestProductFormEntity, RequestFormDto>(requestForm);
            }


            foreach (var storeFormItem in storeFormDto.StoreFormItems)
            {
                storeFormItem.RoomName =
                    allRoomList.FirstOrDefault(x => x.Id == storeFormItem.RoomId)?.RoomName;
                // Items without a shelf get an empty string rather than null for ShelfName.
                storeFormItem.ShelfName = storeFormItem.ShelfId == null ? "" : allShelfList.GetRoomAreaName(storeFormItem.ShelfId.Value);
                // A zero or negative RealNum falls back to Num, for example RealNum 0 and Num 5
                // shows 5, while RealNum 3 stays 3.
                storeFormItem.RealNum = storeFormItem.RealNum > 0 ? storeFormItem.RealNum : storeFormItem.Num;
                var product = products.FirstOrDefault(x => x.Id == storeFormItem.ProductId);
                // If the product is not found, the product fields keep whatever the mapper
                // produced.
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
        /// Does the same enrichment as MapStoreFormEntityAsync for many forms. Rooms, shelves and
        /// products are loaded once for the whole list, but each form that has a RequestFormId
        /// still costs its own request-form lookup inside the loop.
        /// </summary>
        private async Task<List<StoreFormDto>> MapStoreFormEntityListAsync(List<StoreFormEntity> storeForms)
        {
            var allRoomList = await _storeRoomRepository.GetListAsync();
            var allShelfList = await _storeRoomAreaRepository.GetListAsync();

            // Collects product ids from every item of every form; duplicates are harmless because
            // they only feed the Contains filter.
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
                    var requestForm = await _requestFormRepository.FindAsync(x => x.Id == storeFormDto.RequestFormId.Value);
                    storeFormDto.RequestForm = ObjectMapper.Map<RequestProductFormEntity, RequestFormDto>(requestForm);
                }


                foreach (var storeFormItem in storeFormDto.StoreFormItems)
                {
                    storeFormItem.RoomName =
                        allRoomList.FirstOrDefault(x => x.Id == storeFormItem.RoomId)?.RoomName;
                    storeFormItem.ShelfName = storeFormItem.ShelfId == null ? "" : allShelfList.GetRoomAreaName(storeFormItem.ShelfId.Value);
                    storeFormItem.RealNum = storeFormItem.RealNum > 0 ? storeFormItem.RealNum : storeFormItem.Num;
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


        public async Task<StoreFormDto> GetInStoreFormAsync(Guid inStoreFormId)
        {
            // GetAsync throws when no form has this id, so the mapper never receives null.
            var entity = await _storeFormRepository.GetAsync(inStoreFormId);
            // Items are loaded explicitly because the mapper reads StoreFormItems to set room and
            // product details.
            await _storeFormRepository.EnsureCollectionLoadedAsync(entity, t => t.StoreFormItems);

            return await MapStoreFormEntityAsync(entity);
        }

        /// <summary>
        /// 入库记录列表
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<StoreFormDto>> GetInStoreFormListAsync(QueryInStoreFormDto param)
        {
            // When no sort is given, the newest forms come first.
            if (param.Sorting.IsNullOrWhiteSpace())
            {
                param.Sorting = "CreationTime DESC";
            }

            var query = await _storeFormRepository.WithDetailsAsync(f => f.StoreFormItems);

            // Only in-store, opening-balance and product-binding forms count as receipt records;
            // the enum values are compared as ints.
            query = query.Where(f => (int)f.FormType == (int)FormTypeEnum.InStore || (int)f.FormType == (int)FormTypeEnum.OpeningBalance || (int)f.FormType == (int)FormTypeEnum.ProductBinding);

            #region filter

            if (!param.Keyword.IsNullOrWhiteSpace())
            {
                // The product id query stays an unexecuted IQueryable, so it is composed into the
                // form query rather than loaded into memory. A form matches the keyword if its
                // batch contains it or any of its items points to a product whose name or code
                // contains it.
                var productIdQuery = (await _productRepository.GetQueryableAsync())
                    .Where(p =>
                        p.ProductName.Contains(param.Keyword) || p.ProductCode.Contains(param.Keyword)
                        ).Select(p => p.Id);
                query = query.Where(f =>
                    f.Batch.Contains(param.Keyword) ||
                    f.StoreFormItems.Any(i => productIdQuery.Contains(i.ProductId)));
            }
            // The start bound is inclusive from midnight of the start date.
            query = query.WhereIf(param.StartDate.HasValue, f => f.CreationTime >= param.StartDate.Value.Date);
            // The end bound is exclusive at the next midnight, so a time of 15:30 on the end date
            // still includes every form from that whole day.
            query = query.WhereIf(param.EndDate.HasValue, f => f.CreationTime < param.EndDate.Value.Date.AddDays(1));
            // A form matches a room if at least one of its items is in that room.
            if (param.RoomId.HasValue)
            {
                query = query.Where(x => x.StoreFormItems.Any(i => i.RoomId == param.RoomId));
            }
            #endregion

            // The count runs before paging, so the total covers all matching forms, not just the
            // current page.
            var totalCount = await AsyncExecuter.LongCountAsync(query);

            // Sorting is a string such as "CreationTime DESC", applied through
            // System.Linq.Dynamic.Core; PageBy then applies the skip and page size from param.
            query = query.OrderBy(param.Sorting).PageBy(param);

            var storeForms = await AsyncExecuter.ToListAsync(query);
            var listDto = await MapStoreFormEntityListAsync(storeForms);

            // 设置缓存
            var key = param.GetKey();
            // Stores the mapped page together with the unpaged total. The entry expires five
            // minutes after it is written, whether or not it is read.
            await FormCaches.SetAsync(key, new StoreFormDtoCache()
            {
                Items = listDto,
                TotalCount = totalCount
            },
             options: new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(5) });
            return new PagedResultDto<StoreFormDto>(totalCount, listDto);
        }

        /// <summary>
        /// Creates an in-store form from WMS data that refers to rooms, products and shelves by
        /// code instead of by id.
        /// </summary>
        public async Task InStoreFromWmsAsync(ImportInStoreFormDto input)
        {
            // An empty or missing item list is rejected before any lookup runs.
            if (input.Items == null || input.Items.Count == 0)
                throw new UserFriendlyException("入库的产品明细不能为空！");

            // Every item must carry a product code, because each one is resolved to a product id
            // below.
            if (input.Items.Any(p => p.ProductCode.IsNullOrWhiteSpace()))
                throw new UserFriendlyException("产品编码不能为空！");


            // The room code must match an existing room, otherwise the import stops with a message
            // naming the code.
            var storeRoom = await _storeRoomRepository.FindAsync(r => r.RoomCode == input.RoomCode)
                           ?? throw new UserFriendlyException("编号[" + input.RoomCode + "]的仓库不存在！");

            //查询产品信息
            var allProductCodes = input.Items.Select(p => p.ProductCode)
                       .Where(c => !c.IsNullOrWhiteSpace()).Distinct().ToList();
            // Products are loaded in one query for all distinct codes and then matched per item in
            // memory.
            var allProductList = (await _productRepository.GetQueryableAsync())
                .Where(p => allProductCodes.Contains(p.ProductCode)).ToList();

            //查询货位信息
            var allAreaCodes = input.Items.Select(p => p.ShelfCode)
                    .Where(c => !c.IsNullOrWhiteSpace()).Distinct().ToList();
            // Shelves are loaded the same way; blank shelf codes are dropped before the query.
            var allAreaList = (await _storeRoomAreaRepository.GetQueryableAsync())
                            .Where(a => allAreaCodes.Contains(a.AreaCode)).ToList();

            //转换入库明细
            var allItemList = input.Items.Select(item =>
           {
               // Matching here ignores case. One unknown product code throws for the whole import,
               // and because ToList runs this selection before InStoreAsync, nothing is stored in
               // that case.
               var product = allProductList.FirstOrDefault(p => item.ProductCode.Equals(p.ProductCode, StringComparison.OrdinalIgnoreCase))
                             ?? throw new UserFriendlyException("编号[" + item.ProductCode + "]的产品不存在！");
               // A shelf is optional: a blank or unmatched shelf code gives a null ShelfId instead
               // of an error.
               var area = allAreaList.FirstOrDefault(a => string.Equals(item.ShelfCode, a.AreaCode, StringComparison.OrdinalIgnoreCase));
               return new InStoreFormItemDto()
               {
                   ProductId = product.Id,
                   ShelfId = area?.Id,
                   Num = item.Num,
                   ProductionDate=item.ProductionDate
               };
           }).ToList();

            //入库
            var inStoreFormDto = new CreateInStoreFormDto()
            {
                RoomId = storeRoom.Id,
                StoreFormRemark = "WMS入库",
                FormType = (int)FormTypeEnum.InStore,
                Items = allItemList
            };
            // The form is created as an in-store type for the resolved room, and its remark
            // records that it came from WMS.
            await InStoreAsync(inStoreFormDto);
        }
    }
}
