/*
 * Returns a paged list of stock SKUs whose production-in date falls before a cutoff picked by
 * expiry category, with room and shelf names filled in. GetListAsync builds one query over SKUs
 * that have stock and a date. It can narrow that query by product keyword and by room. It then
 * counts the matches, takes one page, loads the rooms and shelf areas for that page's rows in two
 * batch queries, and maps each SKU to a DTO. The SKU, product, room and area repositories all come
 * in through constructor injection.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DataPipeline.Application.Contracts.OrgaizationUnits;
using DataPipeline.Application.Contracts.Users;
using Jalrinix.SparePart;
using Jalrinix.SparePart.Store.SparePart.InventoryEntitys.View;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Content;
using Volo.Abp.Data;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using SparePart.Core;
using Volo.Abp.Authorization.Permissions;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Http.Features;
using Jalrinix.Coder;

namespace Jalrinix.SparePart.Store
{
    /// <summary>
    /// 过期商品
    /// </summary>
    public class ExpiredProductAppService : SparePartAppService, IExpiredProductAppService
    {
        private readonly IDataFilter _dataFilter;
        private readonly IHdUserAppService _hdUserAppService;
        private readonly IHdOrganizationUnitLookupAppService _hdOrganizationUnitAppService;

        /// <summary>
        /// 仓位
        /// </summary>
        private readonly IRepository<StoreRoom, Guid> _storeRoomRepository;
        private readonly IRepository<StoreRoomArea, Guid> _storeRoomAreaRepository;
        /// <summary>
        /// 产品
        /// </summary>
        private readonly IRepository<StoreProductEntity, Guid> _productRepository;
        /// <summary>
        /// 出库单
        /// </summary>
        private readonly IRepository<StoreFormEntity, Guid> _storeFormRepository;
        private readonly IRepository<StoreFormItemEntity, long> _storeFormItemRepository;
        private readonly IRepository<ProductSku, Guid> _productSkuRepository;
        private readonly IRepository<InventoryEntity, Guid> _inventoryEntityRepository;
        /// <summary>
        /// 入库单&出库单（根据类型区分）
        /// </summary>
        private readonly IRepository<RequestProductFormEntity, Guid> _requestFormRepository;
        private readonly IRepository<RequestProductFormItemEntity, long> _requestFormItemRepository;
        private readonly IRepository<SparePartOperateRecord, Guid> _operateRecordRepository;
        private readonly IRepository<StoreRoomWarning, Guid> _storeRoomWarningRepository;
        public ExpiredProductAppService(IDataFilter dataFilter,
            IHdUserAppService hdUserAppService,
            IHdOrganizationUnitLookupAppService hdOrganizationUnitAppService
            , IRepository<StoreRoom, Guid> storeRoomRepository
            , IRepository<StoreRoomArea, Guid> storeRoomAreaRepository
            , IRepository<StoreProductEntity, Guid> productRepository
            , IRepository<StoreFormEntity, Guid> storeFormRepository
            , IRepository<StoreFormItemEntity, long> storeFormItemRepository
            , IRepository<ProductSku, Guid> productSkuRepository
            , IRepository<InventoryEntity, Guid> inventoryEntityRepository
            , IRepository<RequestProductFormEntity, Guid> requestFormRepository
            , IRepository<RequestProductFormItemEntity, long> requestFormItemRepository
            , IRepository<SparePartOperateRecord, Guid> operateRecordRepository
            , IRepository<StoreRoomWarning, Guid> storeRoomWarningRepository)
        {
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
            _requestFormItemRepository = requestFormItemRepository;
            _operateRecordRepository = operateRecordRepository;
            _storeRoomWarningRepository = storeRoomWarningRepository;
        }
        /// <summary>
        /// 分页查询过期商品
        /// </summary>
        public async Task<PagedResultDto<ProductSkuDto>> GetListAsync(QueryExpiredProductDto param)
        {

            var query = await _productSkuRepository.GetQueryableAsync();
            // Rows with no remaining quantity are never listed, even if they are past their date.
            query = query.Where(k => k.Num > 0);
            // A null date can't be compared against the cutoffs below, so such rows are dropped
            // before filtering and sorting.
            query = query.Where(k => k.ProductionInDate != null);
            if (!string.IsNullOrWhiteSpace(param.Keyword))
            {
                // This stays an unexecuted query, so the filter on the next line is composed into
                // the SKU query instead of loading product ids first. A keyword matches any part
                // of the product name or the product code.
                var productids = (await _productRepository.GetQueryableAsync()).Where(p => (p.ProductName.Contains(param.Keyword) || p.ProductCode.Contains(param.Keyword))).Select(p => p.Id);
                query = query.Where(k => productids.Contains(k.ProductId));
            }
            // A null RoomId applies no room filter, so all rooms are searched.
            query = query.WhereIf(param.RoomId != null, k => k.RoomId == param.RoomId);
            // The three cutoffs overlap rather than form bands: each one includes everything an
            // earlier, stricter one matches. Any other ExpiredType value applies no date cutoff.
            if (param.ExpiredType == ExpiredTypeEnum.Expired)
            {
                query = query.Where(k => k.ProductionInDate < DateTime.Now);
            }
            if (param.ExpiredType == ExpiredTypeEnum.WillExpired)
            {
                // This also matches items that have already expired. An item dated three days
                // ahead matches here and under MayExpired, but not under Expired.
                query = query.Where(k => k.ProductionInDate < DateTime.Now.AddDays(7));
            }
            if (param.ExpiredType == ExpiredTypeEnum.MayExpired)
            {
                // AddMonths is a calendar month, so the window length depends on the current
                // month.
                query = query.Where(k => k.ProductionInDate < DateTime.Now.AddMonths(1));
            }
            // Soonest-expiring rows come first. Ordering before PageBy also keeps page boundaries
            // consistent between requests.
            query = query.OrderBy(k => k.ProductionInDate);

            // The count runs before paging, so the total reflects every match, not just this page.
            var queryCount = await AsyncExecuter.LongCountAsync(query);
            query = query.PageBy(param);

            var productSkuList = await AsyncExecuter.ToListAsync(query);
            // Only the rooms of the current page are looked up, which keeps the lookup small
            // whatever the total count.
            var allRoomIds = productSkuList.Select(c => c.RoomId).Distinct().ToList();
            var allRoomList = (await _storeRoomRepository.GetQueryableAsync())
                .Where(r => allRoomIds.Contains(r.Id))
                .ToList();
            // Shelf is optional, so null shelf ids are dropped before the area lookup.
            var allShelfIds = productSkuList
                .Select(l => l.ShelfId)
                .Where(i => i.HasValue)
                .Distinct();
            var allShelfList = (await _storeRoomAreaRepository.GetQueryableAsync())
                .Where(s => allShelfIds.Contains(s.Id))
                .ToList();
            var productSkuDtoList = productSkuList.Select(item =>
            {
                var dto = ObjectMapper.Map<ProductSku, ProductSkuDto>(item);
                // A room id with no matching room leaves RoomName null instead of failing.
                dto.RoomName = allRoomList.FirstOrDefault(r => r.Id == item.RoomId)?.RoomName;
                // This reads ShelfId from the mapped DTO. A SKU with no shelf, or a shelf not
                // found, gets a null ShelfName.
                dto.ShelfName = allShelfList.FirstOrDefault(s => s.Id == dto.ShelfId)?.AreaName;
                return dto;
            }).ToList();
            // The total is the pre-paging count, so clients can compute the page count while this
            // response holds only one page of items.
            return new PagedResultDto<ProductSkuDto>(queryCount, productSkuDtoList);
        }

        
    }
}
