/*
 * Supplies the shared setup for the requisition tests: a host that turns the workflow requirement
 * on, and a seeded stock room whose two products start at 10 and 5 pieces. Seeding, lock reads and
 * workflow lookups all use whatever scope, user and tenant the caller's service provider carries,
 * so the rows land in the caller's tenant.
 */
using Jalrinix.AbpFlowable;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.StoreRooms;
using Jalrinix.SparePart.StoreRoomWarnings;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.RequestForms;

/// <summary>The host with the forms waiting for the workflow's approval (SparePart:IsFlowableRequired on).</summary>
public class FlowableSparePartFactory : SparePartFactory
{
    /// <summary>
    /// Calling the base first keeps its database and worker settings and adds only the workflow
    /// flag on top.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.UseSetting("SparePart:IsFlowableRequired", "true");
    }
}

/// <summary>A room holding two products (10 and 5 pieces), made in the current tenant.</summary>
public record Stock(Guid RoomId, Guid P1, Guid P2)
{
    public static async Task<Stock> SeedAsync(IServiceProvider sp, string position = null)
    {
        // The room code gets a random six-character suffix so that each seeded room has its own
        // code among the many tests sharing the database.
        var room = new StoreRoom(Guid.NewGuid()) { RoomCode = "R" + Guid.NewGuid().ToString("N")[..6], RoomName = "Room", RoomPosition = position };
        await sp.GetRequiredService<IRepository<StoreRoom, Guid>>().InsertAsync(room);
        var products = sp.GetRequiredService<IRepository<StoreProductEntity, Guid>>();
        var warnings = sp.GetRequiredService<IRepository<StoreRoomWarning, Guid>>();
        var ids = new List<Guid>();
        foreach (var (name, num) in new[] { ("Hydraulic oil", 10m), ("Grease", 5m) })
        {
            // Product codes get the same random suffix, one per product.
            var product = new StoreProductEntity(Guid.NewGuid()) { ProductName = name }.SetProductCode("P" + Guid.NewGuid().ToString("N")[..6]);
            await products.InsertAsync(product);
            // Each product's stock is a warning row of this room with CurrentNum set and LockNum
            // left at its default; LocksAsync later reads LockNum back.
            await warnings.InsertAsync(new StoreRoomWarning(Guid.NewGuid()) { RoomId = room.Id, ProductId = product.Id, ProductName = name, CurrentNum = num });
            ids.Add(product.Id);
        }
        // ids follows the array order, so P1 is the 10-piece product and P2 the 5-piece one.
        return new Stock(room.Id, ids[0], ids[1]);
    }

    /// <summary>The room's locked counts of the two products.</summary>
    public async Task<(decimal, decimal)> LocksAsync(IServiceProvider sp)
    {
        var rows = await sp.GetRequiredService<IRepository<StoreRoomWarning, Guid>>().GetListAsync(x => x.RoomId == RoomId);
        // Single throws if the room has no row, or more than one row, for a product.
        return (rows.Single(x => x.ProductId == P1).LockNum, rows.Single(x => x.ProductId == P2).LockNum);
    }

    /// <summary>
    /// Looks the instance up by the id that the form stored when its workflow was started.
    /// </summary>
    public static ProcessInstanceRecord Process(IServiceProvider sp, string id) => sp.GetRequiredService<InMemoryProcessInstanceClient>().Instances[id];
}
