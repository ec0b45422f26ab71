/*
 * Drives the product catalogue over HTTP as the admin user. Categories, rooms and SKUs are set up
 * through the ProductTestData helpers. Creating a product is expected to add its factory,
 * supplier, unit, tags and warning settings by name, to derive the product code from the category
 * code, and to refuse duplicates. The tests then check update, several lookup routes, deletion,
 * code-mark label events and the refusal to delete a product with stock. Error responses are JSON,
 * and ErrorAsync reads their error.message.
 */
using System.Net.Http.Json;
using Jalrinix.SparePart.Factories;
using Jalrinix.SparePart.InStoreAndOutStores;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.Products.ProductWarnings;
using Jalrinix.SparePart.StoreRoomWarnings;
using Jalrinix.SparePart.Suppliers;
using Jalrinix.SparePart.Units;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using static Jalrinix.SparePart.Products.ProductTestData;

namespace Jalrinix.SparePart.Products;

public class ProductCatalogueTests : IClassFixture<SparePartFactory>
{
    private readonly SparePartFactory _factory;
    private readonly HttpClient _client;
    /// <summary>
    /// One HttpClient per class instance, made for SparePartFactory.AdminId. xUnit builds a new
    /// instance for each test, so each test gets its own client.
    /// </summary>
    public ProductCatalogueTests(SparePartFactory factory) { _factory = factory; _client = factory.ClientFor(SparePartFactory.AdminId); }

    [Fact]
    public async Task Catalogue_creates_updates_lists_finds_and_deletes_products()
    {
        var category = await CategoryAsync(_factory);
        var room = await RoomAsync(_factory);
        // The unique factory name also keys the supplier and unit names, so the Single checks
        // below find only the rows this create added.
        var factoryName = "f-" + Guid.NewGuid().ToString("N")[..6];
        var pump = await ProductAsync(_client, category.Id, p =>
        {
            p.FactoryName = factoryName; p.SupplierName = "s-" + factoryName; p.Unit = "u-" + factoryName; p.Tags = new() { "设备", "液压" };
            // One warning setting for the room with limits 5 and 50, read back from the
            // warning-setting repository below.
            p.WarningSettings = new() { new() { RoomId = room.Id, MinLimit = 5, MaxLimit = 50 } };
        });
        // bolt uses the same factory name, and the Single check below still expects one factory
        // row, so a known name is reused rather than added again.
        var bolt = await ProductAsync(_client, category.Id, p => p.FactoryName = factoryName);

        // The code comes from the code generator, counting up per category code.
        Assert.Equal(category.CategoryCode + "0001", pump.ProductCode);
        // A fresh category starts at 0001, so the first two products take 0001 and 0002.
        Assert.Equal(category.CategoryCode + "0002", bolt.ProductCode);
        Assert.Equal(category.CategoryName, pump.CategoryName);
        // Both sides are sorted ordinally because the returned tag order is not asserted.
        Assert.Equal(new[] { "设备", "液压" }.Order(StringComparer.Ordinal), pump.Tags.Order(StringComparer.Ordinal));
        await _factory.RunAsync(async sp =>
        {
            Assert.Single(await sp.GetRequiredService<IRepository<FactoryEntity, Guid>>().GetListAsync(x => x.FactoryName == factoryName));
            Assert.Single(await sp.GetRequiredService<IRepository<Supplier, Guid>>().GetListAsync(x => x.SupplierName == "s-" + factoryName));
            Assert.Single(await sp.GetRequiredService<IRepository<ProductUnitList, Guid>>().GetListAsync(x => x.UnitName == "u-" + factoryName));
            var setting = Assert.Single(await sp.GetRequiredService<IProductWarningSettingRepository>().GetListAsync(x => x.ProductId == pump.Id));
            Assert.Equal((room.Id, 5m, 50m), (setting.RoomId.Value, setting.MinLimit, setting.MaxLimit));
        });

        // The update sends specification P-12, price 9 and only one of the two tags.
        var update = new CreateProductDto { Id = pump.Id, ProductName = pump.ProductName, SpecificationName = "P-12", CategoryId = category.Id, Price = 9, Tags = new() { "设备" } };
        var updated = await (await _client.PutAsJsonAsync("api/app/product", update)).Content.ReadFromJsonAsync<ProductDto>();
        // ProductCode is kept through the update.
        Assert.Equal(("P-12", 9m, pump.ProductCode), (updated.SpecificationName, updated.Price, updated.ProductCode));
        // A non-empty tag list replaces the stored tags, so 液压 is dropped.
        Assert.Equal(new[] { "设备" }, updated.Tags);

        var page = await _client.GetFromJsonAsync<PagedResultDto<ProductDto>>($"api/app/product?CategoryId={category.Id}&Sorting=ProductName");
        Assert.Equal(2, page.TotalCount);
        // The parameter name prodcutCode is used as written; the answer is true because bolt's
        // code exists.
        Assert.True(await (await _client.PostAsync($"api/app/product/is-product-code-exist?prodcutCode={bolt.ProductCode}", null)).Content.ReadFromJsonAsync<bool>());
        // Name plus factory returns only bolt, since pump has another name.
        var byName = await _client.GetFromJsonAsync<ListResultDto<ProductDto>>($"api/app/product/products?Name={bolt.ProductName}&Factory={factoryName}");
        Assert.Equal(bolt.Id, Assert.Single(byName.Items).Id);
        // ProductIds is repeated once per id to bind a list.
        var byIds = await _client.GetFromJsonAsync<ListResultDto<ProductDto>>($"api/app/product/products-by-ids?ProductIds={pump.Id}&ProductIds={bolt.Id}");
        Assert.Equal(2, byIds.Items.Count);
        var byCodes = await _client.GetFromJsonAsync<ListResultDto<ProductDto>>($"api/app/product/products-by-codes?ProductCodes={pump.ProductCode}");
        Assert.Equal(pump.Id, Assert.Single(byCodes.Items).Id);

        // Delete answers with the plain-text message 删除成功！ rather than JSON.
        Assert.Equal("删除成功！", await (await _client.DeleteAsync($"api/app/product/{bolt.Id}")).Content.ReadAsStringAsync());
        // Once bolt is deleted, its code no longer counts as existing.
        Assert.False(await (await _client.PostAsync($"api/app/product/is-product-code-exist?prodcutCode={bolt.ProductCode}", null)).Content.ReadFromJsonAsync<bool>());
    }

    [Fact]
    public async Task Catalogue_refuses_an_empty_category_and_a_second_product_of_the_same_name_and_specification()
    {
        var category = await CategoryAsync(_factory);
        var bolt = await ProductAsync(_client, category.Id);
        var same = new CreateProductDto { ProductName = bolt.ProductName, SpecificationName = bolt.SpecificationName, CategoryId = category.Id };
        // Same name and specification in the category is refused with status 403.
        Assert.StartsWith("已存在相同规格的产品", await ErrorAsync(await _client.PostAsJsonAsync("api/app/product", same), 403));
        same.CategoryId = Guid.Empty;
        // The same request with Guid.Empty as category gives the category message, not the
        // duplicate one.
        Assert.Equal("请选择分类！", await ErrorAsync(await _client.PostAsJsonAsync("api/app/product", same), 403));
        // The same name with another specification is another product.
        await ProductAsync(_client, category.Id, p => { p.ProductName = bolt.ProductName; p.SpecificationName = "M10"; });
    }

    [Fact]
    public async Task Code_mark_publishes_one_label_event_per_item()
    {
        var category = await CategoryAsync(_factory);
        var pump = await ProductAsync(_client, category.Id);
        var bolt = await ProductAsync(_client, category.Id);
        // Cast to the concrete DistributedEventBus type to read its PublishedEvents list.
        var bus = (DistributedEventBus)_factory.Services.GetRequiredService<IDistributedEventBus>();

        var input = new CodeMarkRequestDto { CodeMarkItems = new() { new() { ProductId = pump.Id, Num = 2 }, new() { ProductId = bolt.Id, Num = 5 } } };
        (await _client.PostAsJsonAsync("api/app/product/code-mark", input)).EnsureSuccessStatusCode();

        // Filtered to this test's two products, because other tests sharing the fixture publish to
        // the same bus.
        var events = bus.PublishedEvents.OfType<CodeMarkEto>().Where(x => x.ProductId == pump.Id || x.ProductId == bolt.Id).ToList();
        // One event per item, in request order, carrying each product's code and the requested Num
        // (2 and 5), not one event per label.
        Assert.Equal(new[] { (pump.ProductCode, 2), (bolt.ProductCode, 5) }, events.Select(x => (x.ProductCode, x.Num)));
        // Events also carry the product's category name.
        Assert.Equal(category.CategoryName, events[0].CategoryName);

        // An unknown product answers 404, and the items before it get no label.
        input.CodeMarkItems = new() { new() { ProductId = pump.Id, Num = 1 }, new() { ProductId = Guid.NewGuid(), Num = 1 } };
        await ErrorAsync(await _client.PostAsJsonAsync("api/app/product/code-mark", input), 404);
        // Counting all pump events, only the one from the earlier request is there.
        Assert.Single(bus.PublishedEvents.OfType<CodeMarkEto>(), x => x.ProductId == pump.Id);
    }

    [Fact]
    public async Task Update_keeps_the_tags_when_none_are_sent_and_keeps_only_the_warning_settings_of_the_rooms_sent()
    {
        var category = await CategoryAsync(_factory);
        var roomA = await RoomAsync(_factory);
        var roomB = await RoomAsync(_factory);
        var pump = await ProductAsync(_client, category.Id, p =>
        {
            p.Tags = new() { "设备" };
            p.WarningSettings = new() { new() { RoomId = roomA.Id, MinLimit = 1 }, new() { RoomId = roomB.Id, MinLimit = 2 } };
        });

        // Tags = new() is an empty list, and the stored tags are kept. WarningSettings names only
        // room B.
        var update = new CreateProductDto { Id = pump.Id, ProductName = pump.ProductName, CategoryId = category.Id, Tags = new(),
            WarningSettings = new() { new() { RoomId = roomB.Id, MinLimit = 3, MaxLimit = 9 } } };
        var updated = await (await _client.PutAsJsonAsync("api/app/product", update)).Content.ReadFromJsonAsync<ProductDto>();

        // The empty list left 设备 in place.
        Assert.Equal(new[] { "设备" }, updated.Tags);
        var setting = Assert.Single(await _factory.RunAsync(sp => sp.GetRequiredService<IProductWarningSettingRepository>().GetListAsync(x => x.ProductId == pump.Id)));
        // Room A's setting is gone and room B's now holds 3 and 9.
        Assert.Equal((roomB.Id, 3m, 9m), (setting.RoomId.Value, setting.MinLimit, setting.MaxLimit));
    }

    [Fact]
    public async Task A_product_with_stock_in_a_room_is_not_deleted()
    {
        var category = await CategoryAsync(_factory);
        var room = await RoomAsync(_factory);
        var pump = await ProductAsync(_client, category.Id);
        // Two units on the room's shelf through a SKU row.
        await SkuAsync(_factory, pump.Id, room, 2);
        // Recomputes the room warnings for the product from its SKUs before the delete is tried.
        await _factory.RunAsync(sp => sp.GetRequiredService<IStoreRoomWarningManager>().UpdateAsync(new() { pump.Id }));

        // Deletion fails with status 500, not the 403 of a user error, and the product is still
        // found afterwards.
        Assert.Equal(500, (int)(await _client.DeleteAsync($"api/app/product/{pump.Id}")).StatusCode);
        Assert.NotNull(await _factory.RunAsync(sp => sp.GetRequiredService<IProductRepository>().FindAsync(pump.Id)));
    }
}
