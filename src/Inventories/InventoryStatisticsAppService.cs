/*
 * Computes stock-room statistics for reports: inbound and outbound quantities per room and per
 * room area, daily and weekly totals of inventory operations, month-end stock snapshots, and
 * day-by-day in/out quantities. Each public method reads through ABP repositories and loads the
 * filtered rows with AsyncExecuter. It then groups, sums and zero-fills in memory, so every
 * requested day, month or operation type still gets a row when no data exists.
 * GetRoomStatisticsAllAsync reuses GetRoomStatisticsAsync, which combines a room-level total from
 * GetStoreRoomStatistics with one row per area from GetStoreRoomAreasStatistics. Calls share no
 * state beyond the injected repositories.
 */
using AutoMapper.Configuration;
using Jalrinix.SparePart.Inventories.Dtos;
using Jalrinix.SparePart.Products.ProductCategories;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.Products;
using Jalrinix.SparePart.StoreFroms;
using Jalrinix.SparePart.StoreRoomAreas;
using Jalrinix.SparePart.StoreRooms;
using Jalrinix.SparePart.StoreRoomStockStatisticEntitys;
using Jalrinix.SparePart.Suppliers;
using Jalrinix.Utility.Date;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using SparePart.Core;
using System.Linq.Dynamic.Core;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;
using Volo.Abp;

namespace Jalrinix.SparePart.Inventories;


/// <summary>
/// RemoteService exposes the public methods as remote API endpoints, and Authorize without a policy
/// rejects unauthenticated callers before any method runs.
/// </summary>
[RemoteService(IsEnabled = true), Authorize]
public class InventoryStatisticsAppService : SparePartAppService, IInventoryStatisticsAppService
{
    /// <summary>
    /// Inventory operation records; GetDayStatisticsAsync filters them by OperateType, ProductId,
    /// Batch and OperationTime and sums their Num.
    /// </summary>
    private readonly IRepository<InventoryEntity, Guid> _inventoryRepository;
    private readonly IRepository<Extension.DataManager.DataDictionary, Guid> _categoryRepository;
    private readonly IProductRepository _productRepository;
    private readonly IRepository<StoreFormEntity, Guid> _storeFormRepository;
    /// <summary>
    /// Store form items keyed by long; their Num is the quantity summed for inbound and outbound
    /// figures, and their ShelfId is matched against room area ids.
    /// </summary>
    private readonly IRepository<StoreFormItemEntity, long> _storeFormItemEntityRepository;
    private readonly IRepository<StoreRoom, Guid> _storeRoomRepository;
    private readonly IRepository<StoreRoomArea, Guid> _storeRoomAreaRepository;
    private readonly IProductCategoryManager _productCategoryManager;
    /// <summary>
    /// Stock snapshots per room and date, read by GetRoomStockAsync to pick the latest value in
    /// each month.
    /// </summary>
    private readonly IStoreRoomStockStatisticsRepository _storeRoomStockStatisticsRepository;
    /// <summary>
    /// Product SKUs whose Num, filtered by RoomId and ShelfId, gives the current stock figures.
    /// </summary>
    private readonly IRepository<Products.ProductSkus.ProductSku, Guid> _productSkuRepository;

    public InventoryStatisticsAppService(
        IRepository<Extension.DataManager.DataDictionary, Guid> categoryRepository,
        IProductRepository productRepository,
        IRepository<InventoryEntity, Guid> inventoryRepository,
        IRepository<StoreFormEntity, Guid> storeFormRepository,
        IRepository<StoreRoom, Guid> storeRoomRepository,
        IRepository<StoreRoomArea, Guid> storeRoomAreaRepository,
        IRepository<StoreFormItemEntity, long> storeFormItemEntityRepository,
        IProductCategoryManager productCategoryManager,
        IStoreRoomStockStatisticsRepository storeRoomStockStatisticsRepository,
        IRepository<Products.ProductSkus.ProductSku, Guid> productSkuRepository)
    {
        _categoryRepository = categoryRepository;
        _inventoryRepository = inventoryRepository;
        _productRepository = productRepository;
        _storeFormRepository = storeFormRepository;
        _storeRoomRepository = storeRoomRepository;
        _storeRoomAreaRepository = storeRoomAreaRepository;
        _storeFormItemEntityRepository = storeFormItemEntityRepository;
        _productCategoryManager = productCategoryManager;
        _storeRoomStockStatisticsRepository = storeRoomStockStatisticsRepository;
        _productSkuRepository = productSkuRepository;
    }

    /// <summary>
    /// 库房领用统计
    /// </summary>
    public async Task<ListResultDto<StoreRoomStatisticsDto>> GetRoomStatisticsAsync(GetStoreRoomStatisticsRequestDto input)
    {

        //返回列表
        var resultDto = new List<StoreRoomStatisticsDto>();

        // A blank code is rejected before the lookup; GetRoomStatisticsAllAsync passes each room's
        // RoomCode here, so one room stored with a blank code makes the whole aggregate call
        // throw.
        if (input.StoreRoomCode.IsNullOrWhiteSpace())
        {
            throw new UserFriendlyException("参数StoreRoomCode不能为空");
        }

        // If several rooms share the code, only the first match is used.
        var room = await _storeRoomRepository.FirstOrDefaultAsync(x => x.RoomCode == input.StoreRoomCode);
        if (room == null)
        {
            throw new UserFriendlyException($"库房编号{input.StoreRoomCode}不存在");
        }

        // The room-level row is added first, followed by one row per area in the order the
        // repository returns them.
        var roomResult = await GetStoreRoomStatistics(room, input.Begin, input.End);
        resultDto.Add(roomResult);

        //查询库房所有区域
        var roomAreaResult = await GetStoreRoomAreasStatistics(room, input.Begin, input.End);
        resultDto.AddRange(roomAreaResult);

        return new ListResultDto<StoreRoomStatisticsDto>(resultDto);
    }

    /// <summary>
    /// 库房区域统计
    /// </summary>
    private async Task<List<StoreRoomStatisticsDto>> GetStoreRoomAreasStatistics(StoreRoom room, DateTime? begin = null, DateTime? end = null)
    {
        var result = new List<StoreRoomStatisticsDto>();

        //查询库房所有区域
        var roomAreas = await _storeRoomAreaRepository.GetListAsync(x => x.RoomId == room.Id);

        // Each area costs four queries (its subtree, inbound items, outbound items, SKUs), so the
        // cost grows linearly with the number of areas in the room.
        foreach (var item in roomAreas)
        {
            //统计子集
            var roomAreaList = await _storeRoomAreaRepository.GetListAsync(x => x.RoomId == room.Id && x.LevelCode.StartsWith(item.LevelCode));
            // The LevelCode prefix match picks the area itself and every area whose code extends
            // it, so a parent area's counts include all nested areas; for example an area coded
            // "01" also collects "0101" and "0102", and adding up all area rows counts nested
            // quantities more than once.
            var areaIds = roomAreaList.Select(x => x.Id).ToList();

            var storeFormItemQuery = await _storeFormItemEntityRepository.GetQueryableAsync();

            // Only items whose ShelfId is among the collected area ids count; begin and end bound
            // the parent form's OperationTime inclusively and are skipped when null, so a call
            // with neither covers all history.
            var inStoreList = await AsyncExecuter.ToListAsync(storeFormItemQuery
                .Where(x => x.ShelfId.HasValue && areaIds.Contains(x.ShelfId.Value))
                .WhereIf(begin.HasValue, x => x.StoreForm.OperationTime >= begin.Value)
                .WhereIf(end.HasValue, x => x.StoreForm.OperationTime <= end.Value)
                .Where(x => x.StoreForm.FormType == StoreFormTypeEnum.In));

            // Same filter as the inbound list but with FormType Out; storeFormItemQuery is only a
            // query definition, so each list runs its own database query from the same base.
            var outStoreList = await AsyncExecuter.ToListAsync(storeFormItemQuery
                .Where(x => x.ShelfId.HasValue && areaIds.Contains(x.ShelfId.Value))
                .WhereIf(begin.HasValue, x => x.StoreForm.OperationTime >= begin.Value)
                .WhereIf(end.HasValue, x => x.StoreForm.OperationTime <= end.Value)
                .Where(x => x.StoreForm.FormType == StoreFormTypeEnum.Out));

            var skuQuery = await _productSkuRepository.GetQueryableAsync();
            //库存
            var skus = await AsyncExecuter.ToListAsync(skuQuery.Where(x => x.RoomId == room.Id && x.ShelfId.HasValue && areaIds.Contains(x.ShelfId.Value)));

            // TotalStock comes from the room's MaxLimit rather than from the area, so every area
            // row of a room carries the same value; when MaxLimit is fractional, Convert.ToInt32
            // rounds it to the nearest integer.
            var areaResult = new StoreRoomStatisticsDto
            {
                TotalStock = Convert.ToInt32(room.MaxLimit),
                StoreRoomCode = room.RoomCode,
                StoreRoomAreaCode = item.AreaCode,
                CurrentStock = skus.Sum(x => x.Num),
                InFormCount = inStoreList.Sum(x => x.Num),
                OutFormCount = outStoreList.Sum(x => x.Num),
            };
            result.Add(areaResult);
        }
        return result;
    }
    /// <summary>
    /// 库房统计
    /// </summary>
    private async Task<StoreRoomStatisticsDto> GetStoreRoomStatistics(StoreRoom room, DateTime? begin = null, DateTime? end = null)
    {
        // Forms are loaded together with their items so the sums below can walk StoreFormItems in
        // memory.
        var storeFormQuery = await _storeFormRepository.WithDetailsAsync(x => x.StoreFormItems);

        // A form qualifies if any one of its items belongs to the room; such a form may also carry
        // items for other rooms, which is why the sums below filter items by RoomId again. Date
        // bounds are inclusive and optional, as in the area statistics.
        var inStoreForms = await AsyncExecuter.ToListAsync(storeFormQuery
            .Where(x => x.StoreFormItems.Any(i => i.RoomId == room.Id))
            .WhereIf(begin.HasValue, x => x.OperationTime >= begin.Value)
            .WhereIf(end.HasValue, x => x.OperationTime <= end.Value)
            .Where(x => x.FormType == StoreFormTypeEnum.In));

        var outStoreForms = await AsyncExecuter.ToListAsync(storeFormQuery
            .Where(x => x.StoreFormItems.Any(i => i.RoomId == room.Id))
            .WhereIf(begin.HasValue, x => x.OperationTime >= begin.Value)
            .WhereIf(end.HasValue, x => x.OperationTime <= end.Value)
            .Where(x => x.FormType == StoreFormTypeEnum.Out));

        //库房库存
        var skuQuery = await _productSkuRepository.GetQueryableAsync();
        // This counts every SKU in the room, including those with no ShelfId, which appear in no
        // area row.
        var skus = await AsyncExecuter.ToListAsync(skuQuery.Where(x => x.RoomId == room.Id));

        return new StoreRoomStatisticsDto
        {
            TotalStock = Convert.ToInt32(room.MaxLimit),
            StoreRoomCode = room.RoomCode,
            InFormCount = inStoreForms.SelectMany(x => x.StoreFormItems).Where(x => x.RoomId == room.Id).Sum(x => x.Num),
            OutFormCount = outStoreForms.SelectMany(x => x.StoreFormItems).Where(x => x.RoomId == room.Id).Sum(x => x.Num),
            CurrentStock = skus.Sum(x => x.Num),
        };
    }

    /// <summary>
    /// 根据天+操作类型统计
    /// </summary>
    public async Task<InventorySDto> GetDayStatisticsAsync(InventoryDayRequestDto input)
    {
        // S1 receives one list per operation type with an entry for each day; S2 receives one list
        // per type holding the current-week entry followed by the last-week entry.
        var returnDto = new InventorySDto
        {
            S1 = new Dictionary<InventoryOperateTypeEnum, List<InventoryDaySDto>>(),
            S2 = new Dictionary<InventoryOperateTypeEnum, List<InventoryWeekSDto>>(),
        };

        // With no operation types the zero-filling loops below would produce nothing, so a null or
        // empty list is rejected.
        if (input.OperateTypes.IsNullOrEmpty())
        {
            throw new UserFriendlyException("操作类型不能为空");
        }

        var query = await _inventoryRepository.GetQueryableAsync();

        var productIds = new List<Guid>();

        // The category filter applies only when no single product is given; a category with no
        // products leaves productIds empty, and the Contains filter below then matches no
        // inventory rows.
        if (input.ProductCategoryId != null && input.ProductId == null)
        {
            var products = await _productRepository.GetListAsync(x => x.CategoryId == input.ProductCategoryId.Value);
            productIds = products.Select(x => x.Id).ToList();
        }

        //库房筛选
        var batchs = new List<string>();
        // The room filter works through batches: it collects the Batch of every store form in the
        // requested days that has an item in the room, and inventory rows are kept only if their
        // Batch is in that list. No matching forms means an empty list and therefore no rows.
        if (input.RoomId != null)
        {
            var storeForms = await _storeFormRepository.GetQueryableAsync();
            var result = await AsyncExecuter.ToListAsync(storeForms.Where(x => x.OperationTime >= input.Begin.Begin() && x.OperationTime <= input.End.End())
                .Where(x => x.StoreFormItems.Any(i => i.RoomId == input.RoomId!.Value)));

            batchs = result.Select(x => x.Batch).ToList();
        }

        // query carries the type, product, category and room filters but no date bound, so the
        // week figures below reuse it with their own ranges; the batch list, however, was chosen
        // from forms inside Begin..End.
        query = query.Where(x => input.OperateTypes.Contains(x.OperateType))
            .WhereIf(input.ProductId != null, x => x.ProductId == input.ProductId!.Value)
            .WhereIf(input.ProductId == null && input.ProductCategoryId != null, x => productIds.Contains(x.ProductId))
            .WhereIf(input.RoomId != null, x => batchs.Contains(x.Batch));

        //时间过滤
        var dayQuery = query.Where(x => x.OperationTime >= input.Begin.Begin() && x.OperationTime <= input.End.End());

        // All inventory rows for the period are loaded once and bucketed per day in memory.
        var resultDays = await AsyncExecuter.ToListAsync(dayQuery);

        // The loop uses the same day span as GetStoreRoomInAndOutStoreStatisticsAsync: one bucket
        // per calendar day from Begin's day to End's day, both included.
        var dayCount = (input.End.End() - input.Begin.Begin()).TotalDays;
        for (var i = 0; i < dayCount; i++)
        {
            var date1 = input.Begin.Begin().AddDays(i);
            var date2 = date1.End();

            // days is a deferred query over the loaded list and is evaluated again for each
            // operation type; unrequested types cannot appear, because the database query already
            // filtered by type.
            var days = resultDays.Where(x => x.OperationTime >= date1 && x.OperationTime <= date2)
                .GroupBy(x => x.OperateType)
                .Select(s => new InventoryDaySDto
                {
                    Count = s.Sum(x => x.Num),
                    OperateType = s.Key,
                    Date = date1
                });

            // Iterating input.OperateTypes instead of the groups gives each requested type one
            // entry per day, with Count 0 on days without activity, so all S1 lists share the same
            // length and date order; a type listed twice gets two entries per day.
            foreach (var item in input.OperateTypes)
            {
                var data = days.FirstOrDefault(x => x.OperateType == item);
                if (data == null)
                {
                    data = new InventoryDaySDto
                    {
                        Count = 0,
                        Date = date1,
                        OperateType = item
                    };
                }

                if (returnDto.S1.ContainsKey(item))
                    returnDto.S1[item].Add(data);
                else
                    returnDto.S1.Add(item, new List<InventoryDaySDto> { data });
            }
        }

        // weeks[0] serves as the start of the current week and weeks[1] as its exclusive end, both
        // derived from today's date through Clock, so the week figures do not depend on Begin and
        // End.
        var weeks = DateTimeHelper.GetCurrentWeeks(Clock.Now.Begin());

        //当前周
        var weekStart = weeks[0].Begin();
        var weekEnd = weeks[1].Begin();

        // The half-open range (from weekStart, up to but not including weekEnd) keeps a record
        // stamped exactly at weekEnd out of the current week; ToDynamicListAsync loads the rows
        // before they are grouped in memory.
        var weekThis = (await query.Where(x => x.OperationTime >= weekStart && x.OperationTime < weekEnd).ToDynamicListAsync<InventoryEntity>())
            .GroupBy(x => x.OperateType)
            .Select(s => new InventoryWeekSDto
            {
                Count = s.Sum(x => x.Num),
                OperateType = s.Key,
                Date = weekStart,
                Remark = "当前周",
            });

        // Uses the same zero-fill as the daily figures, so every requested type gets a
        // current-week entry, added before its last-week entry.
        foreach (var item in input.OperateTypes)
        {
            var data = weekThis.FirstOrDefault(x => x.OperateType == item);
            if (data == null)
            {
                data = new InventoryWeekSDto
                {
                    Count = 0,
                    Date = weekStart,
                    OperateType = item,
                    Remark = "当前周"
                };
            }

            if (returnDto.S2.ContainsKey(item))
                returnDto.S2[item].Add(data);
            else
                returnDto.S2.Add(item, new List<InventoryWeekSDto> { data });
        }

        //上周
        var weekLast = (await query.Where(x => x.OperationTime >= weekStart.AddDays(-7) && x.OperationTime < weekEnd.AddDays(-7)).ToDynamicListAsync<InventoryEntity>())
            .GroupBy(x => x.OperateType)
            .Select(s => new InventoryWeekSDto
            {
                Count = s.Sum(x => x.Num),
                OperateType = s.Key,
                Date = weekStart.AddDays(-7),
                Remark = "上周",
            });

        // Both bounds were shifted back seven days to get the previous week; these entries are
        // appended after the current-week ones, so index 0 of each S2 list is the current week and
        // index 1 the last week.
        foreach (var item in input.OperateTypes)
        {
            var data = weekLast.FirstOrDefault(x => x.OperateType == item);
            if (data == null)
            {
                data = new InventoryWeekSDto
                {
                    Count = 0,
                    Date = weekStart.AddDays(-7),
                    OperateType = item,
                    Remark = "上周",
                };
            }

            if (returnDto.S2.ContainsKey(item))
                returnDto.S2[item].Add(data);
            else
                returnDto.S2.Add(item, new List<InventoryWeekSDto> { data });
        }

        return returnDto;
    }

    /// <summary>
    /// 全部库房领用统计
    /// </summary>
    public async Task<ListResultDto<StoreRoomStatisticsDto>> GetRoomStatisticsAllAsync(GetAllStoreRoomStatisticsRequestDto input)
    {
        var result = new List<StoreRoomStatisticsDto>();

        // Loads every room; each GetRoomStatisticsAsync call looks the room up again by its code
        // and returns the room row followed by its area rows, appended here in room order.
        var rooms = await _storeRoomRepository.GetListAsync();

        foreach (var room in rooms)
        {
            var value = await GetRoomStatisticsAsync(
                new GetStoreRoomStatisticsRequestDto { StoreRoomCode = room.RoomCode, Begin = input.Begin, End = input.End });

            result.AddRange(value.Items);
        }
        return new ListResultDto<StoreRoomStatisticsDto>(result);
    }

    public async Task<ListResultDto<StoreRoomStockMonthStatisticsDto>> GetRoomStockAsync(StoreRoomStockMonthStatisticsRequestDto input)
    {
        var result = new List<StoreRoomStockMonthStatisticsDto>();
        // By default the range runs from the start of the month twelve months back to the end of
        // the current month, giving thirteen monthly rows. A caller's End is always widened to the
        // end of its month, while a caller's Start is used as given in the query.
        input.Start ??= Clock.Now.AddMonths(-12).GetTimeStartByType("Month");
        input.End ??= Clock.Now;
        input.End = input.End.Value.GetTimeEndByType("Month");

        // Snapshots for the whole range are loaded in one query; the optional RoomId narrows them
        // to one room.
        var storeRoomStockStatistics = await AsyncExecuter.ToListAsync((await _storeRoomStockStatisticsRepository.GetQueryableAsync())
           .WhereIf(input.RoomId.HasValue, x => x.RoomId == input.RoomId!.Value)
           .Where(x => x.Date >= input.Start!.Value && x.Date <= input.End));

        //计算相差月份
        var year = (input.End!.Value.Year - input.Start!.Value.Year) * 12;
        var month = input.End!.Value.Month - input.Start!.Value.Month;


        // The month difference uses calendar fields only: Start in March 2023 and End in February
        // 2024 give 12 + (2 - 3) = 11, and the inclusive loop then emits 12 months.
        var disMonths = year + month;
        for (int i = 0; i <= disMonths; i++)
        {
            var dateMonthStart = input.Start.Value.AddMonths(i).GetTimeStartByType("Month");
            var dateMonthEnd = input.Start.Value.AddMonths(i).GetTimeEndByType("Month");

            //指定库房，则按照最后的数据设定为库存
            if (input.RoomId != null)
            {
                // With a room given, the month's stock is its latest snapshot by Date within that
                // month, or 0 when the month has none.
                var model = storeRoomStockStatistics.Where(x => x.Date >= dateMonthStart && x.Date <= dateMonthEnd).OrderBy(o => o.Date).LastOrDefault();
                result.Add(new StoreRoomStockMonthStatisticsDto
                {
                    Date = dateMonthStart,
                    RoomId = input.RoomId ?? Guid.Empty,
                    Stock = model?.Stock ?? 0
                });
            }
            else
            {
                //总和处理
                var resultModel = storeRoomStockStatistics.Where(x => x.Date >= dateMonthStart && x.Date <= dateMonthEnd)
                    .GroupBy(x => x.RoomId)
                    .Select(x => new StoreRoomStockMonthStatisticsDto
                    {
                        Date = dateMonthStart,
                        RoomId = x.Key,
                        Stock = x.OrderBy(o => o.Date).LastOrDefault()!.Stock
                    });

                // Without a room, each room's latest snapshot in the month is taken and the values
                // are summed into one row, with RoomId set to Guid.Empty to mark the all-room
                // total; rooms without a snapshot that month add nothing.
                result.Add(new StoreRoomStockMonthStatisticsDto
                {
                    Date = dateMonthStart,
                    RoomId = Guid.Empty,
                    Stock = resultModel.Sum(x => x.Stock)
                });
            }
        }

        return new ListResultDto<StoreRoomStockMonthStatisticsDto>(result);
    }

    /// <summary>
    /// 库房入库出库
    /// </summary>
    public async Task<ListResultDto<StoreRoomInAndOutStoreDto>> GetStoreRoomInAndOutStoreStatisticsAsync(GetStoreRoomInAndOutStoreStatisticsRequestDto input)
    {
        // By default the range covers the last month up to now; the queries then widen both bounds
        // to whole days with Begin() and End().
        input.Start ??= Clock.Now.AddMonths(-1);
        input.End ??= Clock.Now;
        var resultList = new List<StoreRoomInAndOutStoreDto>();

        // roomName stays empty when no room is requested, and becomes null when the id matches no
        // room.
        var roomName = "";
        if (input.RoomId != null)
        {
            var room = await _storeRoomRepository.FindAsync(input.RoomId.Value);
            roomName = room?.RoomName;
        }

        // StoreForm is included because the form type and OperationTime are stored on the form,
        // not on the item.
        var query = await _storeFormItemEntityRepository.WithDetailsAsync(x => x.StoreForm);

        // Items are matched by their own RoomId, so a form that touches several rooms contributes
        // only its items for the requested room.
        var inStoreFormItems = await AsyncExecuter.ToListAsync(query
            .WhereIf(input.RoomId != null, x => x.RoomId == input.RoomId!)
            .Where(x => x.StoreForm.FormType == StoreFormTypeEnum.In)
            .Where(x => x.StoreForm.OperationTime >= input.Start!.Value.Begin() && x.StoreForm.OperationTime <= input.End!.Value.End()));

        var outStoreFormItems = await AsyncExecuter.ToListAsync(query
            .WhereIf(input.RoomId != null, x => x.RoomId == input.RoomId!)
            .Where(x => x.StoreForm.FormType == StoreFormTypeEnum.Out)
            .Where(x => x.StoreForm.OperationTime >= input.Start!.Value.Begin() && x.StoreForm.OperationTime <= input.End!.Value.End()));

        // The span runs from Begin() of Start's day to End() of End's day, so the loop emits one row
        // per calendar day, both ends included. Example: Start 1 March 15:00, End 3 March 09:00
        // gives rows for 1, 2 and 3 March.
        var days = (input.End.Value.End() - input.Start.Value.Begin()).TotalDays;
        for (int i = 0; i < days; i++)
        {
            var dateStart = input.Start.Value.Begin().AddDays(i);
            var dateEnd = dateStart.End();

            // Each day's window is inclusive at both ends, matching the query bounds, and a day
            // with no items still produces a row with zeros.
            var inItems = inStoreFormItems.Where(x => x.StoreForm.OperationTime >= dateStart && x.StoreForm.OperationTime <= dateEnd).ToList();
            var inCount = inItems.Sum(x => x.Num);
            var outItems = outStoreFormItems.Where(x => x.StoreForm.OperationTime >= dateStart && x.StoreForm.OperationTime <= dateEnd).ToList();
            var outCount = outItems.Sum(x => x.Num);

            resultList.Add(new StoreRoomInAndOutStoreDto
            {
                RoomName = roomName,
                Date = dateStart,
                InStoreNum = inCount,
                OutStoreNum = outCount,
            });
        }

        return new ListResultDto<StoreRoomInAndOutStoreDto>(resultList);
    }
}
