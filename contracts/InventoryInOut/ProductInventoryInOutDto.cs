using System;
using System.Collections.Generic;
using Jalrinix.SparePart.Inventories;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.Store.InventoryInOut;

public class ProductInventoryInOutDto : EntityDto<Guid>
{
    public string ProductName { get; set; }
    public string CategoryCode { get; set; }
    public List<string> Tags { get; set; }
    public Guid? CategoryId { get; set; }
    public string CategoryName { get; set; }
    /// <summary>The product's batches (SKUs), by room.</summary>
    public List<InventoryDto> InventoryList { get; set; }
    public decimal CurrentNum { get; set; }
    /// <summary>In a ledger list: the day of the entry, its quantity and its direction.</summary>
    public DateTime? OperationTime { get; set; }
    public decimal SkuNum { get; set; }
    public string InventoryInOut { get; set; }
}
