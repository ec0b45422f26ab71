using System;
using System.Collections.Generic;
using System.Linq;
using Jalrinix.SparePart.Tags;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.Products.Products;

/// <summary>A product of the catalogue (a spare part), with its tags.</summary>
public class StoreProductEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public string ProductName { get; set; }
    /// <summary>The product's category (a <c>DataDictionary</c> row).</summary>
    public Guid CategoryId { get; set; }
    public Guid? FactoryId { get; set; }
    public Guid? SupplierId { get; set; }
    /// <summary>Days between two maintenances of a device.</summary>
    public int MaintenancePeriod { get; set; }
    public ICollection<ProductTag> Tags { get; set; } = new List<ProductTag>();

    protected StoreProductEntity() { }

    public StoreProductEntity(Guid id) : base(id) { }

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
