/*
 * Contract for stock queries and stock changes. Reads return the per-product ledger, counts, and
 * lists keyed by product, room and SKU. ProductInventoryOutStoreCheckAsync takes one input that
 * carries put-in, take-out and count lines for a room.
 */
using System;
using System.Threading.Tasks;
using Jalrinix.SparePart.Store.InventoryInOut;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePart.Inventories;

/// <summary>Inventory queries (ledger, stock per product, room and SKU), the one-call in/out/check, and stock warnings.</summary>
public interface IInventoryAppService : IApplicationService
{
    /// <summary>
    /// Takes the id as a string, unlike the Guid ids of the other methods.
    /// </summary>
    Task<ProductInventoryInOutDto> GetProductInventoryByIdAsync(string id);
    Task<PagedResultDto<ProductInventoryInOutDto>> GetProductInventoryInOutAsync(QueryProductInventoryInOutDto param);
    Task ProductInventoryOutStoreCheckAsync(ProductInventoryInOutInput input);
    /// <summary>
    /// Returns an int, although the stock quantities in the DTOs are decimal.
    /// </summary>
    Task<int> GetInventoryNumByProductAsync(Guid productId, Guid? roomId);
    Task<PagedResultDto<ProductInventoryDto>> GetProductListWithRoomAndSkuAsync(QueryProductWithInventoryDto param);
    Task<PagedResultDto<ProductWithSkuDto>> GetProductListWithSkuAsync(QueryProductWithInventoryDto param);
    Task<ProductWithSkuDto> GetProductWithSkuAsync(Guid productId);
    Task<string> SetStoreRoomWarningAsync(SetStoreRoomWarningDto input);
    Task<PagedResultDto<InventoryDto>> GetInventoryListAsync(QueryInventoryDto param);
    Task<PagedResultDto<ProductRoomWarningDto>> GetProductWarningListAsync(QueryProductWarningDto param);
}
