/*
 * Checks the stock import in UpdateProductStockAsync and the reports built on stock: paged and
 * by-id stock lists, room warnings, export, and expiring lots. Import rows give the category as a
 * slash path and the shelf as a room/area/shelf path, and the product is created or reused from
 * the row's name and code. Each test takes a fresh room from ProductTestData and filters by its
 * unique name, so other tests' rows don't interfere.
 */
using System.Net.Http.Json;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.Products.ProductSkus;
using Jalrinix.SparePart.Store;
using Jalrinix.SparePart.StoreRoomWarnings;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using static Jalrinix.SparePart.Products.ProductTestData;

namespace Jalrinix.SparePart.Products;

public class ProductStockTests : IClassFixture<SparePartFactory>
{
    private readonly SparePartFactory _factory;
    private readonly HttpClient _client;
    public ProductStockTests(SparePartFactory factory) { _factory = factory; _client = factory.ClientFor(SparePartFactory.AdminId); }

    private static UpdateProductStockDto Row(string name, string category, string roomArea, decimal stock)
        => new() { ProductName = name, ProductCode = name, SpecificationName = "M8", FactoryName = "f-" + name, CategoryFullName = category, RoomArea = roomArea, CurrentStock = stock, Price = 2 };

    private Task ImportAsync(params UpdateProductStockDto[] rows)
        => _factory.RunAsync(sp => sp.GetRequiredService<IProductAppService>().UpdateProductStockAsync(rows.ToList()));

    [Fact]
    public async Task Import_sets_the_stock_of_each_shelf_and_the_lists_show_it()
    {
        var room = await RoomAsync(_factory);
        var (pump, bolt) = ("pump-" + room.Name, "bolt-" + room.Name);
        // The path room/A/S matches the area and shelf that RoomAsync creates.
        var shelf = $"{room.Name}/A/{room.ShelfName}";
        // pump appears twice on the same shelf, with 3 then 4. Its category is Parts/Hydraulics,
        // and bolt's is Parts.
        await ImportAsync(Row(pump, "Parts/Hydraulics", shelf, 3), Row(pump, "Parts/Hydraulics", shelf, 4), Row(bolt, "Parts", shelf, 7));

        var page = await _client.GetFromJsonAsync<PagedResultDto<ProductWithStockDto>>($"api/app/product/with-stock?RoomId={room.Id}&Filter={room.Name}");
        // Rows of the same product and shelf leave the last row's stock.
        Assert.Equal(new[] { (bolt, 7m), (pump, 4m) }, page.Items.Select(x => (x.ProductName, x.Stock)).OrderBy(x => x.ProductName));
        // The category shown is the full slash path.
        Assert.Equal("Parts/Hydraulics", page.Items.Single(x => x.ProductName == pump).CategoryName);
        var ids = page.Items.Select(x => x.Id).ToList();
        // Answers a map from product id to stock in the room.
        var byIds = await _client.GetFromJsonAsync<Dictionary<Guid, decimal>>($"api/app/product/with-stock-by-ids?RoomId={room.Id}&ProductIds={ids[0]}&ProductIds={ids[1]}");
        Assert.Equal(new[] { 4m, 7m }, byIds.Values.OrderBy(x => x));

        var warnings = await _factory.RunAsync(sp => sp.GetRequiredService<IRepository<StoreRoomWarning, Guid>>().GetListAsync(x => x.RoomId == room.Id));
        // The import also leaves one warning row per product in the room, with CurrentNum equal to
        // the imported stock.
        Assert.Equal(new[] { 4m, 7m }, warnings.Select(x => x.CurrentNum).OrderBy(x => x));
        var export = await _factory.RunAsync(sp => sp.GetRequiredService<IProductAppService>().GetProductStocksAsync(room.Id));
        // Export gives the shelf as area/shelf without the room name: A/S.
        Assert.Equal(new[] { ("A/S", 4m), ("A/S", 7m) }, export.Select(x => (x.RoomArea, x.CurrentStock)).OrderBy(x => x.CurrentStock));
        var all = await _factory.RunAsync(sp => sp.GetRequiredService<IProductAppService>().GetAllListWithStockAsync(new QueryListWithStockRequestDto { Filter = room.Name }));
        Assert.Equal(2, all.Items.Count);
    }

    [Fact]
    public async Task Import_refuses_a_row_of_an_unknown_category_or_shelf()
    {
        var room = await RoomAsync(_factory);
        // An empty category path is refused before the shelf is looked at.
        var ex = await Assert.ThrowsAsync<UserFriendlyException>(() => ImportAsync(Row("x-" + room.Name, "", $"{room.Name}/S", 1)));
        Assert.Equal("类别:不存在", ex.Message);
        // A shelf the room lacks is refused, and the message names it. The other test accepts
        // room/S, so the shelf is found by the last segment.
        ex = await Assert.ThrowsAsync<UserFriendlyException>(() => ImportAsync(Row("y-" + room.Name, "Parts", $"{room.Name}/NoShelf", 1)));
        Assert.Equal("请先创建库位：NoShelf", ex.Message);
    }

    [Fact]
    public async Task Importing_again_replaces_the_stock_and_reuses_the_product()
    {
        var room = await RoomAsync(_factory);
        var name = "nut-" + room.Name;
        await ImportAsync(Row(name, "Parts", $"{room.Name}/S", 5));
        // A second import of the same product and shelf sets the stock to 2 rather than adding it
        // to 5.
        await ImportAsync(Row(name, "Parts", $"{room.Name}/S", 2));

        var skus = await _factory.RunAsync(sp => sp.GetRequiredService<IRepository<ProductSku, Guid>>().GetListAsync(x => x.RoomId == room.Id));
        // A single SKU row remains for the room.
        Assert.Equal(2m, Assert.Single(skus).Num);
    }

    [Fact]
    public async Task Expiring_stock_lists_the_lots_with_stock_whose_date_falls_in_the_window()
    {
        var category = await CategoryAsync(_factory);
        var room = await RoomAsync(_factory);
        var product = await ProductAsync(_client, category.Id);
        await SkuAsync(_factory, product.Id, room, 1, DateTime.Now.AddDays(-1));
        await SkuAsync(_factory, product.Id, room, 2, DateTime.Now.AddDays(3));
        await SkuAsync(_factory, product.Id, room, 3, DateTime.Now.AddDays(20));
        await SkuAsync(_factory, product.Id, room, 4, DateTime.Now.AddDays(60));
        // Lots here: expired yesterday (1), due in 3 days (2), in 20 days (3), in 60 days (4), an
        // expired lot with 0 units, and one with no date (5).
        await SkuAsync(_factory, product.Id, room, 0, DateTime.Now.AddDays(-1));
        await SkuAsync(_factory, product.Id, room, 5);

        async Task<decimal[]> ListAsync(ExpiredTypeEnum type) => (await _client.GetFromJsonAsync<PagedResultDto<ProductSkuDto>>(
            $"api/app/expired-product?RoomId={room.Id}&ExpiredType={type}&Keyword={product.ProductCode}")).Items.Select(x => x.Num).ToArray();
        // Today includes yesterday's lot. Each wider window adds the next date: OneWeek the 3-day
        // lot, OneMonth the 20-day lot, All the 60-day lot. The empty lot and the undated lot
        // never appear.
        Assert.Equal(new[] { 1m }, await ListAsync(ExpiredTypeEnum.Today));
        Assert.Equal(new[] { 1m, 2m }, await ListAsync(ExpiredTypeEnum.OneWeek));
        Assert.Equal(new[] { 1m, 2m, 3m }, await ListAsync(ExpiredTypeEnum.OneMonth));
        Assert.Equal(new[] { 1m, 2m, 3m, 4m }, await ListAsync(ExpiredTypeEnum.All));
        var item = (await _client.GetFromJsonAsync<PagedResultDto<ProductSkuDto>>($"api/app/expired-product?RoomId={room.Id}")).Items[0];
        // The lot carries its room's name and the shelf as the area/shelf path A/S.
        Assert.Equal((room.Name, "A/S"), (item.RoomName, item.ShelfName));
    }
}
