/*
 * Reads stock movement forms and turns them into DTOs that carry room, shelf, product and linked
 * request form details, and it also sums item quantities moved in and out for today or for each
 * month. GetAsync and GetListAsync load form entities (the list is filtered, counted, sorted and
 * paged) and pass them to two mapping helpers, which preload rooms, shelves and the products
 * involved before they fill each item. The statistics methods query forms with their items in a
 * time window, optionally limited to one room, and sum item Num in memory by form type.
 */
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.RequestProductForms;
using Jalrinix.SparePart.RequestProductForms.Dtos;
using Jalrinix.SparePart.Store;
using Jalrinix.SparePart.StoreFroms;
using Jalrinix.SparePart.StoreRooms;
using Jalrinix.SparePart.StoreRoomAreas;
using Jalrinix.Utility.Date;
using Microsoft.AspNetCore.Authorization;
using SparePart.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.StoreForms;

[Authorize]
public class StoreFormAppService : SparePartAppService, IStoreFormAppService
{
    /// <summary>
    /// Repositories are injected through the constructor and assigned only there, and the methods
    /// here only read from them.
    /// </summary>
    private readonly IRepository<StoreRoom, Guid> _storeRoomRepository;
    private readonly IRepository<StoreRoomArea, Guid> _storeRoomAreaRepository;
    private readonly IRepository<StoreFormEntity, Guid> _storeFormRepository;
    private readonly IRepository<StoreProductEntity, Guid> _productRepository;
    private readonly IRepository<StoreFormItemEntity, long> _storeFormItemRepository;
    private readonly IRepository<RequestProductFormEntity, Guid> _requestFormRepository;

    public StoreFormAppService(
        IRepository<StoreRoom, Guid> storeRoomRepository,
        IRepository<StoreRoomArea, Guid> storeRoomAreaRepository,
        IRepository<StoreFormEntity, Guid> storeFormRepository,
        IRepository<StoreProductEntity, Guid> productRepository,
        IRepository<StoreFormItemEntity, long> storeFormItemRepository,
        IRepository<RequestProductFormEntity, Guid> requestFormRepository)
    {
        _storeRoomRepository = storeRoomRepository;
        _storeRoomAreaRepository = storeRoomAreaRepository;
        _storeFormRepository = storeFormRepository;
        _productRepository = productRepository;
        _storeFormItemRepository = storeFormItemRepository;
        _requestFormRepository = requestFormRepository;
    }

    /// <summary>
    /// Builds one DTO, loading every room and shelf plus the products the items reference, then
    /// resolving names from those in-memory lists. The form-level RoomId and RoomName come from the
    /// first item, so a form with items in two rooms shows only the first, and a form with no items
    /// gets null for both.
    /// </summary>
    private async Task<StoreFormDto> MapStoreFormEntityAsync(StoreFormEntity storeFrom)
    {
        var allRoomList = await _storeRoomRepository.GetListAsync();
        var allShelfList = await _storeRoomAreaRepository.GetListAsync();
        // Duplicate product ids are harmless because they only feed a Contains test in the product
        // query.
        var productIds = storeFrom.StoreFormItems.Select(i => i.ProductId);
        var products = await _productRepository.GetListAsync(x => productIds.Contains(x.Id));

        var storeFormDto = ObjectMapper.Map<StoreFormEntity, StoreFormDto>(storeFrom);
        storeFormDto.RoomId = storeFrom.StoreFormItems.FirstOrDefault()?.RoomId;
        storeFormDto.RoomName = allRoomList.FirstOrDefault(x => x.Id == storeFrom.StoreFormItems.FirstOrDefault()?.RoomId)?.RoomName;
        // The linked request form costs an extra query and only runs when the form points at one.
        if (storeFormDto.RequestFormId != null)
        {
            var request = await _requestFormRepository.FindAsync(x => x.Id == storeFormDto.RequestFormId.Value);
            storeFormDto.RequestForm = ObjectMapper.Map<RequestProductFormEntity, RequestFormDto>(request);
        }

        // 赋值仓库和货架名称
        foreach (var storeFormItem in storeFormDto.StoreFormItems)
        {
            // Each item gets room and shelf names from the preloaded lists, and RealNum falls back
            // to Num when it is not positive: RealNum 0 with Num 5 becomes 5, while RealNum 3
            // stays 3.
            storeFormItem.RoomName = allRoomList.FirstOrDefault(x => x.Id == storeFormItem.RoomId)?.RoomName;
            // An item without a shelf gets a blank name instead of a lookup.
            storeFormItem.ShelfName = storeFormItem.ShelfId == null ? "" : allShelfList.GetRoomAreaName(storeFormItem.ShelfId.Value);

            // 兼容以前的数据
            storeFormItem.RealNum = storeFormItem.RealNum > 0 ? storeFormItem.RealNum : storeFormItem.Num;
            // 赋值商品名称
            var product = products.FirstOrDefault(x => x.Id == storeFormItem.ProductId);
            // If the product is no longer found, the item keeps the code, category and image
            // values the mapper produced, and no error is raised.
            if(product != null)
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
    /// Does the same work as the single-form mapper, but loads rooms, shelves and the products of
    /// all forms once, so per-item lookups stay in memory. Request forms are still fetched one
    /// query per form that has a RequestFormId. The output keeps the input order.
    /// </summary>
    private async Task<List<StoreFormDto>> MapStoreFormEntityListAsync(List<StoreFormEntity> storeForms)
    {
        var allRoomList = await _storeRoomRepository.GetListAsync();
        var allShelfList = await _storeRoomAreaRepository.GetListAsync();
        // Flattens the item product ids of every form into one set for a single product query.
        var productIds = storeForms.SelectMany(s => s.StoreFormItems.Select(i => i.ProductId));
        var products = await _productRepository.GetListAsync(x => productIds.Contains(x.Id));

        List<StoreFormDto> result = new List<StoreFormDto>();
        foreach (var storeFrom in storeForms)
        {
            var storeFormDto = ObjectMapper.Map<StoreFormEntity, StoreFormDto>(storeFrom);
            storeFormDto.RoomId = storeFrom.StoreFormItems.FirstOrDefault()?.RoomId;
            storeFormDto.RoomName = allRoomList.FirstOrDefault(x => x.Id == storeFrom.StoreFormItems.FirstOrDefault()?.RoomId)?.RoomName;
            if (storeFormDto.RequestFormId != null)
            {
                var request = await _requestFormRepository.FindAsync(x => x.Id == storeFormDto.RequestFormId.Value);
                storeFormDto.RequestForm = ObjectMapper.Map<RequestProductFormEntity, RequestFormDto>(request);
            }

            // 赋值仓库和货架名称
            foreach (var storeFormItem in storeFormDto.StoreFormItems)
            {
                storeFormItem.RoomName = allRoomList.FirstOrDefault(x => x.Id == storeFormItem.RoomId)?.RoomName;
                storeFormItem.ShelfName = storeFormItem.ShelfId == null ? "" : allShelfList.GetRoomAreaName(storeFormItem.ShelfId.Value);

                // 兼容以前的数据
                storeFormItem.RealNum = storeFormItem.RealNum > 0 ? storeFormItem.RealNum : storeFormItem.Num;
                // 赋值商品名称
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

    /// <summary>
    /// 获取
    /// </summary>
    /// <returns></returns>
    public async Task<StoreFormDto> GetAsync(Guid id)
    {
        // The mapper reads StoreFormItems, so the entity must arrive with its items loaded.
        var stockForm = await _storeFormRepository.GetAsync(id);

        return await MapStoreFormEntityAsync(stockForm);
    }

    public async Task<PagedResultDto<StoreFormDto>> GetListAsync(GetStoreFormRequestDto input)
    {
        // The filters add up: AssetCode matches forms with any item whose asset codes contain it,
        // Filter matches the title or any item's product name, RoomId matches forms with any item
        // in that room, Begin and End are inclusive bounds on OperationTime, and Types limits
        // FormType. IncludeDetails loads the items that the mapping needs.
        var query = (await _storeFormRepository.GetQueryableAsync())
            .IncludeDetails()
            .WhereIf(!input.AssetCode.IsNullOrWhiteSpace(), x => x.StoreFormItems.Any(i => i.AssetCodes.Contains(input.AssetCode)))
            .WhereIf(!input.Filter.IsNullOrEmpty(), x => x.Title.Contains(input.Filter) || x.StoreFormItems.Any(i => i.ProductName.Contains(input.Filter)))
            .WhereIf(input.RoomId.HasValue, x => x.StoreFormItems.Any(i => i.RoomId == input.RoomId.Value))
            .WhereIf(input.Begin.HasValue, x => x.OperationTime >= input.Begin)
            .WhereIf(input.End.HasValue, x => x.OperationTime <= input.End)
            .WhereIf(!input.Types.IsNullOrEmpty(), x => input.Types.Contains(x.FormType));

        // Counting runs on the filtered query before paging, so totalCount reports every match and
        // not just the current page.
        var totalCount = await AsyncExecuter.CountAsync(query);
        // Sorting is a dynamic LINQ order string that defaults to CreationTime, and PageBy applies
        // the input's skip and page size after ordering.
        var storeForms = await AsyncExecuter.ToListAsync(query.OrderBy(input.Sorting ?? nameof(StoreFormEntity.CreationTime)).PageBy(input));

        var resultDtos = await MapStoreFormEntityListAsync(storeForms);

        return new PagedResultDto<StoreFormDto>(
            totalCount,
            resultDtos);
    }

    public async Task<StoreFormDateStatisticsDto> GetCurrentDateStatisticsAsync(GetCurrentDateStatisticsRequestDto input)
    {
        // The window is bounded by the Begin and End values of the current clock time, both
        // inclusive, and the returned Date is the Begin value.
        var today = Clock.Now.Begin();
        var todayEnd = Clock.Now.End();

        var queryable = await _storeFormRepository.WithDetailsAsync();

        // The room filter works at two levels: here it keeps forms with any item in the room, and
        // at summing it keeps only that room's items. A form with Num 2 in the room and Num 5
        // elsewhere adds 2.
        var todayStorForms = await AsyncExecuter.ToListAsync(
            queryable.WhereIf(input.RoomId != null, x => x.StoreFormItems.Any(i => i.RoomId == input.RoomId!.Value))
            .Where(x => x.OperationTime >= today && x.OperationTime <= todayEnd)
        );

        // In counts In, Fault and Backflow forms, and Out counts Out, Reject, Loss and Scrap.
        // Other form types add to neither, and both totals sum Num, not RealNum.
        return new StoreFormDateStatisticsDto()
        {
            RoomId = input.RoomId,
            Date = today,
            InStore = todayStorForms.Where(x => x.FormType == StoreFormOperateTypeEnum.In ||
                x.FormType == StoreFormOperateTypeEnum.Fault || x.FormType == StoreFormOperateTypeEnum.Backflow)
                .SelectMany(x => x.StoreFormItems).WhereIf(input.RoomId != null, x => x.RoomId == input.RoomId!.Value).Sum(x => x.Num),
            OutStore = todayStorForms.Where(x => x.FormType == StoreFormOperateTypeEnum.Out ||
                x.FormType == StoreFormOperateTypeEnum.Reject || x.FormType == StoreFormOperateTypeEnum.Loss || x.FormType == StoreFormOperateTypeEnum.Scrap)
                .SelectMany(x => x.StoreFormItems).WhereIf(input.RoomId != null, x => x.RoomId == input.RoomId!.Value).Sum(x => x.Num)
        };
    }

    /// <summary>
    /// Returns one bucket per calendar month from Start to End inclusive, each holding in and out
    /// totals built like the daily statistics.
    /// </summary>
    public async Task<ListResultDto<StoreFormDateStatisticsDto>> GetStoreFormMonthStatisticsAsync(GetStoreFormMonthStatisticsRequestDto input)
    {
        List<StoreFormDateStatisticsDto> result = new List<StoreFormDateStatisticsDto>();

        // Missing bounds are written back into the request: Start defaults to the start of the
        // month twelve months back, End to now, and End is then pushed to its month's end.
        if (!input.Start.HasValue)
        {
            input.Start = DateTimeHelper.GetTimeStartByType(Clock.Now.AddMonths(-12), "Month");
        }

        if (!input.End.HasValue)
        {
            input.End = Clock.Now;
        }
        input.End = DateTimeHelper.GetTimeEndByType(input.End.Value, "Month");

        // With the defaults, the year difference 1 times 12 plus month difference 0 gives 12, so
        // the loop yields 13 buckets, including the current month. If Start is after End, the
        // count is negative and the list is empty.
        var monthCount = (input.End.Value.Year - input.Start.Value.Year) * 12 + (input.End.Value.Month - input.Start.Value.Month);

        for (int i = 0; i <= monthCount; i++)
        {
            // Each bucket is Start shifted by i months, then clamped to that month's start and
            // end.
            var thisMonthStart = DateTimeHelper.GetTimeStartByType(input.Start.Value.AddMonths(i), "Month");
            var thisMonthEnd = DateTimeHelper.GetTimeEndByType(input.Start.Value.AddMonths(i), "Month");

            // Each month runs its own query, so the default range issues 13 queries.
            var queryable = await _storeFormRepository.WithDetailsAsync();

            var monthStorForms = await AsyncExecuter.ToListAsync(
                queryable.WhereIf(input.RoomId != null, x => x.StoreFormItems.Any(i => i.RoomId == input.RoomId!.Value))
                .Where(x => x.OperationTime >= thisMonthStart && x.OperationTime <= thisMonthEnd)
            );

            // In and out classification uses the entity's IsInStore and IsOutStore methods, with
            // the same two-level room filter as the daily statistics.
            var statisticsDto = new StoreFormDateStatisticsDto()
            {
                Date = thisMonthStart,
                InStore = monthStorForms.Where(x => x.IsInStore()).SelectMany(x => x.StoreFormItems)
                .WhereIf(input.RoomId != null, x => x.RoomId == input.RoomId!.Value).Sum(x => x.Num),
                OutStore = monthStorForms.Where(x => x.IsOutStore()).SelectMany(x => x.StoreFormItems)
                .WhereIf(input.RoomId != null, x => x.RoomId == input.RoomId!.Value).Sum(x => x.Num),
                RoomId = input.RoomId
            };

            result.Add(statisticsDto);
        }
        return new ListResultDto<StoreFormDateStatisticsDto>(result);
    }
}
