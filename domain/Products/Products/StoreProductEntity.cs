using System;
using System.Collections.Generic;
using System.Linq;
using Jalrinix.SparePart.Products.ProductWarnings;
using Jalrinix.SparePart.Tags;
using SparePart.Core;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.Products.Products;

/// <summary>A product of the catalogue (a spare part), with its tags.</summary>
public class StoreProductEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public string ProductName { get; set; }
    /// <summary>Set through <see cref="SetProductCode"/>.</summary>
    public string ProductCode { get; private set; }
    public string SpecificationName { get; set; }
    /// <summary>The product's category (a <c>DataDictionary</c> row).</summary>
    public Guid CategoryId { get; set; }
    public string CategoryName { get; set; }
    public Guid? FactoryId { get; set; }
    public string FactoryName { get; set; }
    public Guid? SupplierId { get; set; }
    public string SupplierName { get; set; }
    public string Unit { get; set; }
    public decimal Price { get; set; }
    public string Remark { get; set; }
    /// <summary>The pictures' addresses, comma-separated.</summary>
    public string ProductImages { get; set; }
    /// <summary>How long the product keeps, in <see cref="WarrantyType"/> units.</summary>
    public decimal? Warranty { get; set; }
    public WarrantyTypeEnum? WarrantyType { get; set; }
    /// <summary>Product-level stock limits; the limits per room are in <see cref="WarningSettings"/>.</summary>
    public decimal MinLimit { get; set; }
    public decimal MaxLimit { get; set; }
    /// <summary>The most that one request may take.</summary>
    public decimal SingleLimit { get; set; }
    /// <summary>Whether each piece is scanned (by its asset code) when it goes in or out.</summary>
    public bool IsNeedScan { get; set; }
    /// <summary>Days between two maintenances of a device.</summary>
    public int MaintenancePeriod { get; set; }
    public ICollection<ProductTag> Tags { get; protected set; } = new List<ProductTag>();
    /// <summary>The stock limits per room.</summary>
    public ICollection<ProductWarningSetting> WarningSettings { get; protected set; } = new List<ProductWarningSetting>();

    protected StoreProductEntity() { }

    public StoreProductEntity(Guid id) : base(id) { }

    public StoreProductEntity SetProductCode(string productCode)
    {
        ProductCode = productCode;
        return this;
    }

    public void AddTag(Guid tagId)
    {
        if (Tags.Any(x => x.TagId == tagId)) return;
        Tags.Add(new ProductTag(Id, tagId));
    }

    public void RemoveTag(Guid tagId)
    {
        var tag = Tags.FirstOrDefault(x => x.TagId == tagId);
        if (tag != null) Tags.Remove(tag);
    }
}
