using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.Inventories;

/// <summary>Sort orders that the inventory queries fix.</summary>
public static class StoreSortConst
{
    /// <summary>The order of the products-with-room-and-SKU list: by product code, then name.</summary>
    public const string PRODUCT_WITH_INVENTORY = "ProductCode ASC, ProductName ASC";
}

/// <summary>Products with their stock: filters, paging and sorting.</summary>
public class QueryProductWithInventoryDto : PagedAndSortedResultRequestDto
{
    /// <summary>A second sort field that some queries set; the list sorts by <see cref="PagedAndSortedResultRequestDto.Sorting"/>.</summary>
    public string Sort { get; set; }
    public int? ProductType { get; set; }
    public Guid? CategoryId { get; set; }
    public Guid? RoomId { get; set; }
    public string ProductName { get; set; }
    /// <summary>Drops the room warnings whose available stock is zero or less.</summary>
    public bool? IsFilterLowStockData { get; set; }
}

/// <summary>One batch (SKU) of a product in a room and on a shelf.</summary>
public class SkuDto : EntityDto<Guid>
{
    public Guid ProductId { get; set; }
    public decimal Num { get; set; }
    public Guid RoomId { get; set; }
    public string RoomName { get; set; }
    public Guid? ShelfId { get; set; }
    public string ShelfName { get; set; }
    public DateTime? ProductionDate { get; set; }
    public DateTime? ProductionInDate { get; set; }
    public DateTime CreationTime { get; set; }
}

/// <summary>The stock of a product in one room with its limits and the flags computed from them.</summary>
public class StoreRoomWarningDto
{
    public Guid? RoomId { get; set; }
    public Guid ProductId { get; set; }
    public string ProductName { get; set; }
    public string ProductCode { get; set; }
    public decimal CurrentNum { get; set; }
    public decimal LockNum { get; set; }
    public decimal TotalAvaliableNum { get; set; }
    /// <summary>-1: no upper limit.</summary>
    public decimal MaxLimit { get; set; }
    /// <summary>-1: no lower limit.</summary>
    public decimal MinLimit { get; set; }
    public int? DefaultProductionDay { get; set; }
    public string PackageSpec { get; set; }
    public string Unit { get; set; }
    public string MinUnit { get; set; }
    public bool IsOverLock { get; set; }
    public bool IsOverMax { get; set; }
    public bool IsOverMin { get; set; }
    public bool IsNormal { get; set; }
}

/// <summary>The warning limits of a product in a room.</summary>
public class SetStoreRoomWarningDto
{
    public Guid ProductId { get; set; }
    public Guid RoomId { get; set; }
    public decimal MaxLimit { get; set; }
    public decimal MinLimit { get; set; }
}

/// <summary>The ledger (inventory entries): a creation-date range and a product; paged and sorted.</summary>
public class QueryInventoryDto : PagedAndSortedResultRequestDto
{
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    /// <summary>The product (the name is spelt so by its callers).</summary>
    public Guid? ProeuctId { get; set; }
}

/// <summary>The stock warning list: a room (else every room's stock and the products' own limits); paged and sorted.</summary>
public class QueryProductWarningDto : PagedAndSortedResultRequestDto
{
    public Guid? RoomId { get; set; }
}

/// <summary>A product's warning row for a room.</summary>
public class ProductRoomWarningDto
{
    public Guid ProductId { get; set; }
    public IEnumerable<StoreRoomWarningDto> RoomWarning { get; set; }
    public List<SkuDto> SKUList { get; set; }
    public decimal CurrentNum { get; set; }
    public decimal LockNum { get; set; }
    public bool IsOverLock { get; set; }
    public string ProductName { get; set; }
    public decimal MaxLimit { get; set; }
    public decimal MinLimit { get; set; }
    /// <summary>The stock of every room.</summary>
    public int TotalNum { get; set; }
    /// <summary>Pending issue: the counts of approved requisitions waiting to be taken out.</summary>
    public decimal NeedNum { get; set; }
    /// <summary>The stock less the pending issue.</summary>
    public decimal BalanceNum { get; set; }
    /// <summary>The quantity to buy to reach the higher limit after the pending issue.</summary>
    public decimal BuyNum { get; set; }
}

/// <summary>Stock put in, taken out and counted in one room in one call: each list that has lines makes its form.</summary>
public class ProductInventoryInOutInput
{
    public Guid RoomId { get; set; }
    public Guid? OperatorId { get; set; }
    public List<Jalrinix.SparePart.Store.InStoreFormItemDto> InItems { get; set; }
    public List<Jalrinix.SparePart.Store.OutStoreFormItemDto> OutItems { get; set; }
    public List<Jalrinix.SparePart.Store.CreateCheckStoreFormItemDto> CheckItems { get; set; }
}
