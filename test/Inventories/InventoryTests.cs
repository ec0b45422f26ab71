/*
 * Tests the inventory and inventory statistics services, called directly through the factory's
 * service provider and over HTTP with the admin's client. SeedAsync builds a fresh world for each
 * test: two rooms with one shelf each and two products. Unless told otherwise, it runs real in,
 * out and count forms through the app services, so stock, SKUs and ledger rows come from the same
 * path the program uses. The first tests check the figures those forms leave behind. The later
 * tests insert ledger rows, forms, stock snapshots and warning rows straight into repositories to
 * fix the paging, date, sorting and flag rules. The factory is shared by every test in the class,
 * so each world is told apart by a random tag rather than by an empty database.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Jalrinix.SparePart.Inventories;
using Jalrinix.SparePart.Inventories.Dtos;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.RequestProductForms;
using Jalrinix.SparePart.Store;
using Jalrinix.SparePart.Store.InventoryInOut;
using Jalrinix.SparePart.StoreFroms;
using Jalrinix.SparePart.StoreRoomAreas;
using Jalrinix.SparePart.StoreRooms;
using Jalrinix.SparePart.StoreRoomStockStatisticEntitys;
using Microsoft.Extensions.DependencyInjection;
using SparePart.Core;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.Inventories;

public class InventoryTests : IClassFixture<SparePartFactory>
{
    private readonly SparePartFactory _factory;
    public InventoryTests(SparePartFactory factory) { _factory = factory; }

    /// <summary>Two rooms with a shelf each and two products; the first product's SKU ids per room after the forms.</summary>
    private record World(string Tag, Guid Room1, string Code1, Guid Shelf1, Guid Room2, Guid Shelf2, Guid P1, Guid P2, Guid Sku11, Guid Sku21, Guid Sku12);

    private static T Get<T>(IServiceProvider sp) => sp.GetRequiredService<T>();

    /// <summary>
    /// Puts in P1 ×10 and P2 ×4 in room 1 and P1 ×6 in room 2, takes out 3 of P1 in room 1 and counts P1 in room 2 as 5:
    /// room 1 holds P1 7 and P2 4, room 2 holds P1 5.
    /// </summary>
    private async Task<World> SeedAsync(bool forms = true)
    {
        // The first 8 hex digits of a new Guid go into the room codes, room names, product names
        // and product codes, so a ProductName = w.Tag filter finds only this world's two products,
        // not those left by other tests.
        var tag = Guid.NewGuid().ToString("N")[..8];
        var ids = await _factory.RunAsync(async sp =>
        {
            var rooms = Get<IRepository<StoreRoom, Guid>>(sp);
            var areas = Get<IRepository<StoreRoomArea, Guid>>(sp);
            var products = Get<IRepository<StoreProductEntity, Guid>>(sp);
            var r = new Guid[6];
            for (var i = 0; i < 2; i++)
            {
                // The room name is "room " plus the room code, which the day statistics test
                // checks as RoomName.
                var room = await rooms.InsertAsync(new StoreRoom(Guid.NewGuid())
                    { RoomCode = $"{tag}-{i}", RoomName = $"room {tag}-{i}", MaxLimit = "100", RoomPosition = Guid.NewGuid().ToString(), IsUse = true });
                // Each room gets one shelf named and coded "S" at level code "001". The statistics
                // test later hangs a child area "001001" below it.
                var shelf = await areas.InsertAsync(new StoreRoomArea(Guid.NewGuid()) { RoomId = room.Id, AreaName = "S", AreaCode = "S", LevelCode = "001" });
                r[i * 2] = room.Id;
                r[i * 2 + 1] = shelf.Id;
            }
            for (var i = 0; i < 2; i++)
                r[4 + i] = (await products.InsertAsync(new StoreProductEntity(Guid.NewGuid())
                    { ProductName = $"part {tag} {i}", CategoryId = Guid.NewGuid(), Unit = "pc" }.SetProductCode($"{tag}-{i}"))).Id;
            return r;
        });
        // The SKU ids stay Guid.Empty here; they exist only after the in forms below, so tests
        // seeded with forms: false have none.
        var w = new World(tag, ids[0], $"{tag}-0", ids[1], ids[2], ids[3], ids[4], ids[5], Guid.Empty, Guid.Empty, Guid.Empty);
        if (!forms) return w;

        // Room 1 receives P1 ×10 and P2 ×4 on its shelf.
        await _factory.RunAsync(sp => Get<IInStoreAppService>(sp).InStoreAsync(new CreateInStoreFormDto
        {
            RoomId = w.Room1,
            Items = { new() { ProductId = w.P1, ShelfId = w.Shelf1, Num = 10 }, new() { ProductId = w.P2, ShelfId = w.Shelf1, Num = 4 } }
        }));
        // Room 2 receives P1 ×6.
        await _factory.RunAsync(sp => Get<IInStoreAppService>(sp).InStoreAsync(new CreateInStoreFormDto
            { RoomId = w.Room2, Items = { new() { ProductId = w.P1, ShelfId = w.Shelf2, Num = 6 } } }));
        w = await _factory.RunAsync(async sp =>
        {
            // The SKUs are read only after the in forms, and Single expects exactly one SKU per
            // product and room; a second SKU for a pair would make Sku throw.
            var skus = await Get<IRepository<Products.ProductSkus.ProductSku, Guid>>(sp).GetListAsync(s => s.ProductId == w.P1 || s.ProductId == w.P2);
            Guid Sku(Guid p, Guid room) => skus.Single(s => s.ProductId == p && s.RoomId == room).Id;
            return w with { Sku11 = Sku(w.P1, w.Room1), Sku21 = Sku(w.P2, w.Room1), Sku12 = Sku(w.P1, w.Room2) };
        });
        // Taking 3 from Sku11 leaves room 1 with 10 − 3 = 7 of P1.
        await _factory.RunAsync(sp => Get<IOutStoreAppService>(sp).OutStoreAsync(new CreateOutStoreFormDto
            { RoomId = w.Room1, Items = { new() { ProductSkuId = w.Sku11, Num = 3 } } }));
        // Counting Sku12 as 5 where 6 were held leaves room 2 with 5 and records a ledger row of
        // 1.
        await _factory.RunAsync(sp => Get<ICheckStoreAppService>(sp).CheckStoreAsync(new CreateCheckStoreFormDto
            { RoomId = w.Room2, Items = new() { new() { ProductSkuId = w.Sku12, ProductId = w.P1, ShelfId = w.Shelf2, Num = 5 } } }));
        return w;
    }

    private Task<T> Inventory<T>(Func<IInventoryAppService, Task<T>> call) => _factory.RunAsync(sp => call(Get<IInventoryAppService>(sp)));
    private Task<T> Statistics<T>(Func<IInventoryStatisticsAppService, Task<T>> call) => _factory.RunAsync(sp => call(Get<IInventoryStatisticsAppService>(sp)));

    // ---- the jobs ----

    [Fact]
    public async Task Inventory_queries_answer_from_the_stock_put_in_taken_out_and_counted()
    {
        var w = await SeedAsync();

        var byId = await Inventory(s => s.GetProductInventoryByIdAsync(w.P1.ToString()));
        // 7 in room 1 plus 5 in room 2 gives 12, and the list holds one entry per room, room 1
        // first.
        Assert.Equal(12, byId.CurrentNum);
        Assert.Equal(new[] { (w.Room1, 7m), (w.Room2, 5m) }, byId.InventoryList.Select(i => (i.RoomId!.Value, i.Num)));
        Assert.Equal("S", byId.InventoryList[0].ShelfName);

        // The ledger of P1: in 10, in 6, out 3, a count 1 short.
        var ledger = await Inventory(s => s.GetProductInventoryInOutAsync(new QueryProductInventoryInOutDto { ProductId = w.P1, SkipCount = 1, MaxResultCount = 10 }));
        // The four ledger amounts are compared after sorting, so this line checks which rows
        // appear, not their order.
        Assert.Equal(new[] { 1m, 3m, 6m, 10m }, ledger.Items.Select(i => i.SkuNum).OrderBy(n => n));
        Assert.Equal(4, ledger.TotalCount);
        // The stock figure is the quantity held, in all rooms or in one.
        Assert.Equal(12, await Inventory(s => s.GetInventoryNumByProductAsync(w.P1, null)));
        Assert.Equal(7, await Inventory(s => s.GetInventoryNumByProductAsync(w.P1, w.Room1)));

        var withRooms = await Inventory(s => s.GetProductListWithRoomAndSkuAsync(new QueryProductWithInventoryDto { ProductName = w.Tag }));
        // Both products match the tag; P1 totals 7 + 5 = 12 over its rooms and P2 totals 4.
        Assert.Equal(new[] { (w.P1, 12m), (w.P2, 4m) }, withRooms.Items.Select(p => (p.ProductId, p.SkuNum)));
        var withSku = await Inventory(s => s.GetProductListWithSkuAsync(new QueryProductWithInventoryDto { ProductName = w.Tag }));
        Assert.Equal(new[] { 4m, 12m }, withSku.Items.Select(p => p.CurrentNum).OrderBy(n => n));
        // P1's SKUs hold 7 and 5, which sum to 12.
        Assert.Equal(12, (await Inventory(s => s.GetProductWithSkuAsync(w.P1))).SkuList.Sum(k => k.Num));

        // An unknown sort field is not passed to the query: the list falls back to the newest entries first.
        var list = await Inventory(s => s.GetInventoryListAsync(new QueryInventoryDto { ProeuctId = w.P1, Sorting = "Weight DESC" }));
        Assert.Equal(4, list.TotalCount);
        // Putting the returned rows in newest-first order by CreationTime must leave their order
        // unchanged.
        Assert.Equal(list.Items.OrderByDescending(i => i.CreationTime).Select(i => i.Id), list.Items.Select(i => i.Id));
    }

    [Fact]
    public async Task One_call_puts_in_takes_out_and_counts_and_a_failing_step_undoes_it_all()
    {
        var w = await SeedAsync();
        var client = _factory.ClientFor(SparePartFactory.AdminId);
        // Each body puts 2 of P2 onto shelf 1, takes outNum of P1 from Sku11 (room 1 holds 7) and
        // counts Sku21 as 9, all in one request.
        object Body(decimal outNum) => new
        {
            roomId = w.Room1,
            inItems = new[] { new { productId = w.P2, shelfId = w.Shelf1, num = 2 } },
            outItems = new[] { new { productSkuId = w.Sku11, num = outNum } },
            checkItems = new[] { new { productSkuId = w.Sku21, productId = w.P2, shelfId = w.Shelf1, num = 9 } },
        };

        // Taking 100 of P1 when room 1 holds only 7 fails, and the business error comes back as
        // 403 Forbidden.
        var failed = await client.PostAsJsonAsync("api/app/inventory/product-inventory-out-store-check", Body(100));
        Assert.Equal(HttpStatusCode.Forbidden, failed.StatusCode);
        var ok = await client.PostAsJsonAsync("api/app/inventory/product-inventory-out-store-check", Body(1));
        // With outNum 1, room 1 keeps 7 − 1 = 6 of P1. P2 goes from 4 to 6 with the in line and is
        // then counted to 9, as the next lines check.
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);

        var skus = (await Inventory(s => s.GetProductListWithSkuAsync(new QueryProductWithInventoryDto { ProductName = w.Tag }))).Items
            .SelectMany(p => p.SkuList).Where(k => k.RoomId == w.Room1).ToDictionary(k => k.ProductId, k => k.Num);
        Assert.Equal(6, skus[w.P1]);
        Assert.Equal(9, skus[w.P2]);
    }

    [Fact]
    public async Task Warning_limits_are_set_per_room_and_flag_the_stock()
    {
        var w = await SeedAsync();
        // Setting limits for the same product and room twice keeps the second pair: min 8, max −1.
        // The second call also returns a fixed message.
        await Inventory(s => s.SetStoreRoomWarningAsync(new SetStoreRoomWarningDto { ProductId = w.P1, RoomId = w.Room1, MinLimit = 3, MaxLimit = 5 }));
        Assert.Equal("设置成功！", await Inventory(s => s.SetStoreRoomWarningAsync(new SetStoreRoomWarningDto { ProductId = w.P1, RoomId = w.Room1, MinLimit = 8, MaxLimit = -1 })));

        var product = (await Inventory(s => s.GetProductListWithRoomAndSkuAsync(new QueryProductWithInventoryDto { ProductName = w.Tag }))).Items.Single(p => p.ProductId == w.P1);
        var room1 = product.RoomWarnings.Single(r => r.RoomId == w.Room1);
        // With 7 held, stock is under the min of 8, so IsOverMin is true. A max of −1 is not
        // exceeded, and since one flag is set, IsNormal is false.
        Assert.Equal((7m, 8m, -1m), (room1.CurrentNum, room1.MinLimit, room1.MaxLimit));
        Assert.True(room1.IsOverMin);
        Assert.False(room1.IsOverMax);
        Assert.False(room1.IsNormal);
    }

    [Fact]
    public async Task Pending_requisitions_lock_the_stock_of_the_queried_room()
    {
        var w = await SeedAsync();
        await _factory.RunAsync(async sp =>
        {
            var products = Get<IRepository<StoreProductEntity, Guid>>(sp);
            (await products.GetAsync(w.P1)).RoomId = w.Room1;
            await Get<IRepository<RequestProductFormEntity, Guid>>(sp).InsertAsync(new RequestProductFormEntity(Guid.NewGuid())
            {
                FormType = RequestFormTypeEnum.领用, RequestProductFormItems =
                {
                    new() { ProductId = w.P1, RoomId = w.Room1, MaterialRequisitionsFormStatus = HighValueConsumableMaterialStateEnum.ProductPast, QuantityRequisitionDirectorLead = 6 },
                    new() { ProductId = w.P1, RoomId = w.Room1, MaterialRequisitionsFormStatus = HighValueConsumableMaterialStateEnum.SendStorage, QuantityRequisitionDirectorLead = 3 },
                }
            });
        });

        var product = Assert.Single((await Inventory(s => s.GetProductListWithRoomAndSkuAsync(new QueryProductWithInventoryDto { ProductName = w.Tag, RoomId = w.Room1 }))).Items);
        var room1 = product.RoomWarnings.Single(r => r.RoomId == w.Room1);
        // Locked is 6 + 3 = 9; available is 7 held − 9 locked = −2, which sets IsOverLock.
        Assert.Equal((7m, 9m, -2m), (room1.CurrentNum, room1.LockNum, room1.TotalAvaliableNum));
        Assert.True(room1.IsOverLock);
    }

    [Fact]
    public async Task Warning_list_shows_the_limits_stock_pending_issue_and_quantity_to_buy_of_each_product()
    {
        var w = await SeedAsync();
        // P1 in room 1 gets min 8 and max 10. P2 has no limits set, so its figures below stay at
        // zero apart from its stock.
        await Inventory(s => s.SetStoreRoomWarningAsync(new SetStoreRoomWarningDto { ProductId = w.P1, RoomId = w.Room1, MinLimit = 8, MaxLimit = 10 }));
        // Requisitions of P1 ×2: one approved and waiting to be taken out (pending), one taken already.
        await _factory.RunAsync(async sp =>
        {
            // Only the WaitOutConfirm form counts as pending (NeedNum 2); the form whose state is
            // 已领用 adds nothing.
            foreach (var state in new[] { RequestProductFormStateEnum.WaitOutConfirm, RequestProductFormStateEnum.已领用 })
                await Get<IRepository<RequestProductFormEntity, Guid>>(sp).InsertAsync(new RequestProductFormEntity(Guid.NewGuid())
                    { FormType = RequestFormTypeEnum.领用, State = state, RequestProductFormItems = { new() { ProductId = w.P1, Num = 2 } } });
        });

        var list = await _factory.ClientFor(SparePartFactory.AdminId)
            .GetFromJsonAsync<PagedResultDto<ProductRoomWarningDto>>($"api/app/inventory/product-warning-list?RoomId={w.Room1}&MaxResultCount=1000");
        var (p1, p2) = (list.Items.Single(r => r.ProductId == w.P1), list.Items.Single(r => r.ProductId == w.P2));
        // P1 shows room 1 stock 7, stock over all rooms 12, pending 2, and balance and buy
        // quantity 5 each.
        Assert.Equal((8m, 10m, 7m, 12, 2m, 5m, 5m), (p1.MinLimit, p1.MaxLimit, p1.CurrentNum, p1.TotalNum, p1.NeedNum, p1.BalanceNum, p1.BuyNum));
        Assert.Equal((4m, 0m, 0m), (p2.CurrentNum, p2.NeedNum, p2.BuyNum));
        // The rows come back with the largest quantity to buy first.
        Assert.Equal(list.Items.Select(r => r.BuyNum).OrderByDescending(n => n), list.Items.Select(r => r.BuyNum));
    }

    [Fact]
    public async Task Statistics_by_room_day_month_and_in_out_over_http()
    {
        var w = await SeedAsync();
        // Stores a stock snapshot of 11 for room 1 dated today; the month query below reads it.
        await _factory.RunAsync(sp => Get<IStoreRoomStockStatisticsRepository>(sp).InsertAsync(
            new StoreRoomStockStatistics(Guid.NewGuid(), w.Room1, "r", DateTime.Now.Date, 11, null)));
        var client = _factory.ClientFor(SparePartFactory.AdminId);
        async Task<JsonElement> GetAsync(string url) => JsonDocument.Parse(await client.GetStringAsync("api/app/inventory-statistics/" + url)).RootElement;
        var today = DateTime.Now.ToString("yyyy-MM-dd");

        var room = (await GetAsync($"room-statistics?storeRoomCode={w.Code1}")).GetProperty("items");
        // Room 1 took in 10 + 4 = 14 and gave out 3; its current stock is 7 of P1 plus 4 of P2,
        // also 11.
        Assert.Equal((14m, 3m, 11m), (room[0].GetProperty("inFormCount").GetDecimal(), room[0].GetProperty("outFormCount").GetDecimal(), room[0].GetProperty("currentStock").GetDecimal()));
        var all = (await GetAsync("room-statistics-all")).GetProperty("items");
        Assert.Contains(all.EnumerateArray(), r => r.GetProperty("storeRoomCode").GetString() == w.Code1);

        // Listing operateTypes twice in the query string binds both types. The result keys "s1" by
        // each type's name: P1 came in as 10 + 6 = 16 and went out as 3 today.
        var day = await GetAsync($"day-statistics?operateTypes=InStore&operateTypes=出库&productId={w.P1}&begin={today}&end={today}");
        Assert.Equal(16m, day.GetProperty("s1").GetProperty("InStore")[0].GetProperty("count").GetDecimal());
        Assert.Equal(3m, day.GetProperty("s1").GetProperty("出库")[0].GetProperty("count").GetDecimal());

        var month = (await GetAsync($"room-stock?roomId={w.Room1}&start={today}")).GetProperty("items");
        // A range starting today spans one month, whose stock is today's snapshot of 11.
        Assert.Equal(11m, Assert.Single(month.EnumerateArray()).GetProperty("stock").GetDecimal());

        var inOut = (await GetAsync($"store-room-in-and-out-store-statistics?roomId={w.Room1}&start={today}T00:00:00&end={today}T23:00:00")).GetProperty("items");
        // Room 1's in and out by day match its form totals, 14 and 3.
        Assert.Equal((14m, 3m), (inOut[0].GetProperty("inStoreNum").GetDecimal(), inOut[0].GetProperty("outStoreNum").GetDecimal()));

        // An unknown room code raises a business error: 403, with the code in the message.
        var unknown = await client.GetAsync("api/app/inventory-statistics/room-statistics?storeRoomCode=no-such-room");
        Assert.Equal(HttpStatusCode.Forbidden, unknown.StatusCode);
        Assert.Contains("no-such-room", await unknown.Content.ReadAsStringAsync());
    }

    // ---- the rules they rest on ----

    private static readonly DateTime Day = new(2001, 3, 2, 10, 0, 0);

    /// <summary>
    /// Writes ledger rows straight to the repository, giving CreationTime the same value as
    /// OperationTime, so newest-first order follows the given times.
    /// </summary>
    private async Task LedgerAsync(Guid productId, params (InventoryOperateTypeEnum type, decimal num, DateTime time, string batch)[] rows)
        => await _factory.RunAsync(async sp =>
        {
            foreach (var r in rows)
                await Get<IRepository<InventoryEntity, Guid>>(sp).InsertAsync(new InventoryEntity(Guid.NewGuid())
                    { ProductId = productId, OperateType = r.type, Num = r.num, OperationTime = r.time, CreationTime = r.time, Batch = r.batch });
        });

    /// <summary>
    /// Writes a store form with one item per line straight to the repository, without touching SKUs
    /// or the ledger.
    /// </summary>
    private async Task FormAsync(StoreFormOperateTypeEnum type, DateTime time, string batch, params (Guid room, Guid? shelf, Guid product, decimal num)[] lines)
        => await _factory.RunAsync(async sp =>
        {
            var form = new StoreFormEntity { FormType = type, OperationTime = time, Batch = batch };
            foreach (var l in lines)
                form.StoreFormItems.Add(new StoreFormItemEntity { FormId = form.Id, RoomId = l.room, ShelfId = l.shelf, ProductId = l.product, Num = l.num });
            await Get<IRepository<StoreFormEntity, Guid>>(sp).InsertAsync(form);
        });

    [Fact]
    public async Task Ledger_list_pages_from_one_filters_whole_days_and_sorts_only_by_known_fields()
    {
        var w = await SeedAsync(forms: false);
        // Five in rows on 1 to 5 January at 18:00, each with an amount equal to its day.
        await LedgerAsync(w.P1, Enumerable.Range(1, 5).Select(d => (InventoryOperateTypeEnum.InStore, (decimal)d, new DateTime(2001, 1, d, 18, 0, 0), "")).ToArray());

        // SkipCount is a page number: page 2 of 2 rows is the 3rd and 4th newest. The total counts every row, whatever the stock-in page size.
        var page = await Inventory(s => s.GetProductInventoryInOutAsync(new QueryProductInventoryInOutDto { ProductId = w.P1, SkipCount = 2, MaxResultCount = 2, MaxResultCountInStore = 2 }));
        // Newest first gives 5, 4, 3, 2, 1; the second page of two therefore holds 3 and 2.
        Assert.Equal(new[] { 3m, 2m }, page.Items.Select(i => i.SkuNum));
        Assert.Equal(5, page.TotalCount);
        // The row stored at 18:00 on 3 January comes back as midnight, so the page gives the date
        // without its time.
        Assert.Equal(new DateTime(2001, 1, 3), page.Items[0].OperationTime);

        async Task<decimal[]> ListAsync(string sorting, DateTime? start = null, DateTime? end = null) =>
            (await Inventory(s => s.GetInventoryListAsync(new QueryInventoryDto { ProeuctId = w.P1, Sorting = sorting, StartDate = start, EndDate = end })))
            .Items.Select(i => i.Num).ToArray();
        // A known field with a lower-case direction is accepted.
        Assert.Equal(new[] { 1m, 2m, 3m, 4m, 5m }, await ListAsync("num asc"));
        // An unknown direction, a trailing comma or an extra word are each dropped, and the list
        // falls back to newest first.
        foreach (var bad in new[] { "Num UP", "Num DESC,", "Num DESC extra" })
            Assert.Equal(new[] { 5m, 4m, 3m, 2m, 1m }, await ListAsync(bad));
        // The start day counts from midnight and the end day to its last moment.
        Assert.Equal(new[] { 4m, 3m, 2m }, await ListAsync(null, new DateTime(2001, 1, 2, 23, 0, 0), new DateTime(2001, 1, 4)));
    }

    [Fact]
    public async Task Room_statistics_sum_the_rooms_lines_and_each_area_with_its_sub_areas()
    {
        var w = await SeedAsync(forms: false);
        // Adds area T at level 002 and S1 at level 001001, below shelf S (001), and puts a SKU of
        // 4 of P1 on S1. Rooms hold no other SKUs, since the world was seeded without forms.
        var child = await _factory.RunAsync(async sp =>
        {
            var areas = Get<IRepository<StoreRoomArea, Guid>>(sp);
            await areas.InsertAsync(new StoreRoomArea(Guid.NewGuid()) { RoomId = w.Room1, AreaName = "T", AreaCode = "T", LevelCode = "002" });
            var c = await areas.InsertAsync(new StoreRoomArea(Guid.NewGuid()) { RoomId = w.Room1, AreaName = "S1", AreaCode = "S1", LevelCode = "001001" });
            var sku = new Products.ProductSkus.ProductSku(Guid.NewGuid()) { ProductId = w.P1, RoomId = w.Room1, ShelfId = c.Id, Num = 4 };
            await Get<IRepository<Products.ProductSkus.ProductSku, Guid>>(sp).InsertAsync(sku);
            return c.Id;
        });
        var tShelf = await _factory.RunAsync(async sp => (await Get<IRepository<StoreRoomArea, Guid>>(sp).GetAsync(a => a.RoomId == w.Room1 && a.AreaCode == "T")).Id);
        // On 2 March room 1 takes in 5 of P1 on S1 and 2 of P2 on T; room 2 takes in 7, which room
        // 1's figures must not include.
        await FormAsync(StoreFormOperateTypeEnum.In, Day, "", (w.Room1, child, w.P1, 5), (w.Room1, tShelf, w.P2, 2), (w.Room2, w.Shelf2, w.P1, 7));
        await FormAsync(StoreFormOperateTypeEnum.Out, Day, "", (w.Room1, w.Shelf1, w.P1, 1));
        // This in form of 100 is dated two months earlier, in January, outside the queried range
        // of March.
        await FormAsync(StoreFormOperateTypeEnum.In, Day.AddMonths(-2), "", (w.Room1, w.Shelf1, w.P1, 100));

        var rows = (await Statistics(s => s.GetRoomStatisticsAsync(new GetStoreRoomStatisticsRequestDto
            { StoreRoomCode = w.Code1, Begin = new DateTime(2001, 3, 1), End = new DateTime(2001, 3, 31) }))).Items;
        // The first row is the whole room, without an area code.
        Assert.Null(rows[0].StoreRoomAreaCode);
        var byArea = rows.ToDictionary(r => r.StoreRoomAreaCode ?? "room", r => (r.InFormCount, r.OutFormCount, r.CurrentStock));
        // The room totals 5 + 2 = 7 in and 1 out, and holds 4, the SKU on S1.
        Assert.Equal((7m, 1m, 4m), byArea["room"]);
        // S counts its own out line and, as the parent of S1, S1's 5 in and 4 held.
        Assert.Equal((5m, 1m, 4m), byArea["S"]);
        Assert.Equal((5m, 0m, 4m), byArea["S1"]);
        Assert.Equal((2m, 0m, 0m), byArea["T"]);
        Assert.Equal(100, rows[0].TotalStock);

        // Days run from the start's day to the end's day, both included, whatever their times of day.
        Task<IReadOnlyList<StoreRoomInAndOutStoreDto>> DaysAsync(DateTime start, DateTime end) => Statistics(async s => (await s.GetStoreRoomInAndOutStoreStatisticsAsync(
            new GetStoreRoomInAndOutStoreStatisticsRequestDto { RoomId = w.Room1, Start = start, End = end })).Items);
        // The range runs from 15:00 on 1 March to 09:00 on 3 March and gives three days; only 2
        // March has movements.
        var days = await DaysAsync(new DateTime(2001, 3, 1, 15, 0, 0), new DateTime(2001, 3, 3, 9, 0, 0));
        Assert.Equal(new[] { (1, 0m, 0m), (2, 7m, 1m), (3, 0m, 0m) }, days.Select(d => (d.Date.Day, d.InStoreNum, d.OutStoreNum)));
        Assert.Equal("room " + w.Code1, days[0].RoomName);
        // An end at midnight on 2 March still includes that whole day.
        Assert.Equal(new[] { (1, 0m, 0m), (2, 7m, 1m) }, (await DaysAsync(new DateTime(2001, 3, 1), new DateTime(2001, 3, 2))).Select(d => (d.Date.Day, d.InStoreNum, d.OutStoreNum)));
    }

    [Fact]
    public async Task Day_statistics_give_every_type_one_entry_a_day_and_filter_rooms_by_form_batch()
    {
        var w = await SeedAsync(forms: false);
        var d1 = new DateTime(2001, 5, 1, 10, 0, 0);
        // On 1 May: in 4, batch B1. On 3 May: in 2, batch B2, and out 1, batch B1. Only batch B1
        // has a form in room 1.
        await LedgerAsync(w.P1, (InventoryOperateTypeEnum.InStore, 4, d1, "B1"), (InventoryOperateTypeEnum.InStore, 2, d1.AddDays(2), "B2"),
            (InventoryOperateTypeEnum.出库, 1, d1.AddDays(2), "B1"));
        await FormAsync(StoreFormOperateTypeEnum.In, d1, "B1", (w.Room1, w.Shelf1, w.P1, 4));
        var types = new List<InventoryOperateTypeEnum> { InventoryOperateTypeEnum.InStore, InventoryOperateTypeEnum.出库 };
        Task<InventorySDto> DaysAsync(Guid? room) => Statistics(s => s.GetDayStatisticsAsync(new InventoryDayRequestDto
            { OperateTypes = types, ProductId = w.P1, RoomId = room, Begin = d1, End = d1.AddDays(2) }));

        var all = await DaysAsync(null);
        // Every type has one entry for each of 1, 2 and 3 May, with 0 on days without rows.
        Assert.Equal(new[] { 4m, 0m, 2m }, all.S1[InventoryOperateTypeEnum.InStore].Select(x => x.Count));
        Assert.Equal(new[] { 0m, 0m, 1m }, all.S1[InventoryOperateTypeEnum.出库].Select(x => x.Count));
        // S2 holds two entries per type, with these remarks, in this order.
        Assert.Equal(new[] { "当前周", "上周" }, all.S2[InventoryOperateTypeEnum.InStore].Select(x => x.Remark));

        var room = await DaysAsync(w.Room1);
        // Filtering by room 1 keeps only rows whose batch has a form in room 1: B1's in of 4 stays
        // and B2's in of 2 is dropped.
        Assert.Equal(new[] { 4m, 0m, 0m }, room.S1[InventoryOperateTypeEnum.InStore].Select(x => x.Count));
        // The out row of 1 on 3 May belongs to batch B1 and so stays.
        Assert.Equal(1m, room.S1[InventoryOperateTypeEnum.出库][2].Count);

        types = new();
        // Asking for no operate types at all raises a business error.
        await Assert.ThrowsAsync<Volo.Abp.UserFriendlyException>(() => DaysAsync(null));
    }

    [Fact]
    public async Task Monthly_room_stock_is_the_months_last_snapshot_summed_over_rooms()
    {
        var w = await SeedAsync(forms: false);
        await _factory.RunAsync(async sp =>
        {
            var repo = Get<IStoreRoomStockStatisticsRepository>(sp);
            // February snapshots: room 1 holds 5 on the 3rd and 8 on the 20th; room 2 holds 3 on
            // the 10th.
            foreach (var (room, day, stock) in new[] { (w.Room1, 3, 5m), (w.Room1, 20, 8m), (w.Room2, 10, 3m) })
                await repo.InsertAsync(new StoreRoomStockStatistics(Guid.NewGuid(), room, "r", new DateTime(1999, 2, day), stock, null));
        });
        Task<IReadOnlyList<StoreRoomStockMonthStatisticsDto>> MonthsAsync(Guid? room) => Statistics(async s => (await s.GetRoomStockAsync(
            new StoreRoomStockMonthStatisticsRequestDto { RoomId = room, Start = new DateTime(1999, 1, 15), End = new DateTime(1999, 3, 3) })).Items);

        // 15 January to 3 March covers January, February and March. Room 1's February figure is
        // its later snapshot, 8, and months without snapshots give 0.
        Assert.Equal(new[] { 0m, 8m, 0m }, (await MonthsAsync(w.Room1)).Select(m => m.Stock));
        var sum = await MonthsAsync(null);
        // Over all rooms, February sums each room's last snapshot: 8 + 3 = 11.
        Assert.Equal(new[] { 0m, 11m, 0m }, sum.Select(m => m.Stock));
        Assert.Equal(new DateTime(1999, 2, 1), sum[1].Date);
        // The summed months carry the first day of the month and an empty RoomId.
        Assert.All(sum, m => Assert.Equal(Guid.Empty, m.RoomId));
    }

    [Fact]
    public async Task Room_flags_treat_minus_one_as_no_limit_and_low_stock_rooms_can_be_dropped()
    {
        var w = await SeedAsync(forms: false);
        await _factory.RunAsync(async sp =>
        {
            var repo = Get<IRepository<StoreRoomWarnings.StoreRoomWarning, Guid>>(sp);
            // Warning rows with stock and limits set directly: 30 within −1 and 50; 5 under a min
            // of 10; 0 with min 0 and no max; 50 at exactly 50.
            foreach (var (product, room, current, min, max) in new[] { (w.P1, w.Room1, 30m, -1m, 50m), (w.P1, w.Room2, 5m, 10m, -1m), (w.P2, w.Room1, 0m, 0m, -1m), (w.P2, w.Room2, 50m, 0m, 50m) })
                await repo.InsertAsync(new StoreRoomWarnings.StoreRoomWarning(Guid.NewGuid()) { ProductId = product, RoomId = room, CurrentNum = current, MinLimit = min, MaxLimit = max });
        });
        // ToDictionary would throw on a second row for the same product and room, so this also
        // checks there is one row per pair.
        async Task<Dictionary<(Guid, Guid), StoreRoomWarningDto>> FlagsAsync(bool dropLow) =>
            (await Inventory(s => s.GetProductListWithRoomAndSkuAsync(new QueryProductWithInventoryDto { ProductName = w.Tag, IsFilterLowStockData = dropLow }))).Items
            .SelectMany(p => p.RoomWarnings).ToDictionary(r => (r.ProductId, r.RoomId!.Value));

        var flags = await FlagsAsync(false);
        var (a, b, c, d) = (flags[(w.P1, w.Room1)], flags[(w.P1, w.Room2)], flags[(w.P2, w.Room1)], flags[(w.P2, w.Room2)]);
        Assert.True(a.IsNormal && !a.IsOverMax && !a.IsOverMin);
        Assert.True(!b.IsNormal && b.IsOverMin && !b.IsOverMax);
        // A stock of 0 with a min of 0 is not under its min.
        Assert.True(c.IsNormal && c.TotalAvaliableNum == 0);
        // A stock equal to the max is not over it.
        Assert.True(d.IsNormal && !d.IsOverMax);

        // With IsFilterLowStockData set, the row for P2 in room 1, which holds 0, is dropped.
        Assert.DoesNotContain((w.P2, w.Room1), (await FlagsAsync(true)).Keys);
    }
}
