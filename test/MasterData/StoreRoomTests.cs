/*
 * Exercises the store-room service through the shared SparePartFactory fixture. Each step resolves
 * IStoreAppService or a repository inside its own factory.RunAsync call, so what one call writes
 * is read back by the next. The fixture instance is shared by every test in this class, so rooms
 * made by other tests may be present; tests pick their rows by a random room code and never count
 * the whole table. Coverage runs from create, update, list, lookup, stock count and delete through
 * one-time seeding, code uniqueness and refusing to delete a room that still holds stock.
 */
using Jalrinix.SparePart.Products.Products;
using Extension.DataManager;
using Jalrinix.SparePart.Factories;
using Jalrinix.SparePart.Products.ProductSkus;
using Jalrinix.SparePart.Store;
using Jalrinix.SparePart.StoreRooms;
using Jalrinix.SparePart.StoreRoomWarnings;
using Jalrinix.SparePart.Stores;
using Jalrinix.SparePart.Suppliers;
using Jalrinix.SparePart.Units;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.MasterData;

public class StoreRoomTests : IClassFixture<SparePartFactory>
{
    private readonly SparePartFactory _factory;
    public StoreRoomTests(SparePartFactory factory) { _factory = factory; }

    /// <summary>
    /// Resolves IStoreAppService from the provider that RunAsync passes in and hands it to the
    /// call, so each test step is one separate RunAsync invocation.
    /// </summary>
    private Task<T> Rooms<T>(Func<IStoreAppService, Task<T>> call) => _factory.RunAsync(sp => call(sp.GetRequiredService<IStoreAppService>()));
    /// <summary>
    /// Builds an admin entry named by the first 8 characters of the user id's string form. It is
    /// marked default only for SparePartFactory.AdminId, so Admin(KeeperId) gives IsDefaultAdmin
    /// false.
    /// </summary>
    private static StoreAdminDto Admin(Guid userId) => new() { UserId = userId, AdminName = userId.ToString()[..8], IsDefaultAdmin = userId == SparePartFactory.AdminId };
    /// <summary>
    /// "R" plus 6 hex digits of a new GUID, e.g. R3f9a0c, so codes seldom collide with rooms left
    /// by other tests.
    /// </summary>
    private static string NewCode() => "R" + Guid.NewGuid().ToString("N")[..6];

    [Fact]
    public async Task Rooms_are_created_with_administrators_updated_listed_looked_up_counted_and_deleted()
    {
        var code = NewCode();
        await Rooms(s => s.CreateAsync(new CreateStoreDto { RoomCode = code, RoomName = "Main", AdminList = [Admin(SparePartFactory.AdminId), Admin(SparePartFactory.KeeperId)] }));
        // A second room goes in through CreateOrUpdateAsync with no Id and the code suffixed "x".
        // The Single lookup by the exact code must not pick it up.
        await Rooms(s => s.CreateOrUpdateAsync(new CreateStoreDto { RoomCode = code + "x", RoomName = "Spare" }));
        var room = (await Rooms(s => s.GetAllListAsync())).Single(x => x.RoomCode == code);
        // Both admins sent on create are stored with the room.
        Assert.Equal(2, room.AdminList.Count);

        // Update replaces the admin list. Only the keeper is sent, and the lookup below expects
        // exactly that one admin.
        await Rooms(s => s.UpdateAsync(new CreateStoreDto { Id = room.Id, RoomCode = code, RoomName = "Main 2", AdminList = [Admin(SparePartFactory.KeeperId)] }));
        await _factory.RunAsync(async sp =>
        {
            var skus = sp.GetRequiredService<IRepository<ProductSku, Guid>>();
            // Two SKU rows of 3 and 4 units in the room; the stock report below must sum them.
            await skus.InsertAsync(new ProductSku(Guid.NewGuid()) { RoomId = room.Id, Num = 3 });
            await skus.InsertAsync(new ProductSku(Guid.NewGuid()) { RoomId = room.Id, Num = 4 });
        });

        var found = await _factory.RunAsync(sp => sp.GetRequiredService<IStoreRoomLookupAppService>().FindAsync(room.Id));
        Assert.Equal("Main 2", found.RoomName);
        Assert.Equal(SparePartFactory.KeeperId, Assert.Single(found.AdminList).UserId);
        // GetRoomStockAsync reports the room's stock as the sum of its SKU Num values: 3 + 4 = 7.
        Assert.Equal(7, (await Rooms(s => s.GetRoomStockAsync())).Items.Single(x => x.RoomId == room.Id).Stock);

        // Deletion is expected to succeed even though SKU rows hold 7 units. In the last test a
        // warning row with CurrentNum 1 is what blocks deletion, and this room has no warning row.
        await Rooms(s => s.DeleteAsync(room.Id));
        Assert.DoesNotContain(await Rooms(s => s.GetAllListAsync()), x => x.Id == room.Id);
    }

    [Fact]
    public async Task Test_data_is_seeded_into_an_empty_database_once()
    {
        // A new factory of its own rather than the shared fixture, so the database starts empty
        // and the exact counts below hold. It is disposed at the end of the test.
        using var factory = new SparePartFactory();
        // Called twice, and both calls must return true; the counts below show the second call
        // added nothing.
        for (var i = 0; i < 2; i++)
            Assert.True(await factory.RunAsync(sp => sp.GetRequiredService<IStoreAppService>().InitStoreTestDataAsync()));

        var counts = await factory.RunAsync(async sp => new[]
        {
            await sp.GetRequiredService<IRepository<StoreRoom, Guid>>().CountAsync(),
            await sp.GetRequiredService<IRepository<DataDictionary, Guid>>().CountAsync(),
            await sp.GetRequiredService<IRepository<FactoryEntity, Guid>>().CountAsync(),
            await sp.GetRequiredService<IRepository<Supplier, Guid>>().CountAsync(),
            await sp.GetRequiredService<IRepository<ProductUnitList, Guid>>().CountAsync(),
        });
        // Expected rows after seeding: 2 rooms, 5 dictionary entries, 2 factories, 2 suppliers and
        // 3 units. These are the counts one call alone would give.
        Assert.Equal(new[] { 2, 5, 2, 2, 3 }, counts);

        // A tenant is seeded after the host, with rows of its own.
        Assert.True(await factory.RunAsync(sp => sp.GetRequiredService<IStoreAppService>().InitStoreTestDataAsync(sp.GetRequiredService<ICurrentTenant>().Id), SparePartFactory.TenantUserId));
        // Counted as the tenant user, only the tenant's own 2 rooms show, not the host's 2 as
        // well.
        Assert.Equal(2, await factory.RunAsync(sp => sp.GetRequiredService<IRepository<StoreRoom, Guid>>().CountAsync(), SparePartFactory.TenantUserId));
    }

    [Fact]
    public async Task A_room_code_is_taken_once()
    {
        var code = NewCode();
        await Rooms(s => s.CreateAsync(new CreateStoreDto { RoomCode = code, RoomName = "One" }));
        // A second room gives the update below another row whose code can clash.
        await Rooms(s => s.CreateAsync(new CreateStoreDto { RoomCode = code + "2", RoomName = "Two" }));
        var two = (await Rooms(s => s.GetAllListAsync())).Single(x => x.RoomCode == code + "2");

        await Assert.ThrowsAsync<UserFriendlyException>(() => Rooms(s => s.CreateAsync(new CreateStoreDto { RoomCode = code, RoomName = "Again" })));
        // Moving room two onto room one's code is refused just like a duplicate create.
        await Assert.ThrowsAsync<UserFriendlyException>(() => Rooms(s => s.UpdateAsync(new CreateStoreDto { Id = two.Id, RoomCode = code, RoomName = "Two" })));
        // Keeping its own code on update is allowed, so the uniqueness check leaves out the row
        // being updated.
        await Rooms(s => s.UpdateAsync(new CreateStoreDto { Id = two.Id, RoomCode = code + "2", RoomName = "Two renamed" }));
    }

    [Fact]
    public async Task A_room_holding_stock_is_not_deleted()
    {
        var code = NewCode();
        await Rooms(s => s.CreateAsync(new CreateStoreDto { RoomCode = code, RoomName = "Full" }));
        var room = (await Rooms(s => s.GetAllListAsync())).Single(x => x.RoomCode == code);
        // Inserts a product and a warning row for the room with CurrentNum 1 directly through
        // repositories. That warning row is what marks the room as holding stock.
        var warning = await _factory.RunAsync(async sp =>
        {
            var product = await sp.GetRequiredService<IRepository<StoreProductEntity, Guid>>().InsertAsync(new StoreProductEntity(Guid.NewGuid()) { ProductName = "Held" });
            return await sp.GetRequiredService<IRepository<StoreRoomWarning, Guid>>()
                .InsertAsync(new StoreRoomWarning(Guid.NewGuid()) { RoomId = room.Id, ProductId = product.Id, CurrentNum = 1 });
        });

        // Refused while the warning's CurrentNum is 1.
        await Assert.ThrowsAsync<UserFriendlyException>(() => Rooms(s => s.DeleteAsync(room.Id)));

        // Sets CurrentNum to 0 on the loaded entity without calling UpdateAsync. The delete below
        // passes only if that change was saved when RunAsync's call completed.
        await _factory.RunAsync(async sp => (await sp.GetRequiredService<IRepository<StoreRoomWarning, Guid>>().GetAsync(warning.Id)).CurrentNum = 0);
        await Rooms(s => s.DeleteAsync(room.Id));
    }
}
