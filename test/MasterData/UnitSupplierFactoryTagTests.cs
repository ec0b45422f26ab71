/*
 * Covers the master-data services for product units, suppliers, factories and tags, each resolved
 * by type inside a RunAsync call of the shared fixture. Every name gets a random suffix, and list
 * queries use that name as keyword, so rows from other tests sharing the fixture stay out of
 * counts and orders. The tests check create, update, list and delete, get-or-add by name, and
 * uniqueness of supplier and factory names. They also check that suppliers and factories products
 * refer to can't be deleted, and that tags are reachable in process but not over HTTP.
 */
using Jalrinix.SparePart.Factories;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.Suppliers;
using Jalrinix.SparePart.Suppliers.Dtos;
using Jalrinix.SparePart.Tags;
using Jalrinix.SparePart.Tags.Dtos;
using Jalrinix.SparePart.Units;
using Jalrinix.SparePart.Units.Dtos;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.MasterData;

public class UnitSupplierFactoryTagTests : IClassFixture<SparePartFactory>
{
    private readonly SparePartFactory _factory;
    public UnitSupplierFactoryTagTests(SparePartFactory factory) { _factory = factory; }

    /// <summary>
    /// Generic runner: TService is resolved from the provider and T is the awaited result, e.g.
    /// Call&lt;ISupplierAppService, SupplierDto&gt;(s =&gt; s.CreateAsync(...)).
    /// </summary>
    private Task<T> Call<TService, T>(Func<TService, Task<T>> call) => _factory.RunAsync(sp => call(sp.GetRequiredService<TService>()));
    /// <summary>
    /// Appends a space and 6 hex digits of a new GUID, e.g. "metre 1a2b3c", so keyword searches
    /// match only this test's rows.
    /// </summary>
    private static string Unique(string name) => name + " " + Guid.NewGuid().ToString("N")[..6];

    [Fact]
    public async Task Units_are_created_renamed_listed_and_deleted()
    {
        var metre = await Call<IProductUnitAppService, ProductUnitDto>(s => s.CreateAsync(new CreateProductUnitDto { UnitName = Unique("metre") }));
        var roll = await Call<IProductUnitAppService, ProductUnitDto>(s => s.CreateAsync(new CreateProductUnitDto { UnitName = Unique("roll") }));
        // The rename prefixes "km ", so the new name still contains the old one and the keyword
        // search below still finds the unit.
        await Call<IProductUnitAppService, ProductUnitDto>(s => s.UpdateAsync(new CreateProductUnitDto { Id = metre.Id, UnitName = "km " + metre.UnitName }));

        var found = await Call<IProductUnitAppService, PagedResultDto<ProductUnitDto>>(s => s.GetListAsync(new QueryProductUnitDto { Keyword = metre.UnitName }));
        // Exactly one match: the old name now appears only inside the renamed unit.
        Assert.Equal("km " + metre.UnitName, Assert.Single(found.Items).UnitName);
        // DeleteAsync returns a string, hence T is string here.
        await Call<IProductUnitAppService, string>(s => s.DeleteAsync(roll.Id));
        // After deletion the roll's unique name finds nothing.
        Assert.Empty((await Call<IProductUnitAppService, PagedResultDto<ProductUnitDto>>(s => s.GetListAsync(new QueryProductUnitDto { Keyword = roll.UnitName }))).Items);
    }

    [Fact]
    public async Task Suppliers_are_created_updated_listed_got_or_added_by_name_and_deleted()
    {
        var name = Unique("Supplier");
        var first = await Call<ISupplierAppService, SupplierDto>(s => s.CreateAsync(new CreateSupplierDto { SupplierName = name, SupplierAddress = "Chengdu" }));
        // A second supplier whose name extends the first, so the keyword search below matches
        // both.
        var second = await Call<ISupplierAppService, SupplierDto>(s => s.CreateAsync(new CreateSupplierDto { SupplierName = name + "b" }));
        var updated = await Call<ISupplierAppService, SupplierDto>(s => s.UpdateAsync(new CreateSupplierDto { Id = second.Id, SupplierName = name + "c", SupplierAddress = "Xi'an" }));
        // Update keeps the row's Id and stores the new address.
        Assert.Equal((second.Id, "Xi'an"), (updated.Id, updated.SupplierAddress));

        // An existing exact name returns that supplier instead of adding one. The names with
        // suffixes b and c share the prefix, yet first.Id comes back.
        Assert.Equal(first.Id, (await Call<ISupplierAppService, SupplierDto>(s => s.GetOrAddByName(name))).Id);
        // An unknown name adds a new supplier.
        var added = await Call<ISupplierAppService, SupplierDto>(s => s.GetOrAddByName(name + "d"));
        var listed = await Call<ISupplierAppService, PagedResultDto<SupplierDto>>(s => s.GetListAsync(new QuerySupplierDto { Keyword = name }));
        // The keyword matches all three names sharing the prefix. The expected order is the
        // reverse of creation: added, then second (now suffixed c), then first.
        Assert.Equal(new[] { added.Id, second.Id, first.Id }, listed.Items.Select(x => x.Id));

        await Call<ISupplierAppService, string>(s => s.DeleteAsync(first.Id));
        // TotalCount 2 after deleting first: second and the added supplier remain.
        Assert.Equal(2, (await Call<ISupplierAppService, PagedResultDto<SupplierDto>>(s => s.GetListAsync(new QuerySupplierDto { Keyword = name }))).TotalCount);
    }

    [Fact]
    public async Task Factories_are_created_updated_listed_got_or_added_by_name_and_deleted()
    {
        var name = Unique("Factory");
        var first = await Call<IFactoryAppService, FactoryDto>(s => s.CreateAsync(new CreateFactoryDto { FactoryName = name }));
        var second = await Call<IFactoryAppService, FactoryDto>(s => s.CreateAsync(new CreateFactoryDto { FactoryName = name + "b" }));
        await Call<IFactoryAppService, FactoryDto>(s => s.UpdateAsync(new CreateFactoryDto { Id = second.Id, FactoryName = name + "c" }));

        // An exact-name lookup returns the first factory, not the one whose name has a suffix.
        Assert.Equal(first.Id, (await Call<IFactoryAppService, FactoryDto>(s => s.GetOrAddByName(name))).Id);
        await Call<IFactoryAppService, FactoryDto>(s => s.GetOrAddByName(name + "d"));
        var listed = await Call<IFactoryAppService, PagedResultDto<FactoryDto>>(s => s.GetListAsync(new QueryFactoryDto { Keyword = name }));
        // Checked by name: d (added), c (second after the rename), then the base name, the reverse
        // of creation.
        Assert.Equal(new[] { name + "d", name + "c", name }, listed.Items.Select(x => x.FactoryName));

        await Call<IFactoryAppService, string>(s => s.DeleteAsync(first.Id));
        Assert.Equal(2, (await Call<IFactoryAppService, PagedResultDto<FactoryDto>>(s => s.GetListAsync(new QueryFactoryDto { Keyword = name }))).TotalCount);
    }

    [Fact]
    public async Task Tags_are_created_and_listed_in_process()
    {
        var name = Unique("device");
        await Call<ITagAppService, TagDto>(s => s.CreateAsync(new CreateUpdateTagDto { Name = name }));
        await Call<ITagAppService, TagDto>(s => s.CreateAsync(new CreateUpdateTagDto { Name = name + "2" }));
        // A large page size so both new tags fit on one page next to tags from other tests.
        var tags = await Call<ITagAppService, PagedResultDto<TagDto>>(s => s.GetListAsync(new PagedAndSortedResultRequestDto { MaxResultCount = 1000 }));
        // StartsWith counts both name and name + "2".
        Assert.Equal(2, tags.Items.Count(x => x.Name.StartsWith(name)));
        // The tag service answers in process, but GET /api/app/tag gives 404 to the admin client.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await _factory.ClientFor(SparePartFactory.AdminId).GetAsync("/api/app/tag")).StatusCode);
    }

    [Fact]
    public async Task Supplier_and_factory_names_are_taken_once()
    {
        var name = Unique("Taken");
        var supplier = await Call<ISupplierAppService, SupplierDto>(s => s.CreateAsync(new CreateSupplierDto { SupplierName = name }));
        // A second supplier and factory give update targets whose names can clash.
        var other = await Call<ISupplierAppService, SupplierDto>(s => s.CreateAsync(new CreateSupplierDto { SupplierName = name + "2" }));
        // A factory may take a supplier's name, since this create succeeds; uniqueness holds
        // within each kind.
        var factory = await Call<IFactoryAppService, FactoryDto>(s => s.CreateAsync(new CreateFactoryDto { FactoryName = name }));
        var otherFactory = await Call<IFactoryAppService, FactoryDto>(s => s.CreateAsync(new CreateFactoryDto { FactoryName = name + "2" }));

        await Assert.ThrowsAsync<UserFriendlyException>(() => Call<ISupplierAppService, SupplierDto>(s => s.CreateAsync(new CreateSupplierDto { SupplierName = name })));
        await Assert.ThrowsAsync<UserFriendlyException>(() => Call<ISupplierAppService, SupplierDto>(s => s.UpdateAsync(new CreateSupplierDto { Id = other.Id, SupplierName = name })));
        // An update with no Id throws as well.
        await Assert.ThrowsAsync<UserFriendlyException>(() => Call<ISupplierAppService, SupplierDto>(s => s.UpdateAsync(new CreateSupplierDto { SupplierName = name + "3" })));
        await Assert.ThrowsAsync<UserFriendlyException>(() => Call<IFactoryAppService, FactoryDto>(s => s.CreateAsync(new CreateFactoryDto { FactoryName = name })));
        await Assert.ThrowsAsync<UserFriendlyException>(() => Call<IFactoryAppService, FactoryDto>(s => s.UpdateAsync(new CreateFactoryDto { Id = otherFactory.Id, FactoryName = name })));
        await Assert.ThrowsAsync<UserFriendlyException>(() => Call<IFactoryAppService, FactoryDto>(s => s.UpdateAsync(new CreateFactoryDto { FactoryName = name + "3" })));
        // Updating a row to its own name is allowed and returns the same Id; the same holds for
        // the factory below.
        Assert.Equal(supplier.Id, (await Call<ISupplierAppService, SupplierDto>(s => s.UpdateAsync(new CreateSupplierDto { Id = supplier.Id, SupplierName = name }))).Id);
        Assert.Equal(factory.Id, (await Call<IFactoryAppService, FactoryDto>(s => s.UpdateAsync(new CreateFactoryDto { Id = factory.Id, FactoryName = name }))).Id);
    }

    [Fact]
    public async Task A_supplier_or_factory_that_products_use_is_kept()
    {
        var supplier = await Call<ISupplierAppService, SupplierDto>(s => s.CreateAsync(new CreateSupplierDto { SupplierName = Unique("Used") }));
        var factory = await Call<IFactoryAppService, FactoryDto>(s => s.CreateAsync(new CreateFactoryDto { FactoryName = Unique("Used") }));
        // A product referring to both by SupplierId and FactoryId. While it exists neither delete
        // may go through.
        await _factory.RunAsync(sp => sp.GetRequiredService<IRepository<StoreProductEntity, Guid>>()
            .InsertAsync(new StoreProductEntity(Guid.NewGuid()) { ProductName = "valve", SupplierId = supplier.Id, FactoryId = factory.Id }));

        await Assert.ThrowsAsync<UserFriendlyException>(() => Call<ISupplierAppService, string>(s => s.DeleteAsync(supplier.Id)));
        await Assert.ThrowsAsync<UserFriendlyException>(() => Call<IFactoryAppService, string>(s => s.DeleteAsync(factory.Id)));
    }
}
