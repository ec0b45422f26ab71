/*
 * Tests two background workers end to end against the shared SparePartFactory fixture. Each test
 * seeds entities through RunAsync with a scoped service provider, resolves the worker from the
 * root services, and drives it with StartAsync and StopAsync. It then reads the resulting rows
 * back through another RunAsync call. The assertions pin down that repeated runs neither duplicate
 * device entries nor add extra daily stock snapshots.
 */
using Jalrinix.SparePart.ProductDevices.Works;
using Jalrinix.SparePart.Products.ProductDevices;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.Products.ProductSkus;
using Jalrinix.SparePart.StoreRooms;
using Jalrinix.SparePart.StoreRoomStockStatisticEntitys;
using Jalrinix.SparePart.Tags;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.Workers;

public class BackgroundWorkerTests : IClassFixture<SparePartFactory>
{
    private readonly SparePartFactory _factory;
    public BackgroundWorkerTests(SparePartFactory factory) { _factory = factory; }

    /// <summary>
    /// Resolves the Guid-keyed repository for T and returns every row. It is passed as a method
    /// group to RunAsync so results are read inside a scope.
    /// </summary>
    private static async Task<List<T>> ListAsync<T>(IServiceProvider sp) where T : class, Volo.Abp.Domain.Entities.IEntity<Guid>
        => await sp.GetRequiredService<IRepository<T, Guid>>().GetListAsync();

    [Fact]
    public async Task Device_check_gives_each_device_tagged_product_one_device_entry()
    {
        var device = Guid.NewGuid();
        var plain = Guid.NewGuid();
        await _factory.RunAsync(async sp =>
        {
            // Only the product that gets this tag should produce a device entry; the untagged
            // product is the negative case.
            var tag = await sp.GetRequiredService<IRepository<Tag, Guid>>().InsertAsync(new Tag(Guid.NewGuid(), "设备"));
            var products = sp.GetRequiredService<IRepository<StoreProductEntity, Guid>>();
            var tagged = new StoreProductEntity(device) { ProductName = "pump", MaintenancePeriod = 30 };
            tagged.AddTag(tag.Id);
            await products.InsertAsync(tagged);
            await products.InsertAsync(new StoreProductEntity(plain) { ProductName = "bolt" });
        });

        var worker = _factory.Services.GetRequiredService<ProductDeviceCheckWorker>();
        await worker.StartAsync();
        // The second run must not add a second entry for the same product, which Assert.Single
        // below checks.
        await worker.StartAsync();
        await worker.StopAsync();

        var devices = await _factory.RunAsync(ListAsync<ProductDevice>);
        var entry = Assert.Single(devices);
        Assert.Equal(device, entry.ProductId);
        // The entry carries the product's maintenance period of 30.
        Assert.Equal(30, entry.MaintenancePeriod);
    }

    [Fact]
    public async Task Room_stock_worker_keeps_one_snapshot_per_room_and_day()
    {
        var roomA = Guid.NewGuid();
        var roomB = Guid.NewGuid();
        await _factory.RunAsync(async sp =>
        {
            var rooms = sp.GetRequiredService<IRepository<StoreRoom, Guid>>();
            await rooms.InsertAsync(new StoreRoom(roomA) { RoomCode = "A", RoomName = "Room A" });
            await rooms.InsertAsync(new StoreRoom(roomB) { RoomCode = "B", RoomName = "Room B" });
            var skus = sp.GetRequiredService<IRepository<ProductSku, Guid>>();
            // Room A holds two SKUs, so its snapshot must sum them: 3 + 4 = 7. Room B holds one
            // SKU of 5.
            await skus.InsertAsync(new ProductSku(Guid.NewGuid()) { RoomId = roomA, Num = 3 });
            await skus.InsertAsync(new ProductSku(Guid.NewGuid()) { RoomId = roomA, Num = 4 });
            await skus.InsertAsync(new ProductSku(Guid.NewGuid()) { RoomId = roomB, Num = 5 });
        });

        var worker = _factory.Services.GetRequiredService<StoreRoomStockWorker>();
        await worker.StartAsync();
        await worker.StopAsync();
        await _factory.RunAsync(async sp =>
        {
            var sku = (await ListAsync<ProductSku>(sp)).First(x => x.RoomId == roomB);
            // Raising room B's count from 5 to 6 between runs lets the test tell a refreshed
            // snapshot from a stale one.
            sku.Num = 6;
        });
        await worker.StartAsync();
        await worker.StopAsync();

        var snapshots = await _factory.RunAsync(ListAsync<StoreRoomStockStatistics>);
        // There are two rows rather than four after two same-day runs, so the second run updates
        // each room's existing snapshot for the day.
        Assert.Equal(2, snapshots.Count);
        Assert.Equal(7, snapshots.Single(x => x.RoomId == roomA).Stock);
        Assert.Equal(6, snapshots.Single(x => x.RoomId == roomB).Stock);
        Assert.All(snapshots, x => Assert.Equal(DateTime.Now.Date, x.Date));
    }
}
