/*
 * Tests borrowing and moves between rooms on a host with approval on. A borrow form is posted over
 * HTTP as the keeper, its workflow process is checked in the in-memory process client, and a
 * callback through the HTTP endpoint marks it approved. Moves are driven through the app service
 * between two freshly made rooms. Stock is read from the per-room stock rows to see what left one
 * room and reached the other. Each test seeds its own rooms and products, so lists filtered by
 * room hold only that test's forms.
 */
using System.Net;
using System.Net.Http.Json;
using Jalrinix.SparePart.AbpFlowable;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.Products.ProductSkus;
using Jalrinix.SparePart.RequestProductForms;
using Jalrinix.SparePart.RequestProductForms.Dtos;
using Jalrinix.SparePart.Store;
using Jalrinix.SparePart.StoreRooms;
using Jalrinix.SparePart.StoreRoomWarnings;
using Microsoft.Extensions.DependencyInjection;
using SparePart.Core;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.RequestForms;

/// <summary>Borrowing (over HTTP, approval on) and moves between rooms.</summary>
public class BorrowAndMoveTests : IClassFixture<FlowableSparePartFactory>
{
    /// <summary>
    /// Fixed organization unit id used as the approving unit for borrow forms. The process check
    /// below expects it to reach the process input unchanged.
    /// </summary>
    private static readonly Guid Warehouse = Guid.Parse("5a1d0c6e-0000-4000-8000-000000000002");
    private readonly FlowableSparePartFactory _factory;
    public BorrowAndMoveTests(FlowableSparePartFactory factory) { _factory = factory; }

    [Fact]
    public async Task Borrowing_is_asked_approved_by_the_workflow_server_got_and_listed_over_http()
    {
        // Seeds a room with two products and their stock for this test alone.
        var stock = await _factory.RunAsync(sp => Stock.SeedAsync(sp));
        var client = _factory.ClientFor(SparePartFactory.KeeperId);
        var created = await client.PostAsJsonAsync("/api/app/borrow/borrow-request-form-add", new CreateRequestFormDto
        {
            RoomId = stock.RoomId, AuditOrganizationUnitId = Warehouse,
            Items = [new() { ProductId = stock.P1, Num = 1 }, new() { ProductId = stock.P2, Num = 2 }]
        });
        // The add endpoint answers with the new form's id only.
        var id = await created.Content.ReadFromJsonAsync<Guid>();

        var form = await client.GetFromJsonAsync<RequestFormDto>($"/api/app/borrow/request-form?requestFormId={id}");
        // A borrow form starts in Auditing with approval on. The requester name is the keeper's
        // user name, and both items are kept.
        Assert.Equal((RequestFormTypeEnum.Borrow, RequestProductFormStateEnum.Auditing, "ZhaoMin", 2), (form.FormType, form.State, form.RequestUserName, form.Items.Count));
        await _factory.RunAsync(sp =>
        {
            // Finds the started process by the form's instance id, to check its business name and
            // approving unit.
            var process = Stock.Process(sp, form.WorkflowTemplateInstanceId);
            Assert.Equal((AbpFlowableHelper.BorrowFormBusinessName, Warehouse), (process.Input.BusinessName, process.Input.OrganizationUnitId));
            return Task.CompletedTask;
        });

        // The workflow server answers.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"/api/app/borrow/workflow-callback?BusinessId={id}&State=审批通过")).StatusCode);
        var listed = await client.GetFromJsonAsync<PagedResultDto<RequestFormDto>>($"/api/app/borrow/request-form-list?RoomId={stock.RoomId}");
        // The room filter yields only this test's form, which the callback has moved to Audited.
        Assert.Equal((id, RequestProductFormStateEnum.Audited), (Assert.Single(listed.Items).Id, listed.Items[0].State));
    }

    [Fact]
    public async Task Borrowing_with_approval_on_needs_the_approving_unit()
    {
        var stock = await _factory.RunAsync(sp => Stock.SeedAsync(sp));
        // The service is called directly, without an approving unit, to reach the check that
        // refuses it.
        var refused = await Assert.ThrowsAsync<UserFriendlyException>(() => _factory.RunAsync(sp => sp.GetRequiredService<IBorrowAppService>()
            .BorrowRequestFormAddAsync(new CreateRequestFormDto { RoomId = stock.RoomId, Items = [new() { ProductId = stock.P1, Num = 1 }] })));
        // The refusal message is compared exactly.
        Assert.Equal("请填写审批部门！", refused.Message);
    }

    /// <summary>Two rooms with a shelf each; the first holds 10 and 5 pieces of two products (put in by an inbound form).</summary>
    private async Task<(Guid From, Guid To, Guid ToShelf, Guid P1, Guid P2)> TwoRoomsAsync()
    {
        // Rooms are saved with auto-save so their ids exist before a shelf is created for them.
        // The ids list then holds room 0, shelf 0, room 1, shelf 1 in that order.
        return await _factory.RunAsync(async sp =>
        {
            var rooms = sp.GetRequiredService<IRepository<StoreRoom, Guid>>();
            var ids = new List<Guid>();
            for (var i = 0; i < 2; i++)
            {
                // Code and position get random parts so repeated calls within the shared factory
                // don't clash.
                var room = await rooms.InsertAsync(new StoreRoom(Guid.NewGuid()) { RoomCode = "M" + Guid.NewGuid().ToString("N")[..6], RoomName = "Room " + i, RoomPosition = Guid.NewGuid().ToString() }, true);
                var shelf = await sp.GetRequiredService<IStoreAreaAppService>().CreateAsync(new CreateStoreAreaDto { RoomId = room.Id, AreaName = "S", AreaCode = "S" + i });
                ids.AddRange([room.Id, shelf.Id]);
            }
            var products = sp.GetRequiredService<IRepository<StoreProductEntity, Guid>>();
            var p1 = await products.InsertAsync(new StoreProductEntity(Guid.NewGuid()) { ProductName = "Filter" }, true);
            var p2 = await products.InsertAsync(new StoreProductEntity(Guid.NewGuid()) { ProductName = "Belt" }, true);
            // The inbound form loads both products onto room 0's shelf: 10 and 5.
            await sp.GetRequiredService<IInStoreAppService>().InStoreAsync(new CreateInStoreFormDto
            {
                RoomId = ids[0], Items = [new() { ProductId = p1.Id, ShelfId = ids[1], Num = 10 }, new() { ProductId = p2.Id, ShelfId = ids[1], Num = 5 }]
            });
            // Picks room 0 as source, and room 1 with its shelf as target.
            return (ids[0], ids[2], ids[3], p1.Id, p2.Id);
        });
    }

    /// <summary>
    /// Reads the room's current quantity of a product from its stock row. A missing row counts as
    /// 0, so a room that never held the product reads 0.
    /// </summary>
    private Task<decimal> RoomStockAsync(Guid roomId, Guid productId) => _factory.RunAsync(async sp =>
        (await sp.GetRequiredService<IRepository<StoreRoomWarning, Guid>>().FirstOrDefaultAsync(x => x.RoomId == roomId && x.ProductId == productId))?.CurrentNum ?? 0);

    [Fact]
    public async Task A_move_takes_parts_out_of_one_room_into_another_and_is_got_and_listed()
    {
        var (from, to, toShelf, p1, p2) = await TwoRoomsAsync();
        // The outgoing lines name the source room's SKUs, so they are fetched before the move.
        var skus = await _factory.RunAsync(sp => sp.GetRequiredService<IRepository<ProductSku, Guid>>().GetListAsync(x => x.RoomId == from));
        // A move carries three lists: requested items, SKUs taken out of the source, and shelf
        // placements in the target, here 4 of P1 and 2 of P2.
        var id = await _factory.RunAsync(sp => sp.GetRequiredService<IMoveStoreAppService>().MoveRequestFormAddAsync(new CreateMoveRequestFormDto
        {
            RoomId = from, ToRoomId = to, Remark = "rebalance",
            Items = [new() { ProductId = p1, Num = 4 }, new() { ProductId = p2, Num = 2 }],
            OutStoreItems = [new() { ProductSkuId = skus.Single(x => x.ProductId == p1).Id, Num = 4 }, new() { ProductSkuId = skus.Single(x => x.ProductId == p2).Id, Num = 2 }],
            InStoreItems = [new() { ProductId = p1, RoomAreaId = toShelf, Num = 4 }, new() { ProductId = p2, RoomAreaId = toShelf, Num = 2 }]
        }));

        // Source: 10 - 4 = 6 and 5 - 2 = 3. Target: 4 and 2.
        Assert.Equal(new[] { 6m, 3m, 4m, 2m }, new[] { await RoomStockAsync(from, p1), await RoomStockAsync(from, p2), await RoomStockAsync(to, p1), await RoomStockAsync(to, p2) });
        var form = await _factory.RunAsync(sp => sp.GetRequiredService<IMoveStoreAppService>().GetRequestFormAsync(id));
        // The read form resolves both room names: the source is "Room 0" and the target "Room 1".
        Assert.Equal((RequestFormTypeEnum.StoreMove, "Room 0", "Room 1", 2), (form.FormType, form.RoomName, form.ToRoomName, form.Items.Count));
        var listed = await _factory.RunAsync(sp => sp.GetRequiredService<IMoveStoreAppService>().GetRequestFormListAsync(new QueryRequestFormDto { ToRoomId = to }));
        // Filtering by target room finds only this move, since the target room is new.
        Assert.Equal(id, Assert.Single(listed.Items).Id);
    }

    [Fact]
    public async Task A_move_needs_an_existing_target_room_and_its_callback_only_acts_on_forms_waiting_for_approval()
    {
        // Only the source room, target shelf and first product are needed here.
        var (from, _, toShelf, p1, _) = await TwoRoomsAsync();
        // The target room id is new and matches no room, so the service refuses the move.
        var refused = await Assert.ThrowsAsync<UserFriendlyException>(() => _factory.RunAsync(sp => sp.GetRequiredService<IMoveStoreAppService>().MoveRequestFormAddAsync(new CreateMoveRequestFormDto
        {
            RoomId = from, ToRoomId = Guid.NewGuid(), Items = [new() { ProductId = p1, Num = 1 }],
            InStoreItems = [new() { ProductId = p1, RoomAreaId = toShelf, Num = 1 }]
        })));
        Assert.Contains("仓库不存在", refused.Message);
        // Source stock is still 10, so the refusal happens before any stock is taken out.
        Assert.Equal(10m, await RoomStockAsync(from, p1));

        // Moves need no approval: they start waiting for the warehouse, and a callback leaves them so.
        var id = await _factory.RunAsync(sp => sp.GetRequiredService<IMoveStoreAppService>().MoveRequestFormAddAsync(new CreateMoveRequestFormDto
        {
            RoomId = from, ToRoomId = from, Items = [new() { ProductId = p1, Num = 1 }]
        }));
        // The callback is sent as admin with a state value that is not approval, and it still
        // answers OK.
        Assert.Equal(HttpStatusCode.OK, (await _factory.ClientFor(SparePartFactory.AdminId).GetAsync($"/api/app/move-store/workflow-callback?BusinessId={id}&State=审批驳回")).StatusCode);
        // State stays WaitOutConfirm, as the comment above the move describes.
        Assert.Equal(RequestProductFormStateEnum.WaitOutConfirm, (await _factory.RunAsync(sp => sp.GetRequiredService<IMoveStoreAppService>().GetRequestFormAsync(id))).State);
    }
}
