using System;
using System.Collections.Generic;
using SparePart.Core;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.Products.Products;

public class ProductDto : EntityDto<Guid>
{
    public string ProductName { get; set; }
    public string ProductCode { get; set; }
    public string SpecificationName { get; set; }
    public Guid CategoryId { get; set; }
    public string CategoryName { get; set; }
    public Guid? FactoryId { get; set; }
    public string FactoryName { get; set; }
    public Guid? SupplierId { get; set; }
    public string SupplierName { get; set; }
    public string Unit { get; set; }
    public decimal Price { get; set; }
    public string Remark { get; set; }
    public string ProductImages { get; set; }
    public decimal? Warranty { get; set; }
    public WarrantyTypeEnum? WarrantyType { get; set; }
    public decimal MinLimit { get; set; }
    public decimal MaxLimit { get; set; }
    public decimal SingleLimit { get; set; }
    public bool IsNeedScan { get; set; }
    public int MaintenancePeriod { get; set; }
    public DateTime CreationTime { get; set; }
    public List<string> Tags { get; set; }
}

/// <summary>A product to add, or (with <see cref="Id"/>) the new values of one.</summary>
public class CreateProductDto
{
    public Guid? Id { get; set; }
    public string ProductName { get; set; }
    /// <summary>Left blank, the code generator gives one.</summary>
    public string ProductCode { get; set; }
    public string SpecificationName { get; set; }
    public Guid CategoryId { get; set; }
    /// <summary>The factory by name, added if new.</summary>
    public string FactoryName { get; set; }
    /// <summary>The supplier by name, added if new.</summary>
    public string SupplierName { get; set; }
    /// <summary>The unit by name, added to the unit list if new.</summary>
    public string Unit { get; set; }
    public decimal Price { get; set; }
    public string Remark { get; set; }
    public string ProductImages { get; set; }
    public decimal? Warranty { get; set; }
    public WarrantyTypeEnum? WarrantyType { get; set; }
    public decimal MinLimit { get; set; }
    public decimal MaxLimit { get; set; }
    public decimal SingleLimit { get; set; }
    public bool IsNeedScan { get; set; }
    public int MaintenancePeriod { get; set; }
    /// <summary>Tag names, each added if new.</summary>
    public List<string> Tags { get; set; } = new();
    /// <summary>The stock limits per room.</summary>
    public List<ProductWarningSettingInputDto> WarningSettings { get; set; } = new();
}

/// <summary>A product's stock limits in one room (no room: all rooms).</summary>
public class ProductWarningSettingInputDto
{
    public Guid? RoomId { get; set; }
    public decimal MaxLimit { get; set; }
    public decimal MinLimit { get; set; }
}

public class ProductSkuDto : EntityDto<Guid>
{
    public Guid ProductId { get; set; }
    public string ProductName { get; set; }
    public Guid RoomId { get; set; }
    public string RoomName { get; set; }
    public Guid? ShelfId { get; set; }
    public string ShelfName { get; set; }
    public decimal Num { get; set; }
    public DateTime? ProductionInDate { get; set; }
    public DateTime? ProductionDate { get; set; }
    /// <summary>The asset codes of the pieces held, comma-separated.</summary>
    public string AssetCodes { get; set; }
}

/// <summary>A product with its stock (see the product list with stock).</summary>
public class ProductWithStockDto
{
    public Guid Id { get; set; }
    public string ProductCode { get; set; }
    public string ProductName { get; set; }
    public string SpecificationName { get; set; }
    public Guid CategoryId { get; set; }
    public string CategoryName { get; set; }
    public string FactoryName { get; set; }
    public string SupplierName { get; set; }
    public string Unit { get; set; }
    public decimal Price { get; set; }
    public DateTime CreationTime { get; set; }
    public decimal Stock { get; set; }
}
