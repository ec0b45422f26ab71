/*
 * Integration tests for the product category service, each resolving the service through the
 * shared factory and asserting on the coded tree it keeps. Each category's code is its parent's
 * code followed by a three-digit position among its siblings, so creating, renaming, moving,
 * reordering, importing and deleting are all checked by comparing codes and slash-joined full
 * names. Every test builds its own root with a random suffix, and the helpers read back only that
 * root's subtree, so tests sharing the fixture do not see each other's categories.
 */
using Jalrinix.SparePart.Products;
using Jalrinix.SparePart.Products.Dtos;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.Store;
using Jalrinix.SparePart.StoreFroms;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.MasterData;

public class ProductCategoryTests : IClassFixture<SparePartFactory>
{
    private readonly SparePartFactory _factory;
    public ProductCategoryTests(SparePartFactory factory) { _factory = factory; }

    /// <summary>
    /// Both overloads resolve the category service from the provider that RunAsync supplies and run
    /// one call against it; the second serves calls that return nothing.
    /// </summary>
    private Task<T> Categories<T>(Func<IProductCategoryAppService, Task<T>> call) => _factory.RunAsync(sp => call(sp.GetRequiredService<IProductCategoryAppService>()));
    private Task Categories(Func<IProductCategoryAppService, Task> call) => _factory.RunAsync(sp => call(sp.GetRequiredService<IProductCategoryAppService>()));
    /// <summary>
    /// An empty parent code makes a top-level category, which is how each test creates its private
    /// root.
    /// </summary>
    private Task<CategoryDto> AddAsync(string name, string parentCode = "") => Categories(s => s.CreateAsync(new CreateCategoryDto { CategoryName = name, ParentCode = parentCode }));

    /// <summary>The subtree under a new root of its own: full name (without the root) → code (without the root's code).</summary>
    private async Task<Dictionary<string, string>> TreeAsync(CategoryDto root)
        => (await Categories(s => s.GetListAsync(root.CategoryCode))).ToDictionary(x => x.CategoryFullName[(root.CategoryName.Length + 1)..], x => x.CategoryCode[3..]);

    /// <summary>
    /// Single throws unless exactly one category under the root has that full name, so a path that
    /// is missing or duplicated fails the test here.
    /// </summary>
    private async Task<Guid> IdAsync(CategoryDto root, string path) => (await Categories(s => s.GetListAsync(root.CategoryCode))).Single(x => x.CategoryFullName == root.CategoryName + "/" + path).Id;

    [Fact]
    public async Task Categories_form_a_coded_tree_that_is_renamed_moved_reordered_and_imported()
    {
        // The random six-character suffix keeps this root's name apart from roots made by other
        // tests or earlier runs, so the lookups by full name stay unambiguous.
        var root = await AddAsync("Tools " + Guid.NewGuid().ToString("N")[..6]);
        var hand = await AddAsync("Hand", root.CategoryCode);
        var power = await AddAsync("Power", root.CategoryCode);
        var saw = await AddAsync("Saw", hand.CategoryCode);
        // Power is the second child, so it gets sibling number 002 after its parent's code.
        Assert.Equal(root.CategoryCode + "002", power.CategoryCode);
        Assert.Equal(hand.CategoryCode + "001", saw.CategoryCode);

        await Categories(s => s.UpdateAsync(new UpdateCategoryDto { Id = saw.Id, CategoryName = "Hacksaw" }));
        Assert.Equal(root.CategoryName + "/Hand/Hacksaw", await Categories(s => s.GetCategoryNameByIdAsync(saw.Id, true)));

        // Moving Hand under Power recodes its whole subtree: Hand becomes 002001 and Hacksaw
        // follows as 002001001.
        await Categories(s => s.MoveCategoryAsync(new MoveCategoryDto { CategoryId = hand.Id, ToCategoryId = power.Id }));
        Assert.Equal(new Dictionary<string, string> { ["Power"] = "002", ["Power/Hand"] = "002001", ["Power/Hand/Hacksaw"] = "002001001" }, await TreeAsync(root));

        await AddAsync("Drill", power.CategoryCode);
        // Drill was added as Power's second child (002002), so moving Hand down swaps the two and
        // Drill takes 002001.
        await Categories(s => s.MoveUpOrDownAsync(new MoveUpOrDownDto { CategoryId = hand.Id, MoveType = MoveTypeEnum.MoveDown }));
        // The empty line adds nothing. The second line adds Cordless under the existing Drill. The
        // third, with padding spaces and backslash and colon separators, is expected to yield
        // Measure/Tape, appended as the root's third child (003).
        await Categories(s => s.ImportCategory(["", $"{root.CategoryName}/Power/Drill/Cordless", $" {root.CategoryName} \\ Measure : Tape "]));
        Assert.Equal(new Dictionary<string, string>
        {
            ["Power"] = "002", ["Power/Drill"] = "002001", ["Power/Drill/Cordless"] = "002001001", ["Power/Hand"] = "002002",
            ["Power/Hand/Hacksaw"] = "002002001", ["Measure"] = "003", ["Measure/Tape"] = "003001",
        }, await TreeAsync(root));

        var measure = await IdAsync(root, "Measure");
        // The list names both children the root now has, Measure and Power, and their order
        // becomes 001 and 002, so Tape moves from 003001 to 001001.
        await Categories(s => s.ReOrderCategoryAsync(new ReOrderCategoryDto { CategoryIds = [measure, power.Id] }));
        Assert.Equal("001001", (await TreeAsync(root))["Measure/Tape"]);
    }

    [Fact]
    public async Task Categories_in_store_are_those_of_the_products_each_shelf_held()
    {
        var root = await AddAsync("Oils " + Guid.NewGuid().ToString("N")[..6]);
        var oil = await AddAsync("Gear oil", root.CategoryCode);
        var code = "R" + Guid.NewGuid().ToString("N")[..6];
        // The room, its two shelves, a product in the new category and a store form are all
        // written inside one RunAsync call.
        await _factory.RunAsync(async sp =>
        {
            await sp.GetRequiredService<IStoreAppService>().CreateAsync(new CreateStoreDto { RoomCode = code, RoomName = code });
            // Saves the new room before the list query in the same scope, so the query can look it
            // up by its code.
            await sp.GetRequiredService<Volo.Abp.Uow.IUnitOfWorkManager>().Current.SaveChangesAsync();
            var room = (await sp.GetRequiredService<IStoreAppService>().GetAllListAsync()).Single(x => x.RoomCode == code);
            var areas = sp.GetRequiredService<IStoreAreaAppService>();
            var shelf = await areas.CreateAsync(new CreateStoreAreaDto { RoomId = room.Id, AreaCode = "S1", AreaName = "S1" });
            await areas.CreateAsync(new CreateStoreAreaDto { RoomId = room.Id, AreaCode = "S2", AreaName = "S2" });
            var product = await sp.GetRequiredService<IRepository<StoreProductEntity, Guid>>().InsertAsync(new StoreProductEntity(Guid.NewGuid()) { ProductName = "SAE 90", CategoryId = oil.Id });
            var form = new StoreFormEntity(Guid.NewGuid()); // a form line belongs to a form
            form.StoreFormItems.Add(new StoreFormItemEntity(0) { ProductId = product.Id, RoomId = room.Id, ShelfId = shelf.Id });
            await sp.GetRequiredService<IRepository<StoreFormEntity, Guid>>().InsertAsync(form);
        });

        // Only shelf S1 holds the product on a form line; S2 holds none, so exactly one category
        // row is expected, tied to S1.
        var found = Assert.Single((await Categories(s => s.GetCategoriesInStoreAsync(code))).Items);
        Assert.Equal((oil.CategoryCode, "Gear oil", code, "S1"), (found.CategoryCode, found.CategoryName, found.RoomCode, found.RoomAreaCode));
        // A room code that matches no room is expected to be rejected rather than to give an empty
        // result.
        await Assert.ThrowsAsync<UserFriendlyException>(() => Categories(s => s.GetCategoriesInStoreAsync("no such room")));
    }

    [Fact]
    public async Task A_category_needs_an_existing_parent()
    {
        // No category has "999999" as its code, so creation must fail.
        await Assert.ThrowsAsync<UserFriendlyException>(() => AddAsync("Orphan", "999999"));
        // Listing with an empty code confirms the failed create left no Orphan row behind.
        Assert.DoesNotContain(await Categories(s => s.GetListAsync("")), x => x.CategoryName == "Orphan");
    }

    [Fact]
    public async Task A_category_is_not_moved_under_itself_or_its_descendants()
    {
        var root = await AddAsync("Trees " + Guid.NewGuid().ToString("N")[..6]);
        var branch = await AddAsync("Branch", root.CategoryCode);
        var leaf = await AddAsync("Leaf", branch.CategoryCode);

        // Leaf is Branch's own child, and the next call targets Branch itself; both moves would
        // put a category inside its own subtree.
        await Assert.ThrowsAsync<UserFriendlyException>(() => Categories(s => s.MoveCategoryAsync(new MoveCategoryDto { CategoryId = branch.Id, ToCategoryId = leaf.Id })));
        await Assert.ThrowsAsync<UserFriendlyException>(() => Categories(s => s.MoveCategoryAsync(new MoveCategoryDto { CategoryId = branch.Id, ToCategoryId = branch.Id })));
        // After both rejected moves, the codes are unchanged.
        Assert.Equal(new Dictionary<string, string> { ["Branch"] = "001", ["Branch/Leaf"] = "001001" }, await TreeAsync(root));
    }

    [Fact]
    public async Task Reordering_siblings_keeps_each_subtree_with_its_category()
    {
        var root = await AddAsync("Parts " + Guid.NewGuid().ToString("N")[..6]);
        var first = await AddAsync("First", root.CategoryCode);
        var second = await AddAsync("Second", root.CategoryCode);
        await AddAsync("Under first", first.CategoryCode);
        await AddAsync("Under second", second.CategoryCode);

        // Each child follows its parent to the new position, so Under second takes 001001 and
        // Under first takes 002001.
        await Categories(s => s.ReOrderCategoryAsync(new ReOrderCategoryDto { CategoryIds = [second.Id, first.Id] }));

        Assert.Equal(new Dictionary<string, string> { ["Second"] = "001", ["Second/Under second"] = "001001", ["First"] = "002", ["First/Under first"] = "002001" }, await TreeAsync(root));
        // The list omits Second, so the call is rejected instead of reordering only part of the
        // siblings.
        await Assert.ThrowsAsync<UserFriendlyException>(() => Categories(s => s.ReOrderCategoryAsync(new ReOrderCategoryDto { CategoryIds = [first.Id] })));
    }

    [Fact]
    public async Task Moving_up_or_down_stops_at_the_ends_and_knows_its_move_types()
    {
        var root = await AddAsync("Ends " + Guid.NewGuid().ToString("N")[..6]);
        var a = await AddAsync("A", root.CategoryCode);
        var b = await AddAsync("B", root.CategoryCode);

        // A is already first and B already last, so these moves are expected to change nothing, as
        // the next assertion checks.
        await Categories(s => s.MoveUpOrDownAsync(new MoveUpOrDownDto { CategoryId = a.Id, MoveType = MoveTypeEnum.MoveUp }));
        await Categories(s => s.MoveUpOrDownAsync(new MoveUpOrDownDto { CategoryId = b.Id, MoveType = MoveTypeEnum.MoveDown }));
        Assert.Equal(new Dictionary<string, string> { ["A"] = "001", ["B"] = "002" }, await TreeAsync(root));
        await Categories(s => s.MoveUpOrDownAsync(new MoveUpOrDownDto { CategoryId = b.Id, MoveType = MoveTypeEnum.MoveToFisrt }));
        Assert.Equal("001", (await TreeAsync(root))["B"]);
        await AddAsync("C", root.CategoryCode); // siblings stored in another order than their codes'
        // After MoveToFisrt the order is B 001, A 002, and C is added as 003; moving B down swaps
        // it with A, giving A 001, B 002, C 003.
        await Categories(s => s.MoveUpOrDownAsync(new MoveUpOrDownDto { CategoryId = b.Id, MoveType = MoveTypeEnum.MoveDown }));
        Assert.Equal(new Dictionary<string, string> { ["A"] = "001", ["B"] = "002", ["C"] = "003" }, await TreeAsync(root));
        // A cast value outside the move types this test uses is expected to be rejected.
        await Assert.ThrowsAsync<UserFriendlyException>(() => Categories(s => s.MoveUpOrDownAsync(new MoveUpOrDownDto { CategoryId = a.Id, MoveType = (MoveTypeEnum)9 })));
    }

    [Fact]
    public async Task Only_an_empty_leaf_category_is_deleted()
    {
        var root = await AddAsync("Bins " + Guid.NewGuid().ToString("N")[..6]);
        var used = await AddAsync("Used", root.CategoryCode);
        await _factory.RunAsync(sp => sp.GetRequiredService<IRepository<StoreProductEntity, Guid>>()
            .InsertAsync(new StoreProductEntity(Guid.NewGuid()) { ProductName = "bin", CategoryId = used.Id }));

        // The root still has a child and Used has a product, so neither delete may go through.
        await Assert.ThrowsAsync<UserFriendlyException>(() => Categories(s => s.DeleteAsync(root.Id)));
        await Assert.ThrowsAsync<UserFriendlyException>(() => Categories(s => s.DeleteAsync(used.Id)));
        var empty = await AddAsync("Empty", root.CategoryCode);
        await Categories(s => s.DeleteAsync(empty.Id));
        // Only the empty leaf is gone; Used remains as the root's only child.
        Assert.Equal(new[] { "Used" }, (await TreeAsync(root)).Keys);
    }
}
