/*
 * Lists in-stock SKUs (positive Num) that have a ProductionInDate, optionally narrowed by a
 * product keyword, a room and a date cutoff, sorted by that date ascending and returned one page
 * at a time. GetListAsync builds a single query on the SKU repository and counts the matches
 * before paging. MapAsync then turns the fetched page into DTOs and fills in room and shelf names.
 */
using Volo.Abp.Application.Dtos;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Jalrinix.SparePart.StoreRooms;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.Products.ProductSkus;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrinix.SparePart.Store;
using Jalrinix.SparePart.StoreRoomAreas;

namespace Jalrinix.SparePart.Products
{
    public class ExpiredProductAppService : SparePartAppService, IExpiredProductAppService
    {
        private readonly IDataFilter _dataFilter;

        //仓库房间号
        private readonly IRepository<StoreRoom, Guid> _storeRoomRepository;

        //房间号
        private readonly IRepository<StoreRoomArea, Guid> _storeRoomAreaRepository;

        //产品信息
        private readonly IRepository<StoreProductEntity, Guid> _productRepository;

        //SKU信息
        private readonly IRepository<ProductSku, Guid> _productSkuRepository;


        public ExpiredProductAppService(
            IDataFilter dataFilter,
            IRepository<StoreRoom, Guid> storeRoomRepository,
            IRepository<StoreRoomArea, Guid> storeRoomAreaRepository,
            IRepository<StoreProductEntity, Guid> productRepository,
            IRepository<ProductSku, Guid> productSkuRepository)
        {
            _dataFilter = dataFilter;
            _storeRoomRepository = storeRoomRepository;
            _storeRoomAreaRepository = storeRoomAreaRepository;
            _productRepository = productRepository;
            _productSkuRepository = productSkuRepository;
        }

        private async Task<List<ProductSkuDto>> MapAsync(List<ProductSku> skuList)
        {
            // All rooms and shelf areas are loaded once per call, so the per-SKU name lookups
            // below run in memory instead of querying once per item.
            var allRoomList = await _storeRoomRepository.GetListAsync();
            var allShelfList = await _storeRoomAreaRepository.GetListAsync();
            return skuList.Select(item =>
            {
                var skuDto = ObjectMapper.Map<ProductSku, ProductSkuDto>(item);
                // If no room matches RoomId, RoomName stays null.
                skuDto.RoomName = allRoomList.FirstOrDefault(r => r.Id == item.RoomId)?.RoomName;
                // A missing ShelfId gives an empty string, not null.
                skuDto.ShelfName = item.ShelfId == null ? "" : allShelfList.GetRoomAreaName(item.ShelfId.Value);
                return skuDto;
            }).ToList();
        }

        /* 有效期产品清单 */
        public async Task<PagedResultDto<ProductSkuDto>> GetListAsync(QueryExpiredProductDto param)
        {
            var queryable = await _productSkuRepository.GetQueryableAsync();
            // SKUs with zero or negative stock are left out.
            queryable = queryable.Where(k => k.Num > 0);
            queryable = queryable.Where(k => k.ProductionInDate != null);
            if (!param.Keyword.IsNullOrWhiteSpace())
            {
                // productids is not run here. It stays a query and is folded into the SKU filter
                // as a subquery.
                var productids = (await _productRepository.GetQueryableAsync()).Where(p => p.ProductName.Contains(param.Keyword) || p.ProductCode.Contains(param.Keyword)).Select(p => p.Id);
                queryable = queryable.Where(k => productids.Contains(k.ProductId));
            }

            // The room filter applies only when RoomId is given.
            queryable = queryable.WhereIf(param.RoomId != null, k => k.RoomId == param.RoomId);
            // Each cutoff sets only an upper bound, so past dates always match. For OneWeek, a
            // date five days ago and one six days ahead both pass. Any other ExpiredType adds no
            // date filter.
            if (param.ExpiredType == ExpiredTypeEnum.Today)
            {
                queryable = queryable.Where(k => k.ProductionInDate < DateTime.Now);
            }

            if (param.ExpiredType == ExpiredTypeEnum.OneWeek)
            {
                queryable = queryable.Where(k => k.ProductionInDate < DateTime.Now.AddDays(7));
            }

            if (param.ExpiredType == ExpiredTypeEnum.OneMonth)
            {
                queryable = queryable.Where(k => k.ProductionInDate < DateTime.Now.AddMonths(1));
            }

            queryable = queryable.OrderBy(k => k.ProductionInDate);

            // The count is taken before PageBy, so the total covers every filtered row, not just
            // this page.
            var totalCount = await AsyncExecuter.LongCountAsync(queryable);
            queryable = queryable.PageBy(param);
            var list = await AsyncExecuter.ToListAsync(queryable);
            // Only the rows of the current page are mapped.
            var dtoList = await MapAsync(list);
            return new PagedResultDto<ProductSkuDto>(totalCount, dtoList);
        }
    }
}
