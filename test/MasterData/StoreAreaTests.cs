/*
 * Integration tests for storage areas (shelves) inside rooms, run through the store area service
 * on a shared factory. Each area gets a level code built from three-digit segments, unique within
 * its room, and the tests check how creating, moving, reordering, linking to product categories
 * and deleting reshape those codes. Every test makes fresh rooms with random codes, so the
 * per-room listings only contain that test's areas.
 */
using Jalrinix.SparePart.Products.ProductSkus;
using Jalrinix.SparePart.Store;
using Jalrinix.SparePart.Store.StoreArea;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.MasterData;

public class StoreAreaTests : IClassFixture<SparePartFactory>
{
    private readonly SparePartFactory _factory;
    public StoreAreaTests(SparePartFactory factory) { _factory = factory; }

    private Task<T> Areas<T>(Func<IStoreAreaAppService, Task<T>> call) => _factory.RunAsync(sp => call(sp.GetRequiredService<IStoreAreaAppService>()));
    private Task Areas(Func<IStoreAreaAppService, Task> call) => _factory.RunAsync(sp => call(sp.GetRequiredService<IStoreAreaAppService>()));

    /// <summary>
    /// Creates a room, saves it, then looks it up by its random code to return its id.
    /// </summary>
    private async Task<Guid> NewRoomAsync()
    {
        var code = "R" + Guid.NewGuid().ToString("N")[..6];
        return await _factory.RunAsync(async sp =>
        {
            var rooms = sp.GetRequiredService<IStoreAppService>();
            await rooms.CreateAsync(new CreateStoreDto { RoomCode = code, RoomName = code });
            await sp.GetRequiredService<Volo.Abp.Uow.IUnitOfWorkManager>().Current.SaveChangesAsync();
            return (await rooms.GetAllListAsync()).Single(x => x.RoomCode == code).Id;
        });
    }

    /// <summary>
    /// A null parent makes a top-level area; otherwise the parent is given by its level code, not
    /// by its id.
    /// </summary>
    private Task<StoreAreaDto> AddAsync(Guid room, string code, string parent = null)
        => Areas(s => s.CreateAsync(new CreateStoreAreaDto { RoomId = room, AreaCode = code, AreaName = "Area " + code, ParentLevelCode = parent }));

    /// <summary>
    /// Keys on AreaCode, which is unique within a room, so ToDictionary cannot meet a duplicate
    /// key; entries keep the order the list returns them in.
    /// </summary>
    private async Task<Dictionary<string, string>> TreeAsync(Guid room)
        => (await Areas(s => s.GetListAsync(new QueryStoreAreaDto { RoomId = room }))).ToDictionary(x => x.AreaCode, x => x.LevelCode);

    [Fact]
    public async Task Shelves_form_a_tree_that_is_listed_updated_moved_reordered_linked_and_deleted()
    {
        var room = await NewRoomAsync();
        var a = await AddAsync(room, "A");
        var b = await AddAsync(room, "B");
        // "001" is A's level code, so A1 and A2 become its first and second children.
        var a1 = await AddAsync(room, "A1", "001");
        var a2 = await AddAsync(room, "A2", "001");
        var a1x = await AddAsync(room, "A1x", "001001");
        Assert.Equal(new[] { "001", "002", "001001", "001002", "001001001" }, new[] { a.LevelCode, b.LevelCode, a1.LevelCode, a2.LevelCode, a1x.LevelCode });
        Assert.Equal("001001", a1x.ParentLevelCode);

        var renamed = await Areas(s => s.UpdateAsync(new UpdateStoreAreaDto { Id = a1.Id, AreaCode = "A1", AreaName = "First of A" }));
        Assert.Equal("First of A", renamed.AreaName);

        // A1 moves under B with its child A1x, taking 002001 and 002001001, while A2 keeps 001002.
        await Areas(s => s.MoveAreaAsync(new MoveAreaDto { AreaId = a1.Id, ToAreaId = b.Id }));
        Assert.Equal(new Dictionary<string, string> { ["A"] = "001", ["A2"] = "001002", ["B"] = "002", ["A1"] = "002001", ["A1x"] = "002001001" }, await TreeAsync(room));

        // A and B are the room's only top-level areas; swapping them renumbers each subtree along
        // with its root.
        await Areas(s => s.ReOrderAreaAsync(new ReOrderAreaDto { RoomId = room, AreaIds = [b.Id, a.Id] }));
        Assert.Equal(new Dictionary<string, string> { ["B"] = "001", ["A1"] = "001001", ["A1x"] = "001001001", ["A"] = "002", ["A2"] = "002002" }, await TreeAsync(room));
        // Filtering by parent level "001" returns both A1 and its child A1x, not just direct
        // children.
        Assert.Equal(new[] { "A1", "A1x" }, (await Areas(s => s.GetListAsync(new QueryStoreAreaDto { RoomId = room, ParentLevelCode = "001" }))).Select(x => x.AreaCode));

        await _factory.RunAsync(sp => sp.GetRequiredService<IStoreAppService>().InitStoreTestDataAsync());
        await Areas(s => s.LinkProductCategoryAsync(new StoreAreaLinkProductCategoryDto { StoreAreaId = a1.Id, CategoryCodes = ["001", "001001", "999"] }));
        // The second call's codes are the only ones left afterwards, so linking replaces the
        // area's earlier set instead of adding to it.
        await Areas(s => s.LinkProductCategoryAsync(new StoreAreaLinkProductCategoryDto { StoreAreaId = a1.Id, CategoryCodes = ["001001", "002"] }));
        var linked = (await Areas(s => s.GetListAsync(new QueryStoreAreaDto { RoomId = room }))).Single(x => x.Id == a1.Id);
        Assert.Equal(new[] { "001001", "002" }, linked.ProductCategories.OrderBy(x => x));

        // The child is deleted before its parent, because an area that still has children is kept.
        await Areas(s => s.DeleteAsync(a1x.Id));
        await Areas(s => s.DeleteAsync(a1.Id));
        Assert.Equal(new[] { "B", "A", "A2" }, (await TreeAsync(room)).Keys);
    }

    [Fact]
    public async Task An_area_code_is_taken_once_per_room_and_the_parent_must_exist()
    {
        var room = await NewRoomAsync();
        var other = await NewRoomAsync();
        await AddAsync(room, "S");
        var t = await AddAsync(room, "T");

        await Assert.ThrowsAsync<UserFriendlyException>(() => AddAsync(room, "S"));
        // Renaming T's code to S is refused just as a second S is.
        await Assert.ThrowsAsync<UserFriendlyException>(() => Areas(s => s.UpdateAsync(new UpdateStoreAreaDto { Id = t.Id, AreaCode = "S", AreaName = "T" })));
        // No area in this room has level code "009", so the parent check fails.
        await Assert.ThrowsAsync<UserFriendlyException>(() => AddAsync(room, "U", "009"));
        // The same code is accepted in another room, and that room's numbering starts again at
        // 001.
        Assert.Equal("001", (await AddAsync(other, "S")).LevelCode);
    }

    [Fact]
    public async Task An_area_with_children_or_stock_is_kept()
    {
        var room = await NewRoomAsync();
        var parent = await AddAsync(room, "P");
        var child = await AddAsync(room, "C", "001");
        // A SKU with quantity 1 on the child counts as stock held on that shelf.
        await _factory.RunAsync(sp => sp.GetRequiredService<IRepository<ProductSku, Guid>>()
            .InsertAsync(new ProductSku(Guid.NewGuid()) { RoomId = room, ShelfId = child.Id, Num = 1 }));

        // The parent has a child and the child has stock, so both deletes fail and both areas
        // remain.
        await Assert.ThrowsAsync<UserFriendlyException>(() => Areas(s => s.DeleteAsync(parent.Id)));
        await Assert.ThrowsAsync<UserFriendlyException>(() => Areas(s => s.DeleteAsync(child.Id)));
        Assert.Equal(2, (await TreeAsync(room)).Count);
    }

    [Fact]
    public async Task Areas_move_within_their_room_and_reorder_only_with_all_siblings()
    {
        var room = await NewRoomAsync();
        var other = await NewRoomAsync();
        var a = await AddAsync(room, "A");
        var b = await AddAsync(room, "B");
        await AddAsync(room, "C");
        var elsewhere = await AddAsync(other, "X");

        // The target area belongs to another room, and the next call targets the area itself; both
        // moves must fail.
        await Assert.ThrowsAsync<UserFriendlyException>(() => Areas(s => s.MoveAreaAsync(new MoveAreaDto { AreaId = a.Id, ToAreaId = elsewhere.Id })));
        await Assert.ThrowsAsync<UserFriendlyException>(() => Areas(s => s.MoveAreaAsync(new MoveAreaDto { AreaId = a.Id, ToAreaId = a.Id })));
        // C is left out of the list, so reordering only two of three siblings is refused.
        await Assert.ThrowsAsync<UserFriendlyException>(() => Areas(s => s.ReOrderAreaAsync(new ReOrderAreaDto { RoomId = room, AreaIds = [b.Id, a.Id] })));
        Assert.Equal(new Dictionary<string, string> { ["A"] = "001", ["B"] = "002", ["C"] = "003" }, await TreeAsync(room));
    }
}
