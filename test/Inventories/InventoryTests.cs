using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Jalrinix.SparePart.Inventories;
using Jalrinix.SparePart.Inventories.Dtos;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.Store;
using Jalrinix.SparePart.Store.InventoryInOut;
using Jalrinix.SparePart.StoreFroms;
using Jalrinix.SparePart.StoreRoomAreas;
using Jalrinix.SparePart.StoreRooms;
using Jalrinix.SparePart.StoreRoomStockStatisticEntitys;
using Microsoft.Extensions.DependencyInjection;
using SparePart.Core;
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
        var tag = Guid.NewGuid().ToString("N")[..8];
        var ids = await _factory.RunAsync(async sp =>
        {
            var rooms = Get<IRepository<StoreRoom, Guid>>(sp);
            var areas = Get<IRepository<StoreRoomArea, Guid>>(sp);
            var products = Get<IRepository<StoreProductEntity, Guid>>(sp);
            var r = new Guid[6];
            for (var i = 0; i < 2; i++)
            {
                var room = await rooms.InsertAsync(new StoreRoom(Guid.NewGuid())
                    { RoomCode = $"{tag}-{i}", RoomName = $"room {tag}-{i}", MaxLimit = "100", RoomPosition = Guid.NewGuid().ToString(), IsUse = true });
                var shelf = await areas.InsertAsync(new StoreRoomArea(Guid.NewGuid()) { RoomId = room.Id, AreaName = "S", AreaCode = "S", LevelCode = "001" });
                r[i * 2] = room.Id;
                r[i * 2 + 1] = shelf.Id;
            }
            for (var i = 0; i < 2; i++)
                r[4 + i] = (await products.InsertAsync(new StoreProductEntity(Guid.NewGuid())
                    { ProductName = $"part {tag} {i}", CategoryId = Guid.NewGuid(), Unit = "pc" }.SetProductCode($"{tag}-{i}"))).Id;
            return r;
        });
        var w = new World(tag, ids[0], $"{tag}-0", ids[1], ids[2], ids[3], ids[4], ids[5], Guid.Empty, Guid.Empty, Guid.Empty);
        if (!forms) return w;

        await _factory.RunAsync(sp => Get<IInStoreAppService>(sp).InStoreAsync(new CreateInStoreFormDto
        {
            RoomId = w.Room1,
            Items = { new() { ProductId = w.P1, ShelfId = w.Shelf1, Num = 10 }, new() { ProductId = w.P2, ShelfId = w.Shelf1, Num = 4 } }
        }));
        await _factory.RunAsync(sp => Get<IInStoreAppService>(sp).InStoreAsync(new CreateInStoreFormDto
            { RoomId = w.Room2, Items = { new() { ProductId = w.P1, ShelfId = w.Shelf2, Num = 6 } } }));
        w = await _factory.RunAsync(async sp =>
        {
            var skus = await Get<IRepository<Products.ProductSkus.ProductSku, Guid>>(sp).GetListAsync(s => s.ProductId == w.P1 || s.ProductId == w.P2);
            Guid Sku(Guid p, Guid room) => skus.Single(s => s.ProductId == p && s.RoomId == room).Id;
            return w with { Sku11 = Sku(w.P1, w.Room1), Sku21 = Sku(w.P2, w.Room1), Sku12 = Sku(w.P1, w.Room2) };
        });
        await _factory.RunAsync(sp => Get<IOutStoreAppService>(sp).OutStoreAsync(new CreateOutStoreFormDto
            { RoomId = w.Room1, Items = { new() { ProductSkuId = w.Sku11, Num = 3 } } }));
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
        Assert.Equal(12, byId.CurrentNum);
        Assert.Equal(new[] { (w.Room1, 7m), (w.Room2, 5m) }, byId.InventoryList.Select(i => (i.RoomId!.Value, i.Num)));
        Assert.Equal("S", byId.InventoryList[0].ShelfName);

        // The ledger of P1: in 10, in 6, out 3, a count 1 short.
        var ledger = await Inventory(s => s.GetProductInventoryInOutAsync(new QueryProductInventoryInOutDto { ProductId = w.P1, SkipCount = 1, MaxResultCount = 10 }));
        Assert.Equal(new[] { 1m, 3m, 6m, 10m }, ledger.Items.Select(i => i.SkuNum).OrderBy(n => n));
        Assert.Equal(4, await Inventory(s => s.GetInventoryNumByProductAsync(w.P1, null)));

        var withRooms = await Inventory(s => s.GetProductListWithRoomAndSkuAsync(new QueryProductWithInventoryDto { ProductName = w.Tag }));
        Assert.Equal(new[] { (w.P1, 12m), (w.P2, 4m) }, withRooms.Items.Select(p => (p.ProductId, p.SkuNum)));
        var withSku = await Inventory(s => s.GetProductListWithSkuAsync(new QueryProductWithInventoryDto { ProductName = w.Tag }));
        Assert.Equal(new[] { 4m, 12m }, withSku.Items.Select(p => p.CurrentNum).OrderBy(n => n));
        Assert.Equal(12, (await Inventory(s => s.GetProductWithSkuAsync(w.P1))).SkuList.Sum(k => k.Num));

        // An unknown sort field is not passed to the query: the list falls back to the newest entries first.
        var list = await Inventory(s => s.GetInventoryListAsync(new QueryInventoryDto { ProeuctId = w.P1, Sorting = "Weight DESC" }));
        Assert.Equal(4, list.TotalCount);
        Assert.Equal(list.Items.OrderByDescending(i => i.CreationTime).Select(i => i.Id), list.Items.Select(i => i.Id));
    }

    [Fact]
    public async Task One_call_puts_in_takes_out_and_counts_and_a_failing_step_undoes_it_all()
    {
        var w = await SeedAsync();
        var client = _factory.ClientFor(SparePartFactory.AdminId);
        object Body(decimal outNum) => new
        {
            roomId = w.Room1,
            inItems = new[] { new { productId = w.P2, shelfId = w.Shelf1, num = 2 } },
            outItems = new[] { new { productSkuId = w.Sku11, num = outNum } },
            checkItems = new[] { new { productSkuId = w.Sku21, productId = w.P2, shelfId = w.Shelf1, num = 9 } },
        };

        var failed = await client.PostAsJsonAsync("api/app/inventory/product-inventory-out-store-check", Body(100));
        Assert.Equal(HttpStatusCode.Forbidden, failed.StatusCode);
        var ok = await client.PostAsJsonAsync("api/app/inventory/product-inventory-out-store-check", Body(1));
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
        await Inventory(s => s.SetStoreRoomWarningAsync(new SetStoreRoomWarningDto { ProductId = w.P1, RoomId = w.Room1, MinLimit = 3, MaxLimit = 5 }));
        Assert.Equal("设置成功！", await Inventory(s => s.SetStoreRoomWarningAsync(new SetStoreRoomWarningDto { ProductId = w.P1, RoomId = w.Room1, MinLimit = 8, MaxLimit = -1 })));

        var product = (await Inventory(s => s.GetProductListWithRoomAndSkuAsync(new QueryProductWithInventoryDto { ProductName = w.Tag }))).Items.Single(p => p.ProductId == w.P1);
        var room1 = product.RoomWarnings.Single(r => r.RoomId == w.Room1);
        Assert.Equal((7m, 8m, -1m), (room1.CurrentNum, room1.MinLimit, room1.MaxLimit));
        Assert.True(room1.IsOverMin);
        Assert.False(room1.IsOverMax);
        Assert.False(room1.IsNormal);

        // One row per product, with or without a warning row of the room.
        var list = await Inventory(s => s.GetProductWarningListAsync(new QueryProductWarningDto { RoomId = w.Room1 }));
        Assert.Equal(list.Items.Count, list.TotalCount);
        Assert.True(list.TotalCount >= 2);
    }

    [Fact]
    public async Task Statistics_by_room_day_month_and_in_out_over_http()
    {
        var w = await SeedAsync();
        await _factory.RunAsync(sp => Get<IStoreRoomStockStatisticsRepository>(sp).InsertAsync(
            new StoreRoomStockStatistics(Guid.NewGuid(), w.Room1, "r", DateTime.Now.Date, 11, null)));
        var client = _factory.ClientFor(SparePartFactory.AdminId);
        async Task<JsonElement> GetAsync(string url) => JsonDocument.Parse(await client.GetStringAsync("api/app/inventory-statistics/" + url)).RootElement;
        var today = DateTime.Now.ToString("yyyy-MM-dd");

        var room = (await GetAsync($"room-statistics?storeRoomCode={w.Code1}")).GetProperty("items");
        Assert.Equal((14m, 3m, 11m), (room[0].GetProperty("inFormCount").GetDecimal(), room[0].GetProperty("outFormCount").GetDecimal(), room[0].GetProperty("currentStock").GetDecimal()));
        var all = (await GetAsync("room-statistics-all")).GetProperty("items");
        Assert.Contains(all.EnumerateArray(), r => r.GetProperty("storeRoomCode").GetString() == w.Code1);

        var day = await GetAsync($"day-statistics?operateTypes=InStore&operateTypes=出库&productId={w.P1}&begin={today}&end={today}");
        Assert.Equal(16m, day.GetProperty("s1").GetProperty("InStore")[0].GetProperty("count").GetDecimal());
        Assert.Equal(3m, day.GetProperty("s1").GetProperty("出库")[0].GetProperty("count").GetDecimal());

        var month = (await GetAsync($"room-stock?roomId={w.Room1}&start={today}")).GetProperty("items");
        Assert.Equal(11m, Assert.Single(month.EnumerateArray()).GetProperty("stock").GetDecimal());

        var inOut = (await GetAsync($"store-room-in-and-out-store-statistics?roomId={w.Room1}&start={today}T00:00:00&end={today}T23:00:00")).GetProperty("items");
        Assert.Equal((14m, 3m), (inOut[0].GetProperty("inStoreNum").GetDecimal(), inOut[0].GetProperty("outStoreNum").GetDecimal()));

        var unknown = await client.GetAsync("api/app/inventory-statistics/room-statistics?storeRoomCode=no-such-room");
        Assert.Equal(HttpStatusCode.Forbidden, unknown.StatusCode);
        Assert.Contains("no-such-room", await unknown.Content.ReadAsStringAsync());
    }
}
