/*
 * Shapes for per-category stock, device maintenance periods, stock warnings and warning settings.
 * Each read type extends EntityDto<Guid>, and each one that is written has a matching input
 * without the id. The device and setting reads nest a full ProductDto, while the warning read
 * copies the product's name, code and tags flat. Warning settings are created with a ProductId but
 * updated without one, so an update changes only the room and the limits.
 */
using System;
using System.Collections.Generic;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.Products.ProductWarnings;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.Products.Dtos;

public class ProductCategoryStockDto : EntityDto<Guid>
{
    public Guid CategoryId { get; set; }
    public string CategoryCode { get; set; }
    public string CategoryName { get; set; }
    public Guid RoomId { get; set; }
    public decimal Stock { get; set; }
}

public class ProductDeviceDto : EntityDto<Guid>
{
    public Guid ProductId { get; set; }
    /// <summary>
    /// An int, the same type ProductDto uses for its MaintenancePeriod.
    /// </summary>
    public int MaintenancePeriod { get; set; }
    /// <summary>The product, with its tags.</summary>
    public ProductDto Product { get; set; }
}

public class CreateUpdateProductDeviceDto
{
    public Guid ProductId { get; set; }
    public int MaintenancePeriod { get; set; }
}

public class ProductWarningDto : EntityDto<Guid>
{
    public Guid ProductId { get; set; }
    public string ProductName { get; set; }
    public string ProductCode { get; set; }
    public Guid? RoomId { get; set; }
    public decimal MaxLimit { get; set; }
    public decimal MinLimit { get; set; }
    public decimal Stock { get; set; }
    /// <summary>
    /// The level is a field of the row, so the input sets it alongside Stock rather than having it
    /// derived in this shape.
    /// </summary>
    public ProductWarningLevel Level { get; set; }
    public DateTime CreationTime { get; set; }
    public List<string> ProductTags { get; set; }
}

public class CreateUpdateProductWarningDto
{
    public Guid ProductId { get; set; }
    public string ProductName { get; set; }
    public string ProductCode { get; set; }
    public Guid? RoomId { get; set; }
    public decimal MaxLimit { get; set; }
    public decimal MinLimit { get; set; }
    public decimal Stock { get; set; }
    public ProductWarningLevel Level { get; set; }
}

public class ProductWarningSettingDto : EntityDto<Guid>
{
    public Guid ProductId { get; set; }
    public Guid? RoomId { get; set; }
    public decimal MaxLimit { get; set; }
    public decimal MinLimit { get; set; }
    public ProductDto Product { get; set; }
}

public class CreateProductWarningSettingDto
{
    public Guid ProductId { get; set; }
    /// <summary>No room: all rooms.</summary>
    public Guid? RoomId { get; set; }
    public decimal MaxLimit { get; set; }
    public decimal MinLimit { get; set; }
}

public class UpdateProductWarningSettingDto
{
    /// <summary>
    /// Nullable as on create, where no room stands for all rooms.
    /// </summary>
    public Guid? RoomId { get; set; }
    public decimal MaxLimit { get; set; }
    public decimal MinLimit { get; set; }
}
