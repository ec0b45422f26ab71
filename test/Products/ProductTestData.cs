/*
 * Helpers that set up rooms, categories, products and SKUs for the product tests, plus a reader
 * for error bodies. Rooms and SKUs are inserted directly through repositories inside RunAsync,
 * categories through the category service, and products through the HTTP API. Names carry random
 * GUID fragments, so repeated calls don't clash.
 */
using System.Net.Http.Json;
using Jalrinix.SparePart.Products.Dtos;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.Products.ProductSkus;
using Jalrinix.SparePart.StoreRoomAreas;
using Jalrinix.SparePart.StoreRooms;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.Products;

/// <summary>Master data and stock that the product tests start from; names are made unique per call.</summary>
public static class ProductTestData
{
    /// <summary>
    /// The room's name doubles as its code; ShelfName is always "S".
    /// </summary>
    public record Room(Guid Id, string Name, Guid ShelfId, string ShelfName);

    /// <summary>A room with a shelf "S" under an area "A".</summary>
    public static Task<Room> RoomAsync(SparePartFactory factory) => factory.RunAsync(async sp =>
    {
        var name = "room-" + Guid.NewGuid().ToString("N")[..8];
        var room = await sp.GetRequiredService<IRepository<StoreRoom, Guid>>().InsertAsync(new StoreRoom(Guid.NewGuid()) { RoomCode = name, RoomName = name });
        var areas = sp.GetRequiredService<IRepository<StoreRoomArea, Guid>>();
        var area = new StoreRoomArea(Guid.NewGuid()) { RoomId = room.Id, AreaName = "A", AreaCode = name + "A" };
        // Level code 001 puts A at the top level, and the shelf's 001001 is the first child of
        // 001, placing S under A.
        area.SetLevelCode("001");
        var shelf = new StoreRoomArea(Guid.NewGuid()) { RoomId = room.Id, AreaName = "S", AreaCode = name + "S" };
        shelf.SetLevelCode("001001");
        await areas.InsertAsync(area);
        await areas.InsertAsync(shelf);
        return new Room(room.Id, name, shelf.Id, "S");
    });

    /// <summary>A category (under the parent's code, or at the root).</summary>
    public static Task<CategoryDto> CategoryAsync(SparePartFactory factory, string parentCode = "") => factory.RunAsync(sp =>
        sp.GetRequiredService<IProductCategoryAppService>().CreateAsync(new CreateCategoryDto { CategoryName = "cat-" + Guid.NewGuid().ToString("N")[..6], ParentCode = parentCode }));

    public static async Task<ProductDto> ProductAsync(HttpClient client, Guid categoryId, Action<CreateProductDto> set = null)
    {
        var input = new CreateProductDto { ProductName = "p-" + Guid.NewGuid().ToString("N")[..8], SpecificationName = "M8", CategoryId = categoryId };
        // Lets callers override fields before the POST, such as tags, warning settings or the
        // factory name.
        set?.Invoke(input);
        var response = await client.PostAsJsonAsync("api/app/product", input);
        // Throws on any non-success status, so callers get only created products back.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ProductDto>();
    }

    public static Task SkuAsync(SparePartFactory factory, Guid productId, Room room, decimal num, DateTime? expires = null) => factory.RunAsync(sp =>
        sp.GetRequiredService<IRepository<ProductSku, Guid>>().InsertAsync(new ProductSku(Guid.NewGuid())
        {
            ProductId = productId, RoomId = room.Id, ShelfId = room.ShelfId, Num = num, ProductionInDate = expires
        }));

    public static async Task<string> ErrorAsync(HttpResponseMessage response, int status)
    {
        Assert.Equal(status, (int)response.StatusCode);
        // After the status check, reads error.message from the JSON error body.
        return (await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>()).GetProperty("error").GetProperty("message").GetString();
    }
}
