using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.Products.ProductCategories;

/// <summary>The stock of one product category.</summary>
public class ProductCategoryStock : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }

    protected ProductCategoryStock() { }

    public ProductCategoryStock(Guid id) : base(id) { }
}
