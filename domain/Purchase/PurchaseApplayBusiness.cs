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

    protected PurchaseApplayBusiness() { }

    public PurchaseApplayBusiness(Guid id) : base(id) { }
}
