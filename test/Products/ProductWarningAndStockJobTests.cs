/*
 * Tests product devices, warning settings, the warning-generating job, the level rule, the warning
 * list and category stock totals. Calls go through the admin HTTP client or through services
 * resolved in a scope. Most tests build their own category, products and rooms with the statically
 * imported test-data helpers, seed SKU stock directly, then run a job or endpoint and read the
 * result over HTTP or straight from a repository. The warning tests keep one order: save settings,
 * seed stock, run the job, check the stored warnings. They then change stock and rerun the job to
 * see a warning updated or removed.
 */
using System.Net.Http.Json;
using Jalrinix.SparePart.Products.Dtos;
using Jalrinix.SparePart.Products.Jobs;
using Jalrinix.SparePart.Products.ProductCategories;
using Jalrinix.SparePart.Products.ProductSkus;
using Jalrinix.SparePart.Products.ProductWarnings;
using Jalrinix.SparePart.StoreFroms;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Application.Dtos;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Domain.Repositories;
using static Jalrinix.SparePart.Products.ProductTestData;

namespace Jalrinix.SparePart.Products;

/// <summary>Devices, warnings and their settings, category stock, and the jobs that a saved store form queues.</summary>
public class ProductWarningAndStockJobTests : IClassFixture<SparePartFactory>
{
    /// <summary>
    /// One factory instance is shared by every test in this class, so rows made by one test stay
    /// visible to the others; the tests filter by their own product, code or room to stay apart.
    /// </summary>
    private readonly SparePartFactory _factory;
    /// <summary>
    /// Acts as the admin user for every HTTP call in this class.
    /// </summary>
    private readonly HttpClient _client;
    public ProductWarningAndStockJobTests(SparePartFactory factory) { _factory = factory; _client = factory.ClientFor(SparePartFactory.AdminId); }

    /// <summary>
    /// Reads the stored warning rows for one product straight from the repository rather than
    /// through the list endpoint, which hides warnings that are within their limits.
    /// </summary>
    private Task<List<ProductWarning>> WarningsAsync(Guid productId)
        => _factory.RunAsync(sp => sp.GetRequiredService<IProductWarningRepository>().GetListAsync(x => x.ProductId == productId));

    /// <summary>
    /// Sets the stock of the first SKU found for the product. With more than one SKU, which one is
    /// changed is not fixed, so callers set stock while the product has a single SKU.
    /// </summary>
    private Task SetStockAsync(Guid productId, decimal num) => _factory.RunAsync(async sp =>
    {
        var sku = await sp.GetRequiredService<IRepository<ProductSku, Guid>>().FirstAsync(x => x.ProductId == productId);
        // The entity is only changed, with no explicit update call; the following assertions rely
        // on the change being saved when the scope's work ends.
        sku.Num = num;
    });

    /// <summary>
    /// Enqueues the job from the root provider. The assertions right after each call assume the job
    /// has already run once the enqueue completes.
    /// </summary>
    private Task RunWarningJobAsync(params Guid[] productIds)
        => _factory.Services.GetRequiredService<IBackgroundJobManager>().EnqueueAsync(new ProductWarningGenerateJobArgs { ProductIds = productIds.ToList() });

    [Fact]
    public async Task Product_devices_are_created_updated_read_listed_by_product_name_and_deleted()
    {
        // Both products share one category so they differ only in name, tags and device period.
        var category = await CategoryAsync(_factory);
        // Prefixing the name lets the name filter further down match only this product's device
        // and not the bolt's.
        var pump = await ProductAsync(_client, category.Id, p => { p.ProductName = "pump-" + p.ProductName; p.Tags = new() { "设备" }; });
        var bolt = await ProductAsync(_client, category.Id);
        var device = await (await _client.PostAsJsonAsync("api/app/product-device", new CreateUpdateProductDeviceDto { ProductId = pump.Id, MaintenancePeriod = 30 })).Content.ReadFromJsonAsync<ProductDeviceDto>();
        // A second device, so the unfiltered total and the filtered single item can be told apart.
        await _client.PostAsJsonAsync("api/app/product-device", new CreateUpdateProductDeviceDto { ProductId = bolt.Id, MaintenancePeriod = 90 });

        // Only the period changes, from 30 to 45; the product stays the same.
        await _client.PutAsJsonAsync($"api/app/product-device/{device.Id}", new CreateUpdateProductDeviceDto { ProductId = pump.Id, MaintenancePeriod = 45 });
        var read = await _client.GetFromJsonAsync<ProductDeviceDto>($"api/app/product-device/{device.Id}");
        // The read joins the product, so the updated period and the product's name come back
        // together.
        Assert.Equal((45, pump.ProductName), (read.MaintenancePeriod, read.Product.ProductName));
        var list = await _client.GetFromJsonAsync<PagedResultDto<ProductDeviceDto>>($"api/app/product-device?Filter={pump.ProductName}");
        // The single filtered device carries its product's tags through to the device DTO.
        Assert.Equal(new[] { "设备" }, Assert.Single(list.Items).Product.Tags);
        // Only this test makes devices in this class, so the total over all devices is the two
        // made here.
        Assert.Equal(2, (await _client.GetFromJsonAsync<PagedResultDto<ProductDeviceDto>>("api/app/product-device")).TotalCount);

        (await _client.DeleteAsync($"api/app/product-device/{device.Id}")).EnsureSuccessStatusCode();
        // After deletion a read of the same id must fail with 404, not return an empty DTO.
        await ErrorAsync(await _client.GetAsync($"api/app/product-device/{device.Id}"), 404);
    }

    [Fact]
    public async Task Warning_settings_are_kept_and_the_warning_job_creates_updates_and_removes_warnings_by_them()
    {
        // Two rooms let the test check that each setting is matched only against stock in its own
        // room.
        var category = await CategoryAsync(_factory);
        var (roomA, roomB) = (await RoomAsync(_factory), await RoomAsync(_factory));
        var pump = await ProductAsync(_client, category.Id, p => p.Tags = new() { "设备" });
        var bolt = await ProductAsync(_client, category.Id);
        // Starts with a minimum of 1 and no maximum; the update below raises the minimum to 5 and
        // sets the maximum to 50.
        var setting = await (await _client.PostAsJsonAsync("api/app/product-warning-setting", new CreateProductWarningSettingDto { ProductId = pump.Id, RoomId = roomA.Id, MinLimit = 1 }))
            .Content.ReadFromJsonAsync<ProductWarningSettingDto>();
        await _client.PutAsJsonAsync($"api/app/product-warning-setting/{setting.Id}", new UpdateProductWarningSettingDto { RoomId = roomA.Id, MinLimit = 5, MaxLimit = 50 });
        // A setting for room B with no limits. It must produce no warning, matching the level rule
        // that zero limits always give Passed.
        await _client.PostAsJsonAsync("api/app/product-warning-setting", new CreateProductWarningSettingDto { ProductId = pump.Id, RoomId = roomB.Id });
        // Bolt's setting has minimum 1, and its seeded stock of 4 stays above it, so no bolt
        // warning is expected.
        await _client.PostAsJsonAsync("api/app/product-warning-setting", new CreateProductWarningSettingDto { ProductId = bolt.Id, RoomId = roomA.Id, MinLimit = 1 });
        // Filtering by product id leaves the bolt's setting out, so the count is pump's two
        // settings.
        var settings = await _client.GetFromJsonAsync<PagedResultDto<ProductWarningSettingDto>>($"api/app/product-warning-setting?ProductId={pump.Id}");
        Assert.Equal(2, settings.TotalCount);
        // Picks the updated setting by id, since the page also holds pump's room B setting.
        Assert.Equal((5m, 50m, pump.ProductName), settings.Items.Where(x => x.Id == setting.Id).Select(x => (x.MinLimit, x.MaxLimit, x.Product.ProductName)).Single());
        // Pump holds 3 in room A against a minimum of 5; bolt holds 4 against a minimum of 1.
        await SkuAsync(_factory, pump.Id, roomA, 3);
        await SkuAsync(_factory, bolt.Id, roomA, 4);

        // One run covers both products, so the job has to handle each id on its own.
        await RunWarningJobAsync(pump.Id, bolt.Id);
        var warning = Assert.Single(await WarningsAsync(pump.Id));
        // 3 is below 5, so the level is Low. The warning records the room of the matching setting
        // and the stock that was weighed.
        Assert.Equal((ProductWarningLevel.Low, roomA.Id, 3m), (warning.Level, warning.RoomId.Value, warning.Stock));
        // Stock within limits leaves no warning row stored at all.
        Assert.Empty(await WarningsAsync(bolt.Id));
        var listed = await _client.GetFromJsonAsync<PagedResultDto<ProductWarningDto>>($"api/app/product-warning?Filter={pump.ProductCode}");
        // The warning list carries the product's tags, found here by product code.
        Assert.Equal(new[] { "设备" }, Assert.Single(listed.Items).ProductTags);

        // 60 is above room A's maximum of 50. Only pump's single SKU exists at this point.
        await SetStockAsync(pump.Id, 60);
        await RunWarningJobAsync(pump.Id);
        // Still a single row: the rerun updates the existing warning rather than adding a second
        // one.
        warning = Assert.Single(await WarningsAsync(pump.Id));
        Assert.Equal((ProductWarningLevel.High, 60m), (warning.Level, warning.Stock));

        // Stock is set back to 10 before the room B SKU exists, so the first-SKU lookup still hits
        // room A. 10 lies within 5 to 50.
        await SetStockAsync(pump.Id, 10);
        await SkuAsync(_factory, pump.Id, roomB, 60); // room B's stock is not weighed against room A's limits
        await RunWarningJobAsync(pump.Id);
        // With room A's stock now within its limits and room B's setting having none, the earlier
        // High warning is removed.
        Assert.Empty(await WarningsAsync(pump.Id));

        (await _client.DeleteAsync($"api/app/product-warning-setting/{setting.Id}")).EnsureSuccessStatusCode();
        // Deleting one of pump's two settings leaves only the room B setting.
        Assert.Equal(1, (await _client.GetFromJsonAsync<PagedResultDto<ProductWarningSettingDto>>($"api/app/product-warning-setting?ProductId={pump.Id}")).TotalCount);
    }

    [Fact]
    public async Task A_warning_setting_with_no_room_weighs_the_stock_of_every_room()
    {
        var category = await CategoryAsync(_factory);
        var (roomA, roomB) = (await RoomAsync(_factory), await RoomAsync(_factory));
        // The setting is passed along with the product and has no room, only a minimum of 10.
        var pump = await ProductAsync(_client, category.Id, p => p.WarningSettings = new() { new() { MinLimit = 10 } });
        await SkuAsync(_factory, pump.Id, roomA, 3);
        // Stock is split over two rooms: 3 + 4 = 7.
        await SkuAsync(_factory, pump.Id, roomB, 4);

        await RunWarningJobAsync(pump.Id);
        // Runs twice to show a rerun does not add a duplicate warning.
        await RunWarningJobAsync(pump.Id);
        var warning = Assert.Single(await WarningsAsync(pump.Id));
        // Summed stock 7 is below 10, giving Low, and the warning has no room because its setting
        // has none.
        Assert.Equal((ProductWarningLevel.Low, (Guid?)null, 7m), (warning.Level, warning.RoomId, warning.Stock));
    }

    /// <summary>
    /// Arguments are max, min, stock, then the expected level. A zero limit counts as unset. Stock
    /// equal to the minimum is not low, zero stock against a minimum is Empty, and with no minimum
    /// zero stock is not flagged.
    /// </summary>
    [Theory]
    [InlineData(0, 5, 0, ProductWarningLevel.Empty)]
    [InlineData(0, 5, 4, ProductWarningLevel.Low)]
    [InlineData(0, 5, 5, ProductWarningLevel.Passed)]
    [InlineData(0, 0, 999, ProductWarningLevel.Passed)]
    [InlineData(10, 0, 11, ProductWarningLevel.High)]
    [InlineData(10, 0, 0, ProductWarningLevel.Passed)]
    public void A_warning_level_follows_the_stock_against_the_limits(decimal max, decimal min, decimal stock, ProductWarningLevel level)
        => Assert.Equal(level, ProductWarning.GetLevel(max, min, stock));

    [Fact]
    public async Task Warnings_within_their_limits_are_not_listed()
    {
        var category = await CategoryAsync(_factory);
        var pump = await ProductAsync(_client, category.Id);
        // Warnings are posted directly with fixed levels, skipping the job, so only the list's own
        // filter is tested.
        foreach (var level in new[] { ProductWarningLevel.Passed, ProductWarningLevel.Low })
        {
            await _client.PostAsJsonAsync("api/app/product-warning", new CreateUpdateProductWarningDto { ProductId = pump.Id, ProductName = pump.ProductName, ProductCode = pump.ProductCode, Level = level });
        }
        var listed = await _client.GetFromJsonAsync<PagedResultDto<ProductWarningDto>>($"api/app/product-warning?Filter={pump.ProductCode}");
        // Only the Low warning is listed; the Passed one is stored but left out.
        Assert.Equal(ProductWarningLevel.Low, Assert.Single(listed.Items).Level);
    }

    [Fact]
    public async Task Category_stock_sums_each_rooms_stock_with_the_sub_categories()
    {
        var parent = await CategoryAsync(_factory);
        // The child is created under the parent's code. The filter below relies on the child's
        // code starting with the parent's.
        var child = await CategoryAsync(_factory, parent.CategoryCode);
        var (roomA, roomB) = (await RoomAsync(_factory), await RoomAsync(_factory));
        var inChild = await ProductAsync(_client, child.Id);
        var inParent = await ProductAsync(_client, parent.Id);
        // Room A: child product 3, parent product 4. Room B: child product 5 only.
        await SkuAsync(_factory, inChild.Id, roomA, 3);
        await SkuAsync(_factory, inParent.Id, roomA, 4);
        await SkuAsync(_factory, inChild.Id, roomB, 5);

        (await _client.PostAsync("api/app/product-category-stock/calculate-stock", null)).EnsureSuccessStatusCode();

        // Listed by stock, highest first (rows of equal stock in no set order).
        async Task<(string, decimal)[]> ListAsync(Guid roomId) => (await _client.GetFromJsonAsync<ListResultDto<ProductCategoryStockDto>>($"api/app/product-category-stock?RoomId={roomId}"))
            .Items.Where(x => x.CategoryCode.StartsWith(parent.CategoryCode)).OrderByDescending(x => x.Stock).ThenBy(x => x.CategoryCode).Select(x => (x.CategoryName, x.Stock)).ToArray();
        // Room A: the parent's stock is its own 4 plus the child's 3, giving 7, and the child
        // keeps 3.
        Assert.Equal(new[] { (parent.CategoryName, 7m), (child.CategoryName, 3m) }, await ListAsync(roomA.Id));
        // Room B: both show 5, since the parent holds nothing of its own there. The tie is ordered
        // by code, which puts the parent's shorter prefix code first.
        Assert.Equal(new[] { (parent.CategoryName, 5m), (child.CategoryName, 5m) }, await ListAsync(roomB.Id));
    }

    [Fact]
    public async Task Saving_a_store_form_runs_the_warning_and_category_stock_jobs_for_its_items()
    {
        var category = await CategoryAsync(_factory);
        var room = await RoomAsync(_factory);
        // One room-bound setting with a minimum of 5, against a seeded stock of 2.
        var pump = await ProductAsync(_client, category.Id, p => p.WarningSettings = new() { new() { RoomId = room.Id, MinLimit = 5 } });
        await SkuAsync(_factory, pump.Id, room, 2);

        // The form is inserted through the repository, not an app service, so the warning and
        // category stock rows below can only come from jobs that the save itself queues.
        await _factory.RunAsync(async sp =>
        {
            var form = new StoreFormEntity(Guid.NewGuid());
            // The item names the product and room whose warning and category stock are then
            // recomputed.
            form.StoreFormItems.Add(new StoreFormItemEntity(0) { ProductId = pump.Id, RoomId = room.Id });
            await sp.GetRequiredService<IRepository<StoreFormEntity, Guid>>().InsertAsync(form);
        });

        // 2 is below 5, so the queued warning job leaves a Low warning.
        Assert.Equal(ProductWarningLevel.Low, Assert.Single(await WarningsAsync(pump.Id)).Level);
        var stocks = await _factory.RunAsync(sp => sp.GetRequiredService<IProductCategoryStockRepository>().GetListAsync(x => x.RoomId == room.Id));
        // The room's only category stock row is the product's category, holding the SKU's 2.
        Assert.Equal((category.Id, 2m), (Assert.Single(stocks).CategoryId, stocks[0].Stock));
    }
}
