using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.Purchase;

/// <summary>One line of a purchase application.</summary>
public class PurchaseApplayItem : FullAuditedEntity<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    /// <summary>The application the line belongs to.</summary>
    public Guid ApplayId { get; set; }
    public Guid ProductId { get; set; }
    public string ProductCode { get; set; }
    public string ProductName { get; set; }
    public decimal Num { get; set; }
    public decimal Price { get; set; }
    public string Remark { get; set; }

    /// <summary>A new line (as the object mapper makes it from its DTO) with an id of its own, so that the lines of one record differ before they are saved.</summary>
    protected PurchaseApplayItem() : this(Guid.NewGuid()) { }

    public PurchaseApplayItem(Guid id) : base(id) { }
}
