using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.Purchase;

/// <summary>A business that a purchase application serves.</summary>
public class PurchaseApplayBusiness : FullAuditedEntity<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    /// <summary>The application it belongs to.</summary>
    public Guid ApplayId { get; set; }
    public string BusinessNo { get; set; }
    public string BusinessName { get; set; }

    /// <summary>A new line (as the object mapper makes it from its DTO) with an id of its own, so that the lines of one record differ before they are saved.</summary>
    protected PurchaseApplayBusiness() : this(Guid.NewGuid()) { }

    public PurchaseApplayBusiness(Guid id) : base(id) { }
}
