/*
 * Shapes for stock reads: a ledger or batch entry, a product with its per-room warnings and summed
 * stock, and a product with its SKU list. ProductInventoryDto embeds StoreRoomWarningDto rows and
 * ProductWithSkuDto embeds SkuDto rows; both embedded types are defined with the inventory query
 * shapes.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.Inventories;

public class InventoryDto : EntityDto<Guid>
{
    public Guid ProductId { get; set; }
    public decimal Num { get; set; }
    /// <summary>
    /// Nullable here, while SkuDto's RoomId is required.
    /// </summary>
    public Guid? RoomId { get; set; }
    public string RoomName { get; set; }
    public Guid? ShelfId { get; set; }
    public string ShelfName { get; set; }
    public DateTime? ProductionDate { get; set; }
    public DateTime? ProductionInDate { get; set; }
    /// <summary>
    /// The only entry shape here with a price; SkuDto has none.
    /// </summary>
    public decimal Price { get; set; }
    public DateTime CreationTime { get; set; }
}

public class ProductInventoryDto : EntityDto<Guid>
{
    public Guid ProductId { get; set; }
    public string ProductName { get; set; }
    public string ProductCode { get; set; }
    public bool HasSku { get; set; }
    /// <summary>
    /// Integer limits here, whereas the warning DTOs carry decimal MinLimit and MaxLimit.
    /// </summary>
    public int LowerLimit { get; set; }
    public int UpperLimit { get; set; }
    public Guid? RoomId { get; set; }
    public string Unit { get; set; }
    public string PackageSpec { get; set; }
    public string MinUnit { get; set; }
    public int? DefaultProductionDay { get; set; }
    public int? ProductType { get; set; }
    public List<StoreRoomWarningDto> RoomWarnings { get; set; }
    /// <summary>The product's stock: the sum over its SKUs.</summary>
    public decimal SkuNum { get; set; }
    public string CategoryCode { get; set; }
    public List<string> Tags { get; set; }
}

public class ProductWithSkuDto : EntityDto<Guid>
{
    public string ProductName { get; set; }
    public List<SkuDto> SkuList { get; set; }
    /// <summary>The sum of the SKUs' quantities.</summary>
    public decimal CurrentNum { get; set; }
}
