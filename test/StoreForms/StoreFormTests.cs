/*
 * Exercises the inbound, outbound, stock-taking, browsing, statistics and amendment features,
 * mostly over HTTP as the admin, with amendments called straight on the application service inside
 * the factory's RunAsync. Each test seeds its own rooms, shelves and products under a random
 * six-character key, so the tests share one database yet filter only their own rows by id, code or
 * room. A typical test posts an inbound form that creates SKUs, then reads the SKUs, room warning
 * rows, inventory ledger and operation records back through repositories to check the quantities
 * each later form moves. Refusals arrive as 403 responses whose body carries the message.
 */
using System.Linq.Expressions;
using System.Net;
using System.Net.Http.Json;
using Jalrinix.SparePart.InStoreAndOutStores;
using Jalrinix.SparePart.Inventories;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.Products.ProductSkus;
using Jalrinix.SparePart.RequestProductForms;
using Jalrinix.SparePart.Store;
using Jalrinix.SparePart.StoreAmends;
using Jalrinix.SparePart.StoreAmends.Dtos;
using Jalrinix.SparePart.StoreFroms;
using Jalrinix.SparePart.StoreRoomAreas;
using Jalrinix.SparePart.StoreRooms;
using Jalrinix.SparePart.StoreRoomWarnings;
using Microsoft.Extensions.DependencyInjection;
using SparePart.Core;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;

namespace Jalrinix.SparePart.StoreForms;

/// <summary>Inbound, outbound and stock-taking forms, their browsing and totals, and amendments.</summary>
public class StoreFormTests : IClassFixture<SparePartFactory>
{
    private readonly SparePartFactory _factory;
    private readonly HttpClient _admin;
    public StoreFormTests(SparePartFactory factory) { _factory = factory; _admin = factory.ClientFor(SparePartFactory.AdminId); }

    /// <summary>A room (with a position) of two shelves, another room with a shelf, and two products.</summary>
    private record Seed(string K, Guid Room, Guid Position, Guid Shelf1, Guid Shelf2, Guid OtherShelf, Guid P1, Guid P2)
    {
        /// <summary>
        /// Room and product codes embed the key, so lookups and imports by code stay inside the
        /// test's own rows.
        /// </summary>
        public string RoomCode => "R" + K;
        public string Code1 => "P1" + K;
        public string Code2 => "P2" + K;
        /// <summary>One operator per test, so that the same-day merging of inbound forms stays within the test.</summary>
        public Guid Operator { get; } = Guid.NewGuid();
    }

    private async Task<Seed> SeedAsync()
    {
        // The key is the first six characters of a new GUID, and every id is chosen up front so
        // the record exists before its rows are inserted.
        var s = new Seed(Guid.NewGuid().ToString("N")[..6], Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        await _factory.RunAsync(async sp =>
        {
            // The second room has no position and holds only the other shelf, which lets the tests
            // name a shelf from the wrong room.
            var other = Guid.NewGuid();
            await Repo<StoreRoom>(sp).InsertAsync(new StoreRoom(s.Room) { RoomCode = s.RoomCode, RoomName = "Room" + s.K, RoomPosition = s.Position.ToString() });
            await Repo<StoreRoom>(sp).InsertAsync(new StoreRoom(other) { RoomCode = "O" + s.K, RoomName = "Other" + s.K });
            await Repo<StoreRoomArea>(sp).InsertManyAsync(new[]
            {
                new StoreRoomArea(s.Shelf1) { RoomId = s.Room, AreaName = "S1", AreaCode = "S1" + s.K, LevelCode = "001" },
                new StoreRoomArea(s.Shelf2) { RoomId = s.Room, AreaName = "S2", AreaCode = "S2" + s.K, LevelCode = "002" },
                new StoreRoomArea(s.OtherShelf) { RoomId = other, AreaName = "X", AreaCode = "X" + s.K, LevelCode = "001" },
            });
            // Only the first product has a warranty, 2 years, which is what moves its SKU's date
            // two years past the production date.
            await Repo<StoreProductEntity>(sp).InsertManyAsync(new[]
            {
                new StoreProductEntity(s.P1) { ProductName = "Oil" + s.K, Unit = "L", Warranty = 2, WarrantyType = WarrantyTypeEnum.Year }.SetProductCode(s.Code1),
                new StoreProductEntity(s.P2) { ProductName = "Bearing" + s.K, Unit = "pc" }.SetProductCode(s.Code2),
            });
        });
        return s;
    }

    /// <summary>
    /// All seeded entity types share Guid keys, so one helper resolves any of their repositories.
    /// </summary>
    private static IRepository<T, Guid> Repo<T>(IServiceProvider sp) where T : class, IEntity<Guid> => sp.GetRequiredService<IRepository<T, Guid>>();

    /// <summary>
    /// Each read runs in its own scope and unit of work, so it sees only what earlier calls have
    /// saved.
    /// </summary>
    private Task<List<T>> ListAsync<T>(Expression<Func<T, bool>> predicate) where T : class, IEntity<Guid>
        => _factory.RunAsync(sp => Repo<T>(sp).GetListAsync(predicate));

    /// <summary>
    /// Sums over every SKU of a product, since its stock may be split across shelves, dates or
    /// batches.
    /// </summary>
    private async Task<decimal> SkuNumAsync(Guid productId) => (await ListAsync<ProductSku>(x => x.ProductId == productId)).Sum(x => x.Num);

    /// <summary>
    /// A failed status fails the test with the response body as the message; for 204, or when T is
    /// object, nothing is read and default is returned, which suits endpoints that return nothing.
    /// </summary>
    private async Task<T> PostAsync<T>(string url, object body, HttpClient client = null)
    {
        var response = await (client ?? _admin).PostAsJsonAsync(url, body);
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return response.StatusCode == HttpStatusCode.NoContent || typeof(T) == typeof(object) ? default : await response.Content.ReadFromJsonAsync<T>();
    }

    /// <summary>
    /// Refusals are expected as 403, and the body is returned so the caller can match the message.
    /// </summary>
    private async Task<string> RefusedAsync(string url, object body)
    {
        var response = await _admin.PostAsJsonAsync(url, body);
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>Puts 5 of P1 (made 2026-01-10) on shelf 1 and 20 of P2 on shelf 2.</summary>
    private Task<Guid> InStoreAsync(Seed s) => PostAsync<Guid>("api/app/in-store/in-store", new
    {
        roomId = s.Room, operatorId = s.Operator, storeFormRemark = "buy",
        items = new object[]
        {
            new { productId = s.P1, shelfId = s.Shelf1, num = 5, productionDate = "2026-01-10" },
            new { productId = s.P2, shelfId = s.Shelf2, num = 20 },
        }
    });

    /// <summary>
    /// Single throws unless each product has exactly one SKU, as holds right after one
    /// InStoreAsync.
    /// </summary>
    private async Task<(ProductSku Sku1, ProductSku Sku2)> SkusAsync(Seed s)
        => ((await ListAsync<ProductSku>(x => x.ProductId == s.P1)).Single(), (await ListAsync<ProductSku>(x => x.ProductId == s.P2)).Single());

    [Fact]
    public async Task Inbound_form_adds_stock_and_is_read_listed_and_imported_by_codes()
    {
        var s = await SeedAsync();
        // A zero quantity is refused, and so is a shelf that belongs to the other room.
        Assert.Contains("不能为 0", await RefusedAsync("api/app/in-store/in-store", new { roomId = s.Room, items = new[] { new { productId = s.P1, shelfId = s.Shelf1, num = 0 } } }));
        Assert.Contains("仓库货架和仓库不一致", await RefusedAsync("api/app/in-store/in-store", new { roomId = s.Room, items = new[] { new { productId = s.P1, shelfId = s.OtherShelf, num = 1 } } }));

        var id = await InStoreAsync(s);

        var (sku1, sku2) = await SkusAsync(s);
        // The first SKU's date is the production date 2026-01-10 plus the product's 2-year
        // warranty, 2028-01-10.
        Assert.Equal((5m, s.Shelf1, new DateTime(2028, 1, 10)), (sku1.Num, sku1.ShelfId.Value, sku1.ProductionInDate.Value));
        Assert.Equal((20m, s.Code1, s.Code2), (sku2.Num, sku1.ProductCode, sku2.ProductCode));
        var saved = await _factory.RunAsync(sp => Repo<StoreFormEntity>(sp).GetAsync(id));
        // The form's two lines point at the two SKUs it created.
        Assert.Equal(new Guid?[] { sku1.Id, sku2.Id }.Order(), saved.StoreFormItems.Select(i => i.ProductSkuId).Order());
        // The room's warning rows carry the new stock, 5 and 20.
        Assert.Equal(new[] { 5m, 20m }, (await ListAsync<StoreRoomWarning>(x => x.RoomId == s.Room)).OrderBy(x => x.CurrentNum).Select(x => x.CurrentNum));
        var ledger = await ListAsync<InventoryEntity>(x => x.ProductId == s.P1 || x.ProductId == s.P2);
        // Each line also writes one InStore ledger entry with its quantity.
        Assert.Equal(new[] { 5m, 20m }, ledger.Where(x => x.OperateType == InventoryOperateTypeEnum.InStore).Select(x => x.Num).Order());
        // The first product gets exactly one operation record, for its single posting.
        var record = Assert.Single(await ListAsync<SparePartOperateRecords.SparePartOperateRecord>(x => x.ProductId == s.P1));
        Assert.EndsWith("本仓库余量5", record.Remark);

        var form = await _admin.GetFromJsonAsync<StoreFormDto>($"api/app/in-store/in-store-form?inStoreFormId={id}");
        Assert.Equal((s.Room, 2), (form.RoomId.Value, form.StoreFormItems.Count));
        Assert.Equal(("S1", s.Code1), (form.StoreFormItems.Single(i => i.ProductId == s.P1).ShelfName, form.StoreFormItems.Single(i => i.ProductId == s.P1).ProductCode));
        // The keyword matches the second product's code, which belongs only to this test's form.
        var page = await _admin.GetFromJsonAsync<PagedResultDto<StoreFormDto>>($"api/app/in-store/in-store-form-list?roomId={s.Room}&keyword={s.Code2}");
        Assert.Equal(id, Assert.Single(page.Items).Id);

        // The WMS import names room, shelves and products by code instead of id.
        var wms = new
        {
            roomCode = s.RoomCode,
            items = new object[] { new { productCode = s.Code1, shelfCode = "S1" + s.K, num = 3, productionDate = "2026-01-10" }, new { productCode = s.Code2, shelfCode = "S2" + s.K, num = 4 } }
        };
        // Without a bearer token the import is answered 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _factory.ClientFor(null).PostAsJsonAsync("api/app/in-store/in-store-from-wms", wms)).StatusCode);
        await PostAsync<object>("api/app/in-store/in-store-from-wms", wms);
        // 3 and 4 more raise the sums from 5 and 20 to 8 and 24, whichever SKUs receive them.
        Assert.Equal((8m, 24m), (await SkuNumAsync(s.P1), await SkuNumAsync(s.P2)));
    }

    [Fact]
    public async Task Outbound_form_takes_stock_from_skus_and_is_read_listed_and_imported_by_codes()
    {
        var s = await SeedAsync();
        await InStoreAsync(s);
        var (sku1, sku2) = await SkusAsync(s);
        // The tracked SKU is changed in place; the factory's unit of work saves it on completion.
        await _factory.RunAsync(async sp => (await Repo<ProductSku>(sp).GetAsync(sku2.Id)).AssetCodes = "A1,A2");

        // Only the SKU on shelf 2 holds the second product in this room.
        var list = await _admin.GetFromJsonAsync<List<ProductSkuDto>>($"api/app/out-store/product-sku-list-by-product-id?productId={s.P2}&roomId={s.Room}");
        Assert.Equal((sku2.Id, "S2"), (Assert.Single(list).Id, list[0].ShelfName));
        Assert.Equal(sku2.Id, (await _admin.GetFromJsonAsync<ProductSkuDto>("api/app/out-store/product-sku-by-asset-code?assetCode=A2")).Id);
        // An asset code no SKU carries is answered 204.
        Assert.Equal(HttpStatusCode.NoContent, (await _admin.GetAsync("api/app/out-store/product-sku-by-asset-code?assetCode=N" + s.K)).StatusCode);
        // 6 exceeds the 5 held by the first SKU, so the outbound is refused.
        Assert.Contains("超过库存单元的数量", await RefusedAsync("api/app/out-store/out-store", new { roomId = s.Room, items = new[] { new { productSkuId = sku1.Id, num = 6 } } }));

        // Takes 2 of the first SKU and 3 of the second, naming asset code A1 on the second line.
        var id = await PostAsync<Guid>("api/app/out-store/out-store", new
        {
            roomId = s.Room,
            items = new object[] { new { productSkuId = sku1.Id, num = 2 }, new { productSkuId = sku2.Id, num = 3, assetCodes = new[] { "A1" } } }
        });

        (sku1, sku2) = await SkusAsync(s);
        // 5−2=3 and 20−3=17, and A1 is taken off the second SKU's asset codes, leaving A2.
        Assert.Equal((3m, 17m, "A2"), (sku1.Num, sku2.Num, sku2.AssetCodes));
        Assert.Equal(new[] { 3m, 17m }, (await ListAsync<StoreRoomWarning>(x => x.RoomId == s.Room)).Select(x => x.CurrentNum).Order());
        // One 出库 ledger entry is written per outbound line.
        Assert.Equal(2, (await ListAsync<InventoryEntity>(x => (x.ProductId == s.P1 || x.ProductId == s.P2) && x.OperateType == InventoryOperateTypeEnum.出库)).Count);
        // The cast reads the in-process bus's published events; one OutStoreEto per line carries
        // the room's position, which the seed set from the Position guid.
        var bus = (Volo.Abp.EventBus.InProcessEventBus)_factory.Services.GetRequiredService<IDistributedEventBus>();
        Assert.Equal(2, bus.PublishedEvents.OfType<OutStoreEto>().Count(e => e.PositionId == s.Position));

        var form = await _admin.GetFromJsonAsync<StoreFormDto>($"api/app/out-store/out-store-form?outStoreFormId={id}");
        Assert.Equal((StoreFormOperateTypeEnum.Out, 2), (form.FormType, form.StoreFormItems.Count));
        // The outbound form's batch starts with CK.
        Assert.StartsWith("CK", form.Batch);
        var page = await _admin.GetFromJsonAsync<PagedResultDto<StoreFormDto>>($"api/app/out-store/out-store-form-list?roomId={s.Room}");
        Assert.Equal(id, Assert.Single(page.Items).Id);

        // Codes-only outbound of 1 and 7 takes the sums from 3 and 17 to 2 and 10.
        await PostAsync<object>("api/app/out-store/out-store-from-wms", new { roomCode = s.RoomCode, items = new[] { new { productCode = s.Code1, num = 1 }, new { productCode = s.Code2, num = 7 } } });
        Assert.Equal((2m, 10m), (await SkuNumAsync(s.P1), await SkuNumAsync(s.P2)));
    }

    [Fact]
    public async Task Stock_taking_sets_sku_quantities_books_gains_and_losses_and_lists_counted_lines()
    {
        var s = await SeedAsync();
        await InStoreAsync(s);
        var (sku1, sku2) = await SkusAsync(s);
        // Two lines naming the same SKU with a different product are refused.
        Assert.Contains("不允许更改当前库存记录的产品", await RefusedAsync("api/app/check-store/check-store", new
        {
            roomId = s.Room,
            items = new object[] { new { productSkuId = sku1.Id, productId = s.P1, num = 5 }, new { productSkuId = sku1.Id, productId = s.P2, num = 1 } }
        }));

        // Counts 7 where 5 were held and 15 where 20 were.
        var id = await PostAsync<Guid>("api/app/check-store/check-store", new
        {
            roomId = s.Room,
            items = new object[]
            {
                new { productSkuId = sku1.Id, productId = s.P1, shelfId = s.Shelf1, num = 7, productionDate = "2026-01-10" },
                new { productSkuId = sku2.Id, productId = s.P2, shelfId = s.Shelf2, num = 15 },
            }
        });

        // Stock-taking sets each SKU to the counted quantity.
        Assert.Equal((7m, 15m), (await SkuNumAsync(s.P1), await SkuNumAsync(s.P2)));
        // The stock-taking ledger entries are picked out by their PD batch prefix.
        var ledger = await ListAsync<InventoryEntity>(x => (x.ProductId == s.P1 || x.ProductId == s.P2) && x.Batch.StartsWith("PD"));
        // 7−5=2 is booked as CheckPlus for the first product, and 20−15=5 as CheckMinus for the
        // second.
        Assert.Equal((InventoryOperateTypeEnum.CheckPlus, 2m), ledger.Where(x => x.ProductId == s.P1).Select(x => (x.OperateType, x.Num)).Single());
        Assert.Equal((InventoryOperateTypeEnum.CheckMinus, 5m), ledger.Where(x => x.ProductId == s.P2).Select(x => (x.OperateType, x.Num)).Single());

        var form = await _admin.GetFromJsonAsync<StoreFormDto>($"api/app/check-store/check-store-form?checkStoreFormId={id}");
        Assert.Equal((StoreFormOperateTypeEnum.CheckStore, 2), (form.FormType, form.StoreFormItems.Count));
        var page = await _admin.GetFromJsonAsync<PagedResultDto<StoreFormDto>>($"api/app/check-store/check-store-form-list?keyword={s.Code1}");
        Assert.Equal(id, Assert.Single(page.Items).Id);
        var lines = await _admin.GetFromJsonAsync<CheckStoreFormItemPagedResultDto<CheckStoreFormItemDto>>($"api/app/check-store/check-store-form-item-list?roomId={s.Room}");
        // Over the room's two counted lines, TotalNumPY sums the gain to 2 and TotalNumPK the loss
        // to −5.
        Assert.Equal((2L, 2m, -5m), (lines.TotalCount, lines.TotalNumPY, lines.TotalNumPK));
        // NumBefore keeps the quantity held before counting, 5.
        Assert.Equal(5m, lines.Items.Single(i => i.ProductId == s.P1).NumBefore);
        // The Minus filter keeps only the line that lost stock.
        var minus = await _admin.GetFromJsonAsync<CheckStoreFormItemPagedResultDto<CheckStoreFormItemDto>>($"api/app/check-store/check-store-form-item-list?roomId={s.Room}&checkStoreType=Minus");
        Assert.Equal(s.P2, Assert.Single(minus.Items).ProductId);
    }

    [Fact]
    public async Task Store_forms_are_browsed_and_totalled_by_day_and_month()
    {
        var s = await SeedAsync();
        var inId = await InStoreAsync(s);
        var (sku1, _) = await SkusAsync(s);
        // The outbound takes 3 of the first SKU, and its asset code carries the key, so searching
        // by it later finds only this form.
        var outId = await PostAsync<Guid>("api/app/out-store/out-store", new { roomId = s.Room, items = new[] { new { productSkuId = sku1.Id, num = 3, assetCodes = new[] { "Z" + s.K } } } });

        // Any form can be read through the generic store-form endpoint, here the inbound form with
        // its two lines.
        Assert.Equal(2, (await _admin.GetFromJsonAsync<StoreFormDto>($"api/app/store-form/{inId}")).StoreFormItems.Count);
        var outs = await _admin.GetFromJsonAsync<PagedResultDto<StoreFormDto>>($"api/app/store-form?roomId={s.Room}&types=Out");
        Assert.Equal(outId, Assert.Single(outs.Items).Id);
        Assert.Equal(outId, Assert.Single((await _admin.GetFromJsonAsync<PagedResultDto<StoreFormDto>>($"api/app/store-form?assetCode=Z{s.K}")).Items).Id);
        // Without a type filter the room lists both forms.
        Assert.Equal(2, (await _admin.GetFromJsonAsync<PagedResultDto<StoreFormDto>>($"api/app/store-form?roomId={s.Room}")).TotalCount);

        // Today's totals for the room are inbound 5+20=25 and outbound 3.
        var day = await _admin.GetFromJsonAsync<StoreFormDateStatisticsDto>($"api/app/store-form/current-date-statistics?roomId={s.Room}");
        Assert.Equal((25m, 3m), (day.InStore, day.OutStore));
        // The month series spans 13 months ending with the first day of the current month; across
        // all rooms other tests add to it, hence the at-least checks, while the oldest month stays
        // empty.
        var months = (await _admin.GetFromJsonAsync<ListResultDto<StoreFormDateStatisticsDto>>("api/app/store-form/store-form-month-statistics")).Items;
        Assert.Equal(13, months.Count);
        Assert.Equal(new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1), months[^1].Date);
        Assert.True(months[^1].InStore >= 25 && months[^1].OutStore >= 3 && months[0].InStore == 0);
        // Filtered to the test's room, the current month's totals are exact.
        var roomMonth = (await _admin.GetFromJsonAsync<ListResultDto<StoreFormDateStatisticsDto>>($"api/app/store-form/store-form-month-statistics?roomId={s.Room}")).Items;
        Assert.Equal((25m, 3m), (roomMonth[^1].InStore, roomMonth[^1].OutStore));
    }

    [Fact]
    public async Task Amendments_move_sku_quantities_by_their_bias_and_are_updated_read_listed_and_deleted()
    {
        var s = await SeedAsync();
        var inId = await InStoreAsync(s);
        var (sku1, sku2) = await SkusAsync(s);
        Task<T> Amend<T>(Func<IAmendFormAppService, Task<T>> act) => _factory.RunAsync(sp => act(sp.GetRequiredService<IAmendFormAppService>()));

        // The outbound takes 2 and 3, leaving the SKUs at 3 and 17.
        var outId = await PostAsync<Guid>("api/app/out-store/out-store", new { roomId = s.Room, items = new[] { new { productSkuId = sku1.Id, num = 2 }, new { productSkuId = sku2.Id, num = 3 } } });
        // Amends the outbound with a bias of bias1 on the first product and 2 on the second.
        CreateUpdateAmendFormDto Input(decimal bias1) => new() { InOutFormId = outId, Items = { new() { ProductId = s.P1, BiasNum = bias1 }, new() { ProductId = s.P2, BiasNum = 2 } } };

        // A bias of −4 would take the first SKU from 3 to −1, so it is refused and neither SKU
        // changes.
        var refused = await Assert.ThrowsAsync<UserFriendlyException>(() => Amend(x => x.CreateAsync(Input(-4))));
        Assert.Contains("Sku库存单元数量不足", refused.Message);
        Assert.Equal((3m, 17m), (await SkuNumAsync(s.P1), await SkuNumAsync(s.P2)));

        // Biases of 1 and 2 put stock back: 3→4 and 17→19; an outbound form is amended as 冲红.
        var amend = await Amend(x => x.CreateAsync(Input(1)));
        Assert.Equal((StoreAmendTypeEnum.冲红, s.Room, 2), (amend.AmendType, amend.RoomId, amend.Items.Count));
        // The outbound line of 2 becomes 2−1=1.
        Assert.Equal((2m, 1m, 1m), amend.Items.Where(i => i.ProductId == s.P1).Select(i => (i.BeforeNum, i.BiasNum, i.AfterNum)).Single());
        Assert.Equal((4m, 19m), (await SkuNumAsync(s.P1), await SkuNumAsync(s.P2)));
        Assert.Equal(new[] { 4m, 19m }, (await ListAsync<StoreRoomWarning>(x => x.RoomId == s.Room)).Select(x => x.CurrentNum).Order());
        var outForm = await _admin.GetFromJsonAsync<StoreFormDto>($"api/app/out-store/out-store-form?outStoreFormId={outId}");
        // Both outbound lines' RealNum drop by their bias: 2−1=1 and 3−2=1.
        Assert.Equal(new[] { 1m, 1m }, outForm.StoreFormItems.Select(i => i.RealNum));
        // One 盘点冲红 ledger entry is written per amended line.
        Assert.Equal(2, (await ListAsync<InventoryEntity>(x => (x.ProductId == s.P1 || x.ProductId == s.P2) && x.OperateType == InventoryOperateTypeEnum.盘点冲红)).Count);

        // The update replaces the items with a single line and sets the remark.
        var updated = await Amend(x => x.UpdateAsync(amend.Id, new CreateUpdateAmendFormDto { InOutFormId = outId, Remark = "fixed", Items = { new() { ProductId = s.P1, BiasNum = 1 } } }));
        Assert.Equal(("fixed", 1), (updated.Remark, updated.Items.Count));
        Assert.Equal("fixed", (await Amend(x => x.GetAsync(amend.Id))).Remark);
        Assert.Equal(amend.Id, Assert.Single((await Amend(x => x.GetListAsync(new GetAmendFormDto { InOutFormId = outId }))).Items).Id);
        await Amend(async x => { await x.DeleteAsync(amend.Id); return true; });
        // After deletion the amendment can no longer be read.
        await Assert.ThrowsAsync<EntityNotFoundException>(() => Amend(x => x.GetAsync(amend.Id)));

        // An inbound form is amended as scrap, through the SKUs its lines name.
        var scrap = await Amend(x => x.CreateAsync(new CreateUpdateAmendFormDto { InOutFormId = inId, Items = { new() { ProductId = s.P2, BiasNum = 1 } } }));
        // The amendment becomes 报废 and its line resolves to the second product's SKU named by the
        // inbound form.
        Assert.Equal((StoreAmendTypeEnum.报废, sku2.Id), (scrap.AmendType, scrap.Items.Single().ProductSkuId.Value));
    }

    [Fact]
    public async Task An_amendment_of_a_form_with_lines_in_two_rooms_changes_the_warnings_of_both()
    {
        var s = await SeedAsync();
        // The other room's id is read through its seeded shelf.
        var other = (await ListAsync<StoreRoomArea>(x => x.Id == s.OtherShelf)).Single().RoomId;
        await PostAsync<Guid>("api/app/in-store/in-store", new { roomId = s.Room, operatorId = s.Operator, items = new[] { new { productId = s.P1, shelfId = s.Shelf1, num = 5 } } });
        // The same operator's form of the day takes the earlier line over, so its lines lie in both rooms.
        var inId = await PostAsync<Guid>("api/app/in-store/in-store", new { roomId = other, operatorId = s.Operator, items = new[] { new { productId = s.P2, shelfId = s.OtherShelf, num = 4 } } });

        // On an inbound form the bias takes stock away: 5−1=4 for the first product and 4−1=3 for
        // the second.
        await _factory.RunAsync(sp => sp.GetRequiredService<IAmendFormAppService>().CreateAsync(new CreateUpdateAmendFormDto { InOutFormId = inId, Items = { new() { ProductId = s.P1, BiasNum = 1 }, new() { ProductId = s.P2, BiasNum = 1 } } }));
        Assert.Equal((4m, 3m), (await SkuNumAsync(s.P1), await SkuNumAsync(s.P2)));
        // Each product has one warning row, in its own room, and both rows are lowered.
        Assert.Equal((4m, 3m), ((await ListAsync<StoreRoomWarning>(x => x.ProductId == s.P1)).Single().CurrentNum, (await ListAsync<StoreRoomWarning>(x => x.ProductId == s.P2)).Single().CurrentNum));
    }

    [Fact]
    public async Task Same_day_inbound_forms_of_an_operator_merge_into_the_newest_without_counting_stock_twice()
    {
        var s = await SeedAsync();
        var first = await InStoreAsync(s);
        // Same operator, same day, same shelf and date: 2 more of the first product.
        var second = await PostAsync<Guid>("api/app/in-store/in-store", new
        {
            roomId = s.Room, operatorId = s.Operator,
            items = new[] { new { productId = s.P1, shelfId = s.Shelf1, num = 2, productionDate = "2026-01-10" } }
        });

        var forms = await _factory.RunAsync(sp => Repo<StoreFormEntity>(sp).GetListAsync(x => x.Id == first || x.Id == second));
        var newest = forms.Single(x => x.Id == second);
        // The newest form holds the first product as one line of 5+2=7.
        Assert.Equal(7m, newest.StoreFormItems.Single().Num);
        // SKU totals count each posting once, 7 and 20, not the merged line on top.
        Assert.Equal((7m, 20m), (await SkuNumAsync(s.P1), await SkuNumAsync(s.P2)));
        Assert.Equal(7m, (await ListAsync<StoreRoomWarning>(x => x.ProductId == s.P1)).Single().CurrentNum);
        // The ledger keeps each posting separately, 5 and 2, not the merged 7.
        Assert.Equal(new[] { 2m, 5m }, (await ListAsync<InventoryEntity>(x => x.ProductId == s.P1)).Select(x => x.Num).Order());

        // A form of other products moves the day's remaining lines over to it.
        var third = await PostAsync<Guid>("api/app/in-store/in-store", new { roomId = s.Room, operatorId = s.Operator, items = new[] { new { productId = s.P2, shelfId = s.Shelf1, num = 1 } } });
        var lines = (await _factory.RunAsync(sp => Repo<StoreFormEntity>(sp).GetAsync(third))).StoreFormItems;
        // The third form holds its own 1 together with the 5, 7 and 20 taken from the day's
        // earlier lines.
        Assert.Equal(new[] { 1m, 5m, 7m, 20m }, lines.Select(x => x.Num).Order());

        // A line matching both earlier P1 lines is merged once, onto the day's total.
        var fourth = await PostAsync<Guid>("api/app/in-store/in-store", new { roomId = s.Room, operatorId = s.Operator, items = new[] { new { productId = s.P1, shelfId = s.Shelf1, num = 1, productionDate = "2026-01-10" } } });
        // 1 added to the day's total of 7 gives 8.
        Assert.Equal(8m, (await _factory.RunAsync(sp => Repo<StoreFormEntity>(sp).GetAsync(fourth))).StoreFormItems.Single(x => x.ProductId == s.P1).Num);
        // Operation records stay one per posting: 5, 2 and 1.
        Assert.Equal(new[] { 1m, 2m, 5m }, (await ListAsync<SparePartOperateRecords.SparePartOperateRecord>(x => x.ProductId == s.P1)).Select(x => x.Count).Order());
    }

    [Fact]
    public async Task Outbound_of_a_request_form_takes_its_lines_oldest_stock_first_and_issues_it()
    {
        var s = await SeedAsync();
        await InStoreAsync(s);
        // A second lot of the first product, 4 on shelf 2, with an older production date than the
        // 5 on shelf 1.
        await PostAsync<Guid>("api/app/in-store/in-store", new { roomId = s.Room, operatorId = s.Operator, items = new[] { new { productId = s.P1, shelfId = s.Shelf2, num = 4, productionDate = "2025-06-01" } } });
        var requestId = Guid.NewGuid();
        // The request form and its lock of 6 are written straight to the repositories, without the
        // requisition service.
        await _factory.RunAsync(async sp =>
        {
            var request = new RequestProductFormEntity(requestId) { RoomId = s.Room, RequestOrganizationUnitName = "Repair" };
            request.RequestProductFormItems.Add(new RequestProductFormItemEntity { ProductId = s.P1, Num = 6 });
            await sp.GetRequiredService<IRepository<RequestProductFormEntity, Guid>>().InsertAsync(request);
            (await Repo<StoreRoomWarning>(sp).GetListAsync(x => x.ProductId == s.P1)).Single().LockNum = 6;
        });

        // A line with quantity 0 and an unknown SKU is refused.
        Assert.Contains("无出库的备品备件明细数据", await RefusedAsync("api/app/out-store/out-store", new { roomId = s.Room, items = new[] { new { productSkuId = Guid.NewGuid(), num = 0 } } }));
        // Only the request form id is sent; the outbound lines come from that form.
        var id = await PostAsync<Guid>("api/app/out-store/out-store", new { roomId = s.Room, requestFormId = requestId });

        var skus = await ListAsync<ProductSku>(x => x.ProductId == s.P1);
        // The 6 are taken oldest first: all 4 from the 2025 lot on shelf 2, then 2 of the 5 on
        // shelf 1, leaving 0 and 3.
        Assert.Equal((0m, 3m), (skus.Single(x => x.ShelfId == s.Shelf2).Num, skus.Single(x => x.ShelfId == s.Shelf1).Num));
        var warning = (await ListAsync<StoreRoomWarning>(x => x.ProductId == s.P1)).Single();
        // Current stock goes from 9 to 9−6=3, and the lock of 6 is released to 0.
        Assert.Equal((3m, 0m), (warning.CurrentNum, warning.LockNum));
        var request = await _factory.RunAsync(sp => sp.GetRequiredService<IRepository<RequestProductFormEntity, Guid>>().GetAsync(requestId));
        Assert.Equal(RequestProductFormStateEnum.已领用, request.State);
        var form = await _admin.GetFromJsonAsync<StoreFormDto>($"api/app/out-store/out-store-form?outStoreFormId={id}");
        // The outbound form carries the request's unit name and id, and has one line for each of
        // the two SKUs it drew from.
        Assert.Equal(("Repair", requestId, 2), (form.RequestOrganizationUnitName, form.RequestForm.Id, form.StoreFormItems.Count));
    }
}
